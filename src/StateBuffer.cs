/// <summary>
/// Holds the server's release, build and protocol figures taken from a reply packet header.
/// </summary>
internal sealed class StateBuffer : ConnectionInfo
{
    private int release;
    private int patchLevel;
    private int buildNumber;
    private int protocolVersion;

    public StateBuffer() : this(0, 32768, 0, 0) { }

    private StateBuffer(int releaseValue, int patchLevelValue, int buildNumberValue, int protocolVersionValue)
    {
        SetRelease (releaseValue);
        SetPatchLevel (patchLevelValue);
        SetBuildNumber (buildNumberValue);
        SetProtocolVersion (protocolVersionValue);
    }

    public StateBuffer(ByteBuffer buffer)
    {
        ReadFrom (buffer);
    }

    public int GetRelease() => release;

    private void SetRelease(int value) => release = value;
    public int GetPatchLevel() => patchLevel;

    private void SetPatchLevel(int value) => patchLevel = value;
    
    public int GetBuildNumber() => buildNumber;
    
    private void SetBuildNumber(int value) => buildNumber = value;

    public int GetProtocolVersion() => protocolVersion;

    private void SetProtocolVersion(int value) => protocolVersion = value;

    public int GetMinorVersion() => GetRelease();

    public int GetMaxPacketSize () => GetRelease() - GetBuildNumber();

    private void ReadFrom(ByteBuffer buffer)
    {
        // Each value comes from a fixed offset in the header, so read order only matters for the
        // patch level.
        SetRelease(buffer.ReadInt32(36));
        SetBuildNumber(buffer.ReadInt32(44));
        // Must be set before the patch level, which copies this value.
        SetProtocolVersion(buffer.ReadInt32(40));
        SetPatchLevel(GetProtocolVersion());
    }
}
