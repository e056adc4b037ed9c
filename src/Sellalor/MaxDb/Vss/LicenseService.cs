/*
 * Loads, decodes and checks licenses for each database. GetLicense reads a plain key=value .lic
 * file from the database's data folder, and GetLicenseFromFile decodes a JSON file whose lic field
 * holds XOR-masked base64 bytes. ValidateLicense posts a checksum of the license fields, the
 * instance key and the server's clock time to the license server. It then verifies the signed XML
 * reply before mapping it to a LicenseState.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;

namespace Sellalor.MaxDb.Vss
{
    public partial class LicenseService : ILicenseService
    {
        private readonly IFileSystemService fileSystemService;

        public LicenseService(IFileSystemService fileSystemService)
        {
            this.fileSystemService = fileSystemService;
        }

        /// <summary>
        /// Throws KeyNotFoundException when the license has no GUID, which includes the case where
        /// no .lic file exists and Empty is returned.
        /// </summary>
        public string GetInstanceKey(string databaseName)
        {
            var licenseData = GetLicense(databaseName);
            return licenseData.InstanceKey;
        }

        public License GetLicense(string databaseName)
        {
            // Builds the same folder path as FileSystemService.GetDataPath but does not create it.
            // Existence is checked through the injected service, while the read uses File
            // directly.
            var databaseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Sellalor\MaxBackVSSWriter\data\", databaseName);
            var licenseFileName = Path.Combine(databaseFolder, databaseName + ".lic");
            if (!fileSystemService.FileExists(licenseFileName))
            {
                return License.Empty;
            }

            var licenseData = File.ReadAllText(licenseFileName);
            return new License(licenseData);
        }


        /// <summary>
        /// Expects the JSON form; it throws if the file is missing or its lic field is missing or
        /// not valid base64.
        /// </summary>
        public License GetLicenseFromFile(string fileName)
        {
            var xmlData = File.ReadAllText(fileName);
            var licenseData = ExtractLicenseData(xmlData);
            var license = new License(licenseData);
            return license;
        }

        /// <summary>
        /// Returns DateTime.MinValue when the server cannot be reached, because GetHttpDate
        /// swallows every error.
        /// </summary>
        private DateTime GetServerTime()
        {
            var uri = LicenseServerAddress;
            return GetHttpDate(uri.ToString());
        }

        public LicenseState ValidateLicense(License license, string databaseName)
        {
            // The checksum covers these fields, separated by newlines, in this fixed order;
            // changing the order, key names or separators changes the hash. A missing field makes
            // its getter throw before anything is sent.
            var licenseVbs = "KEYNAME=" + databaseName +
                             "\nAKEY=" + license.ActivationKey +
                             "\nPVERS=" + license.Version +
                             "\nID=" + license.Identifier +
                             "\nPRODUCT=" + license.Edition;

            var hash = ComputeSha1(licenseVbs);
            // The instance key is URL-escaped, while the hex checksum needs no escaping. If the
            // server time could not be read, the DateTime.MinValue time 00010101T000000 is sent.
            var @params = "key=" + Uri.EscapeDataString(license.InstanceKey) + "&NOWTS=" +
                          this.GetServerTime().ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture) + "&checksum=" + hash;
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(LicenseServerAddress, "license.php"));
            request.Content = new StringContent(@params);
            // StringContent defaults to text/plain, so the form content type is set explicitly.
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
            var client = new HttpClient();
            var task = client.SendAsync(request);
            // Blocks for at most 30 seconds. Other send failures surface from Wait as
            // AggregateException.
            if (!task.Wait(TimeSpan.FromSeconds(30)))
            {
                throw new TimeoutException();
            }

            var msg = task.Result;
            // Any status other than 200 is reported as the database not being licensed, whatever
            // the cause.
            if (msg.StatusCode != System.Net.HttpStatusCode.OK)
            {
                throw new Exception($"The database {databaseName} is not licensed for this computer.");
            }

            var xmlResponse = task.Result.Content.ReadAsStringAsync().Result;
            var doc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external entities or DTDs referenced by the
            // reply.
            doc.XmlResolver = null;
            doc.LoadXml(xmlResponse);
            // The signature is checked before any value is read from the reply.
            bool signatureVerified = VerifyXmlFile(doc);
            if (!signatureVerified)
            {
                throw new CryptographicException("The signature of the license response is invalid!");
            }

            // The reply must contain /response/code; if it is missing, the Value access throws.
            var code = doc.SelectSingleNode("/response/code/text()").Value;
            // 0 is ok - 1 maintenance request is allowed with START and SEND parameter.
            if (code != "0" && code != "1")
            {
                object message = doc.SelectSingleNode("/response/message/text()").Value;
                throw new Exception(message.ToString());
            }

            var isRestricted = false;
            // The start element is optional. When it is present it must parse as a long, and only
            // the exact value below marks the license as restricted.
            var elementNode = doc.SelectSingleNode("/response/lic/start/text()");
            if (elementNode != null)
            {
                var start = long.Parse(elementNode.Value);
                // 1640995200 == 2022-01-01T00:00:00+00:00
                isRestricted = start == 1640995200;
            }

            if (isRestricted)
            {
                return LicenseState.Expired;
            }

            return LicenseState.Valid;
        }

        /// <summary>
        /// Reads the Date header of a HEAD response and converts it to local time. Any failure,
        /// including the 40-second timeout thrown inside the try, and any reply without a Date
        /// header end in DateTime.MinValue.
        /// </summary>
        private DateTime GetHttpDate(string url)
        {
            try
            {
                var httpClient = new HttpClient();
                var task = httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
                if (!task.Wait(TimeSpan.FromSeconds(40)))
                {
                    throw new TimeoutException();
                }

                var response = task.Result;
                if (response.Headers.Date != null)
                {
                    var dateTimeOffset = response.Headers.Date.Value;
                    return dateTimeOffset.LocalDateTime;
                }
            }
            catch (Exception)
            {
                // sorry, no internet connection
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Expects JSON with a lic string holding base64. Each decoded byte is XORed with 0xB and
        /// becomes one char; e.g. byte 0x4B becomes 0x40, '@'.
        /// </summary>
        private string ExtractLicenseData(string xmlData)
        {
            var jObject = JObject.Parse(xmlData);
            var lic = (string) jObject["lic"].ToString();
            var licenseData = Convert.FromBase64String(lic);
            return licenseData.Aggregate(string.Empty, (current, ch) => current + (char) (ch ^ 0xB));
        }

        /// <summary>
        /// Wraps the certificate body in PEM header and footer lines and turns literal backslash-n
        /// sequences into real line breaks.
        /// </summary>
        private static string GetCertificateValue()
        {
            return
                $"-----BEGIN CERTIFICATE-----\n{GetCertificateTextDataFromSource()}\n-----END CERTIFICATE-----\n".Replace(
                    @"\n",
                    "\n");
        }


        /// <summary>
        /// Returns the SHA-1 of the UTF-8 bytes as 40 lowercase hex characters, two per byte.
        /// </summary>
        private static string ComputeSha1(string ncoding)
        {
            using(var sha1 = new SHA1Managed())
            {
                var hash = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(ncoding));
                var builder = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    builder.Append(b.ToString("x2"));
                }
                return builder.ToString();
            }
        }
    }
}
