using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Common.Logging;
using Common.Logging.Simple;
using Sellalor.MaxDb.Vss;
using Stubs.LicenseServer;
using Xunit;

namespace Backend.Tests
{
    public class WriterModelTests
    {
        private const string LicenceText = "GUID=\"4711-abcd\"\nGUID_START=\"20300101120000\"\nPRODUCT=\"Enterprise\"\nAKEY=\"AK-1\"\nID=\"17\"\nPVERS=\"7.9\"";

        private sealed class Config : IWriterConfigurationService, IWriterSettings
        {
            public System.Configuration.Configuration GetConfiguration() => null;
            public string DatabaseName => "DSTDB";
            public Credentials WriterCredentials => null;
            public IWriterSettings Settings => this;
            public IEnumerable<string> GetDatabaseInstallationsWithClients() => new string[0];
            public VssWriterMode Mode { get; set; }
            public string MediaName { get; set; } = "SNAPMEDIUM";
            public bool EnableAutoRecovery { get; set; }
            public bool UseJdbcDriver { get; set; }
            public CopyBackupDataVolumeBehaviour CopyBackupDataVolumeBehaviour { get; set; }
            public bool IgnoreComponentModeBackupResult { get; set; }
            public ILogSettings LogSettings => null;
        }

        private static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "wmt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static byte[] Der(byte tag, params byte[][] parts)
        {
            var body = parts.SelectMany(p => p).ToArray();
            // DER length: the short form below 128 bytes, else 0x82 and two bytes. That caps a
            // part at 65535 bytes.
            var length = body.Length < 128 ? new[] { (byte)body.Length } : new byte[] { 0x82, (byte)(body.Length >> 8), (byte)body.Length };
            return new[] { tag }.Concat(length).Concat(body).ToArray();
        }

        /// <summary>
        /// DER integers are signed, so a leading 0 keeps a value with its top bit set positive.
        /// </summary>
        private static byte[] DerInteger(byte[] value) => Der(2, value[0] >= 0x80 ? new byte[] { 0 } : new byte[0], value);

        /// <summary>A self-signed RSA certificate written out in DER (no certificate builder runs under Mono).</summary>
        private static X509Certificate2 MakeCertificate(RSA rsa)
        {
            var key = rsa.ExportParameters(false);
            // X.509 requires this algorithm block to match in the signed part and in the outer
            // certificate, which is why one value is used twice.
            var algorithm = Der(0x30, new byte[] { 6, 9, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 1, 1, 0x0B, 5, 0 });
            var name = Der(0x30, Der(0x31, Der(0x30, new byte[] { 6, 3, 0x55, 4, 3 }, Der(0x0C, Encoding.UTF8.GetBytes("WriterModelTests")))));
            // UTCTime takes a two-digit year in UTC and ends in Z.
            Func<DateTime, byte[]> time = d => Der(0x17, Encoding.ASCII.GetBytes(d.ToUniversalTime().ToString("yyMMddHHmmss") + "Z"));
            var publicKey = Der(0x30, Der(0x30, new byte[] { 6, 9, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 1, 1, 1, 5, 0 }),
                Der(3, new byte[] { 0 }, Der(0x30, DerInteger(key.Modulus), DerInteger(key.Exponent))));
            // A version field [0] holding 2 marks an X.509 v3 certificate. Issuer and subject
            // share one name, so the certificate is self-signed.
            var tbs = Der(0x30, Der(0xA0, DerInteger(new byte[] { 2 })), DerInteger(new byte[] { 0x47, 0x11 }), algorithm, name,
                Der(0x30, time(DateTime.Now.AddDays(-1)), time(DateTime.Now.AddDays(1))), name, publicKey);
            var signature = rsa.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return new X509Certificate2(Der(0x30, tbs, algorithm, Der(3, new byte[] { 0 }, signature)));
        }

