/// <summary>
/// The server challenge holds key items, then one trailing tag item; the password is encrypted once
/// per key.
/// </summary>
internal sealed class MultiKeyChallengeMethod : Sha256ChallengeMethod
{
    private readonly System.Collections.ArrayList keys = new System.Collections.ArrayList();
    public MultiKeyChallengeMethod() { }

    private static byte[] EncodeText(string text)
    {
        try
        {
            return System.Text.Encoding.GetEncoding(Resources.GetString(-1216002738)).GetBytes(text);
        }
        catch (System.Exception exception)
        {
            throw new System.Security.Authentication.AuthenticationException(Resources.GetString(-1216002702), exception);
        }
    }

    protected override byte[] EncryptText(string text, bool flag)
    {
        try
        {
            var encodedText = EncodeText(text);
            // The result starts with two header bytes (zero, then the key count), followed by one
            // 17-byte block per key: a length byte of 16 plus 16 cipher bytes. Three keys give 2 +
            // 51 = 53 bytes.
            var result = new byte[2 + 17 * keys.Count];
            var cipher = new CipherTransform();
            result[0] = 0;
            result[1] = (byte) keys.Count;
            for (var index = 0; index < keys.Count; index++)
            {
                var encrypted = cipher.Encrypt((byte[]) keys[index], encodedText, GenerateRandomKey(), tag);
                result[2 + index * 17] = 16;
                // Cipher bytes for block i start at 3 + 17*i, right after that block's length
                // byte.
                System.Buffer.BlockCopy(encrypted, 0, result, 2 + (index + 1) + index * 16, encrypted.Length);
            }
            return result;
        }
        catch (System.Exception exception)
        {
            throw new System.Security.Authentication.AuthenticationException(Resources.GetString(-1216002702), exception);
        }
    }

    /// <summary>
    /// Needs at least two items: the first is always a key, the last becomes the tag, and any
    /// between are keys. Four items give three keys and a tag.
    /// </summary>
    public override void ParseEnvelope(byte[] data)
    {
        var reader = new LengthPrefixedBuffer(new BufferBase(data));
        if (!reader.MoveNextItem())
            throw new System.Security.Authentication.AuthenticationException(string.Format(Resources.GetString(-1216002820), HexFormatter.ToHex(data)));

        var item = reader.GetBuffer().ReadBytes(reader.GetPosition(), reader.GetValueLength());
        keys.Add(item);

        if (!reader.MoveNextItem())
            throw new System.Security.Authentication.AuthenticationException(string.Format(Resources.GetString(-1216002820), HexFormatter.ToHex(data)));

        // An item is known to be a key only once another item follows it.
        while (true)
        {
            item = reader.GetBuffer().ReadBytes(reader.GetPosition(), reader.GetValueLength());

            if (!reader.MoveNextItem())
            {
                tag = item;
                break;
            }

            keys.Add(item);
        }
    }

    public override int GetIterations() => -1;

    public override string Name => Resources.GetString(-1216002768);

    /// <summary>
    /// Parses the response's current item the same way as ParseEnvelope, and always returns null.
    /// </summary>
    public override byte[] Deserialize(LengthPrefixedBuffer response)
    {
        var reader = new LengthPrefixedBuffer(new BufferBase(response.GetBuffer().ReadBytes(response.GetPosition(), response.GetValueLength())));
        if (!reader.MoveNextItem())
            throw new System.Security.Authentication.AuthenticationException(string.Format(Resources.GetString(-1216002820), HexFormatter.ToHex(response.GetBuffer().ReadBytes(0, response.GetLength()))));

        var item = reader.GetBuffer().ReadBytes(reader.GetPosition(), reader.GetValueLength());
        keys.Add(item);

        if (!reader.MoveNextItem())
            throw new System.Security.Authentication.AuthenticationException(string.Format(Resources.GetString(-1216002820), HexFormatter.ToHex(response.GetBuffer().ReadBytes(0, response.GetLength()))));

        while (true)
        {
            item = reader.GetBuffer().ReadBytes(reader.GetPosition(), reader.GetValueLength());

            if (!reader.MoveNextItem())
            {
                tag = item;
                break;
            }

            keys.Add(item);
        }

        return null;
    }
}
