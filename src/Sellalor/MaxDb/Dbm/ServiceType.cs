/*
 * Service type values; Default, numbered 4, is the initial ServiceType of the client settings.
 */
namespace Sellalor.MaxDb.Dbm
{
    public enum ServiceType
    {
        Default = 4
    }
}