        [Fact]
        public void CredentialsAreSavedEncryptedForTheCertificateAndReadBack()
        {
            var dir = TempDir();
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                var certificate = MakeCertificate(rsa);
                var password = new SecureString();
                foreach (var ch in "s3cret!")
                {
                    password.AppendChar(ch);
                }

                var serializer = new CredentialsSerializer(dir);
                serializer.Serialize(new Credentials { Username = "CONTROL", Password = password }, certificate);

                var file = Path.Combine(dir, "Credentials.xml");
                var text = File.ReadAllText(file);
                // Neither the user name nor the password may appear in clear in the file.
                Assert.DoesNotContain("CONTROL", text);
                Assert.DoesNotContain("s3cret!", text);
                // Only the certificate's private key opens it: this process holds none in its key store.
                Assert.ThrowsAny<CryptographicException>(() => serializer.Deserialize());

                // Decrypting takes the key the file names; Mono's key store cannot hand it to EncryptedXml
                // (its X509Store.Close empties the collection EncryptedXml searches), so the test opens it.
                var doc = new XmlDocument();
                doc.Load(file);
                var data = new EncryptedData();
                data.LoadXml(doc.DocumentElement);
                var encryptedKey = data.KeyInfo.Cast<KeyInfoClause>().OfType<KeyInfoEncryptedKey>().Single().EncryptedKey;
                var named = encryptedKey.KeyInfo.Cast<KeyInfoClause>().OfType<KeyInfoX509Data>().Single().Certificates[0];
                Assert.Equal(certificate.Thumbprint, ((X509Certificate2)named).Thumbprint);
                var xml = new EncryptedXml(doc);
                // The false argument means no OAEP, so the session key is unwrapped with PKCS#1
                // v1.5 padding.
                using (var aes = new RijndaelManaged { Key = EncryptedXml.DecryptKey(encryptedKey.CipherData.CipherValue, rsa, false) })
                {
                    xml.ReplaceData(doc.DocumentElement, xml.DecryptData(data, aes));
                }

                // The decrypted document is written back so that Deserialize reads plain XML.
                doc.Save(file);
                var back = serializer.Deserialize();
                Assert.Equal("CONTROL", back.Username);
                // The password comes back as a read-only SecureString.
                Assert.True(back.Password.IsReadOnly());
                Assert.Equal("s3cret!", back.ExportedUnsecuredSettings().Password);
            }

            Directory.Delete(dir, true);
        }

        [Fact]
        public void VolumeMetadataJsonTakesTheOldSnapshotFieldAndFallsBackToTheConfiguration()
        {
            var config = new Config();
            var old = DataVolumesBackupMetaData.FromJson(
                "{\"Snapshot\":true,\"Volumes\":[{\"Number\":1,\"Type\":\"D\",\"Size\":4096,\"Path\":\"sapdata/DISKD0001\"}]}", config);
            // Old files carry a Snapshot field that sets SnapshotBackup. The missing media and
            // database names come from the configuration.
            Assert.True(old.Options.SnapshotBackup);
            Assert.Equal("SNAPMEDIUM", old.Options.MediaName);
            Assert.Equal("DSTDB", old.DatabaseName);
            Assert.Equal('D', old.Volumes[0].Type);
            Assert.Equal(4096u, old.Volumes[0].Size);

            var saved = new DataVolumesBackupMetaData { DatabaseName = "SRCDB", Options = { MediaName = "OWN" }, Volumes = old.Volumes };
            var back = DataVolumesBackupMetaData.FromJson(saved.ToJson(), config);
            // After a round trip, values present in the file win over the configuration.
            Assert.False(back.Options.SnapshotBackup);
            Assert.Equal("OWN", back.Options.MediaName);
            Assert.Equal("SRCDB", back.DatabaseName);
            Assert.Equal("sapdata/DISKD0001", back.Volumes.Single().Path);

            var restore = RestoreConfigurationData.FromJson(new RestoreConfigurationData { DataVolumeMetadataPath = @"C:\meta\volumes.json" }.ToJson());
            Assert.Equal(@"C:\meta\volumes.json", restore.DataVolumeMetadataPath);
        }

        [Fact]
        public void MediaListYieldsLogMediaWithPathsTakenAgainstTheRunDirectory()
        {
            var capture = new CapturingLoggerFactoryAdapter();
            var list = "DataSave\t/backup/data\tPATH\tDATA\n" +
                       "LogSave\tlog/LogSave.bak\tPATH\tLOG\t0\t8\tNO\n" +
                       "BrokenLOG\n" +
                       "AutoSave\t/backup/auto.log\tPATH\tAUTOLOG\n";
            var media = DbParsing.ParseMediaList(list, "/run/DB1", capture.GetLogger("media")).ToList();
            // DataSave is not a log medium, and BrokenLOG has too few fields. Only BrokenLOG is
            // logged as an error.
            Assert.Equal(new[] { "LogSave", "AutoSave" }, media.Select(m => m.Media));
            // A relative path is joined to the run directory, then split into folder and file
            // name.
            Assert.Equal("/run/DB1/log", media[0].FilePath);
            Assert.Equal("LogSave.bak", media[0].FileName);
            // LOG media are not autolog and AUTOLOG media are.
            Assert.False(media[0].Autolog);
            Assert.Equal("/backup", media[1].FilePath);
            Assert.True(media[1].Autolog);
            Assert.Single(capture.LoggerEvents, e => e.Level == LogLevel.Error);
        }

