namespace SOS.Contracts.CentralManagement.Faults
{
    /// <summary>
    /// A service refused the account's token; the caller renews it and calls again.
    /// </summary>
    public class InvalidAuthenticationTokenFault
    {
    }
}
