/*
 * Writer modes; Standalone, with value zero, is the only member and the default.
 */
namespace Sellalor.MaxDb.Vss
{
    public enum VssWriterMode
    {
        Standalone = 0,
    }
}
