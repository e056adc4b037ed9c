/*
 * Models a tree of session log entries in which each entry records its parent and a level one
 * above the parent's, starting at 1 for a root. SessionLogOperationEntry is a timed operation that
 * writes start and end lines to an optional ILog. Once attached to an ISessionLog, it forwards
 * information, warning and error events as SessionEventLogEntry children. Disposing it stops the
 * clock and tells the session log that the operation has ended.
 */
using System;
using Common.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Sellalor.MaxDb.Vss
{
    public class SessionEventLogEntry : SessionLogEntry
    {
        private readonly SessionEventLogEntryType type;

        public SessionEventLogEntry(SessionLogEntry parent, SessionEventLogEntryType type, string message, object data = null)
            : base(parent, message, data)
        {
            this.type = type;
        }

        public SessionEventLogEntryType Type => type;

        public override string ToString()
        {
            var padding = string.Empty;
            // Indents three spaces per level beyond 2, so levels 1 and 2 get no indent and level 4
            // gets six spaces.
            for (var _ = 0; _ < Level - 2; _++)
            {
                padding += "   ";
            }

            return string.Format(@"{0}[{1}] {2}", padding, this.Type, this.Message);
        }
    }

    public class SessionLogEntry
    {
        private readonly SessionLogEntry parent;
        private readonly int level;
        private readonly string message;
        private readonly object data;

        public SessionLogEntry(SessionLogEntry parent, string message, object data = null)
        {
            // A root gets level 1, a child of the root gets level 2, and so on down the tree.
            this.level = (parent?.Level ?? 0) + 1;
            this.parent = parent;
            this.message = message;
            this.data = data;
        }

        public SessionLogEntry Parent => parent;

        public int Level => level;

        public string Message => message;

        public object Data => data;
    }

    public sealed class SessionLogOperationEntry : SessionLogEntry, IDisposable
    {
        private readonly ILog log;
        private ISessionLog sessionLog;
        private readonly DateTime started;
        /// <summary>
        /// DateTime.MinValue doubles as the not-finished marker read by Running.
        /// </summary>
        private DateTime finisched = DateTime.MinValue;

        /// <summary>
        /// Builds a level-1 entry with an empty message, no logger and a start time of
        /// DateTime.MinValue.
        /// </summary>
        public SessionLogOperationEntry() : base(null, string.Empty, null)
        {
        }

        internal SessionLogOperationEntry(ILog log, SessionLogEntry parent, string message, object data = null)
            : base(parent, message, data)
        {
            this.log = log;
            // The start time comes from the local clock, and the start line is logged as soon as
            // the entry exists.
            started = DateTime.Now;
            log?.Info(ToString());
        }

        public bool Running => this.Finisched == DateTime.MinValue;

        public DateTime Started => started;

        public DateTime Finisched => finisched;

        private void SetFinished(DateTime value)
        {
            this.finisched = value;
        }

        /// <summary>
        /// Until a session is attached, the Add methods reach only the ILog, and Dispose notifies
        /// no session.
        /// </summary>
        internal void AttachSession(ISessionLog sessionLog)
        {
            this.sessionLog = sessionLog;
        }

        /// <summary>
        /// Calling Stop again overwrites the end time with a later one and logs another line.
        /// </summary>
        public void Stop()
        {
            this.SetFinished(DateTime.Now);
            this.log?.Info(ToString());
        }

        public void AddInformation(string message, object data = null)
        {
            // The message is used as a format string whose only argument is data, so placeholders
            // other than {0} have no value.
            this.log?.InfoFormat(message, data);
            // Each event becomes a child of this operation, one level deeper, so its ToString
            // indents past the operation's line.
            sessionLog?.AddLogEntry(new SessionEventLogEntry(this, SessionEventLogEntryType.Information, message, data));
        }

        public void AddWarning(string message, object data = null)
        {
            this.log?.WarnFormat(message, data);
            sessionLog?.AddLogEntry(new SessionEventLogEntry(this, SessionEventLogEntryType.Warning, message, data));
        }

        public void AddError(string message, object data = null)
        {
            this.log?.ErrorFormat(message, data);
            sessionLog?.AddLogEntry(new SessionEventLogEntry(this, SessionEventLogEntryType.Error, message, data));
        }

        public override string ToString()
        {
            var padding = string.Empty;
            for (var _ = 0; _ < Level - 2; _++)
            {
                padding += "   ";
            }

            // A running entry shows only its start; a finished one adds the end and the elapsed
            // time, e.g. start 10:00:00.000 and end 10:00:01.500 give (0:00:01.5).
            return this.Running
                ? string.Format(@"{0}{1} {2: dd.MM.yyyy HH:mm:ss.fff}", padding, this.Message, this.Started)
                : string.Format(@"{0}{1} {2: dd.MM.yyyy HH:mm:ss.fff} - {3: dd.MM.yyyy HH:mm:ss.fff} ({4:g})", padding,
                    this.Message, this.Started, Finisched, this.Finisched - this.Started);
        }

        public void Dispose()
        {
            // Stop runs before LeaveOperation, so the session already sees the entry as finished.
            Stop();
            this.sessionLog?.LeaveOperation(this);
        }
    }
}
