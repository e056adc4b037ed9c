using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;

namespace Sellalor.MaxDb.Vss
{
    public partial class LicenseService
    {
        /// <summary>
        /// Base address of the licence server (appSettings "LicenseServerAddress", else the server's own);
        /// the server time is asked here and license.php below it.
        /// </summary>
        public Uri LicenseServerAddress { get; set; } =
            new Uri(ConfigurationManager.AppSettings["LicenseServerAddress"] ?? "http://licensing.example/lic/");

        /// <summary>
        /// The licence server's signing certificate (its base64 text) as shipped inside this assembly;
        /// null when the assembly carries none.
        /// </summary>
        private static string GetCertificateTextDataFromSource()
        {
            using (var stream = typeof(LicenseService).Assembly.GetManifestResourceStream(typeof(LicenseService), "LicenseServer.cer"))
            {
                if (stream == null)
                {
                    return null;
                }

                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd().Trim();
                }
            }
        }

        /// <summary>
        /// True only when the response carries one XML signature made with the licence server's
        /// certificate; without that certificate no response is trusted.
        /// </summary>
        private static bool VerifyXmlFile(XmlDocument doc)
        {
            var signatures = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (GetCertificateTextDataFromSource() == null || signatures.Count != 1)
            {
                return false;
            }

            var certificate = new X509Certificate2(Encoding.ASCII.GetBytes(GetCertificateValue()));
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml((XmlElement)signatures[0]);
            return signedXml.CheckSignature(certificate, true);
        }
    }
}
