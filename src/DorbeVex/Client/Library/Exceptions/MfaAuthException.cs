using SOS.Contracts.Infiniscale.DataContracts.Mfa;

namespace DorbeVex.Client.Library.Exceptions
{
    /// <summary>
    /// Sign-in needs a second factor, in the state the account service gave.
    /// </summary>
    public class MfaAuthException : SOS.Client.Core.Web.Impl.MfaAuthException
    {
        public MfaAuthException(string message, MfaAuthStateEnum authState)
            : base(message)
        {
            AuthState = authState;
        }

        public MfaAuthStateEnum AuthState { get; private set; }
    }
}
