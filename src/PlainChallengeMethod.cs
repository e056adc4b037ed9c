/// <summary>
/// The challenge method without the cipher: it offers and parses like Sha256ChallengeMethod, but its
/// password proof is the password's own bytes. Offered first by ChallengeResponseAuthenticationHandler.
/// </summary>
internal sealed class PlainChallengeMethod : Sha256ChallengeMethod
{
    // The method identifier sent in the offer and matched against the server's choice.
    public override string Name => "PLAIN";

    protected override byte[] EncryptText(string text, bool isUni)
    {
        return Sha256ChallengeMethod.GetTextBytes(text, isUni);
    }
}
