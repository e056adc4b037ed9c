using System;
using System.Collections.Generic;
using Sellalor.MaxDb.Vss;

/// <summary>
/// Keeps the restore sessions, in the same way VssBackupSessionManager keeps the backup sessions.
/// </summary>
internal sealed class VssRestoreSessionManager : IVssRestoreSessionManager
{
    private readonly Dictionary<Guid, VssRestoreSession> sessions = new Dictionary<Guid, VssRestoreSession>();

    public IVssRestoreSession CreateSession(Guid sessionId)
    {
        var session = new VssRestoreSession();
        sessions.Add(sessionId, session);

        return session;
    }

    public IVssRestoreSession GetSession(Guid sessionId)
    {
        return sessions.ContainsKey(sessionId) ? sessions[sessionId] : null;
    }

    public void RemoveSession(Guid sessionId)
    {
        sessions.Remove(sessionId);
    }
}
