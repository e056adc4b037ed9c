/*
 * Holds a username and a SecureString password and converts them to and from the plain-text
 * UnsecureCredentialsSettings form. On export, the password is copied into an unmanaged BSTR and
 * read into a managed string. On import, a fresh SecureString is built one character at a time and
 * then locked.
 */
using System.Runtime.InteropServices;
using System.Security;
namespace Sellalor.MaxDb.Vss
{
  public class Credentials
  {
    public Credentials ()
    {
    }
    public string Username {
      get {
        return username;
      }
      set {
        username = value;
      }
    }
    public SecureString Password {
      get {
        return password;
      }
      set {
        password = value;
      }
    }
    public UnsecureCredentialsSettings ExportedUnsecuredSettings ()
    {
      var ptr = Marshal.SecureStringToBSTR (Password);
      try {
        return new UnsecureCredentialsSettings {
          Username = Username,
          Password = Marshal.PtrToStringBSTR (ptr)
        };
      }
      finally {
        // Freeing in finally releases the unmanaged copy even when building the result throws.
        Marshal.FreeBSTR (ptr);
      }
    }
    public void ImportUnsecureSettings (UnsecureCredentialsSettings unsecureSettings)
    {
      Password = new SecureString ();
      foreach (char ch in unsecureSettings.Password)
      {
        Password.AppendChar (ch);
      }

      // After MakeReadOnly, AppendChar on this instance throws, so each import replaces the
      // password with a new object.
      Password.MakeReadOnly ();
      Username = unsecureSettings.Username;
    }
    private string username;
    private SecureString password;
  }
}
