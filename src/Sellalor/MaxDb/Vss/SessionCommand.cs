/*
 * Base for commands tied to a session, adding a Guid SessionId that stays Guid.Empty until it is
 * assigned.
 */
using System;

namespace Sellalor.MaxDb.Vss
{
    public abstract class SessionCommand : WriterCommand
    {
        private Guid sessionId;

        protected SessionCommand()
        {
        }

        public Guid SessionId
        {
            get { return sessionId; }
            set { sessionId = value; }
        }
    }
}
