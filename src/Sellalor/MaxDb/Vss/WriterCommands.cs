/*
 * Command identifiers used by WriterCommandAttribute; Identify is the only one.
 */
namespace Sellalor.MaxDb.Vss
{
    public enum WriterCommands
    {
        Identify,
    }
}
