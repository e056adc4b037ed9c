/*
 * Holds VSS backup sessions in memory, keyed by session id, from creation until removal.
 */
using System;
using System.Collections.Generic;
using Sellalor.MaxDb.Vss;

internal sealed class VssBackupSessionManager : IVssBackupSessionManager
{
    private readonly Dictionary<Guid, VssBackupSession> sessions = new Dictionary<Guid, VssBackupSession>();

    public IVssBackupSession CreateSession(Guid sessionId)
    {
        var session = new VssBackupSession();
        // Add throws on a duplicate session id.
        sessions.Add(sessionId, session);

        return session;
    }

    public IVssBackupSession GetSession(Guid sessionId)
    {
        // An unknown id yields null rather than an exception.
        return sessions.ContainsKey(sessionId) ? sessions[sessionId] : null;
    }

    public void RemoveSession(Guid sessionId)
    {
        // The indexer throws for an unknown id. A set controller is disposed before the entry is
        // dropped.
        sessions[sessionId]
            .ExternalBackupController?.Dispose();
        sessions.Remove(sessionId);
    }
}