        [Fact]
        public void FileSystemServiceMovesFilesAndRemovesTheFoldersItEmptied()
        {
            var fs = new FileSystemService();
            var root = TempDir();
            var source = Path.Combine(root, "run", "sapdata", "d1", "DISKD0001");
            var target = Path.Combine(root, "restored", "data", "DISKD0001");
            Directory.CreateDirectory(Path.GetDirectoryName(source));
            File.WriteAllText(Path.Combine(root, "run", "keep.txt"), "x");
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                var certificate = MakeCertificate(rsa);
                // Certificate bytes serve as file content, so the file read back can be checked by
                // hash.
                fs.WriteAllBytes(source, certificate.RawData);
                fs.MoveFile(source, target);
                Assert.Equal(certificate.GetCertHashString(), fs.ReadCertifcateFile(target).GetCertHashString());
            }

            // The move removes d1 and sapdata once they are empty, but keeps run because it still
            // holds keep.txt.
            Assert.False(Directory.Exists(Path.Combine(root, "run", "sapdata")));
            Assert.True(Directory.Exists(Path.Combine(root, "run")));
            Assert.Equal(new[] { target }, fs.GetFiles(Path.GetDirectoryName(target), "DISK*"));
            // A missing folder yields no files rather than an exception.
            Assert.Empty(fs.GetFiles(Path.Combine(root, "missing"), "*"));
            Assert.True(fs.IsLocalPath(target));
            fs.FileDelete(target);
            Assert.False(fs.FileExists(target));
            Directory.Delete(root, true);
        }

        [Fact]
        public void LicenceIsReadFromTheDatabaseDataFolderAndFromALicenceExport()
        {
            var service = new LicenseService(new FileSystemService());
            // A random database name keeps runs from sharing a licence file.
            var database = "WMT" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            var vendorFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Sellalor");
            var vendorFolderExisted = Directory.Exists(vendorFolder);
            // Before any file is written, the database has no instance key.
            Assert.False(service.GetLicense(database).HasInstanceKey);
            var folder = new FileSystemService().GetDataPath(database);
            try
            {
                File.WriteAllText(Path.Combine(folder, database + ".lic"), LicenceText);
                Assert.Equal("4711-abcd", service.GetInstanceKey(database));
                Assert.Equal("Enterprise", service.GetLicense(database).Edition);

                var export = Path.Combine(folder, "export.json");
                // The export holds the licence text with each byte XORed with 0x0B, Base64-encoded
                // inside JSON.
                var scrambled = LicenceText.Select(ch => (byte)(ch ^ 0xB)).ToArray();
                File.WriteAllText(export, "{\"lic\":\"" + Convert.ToBase64String(scrambled) + "\"}");
                var license = service.GetLicenseFromFile(export);
                Assert.Equal("4711-abcd", license.InstanceKey);
                // GUID_START in yyyyMMddHHmmss form becomes the expiration date.
                Assert.Equal(new DateTime(2030, 1, 1, 12, 0, 0), license.ExpirationDate);
                Assert.Equal("AK-1", license.ActivationKey);
                Assert.Equal("7.9", license.Version);
            }
            finally
            {
                // The vendor folder is removed only if this test created it; otherwise only the
                // database folder goes.
                Directory.Delete(vendorFolderExisted ? folder : vendorFolder, true);
            }
        }

        [Fact]
        public void ValidationAsksTheLicenceServerSetAndIsRefused()
        {
            using (var server = new LicenseServerStandIn())
            {
                server.Start();
                var service = new LicenseService(new FileSystemService()) { LicenseServerAddress = server.Address };
                // The server's answer does not pass the signature check, so validation ends in
                // CryptographicException.
                var error = Assert.Throws<CryptographicException>(() => service.ValidateLicense(new License(LicenceText), "DB1"));
                Assert.Contains("signature", error.Message);

                // The request body is form-encoded key=value pairs joined by &.
                var fields = server.Requests.Single().Split('&').Select(p => p.Split('='))
                    .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
                Assert.Equal("4711-abcd", fields["key"]);
                // The time comes from the server's Date header; without an answer it would be DateTime.MinValue.
                Assert.NotEqual("00010101T000000", fields["NOWTS"]);
                using (var sha1 = SHA1.Create())
                {
                    // The checksum is SHA-1 hex over these lines in this order. KEYNAME is the
                    // database name passed in, not the GUID.
                    var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes("KEYNAME=DB1\nAKEY=AK-1\nPVERS=7.9\nID=17\nPRODUCT=Enterprise"));
                    Assert.Equal(string.Concat(hash.Select(b => b.ToString("x2"))), fields["checksum"]);
                }
            }
        }

        [Fact]
        public void SessionNestsOperationsAndTracesThemIndented()
        {
            var capture = new CapturingLoggerFactoryAdapter();
            var log = capture.GetLogger("session");
            var session = new VssBackupSession { DatabaseName = "DB1", State = VssBackupSessionState.Prepared };
            // With nothing entered, the current operation is a default one.
            Assert.Equal("Default operation", session.CurrentOperation.Message);
            using (var outer = session.EnterOperation(log, "Prepare"))
            {
                var inner = session.EnterOperation(log, "Read volumes");
                Assert.Same(outer, inner.Parent);
                inner.AddWarning("volume {0} missing", 2);
                // Leaving the outer operation while the inner one still runs keeps the inner one
                // current.
                session.LeaveOperation(outer);
                Assert.Same(inner, session.CurrentOperation);
                inner.Dispose();
                Assert.False(inner.Running);
                // Disposing the inner operation makes its parent current again.
                Assert.Same(outer, session.CurrentOperation);
            }

            Assert.Equal("Default operation", session.CurrentOperation.Message);
            var lines = session.TraceToLog().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Contains("SESSION STATE: Prepared", lines);
            Assert.Contains("DATABASE: DB1", lines);
            // The entries start after 14 header lines.
            var entries = lines.Skip(14).ToArray();
            Assert.Equal(3, entries.Length);
            Assert.StartsWith("Prepare ", entries[0]);
            Assert.Contains(" - ", entries[0]);
            // Each nesting level indents three more spaces, and a warning sits one level below its
            // operation.
            Assert.StartsWith("   Read volumes ", entries[1]);
            // The warning is traced with its format unfilled but logged filled in.
            Assert.Equal("      [Warning] volume {0} missing", entries[2]);
            Assert.Contains(capture.LoggerEvents, e => e.Level == LogLevel.Warn && e.RenderedMessage == "volume 2 missing");
            Assert.Equal(4, capture.LoggerEvents.Count(e => e.Level == LogLevel.Info));
        }

        [Fact]
        public void ConfigLockRunsOneActionAtATime()
        {
            var name = InterprocessCommunication.ConfigMutexPrefix + Guid.NewGuid().ToString("N");
            var order = new List<string>();
            var inside = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var first = Task.Run(() => InterprocessCommunication.MutexSynchronize(name, () =>
            {
                inside.Set();
                release.Wait();
                lock (order) order.Add("first");
            }));
            inside.Wait();
            var second = Task.Run(() => InterprocessCommunication.MutexSynchronize(name, () => { lock (order) order.Add("second"); }));
            // This gives the second task time to run. Without the mutex it would add to the list
            // while the first still waits.
            Thread.Sleep(300);
            lock (order) Assert.Empty(order);
            release.Set();
            // MutexSynchronize returns true once its action has run.
            Assert.True(first.Result);
            Assert.True(second.Result);
            Assert.Equal(new[] { "first", "second" }, order);
        }

        [Fact]
        public async Task ActionWithTimeoutPassesOnTheOutcomeOrTimesOut()
        {
            var ran = false;
            await ActionWithTimeout.RunAsync(TimeSpan.FromSeconds(10), async () => { await Task.Delay(10); ran = true; });
            Assert.True(ran);

            var failure = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                ActionWithTimeout.RunAsync(TimeSpan.FromSeconds(10), "mount", async () => { await Task.Yield(); throw new InvalidOperationException("dbm error"); }));
            Assert.Equal("dbm error", failure.Message);

            var timeout = await Assert.ThrowsAsync<TimeoutException>(() =>
                ActionWithTimeout.RunAsync(TimeSpan.FromMilliseconds(100), "register snapshot", () => Task.Delay(5000)));
            // On timeout, the description becomes the exception message.
            Assert.Equal("register snapshot", timeout.Message);

            // The synchronous Run wraps the timeout in an AggregateException, and its message
            // gives the limit in seconds.
            var wrapped = Assert.Throws<AggregateException>(() => ActionWithTimeout.Run(TimeSpan.FromSeconds(1), () => Thread.Sleep(3000)));
            Assert.Equal("A timeout of 1 sec occured", wrapped.InnerException.Message);
        }
    }
}
