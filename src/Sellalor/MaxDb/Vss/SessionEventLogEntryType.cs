/*
 * Severity levels for session event log entries.
 */
namespace Sellalor.MaxDb.Vss
{
    public enum SessionEventLogEntryType
    {
        Information,
        Warning,
        Error
    }
}
