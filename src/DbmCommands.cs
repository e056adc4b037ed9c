/// <summary>
/// Database manager commands sent by the log backup and the unmanaged restore.
/// </summary>
internal static class DbmCommands
{
    public const string GetPendingRestoreState = "dbm_configget PendingRestoreState";

    public const string SetPendingRestoreStateNone = "dbm_configset PendingRestoreState NONE";

    /// <summary>
    /// Opens the utility session the log backup runs in.
    /// </summary>
    public const string UtilConnect = "util_connect";

    /// <summary>
    /// Replies with the dotted version of the database, e.g. 7.9.10.12.
    /// </summary>
    public const string DbmVersion = "dbm_version VERSION";

    public const string RawConfigGetLogAutoOverwrite = "param_directget LogAutoOverwrite";

    public const string RawConfigSetLogAutoOverwrite = "param_directput LogAutoOverwrite ON";

    public const string RawConfigClearLogAutoOverwrite = "param_directput LogAutoOverwrite OFF";

    /// <summary>
    /// The log backup to one medium: prefix, medium name, suffix.
    /// </summary>
    public const string BackupLogMediaPrefix = "backup_start ";

    public const string BackupLogMediaSuffix = " LOG";

    public const string DataVolumeList = "param_getvolsall";

    public const string MediaList = "medium_getall";

    /// <summary>
    /// Restarts the database in admin state so the volume list can be changed.
    /// </summary>
    public const string RestartForRestore = "db_admin";
}
