/// <summary>
/// The password proof of the challenge methods, over the SHA-256 key derivation: the server's
/// key is the salt, the password the HMAC key, and the server tag and client random follow the
/// salt in the signed message.
/// </summary>
internal sealed class CipherTransform
{
    private readonly KeyDerivationBase derivation = new Sha256HashProvider();

    public byte[] Compute(byte[] key, byte[] text, byte[] clientRandom, byte[] tag)
    {
        return derivation.ComputeDerivedMac(key, text, clientRandom, tag);
    }

    /// <summary>
    /// One 16-byte cipher block per key (MultiKeyChallengeMethod's block size): the leading half of the
    /// proof for that key.
    /// </summary>
    public byte[] Encrypt(byte[] key, byte[] text, byte[] clientRandom, byte[] tag)
    {
        var block = new byte[16];
        System.Buffer.BlockCopy(Compute(key, text, clientRandom, tag), 0, block, 0, block.Length);
        return block;
    }
}
