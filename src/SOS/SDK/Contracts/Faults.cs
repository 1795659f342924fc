namespace SOS.SDK.Contracts.Faults
{
    public class NotSignedIn
    {
    }

    public class AccountNotActive
    {
    }

    public class InvalidUsernameOrPassword
    {
    }

    public class SDKIsStopped
    {
    }

    public class MethodCallFailed
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// A request whose data does not fit together.
    /// </summary>
    public class InvalidContractData
    {
        public string Message { get; set; }
    }
}
