/*
 * Creates, looks up and removes backup sessions keyed by a Guid session id.
 */
using System;

namespace Sellalor.MaxDb.Vss
{
    public interface IVssBackupSessionManager
    {
        IVssBackupSession CreateSession(Guid sessionId);
        IVssBackupSession GetSession(Guid sessionId);
        void RemoveSession(Guid sessionId);
    }
}
