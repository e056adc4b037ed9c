/// <summary>
/// One request part; implementations supply encoding, the command text and the serialized bytes.
/// </summary>
internal abstract class RequestPart
{
    public abstract byte[] Deserialize(LengthPrefixedBuffer buffer);
    public abstract byte[] Encrypt(string text, bool flag);
    public abstract string Name { get; }
    public abstract byte[] Serialize();
}
