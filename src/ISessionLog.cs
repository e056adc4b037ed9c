/*
 * Receives closed operations and new log entries for a session's trace; VssBackupSession
 * implements it.
 */
using Sellalor.MaxDb.Vss;

internal interface ISessionLog
{
    void LeaveOperation(SessionLogOperationEntry operation);

    void AddLogEntry(SessionLogEntry entry);
}
