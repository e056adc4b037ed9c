/// <summary>
/// The challenge method without the cipher: it offers and parses like EncryptedSession, but its
/// password proof is the password's own bytes. Offered first by CredentialStore.
/// </summary>
internal sealed class PlainSession : EncryptedSession
{
    // The first commit holds no identifier text for this method; this one names it.
    public override string Name => "PLAIN";

    protected override byte[] EncryptText(string text, bool isUni)
    {
        return EncryptedSession.m_getBytes(text, isUni);
    }
}
