/// <summary>
/// A command packet: the payload a handler fills from offset 0, over Request, the whole request whose
/// first 24 bytes are the header DbAdminConnection writes before sending.
/// </summary>
internal sealed class PacketHolder : BufferBase
{
    internal readonly BufferBase Request;

    public PacketHolder(int size)
      : this(new BufferBase(size + 24))
    {
    }

    private PacketHolder(BufferBase request)
      : base(request.GetBuffer(), 24)
    {
        this.Request = request;
    }
}
