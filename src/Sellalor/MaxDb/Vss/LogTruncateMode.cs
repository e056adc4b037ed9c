/*
 * When logs are truncated after a backup; the values are explicit, so reordering the members keeps
 * the stored numbers.
 */
namespace Sellalor.MaxDb.Vss
{
    public enum LogTruncateMode
    {
        Disabled = 0,
        FullBackup = 1,
        Always = 2
    }
}
