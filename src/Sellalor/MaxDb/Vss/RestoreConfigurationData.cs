/*
 * Holds one path string and round-trips it through JSON with Json.NET. FromJson returns null for
 * the JSON literal null and throws on malformed input.
 */
using Newtonsoft.Json;

namespace Sellalor.MaxDb.Vss
{
    public class RestoreConfigurationData
    {
        private string dataVolumeMetadataPath;

        public RestoreConfigurationData()
        {
        }

        public string DataVolumeMetadataPath
        {
            get { return dataVolumeMetadataPath; }
            set { dataVolumeMetadataPath = value; }
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static RestoreConfigurationData FromJson(string json)
        {
            return JsonConvert.DeserializeObject<RestoreConfigurationData>(json);
        }
    }
}
