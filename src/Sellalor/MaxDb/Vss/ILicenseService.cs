/*
 * Looks up, loads and validates licenses per database; ValidateLicense returns one of the
 * LicenseState values.
 */
using Sellalor.MaxDb;

namespace Sellalor.MaxDb.Vss
{
    public interface ILicenseService
    {
        string GetInstanceKey(string databaseName);
        License GetLicense(string databaseName);
        License GetLicenseFromFile(string fileName);
        LicenseState ValidateLicense(License license, string databaseName);
    }
}
