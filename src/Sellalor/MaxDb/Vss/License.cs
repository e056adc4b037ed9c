/*
 * Holds license properties parsed from key=value text, one pair per line with surrounding double
 * quotes stripped. Each property has a typed accessor paired with a Has check.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;

namespace Sellalor.MaxDb.Vss
{
    public class License
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public License(string licenseData)
        {
            // Null or blank data yields a license with no properties, which is how Empty is built.
            if (string.IsNullOrWhiteSpace(licenseData))
            {
                return;
            }

            foreach (var line in licenseData.Split('\n'))
            {
                // Lines that do not split into exactly two parts, such as blank lines or values
                // that contain '=', are dropped; e.g. "PRODUCT"="X" gives key PRODUCT and value X.
                // A repeated key makes Add throw ArgumentException.
                var kvp = line.Split('=');
                if (kvp.Length == 2)
                {
                    var key = kvp[0].Trim('"');
                    var value = kvp[1].Trim('"');
                    properties.Add(key, value);
                }
            }
        }

        private static readonly License empty = new License(null);
        public static License Empty => empty;


        public IReadOnlyDictionary<string, string> Properties => properties;

        /// <summary>
        /// Each value getter throws KeyNotFoundException when its key is absent, so check the
        /// matching Has property first.
        /// </summary>
        public string InstanceKey => properties["GUID"];
        public bool HasInstanceKey => properties.ContainsKey("GUID");

        /// <summary>
        /// Expects exactly 14 digits in year, month, day, hour, minute, second order; any other
        /// form makes ParseExact throw FormatException.
        /// </summary>
        public DateTime ExpirationDate => DateTime.ParseExact(properties["GUID_START"], "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        public bool HasExpirationDate => properties.ContainsKey("GUID_START");

        public string Edition => properties["PRODUCT"];
        public bool HasEdition => properties.ContainsKey("PRODUCT");

        public string ActivationKey => properties["AKEY"];
        public bool HasActivationKey => properties.ContainsKey("AKEY");

        public string Identifier => properties["ID"];
        public bool HasIdentifier => properties.ContainsKey("ID");

        public bool HasVersion => properties.ContainsKey("PVERS");
        public string Version => properties["PVERS"];
    }
}
