/*
 * Holds the settings and progress of one VSS backup session and records a trace of it. All entries
 * go into one ordered list. Operations are also pushed onto a stack, so each new operation takes
 * the current top as its parent. LeaveOperation only pops the top, so operations must be left in
 * reverse order of entering. TraceToLog renders the session's properties followed by every
 * recorded entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Common.Logging;
using Sellalor.Vss;
using System.Text;

namespace Sellalor.MaxDb.Vss
{
    public class VssBackupSession : IVssBackupSession, ISessionLog
    {

        /// <summary>
        /// Flat record of every entry in the order added, whether by EnterOperation or AddLogEntry;
        /// TraceToLog prints it in that order, so operations and plain entries interleave.
        /// </summary>
        private readonly List<SessionLogEntry> _sessionLog = new List<SessionLogEntry>();
        /// <summary>
        /// Open operations, with the innermost on top; an entry stays in _sessionLog after it is
        /// popped here.
        /// </summary>
        private readonly ConcurrentStack<SessionLogOperationEntry> _operationStack = new ConcurrentStack<SessionLogOperationEntry>();
        
        public VssBackupSessionState State { get; set; }

        public bool ComponentMode { get; set; }
        
        public bool SnapshotBackup { get; set; }
        
        public VssBackupType BackupType { get; set; }
        
        public IList<FileLogInfo> LogMedia { get; set; }
        
        public bool LogBackupBeforeSnapshot { get; set; }
        
        public bool LogBackupOnBackupComplete { get; set; }
        
        public LogTruncateMode LogTruncateMode { get; set; }
        
        public string BackupMedia { get; set; }
        
        public string DataVolumesMetadata { get; set; }
        
        public IDisposable ExternalBackupController { get; set; }

        public IEnumerable<DataVolumeInfo> DataVolumes { get; set; }

        public bool DataVolumeBackup { get; set; }

        public string DatabaseName { get; set; }

        public CopyBackupDataVolumeBehaviour CopyBackupDataVolumeBehaviour { get; set; }

        public string TraceToLog()
        {
            var traceBuilder = new StringBuilder();
            // The header lists the session's properties before any entries; enums print by member
            // name, and a null string such as RunDirectory prints as nothing after the colon.
            traceBuilder.AppendLine($"SESSION STATE: {State}");
            traceBuilder.AppendLine($"DATABASE: {DatabaseName}");
            traceBuilder.AppendLine($"COMPONENT MODE: {ComponentMode}");
            traceBuilder.AppendLine($"SNAPSHOT: {SnapshotBackup}");
            traceBuilder.AppendLine($"BACKUP TYPE: {BackupType}");
            traceBuilder.AppendLine($"LOG BACKUP BEFORE SNAPSHOT: {LogBackupBeforeSnapshot}");
            traceBuilder.AppendLine($"LOG BACKUP ON BACKUP COMPLETE: {LogBackupOnBackupComplete}");
            traceBuilder.AppendLine($"LOG TRUNCATE MODE: {LogTruncateMode}");
            traceBuilder.AppendLine($"LOG BACKUP MEDIA: {BackupMedia}");
            traceBuilder.AppendLine($"DATAVOLUMES METADATA: {DataVolumesMetadata}");
            traceBuilder.AppendLine($"DATAVOLUME BACKUP: {DataVolumeBackup}");
            traceBuilder.AppendLine($"COPY BACKUP BEHAVIOUR: {CopyBackupDataVolumeBehaviour}");
            traceBuilder.AppendLine($"IGNORE COMPONENT BACKUP RESULT: {IgnoreComponentModeBackupResult}");
            traceBuilder.AppendLine($"RUN DIRECTORY: {RunDirectory}");

            foreach (var e in _sessionLog)
            {
                traceBuilder.AppendLine(e.ToString());
            }
            
            return traceBuilder.ToString();
        }

        public SessionLogOperationEntry EnterOperation(ILog log, string message, object data = null)
        {
            // CurrentOperation is read before the push, so the parent is the previous top, or a
            // fresh default entry when nothing is open; entering A then B gives A a default parent
            // and B the parent A.
            var entry = new SessionLogOperationEntry(log, CurrentOperation, message, data);
            _sessionLog.Add(entry);
            entry.AttachSession(this);
            // Pushed last, so the entry becomes CurrentOperation only after it is logged and
            // attached to this session.
            _operationStack.Push(entry);
            return entry;
        }

        /// <summary>
        /// Returns the innermost open operation without removing it.
        /// </summary>
        public SessionLogOperationEntry CurrentOperation
        {
            get
            {
                SessionLogOperationEntry result;
                if (!_operationStack.TryPeek(out result))
                {
                    // With an empty stack, each read builds a new default entry that is neither
                    // logged nor pushed, so two reads return different objects.
                    result = new SessionLogOperationEntry(null, null, "Default operation", null);
                    result.AttachSession(this);
                }
                return result;
            }
        }

        /// <summary>
        /// Closes an operation only when it is the innermost one; a call out of nesting order
        /// leaves the stack unchanged.
        /// </summary>
        public void LeaveOperation(SessionLogOperationEntry operation)
        {
            // After entering A then B, leaving A does nothing because B is on top; leaving B pops
            // it, and leaving A again then pops A.
            if (CurrentOperation == operation)
            {
                _operationStack.TryPop(out operation);
            }
        }

        /// <summary>
        /// Adds a plain entry to the trace without touching the stack, so CurrentOperation stays
        /// the same.
        /// </summary>
        public void AddLogEntry(SessionLogEntry entry)
        {
            _sessionLog.Add(entry);
        }

        public string RunDirectory { get; set; }

        public bool IgnoreComponentModeBackupResult { get; set; }
    }    
}
