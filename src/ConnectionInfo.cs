/// <summary>
/// Reports the connection's packet size limit, version details and protocol version as integers.
/// </summary>
internal interface ConnectionInfo
{
    int GetMaxPacketSize();

    int GetMinorVersion();

    int GetPatchLevel();

    int GetBuildNumber();

    int GetProtocolVersion();
}
