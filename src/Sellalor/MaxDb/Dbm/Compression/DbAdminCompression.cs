/*
 * Reply compression modes; Auto is zero, so it is what an unset ReplyCompression holds.
 */
namespace Sellalor.MaxDb.Dbm.Compression
{
    public enum DbAdminCompression
    {
        Auto = 0,
        Off = 1,
        Zlib = 2
    }
}
