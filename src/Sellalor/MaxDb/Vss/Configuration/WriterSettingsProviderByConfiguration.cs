/*
 * Supplies the writer settings and the MaxDB connection settings by reading two sections from the
 * one Configuration object given at construction. SaveSettings writes that object back to its
 * file.
 */
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using Sellalor.MaxDb.Dbm.Configuration;

namespace Sellalor.MaxDb.Vss.Configuration
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "No need to fix this")]
    public class WriterSettingsProviderByConfiguration : IWriterSettingsProvider
    {
        private readonly System.Configuration.Configuration _configuration;

        public WriterSettingsProviderByConfiguration(System.Configuration.Configuration configuration)
        {
            _configuration = configuration;
        }

        public IWriterSettings GetSettings()
        {
            return VssWriterSection.Get.Section(_configuration);
        }

        public DbmConnectorSection GetMaxDbSettings()
        {
            return DbmConnectorSection.Get.Section(_configuration);
        }

        public void SaveSettings()
        {
            // ReSharper disable once PossiblyMistakenUseOfParamsMethod
            _configuration.Save(ConfigurationSaveMode.Minimal);
        }
    }
}
