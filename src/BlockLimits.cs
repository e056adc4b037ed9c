/// <summary>
/// Returns fixed size constants, deriving the packet size as the data size minus the build number,
/// so changing either constant changes the packet size.
/// </summary>
internal sealed class BlockLimits : ConnectionInfo
{
    public BlockLimits()
      : base()
    {
    }

    /// <summary>
    /// 16336 - 100 = 16236.
    /// </summary>
    public int GetMaxPacketSize()
    {
      return this.GetMaxDataSize() - this.GetBuildNumber();
    }

    public int GetMinorVersion()
    {
      // Mirrors GetMaxDataSize rather than holding its own value, so the two always match.
      return this.GetMaxDataSize();
    }

    public int GetMaxDataSize()
    {
      return 16336;
    }

    public int GetPatchLevel()
    {
      return 16384;
    }

    public int GetBuildNumber()
    {
      return 100;
    }

    public int GetProtocolVersion()
    {
      return 16384;
    }
}
