/// <summary>
/// One authentication method; implementations supply encoding, the command text and the serialized bytes.
/// </summary>
internal abstract class AuthenticationMethod
{
    public abstract byte[] Deserialize(LengthPrefixedBuffer buffer);
    public abstract byte[] Encrypt(string text, bool flag);
    public abstract string Name { get; }
    public abstract byte[] Serialize();
}
