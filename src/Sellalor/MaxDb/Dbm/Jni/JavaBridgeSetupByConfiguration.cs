using Sellalor.MaxDb.Dbm.Configuration;

namespace Sellalor.MaxDb.Dbm.Jni
{
    /// <summary>
    /// Java bridge setup from the DBM connector section: the client library found by its client
    /// lookup (null when none is found) and the Java home.
    /// </summary>
    public class JavaBridgeSetupByConfiguration
    {
        public JavaBridgeSetupByConfiguration(System.Configuration.Configuration configuration)
        {
            var connector = DbmConnectorSection.Get.Section(configuration);
            DbClientPath = connector?.ClientLookup.FindClientPath();
            JavaHome = connector?.JavaHome;
        }

        public string DbClientPath { get; }

        public string JavaHome { get; }
    }
}
