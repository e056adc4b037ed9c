/*
 * Nested configuration element that holds the writer's log backup options: the media name, whether
 * to back up the log before the snapshot and when the backup completes, and how to truncate the
 * log. It implements ILogSettings, which VssWriterSection hands out through
 * IWriterSettings.LogSettings.
 */
using System.Configuration;

namespace Sellalor.MaxDb.Vss.Configuration
{
    public class WriterLogSettings : ConfigurationElement, ILogSettings
    {
        [ConfigurationProperty(PropertyMediaName)]
        public string MediaName
        {
            get { return (string)this[PropertyMediaName]; }
            set { this[PropertyMediaName] = value; }
        }


        [ConfigurationProperty(PropertyBackupBeforeSnapshot)]
        public bool BackupBeforeSnapshot
        {
            get { return (bool)this[PropertyBackupBeforeSnapshot]; }
            set { this[PropertyBackupBeforeSnapshot] = value; }
        }


        [ConfigurationProperty(PropertyBackupOnBackupComplete)]
        public bool BackupOnBackupComplete
        {
            get { return (bool)this[PropertyBackupOnBackupComplete]; }
            set { this[PropertyBackupOnBackupComplete] = value; }
        }


        [ConfigurationProperty(PropertyTruncateOnBackupComplete)]
        public LogTruncateMode TruncateOnBackupComplete
        {
            // The stored value is cast to LogTruncateMode, the type declared for this property.
            get { return (LogTruncateMode)this[PropertyTruncateOnBackupComplete]; }
            set { this[PropertyTruncateOnBackupComplete] = value; }
        }

        /// <summary>
        /// These names are keys inside the logSettings element. This mediaName is separate from the
        /// section's own mediaName attribute, because each element keeps its own property bag.
        /// </summary>
        public const string PropertyMediaName = "mediaName";
        public const string PropertyBackupBeforeSnapshot = "backupBeforeSnapshot";
        public const string PropertyBackupOnBackupComplete = "backupOnBackupComplete";
        public const string PropertyTruncateOnBackupComplete = "truncateOnBackupComplete";
    }
}
