/// <summary>
/// One request part; implementations supply encoding, the command text and the serialized bytes.
/// </summary>
internal abstract class RequestPart
{
    public abstract byte[] Encode(LengthPrefixedBuffer buffer);
    public abstract byte[] Encode(string text, bool flag);
    public abstract string GetCommand();
    public abstract byte[] Serialize();
}
