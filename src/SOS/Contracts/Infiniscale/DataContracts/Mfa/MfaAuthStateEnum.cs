/*
 * Lists the sign-in states of the second factor; only an unauthorised device is named.
 */
namespace SOS.Contracts.Infiniscale.DataContracts.Mfa
{
    public enum MfaAuthStateEnum
    {
        DeviceNotAuthorized
    }
}
