/*
 * Writer settings: mode, media, auto recovery, JDBC use, copy-backup handling and log settings;
 * LogSettings has a getter only.
 */
namespace Sellalor.MaxDb.Vss
{
    public interface IWriterSettings
    {
        VssWriterMode Mode { get; set; }
        string MediaName { get; set; }
        bool EnableAutoRecovery { get; set; }
        bool UseJdbcDriver { get; set; }
        CopyBackupDataVolumeBehaviour CopyBackupDataVolumeBehaviour { get; set; }
        bool IgnoreComponentModeBackupResult { get; set; }
        ILogSettings LogSettings { get; }
    }
}
