/*
 * Maps the writer's configuration section onto typed properties and exposes them through
 * IWriterSettings. Each property reads and writes the section's property bag under one of the
 * constant attribute names at the bottom, casting to the property's declared type. The log options
 * live in a nested logSettings element. The static Get field reads this section out of a given
 * Configuration, and WriterSettingsProviderByConfiguration relies on it.
 */
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using WAS.MaxDb.Configuration;

namespace Sellalor.MaxDb.Vss.Configuration
{
    public class VssWriterSection : ConfigurationSection, IWriterSettings
    {
        [ConfigurationProperty(PropertyMode)]
        public VssWriterMode Mode
        {
            get { return (VssWriterMode)this[PropertyMode]; }
            set { this[PropertyMode] = value; }
        }


        [ConfigurationProperty(PropertyUseJdbcDriver)]
        public bool UseJdbcDriver
        {
            get { return (bool)this[PropertyUseJdbcDriver]; }
            set { this[PropertyUseJdbcDriver] = value; }
        }


        [ConfigurationProperty(PropertyMediaName)]
        public string MediaName
        {
            get { return (string)this[PropertyMediaName]; }
            set { this[PropertyMediaName] = value; }
        }


        [ConfigurationProperty(PropertyEnableAutorecovery)]
        public bool EnableAutoRecovery
        {
            get { return (bool)this[PropertyEnableAutorecovery]; }
            set { this[PropertyEnableAutorecovery] = value; }
        }


        [ConfigurationProperty(PropertyCopyBackupBehaviour)]
        public CopyBackupDataVolumeBehaviour CopyBackupDataVolumeBehaviour
        {
            // The key in the config file is copyDataVolumeBehaviour, so it does not follow the
            // property name or the constant's name.
            get { return (CopyBackupDataVolumeBehaviour)this[PropertyCopyBackupBehaviour]; }
            set { this[PropertyCopyBackupBehaviour] = value; }
        }


        [ConfigurationProperty(PropertyIgnoreComponentModeBackupResult)]
        public bool IgnoreComponentModeBackupResult
        {
            get { return (bool)this[PropertyIgnoreComponentModeBackupResult]; }
            set { this[PropertyIgnoreComponentModeBackupResult] = value; }
        }


        [ConfigurationProperty(PropertyLogSettings)]
        public WriterLogSettings LogSettings
        {
            get
            {
                // Returns the nested element that the configuration system builds for the
                // logSettings attribute, typed as the concrete WriterLogSettings.
                return (WriterLogSettings)this[PropertyLogSettings];
            }
            set { this[PropertyLogSettings] = value; }
        }

        /// <summary>
        /// The explicit implementation lets IWriterSettings expose ILogSettings while the public
        /// property keeps the concrete element type that the ConfigurationProperty attribute binds
        /// to.
        /// </summary>
        ILogSettings IWriterSettings.LogSettings { get { return LogSettings; } }

        /// <summary>
        /// A single shared getter, built with the two names that locate this section, serves every
        /// caller that needs the section from a Configuration.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "No need to fix this")]
        public static MaxDbConfigurationSectionGetter<VssWriterSection> Get =
            new MaxDbConfigurationSectionGetter<VssWriterSection>("was.maxdb", "vssWriter");

        /// <summary>
        /// These are the attribute names as written in the config file. Renaming one stops existing
        /// files from matching it, and the keys are compared case-sensitively, so
        /// enableAutorecovery must keep its lowercase r.
        /// </summary>
        public const string PropertyMode = "mode";
        public const string PropertyUseJdbcDriver = "useJdbcDriver";
        public const string PropertyMediaName = "mediaName";
        public const string PropertyEnableAutorecovery = "enableAutorecovery";
        public const string PropertyCopyBackupBehaviour = "copyDataVolumeBehaviour";
        public const string PropertyIgnoreComponentModeBackupResult = "ignoreComponentModeBackupResult";
        public const string PropertyLogSettings = "logSettings";
    }
}
