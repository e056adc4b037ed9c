/*
 * Stores Credentials as a Credentials.xml file in the folder given to the constructor, encrypted
 * with XML Encryption for an X509 certificate. Serialize turns the credentials into plain
 * settings, writes them as XML into memory, loads that into an XmlDocument, and replaces the root
 * element with its encrypted form before saving. Deserialize reverses this: it loads the file,
 * decrypts the document in place, and reads the settings back into a new Credentials. Decryption
 * needs the private key matching the certificate used when saving.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
namespace Sellalor.MaxDb.Vss
{
  public class CredentialsSerializer
  {
    private readonly string folderPath;
    public CredentialsSerializer (string path)
    {
      folderPath = path;
    }
    public void Serialize (Credentials credentials, X509Certificate2 certificate)
    {
      var settings = credentials.ExportedUnsecuredSettings ();
      var serializer = new XmlSerializer (typeof (UnsecureCredentialsSettings));
      var ns = new XmlSerializerNamespaces ();
      // Mapping the empty prefix to the empty namespace keeps XmlSerializer from adding its
      // default xsi and xsd declarations.
      ns.Add (string.Empty, string.Empty);
      using (MemoryStream ms = new MemoryStream ())
      {
        using (System.Xml.XmlTextWriter xtw = new System.Xml.XmlTextWriter (ms, Encoding.UTF8))
        {
          serializer.Serialize (xtw, settings, ns);
          // Rewinding lets Load read the just-written XML from the start.
          ms.Seek (0, SeekOrigin.Begin);
          XmlDocument xDoc = new XmlDocument ();
          xDoc.Load (ms);
          EncryptedXml encXml = new EncryptedXml (xDoc);
          XmlElement rootElement = xDoc.DocumentElement;
          EncryptedData encData = encXml.Encrypt (rootElement, certificate);
          // Passing false replaces the whole root element, not just its content, so the saved
          // document is a single EncryptedData element.
          EncryptedXml.ReplaceElement (rootElement, encData, false);
          // Save overwrites any existing Credentials.xml in the folder.
          xDoc.Save (Path.Combine (folderPath, "Credentials.xml"));
        }
      }
    }
    public Credentials Deserialize ()
    {
      var credentials = new Credentials ();
      var file = Path.Combine (folderPath, "Credentials.xml");
      XmlDocument xDoc = new XmlDocument ();
      xDoc.Load (file);
      EncryptedXml encXml = new EncryptedXml (xDoc);
      encXml.DecryptDocument ();
      var serializer = new XmlSerializer (typeof (UnsecureCredentialsSettings));
      var ns = new XmlSerializerNamespaces ();
      ns.Add (string.Empty, string.Empty);
      using (var reader = new XmlNodeReader (xDoc))
      {
        // If the result is not an UnsecureCredentialsSettings, the returned Credentials keep
        // Username and Password unset.
        if (serializer.Deserialize (reader) is UnsecureCredentialsSettings deserialized)
          credentials.ImportUnsecureSettings (deserialized);
      }
      return credentials;
    }
  }
}
