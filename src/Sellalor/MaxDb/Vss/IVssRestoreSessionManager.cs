/*
 * Creates, looks up and removes restore sessions keyed by a Guid session id.
 */
using System;

namespace Sellalor.MaxDb.Vss
{
    public interface IVssRestoreSessionManager
    {
        IVssRestoreSession CreateSession(Guid sessionId);
        IVssRestoreSession GetSession(Guid sessionId);
        void RemoveSession(Guid sessionId);
    }
}
