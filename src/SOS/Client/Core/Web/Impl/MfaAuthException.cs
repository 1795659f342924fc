using System;

namespace SOS.Client.Core.Web.Impl
{
    /// <summary>
    /// Sign-in needs a second factor that was not given or not accepted.
    /// </summary>
    public class MfaAuthException : Exception
    {
        public MfaAuthException(string message)
            : base(message)
        {
        }
    }
}
