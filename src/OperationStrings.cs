/// <summary>
/// Names of the session operations and their log texts.
/// </summary>
internal static class OperationStrings
{
    public const string BackupLogVolumes = "Backup log volumes";

    /// <summary>
    /// Prefix and suffix enclose the media name, e.g. "Backup log to media 'VssLog'".
    /// </summary>
    public const string BackupLogMediaPrefix = "Backup log to media '";

    public const string BackupLogMediaSuffix = "'";

    public const string BackupLogAutolog = "Media is an autolog media, checking whether LogAutoOverwrite is needed";

    public const string BackupLogAutoOverwrite = "Switching on LogAutoOverwrite for the log backup";

    public const string BackupLogAutoOverwriteUnnecessaryFormat = "Version {0} needs no LogAutoOverwrite for the log backup";

    public const string BackupLogCompletingAutolog = "Switching off LogAutoOverwrite after the log backup";
}
