/*
 * Outcomes of license validation, as returned by ILicenseService.ValidateLicense.
 */
namespace Sellalor.MaxDb.Vss
{
    public enum LicenseState
    {
        Valid,
        Expired,
        Invalid,
        ActivationRequired
    }
}
