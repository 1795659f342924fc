namespace SOS.Contracts.Shared
{
    public enum ResultCode
    {
        Success,
        AuthenticationFailed,
        Failed
    }

    public static class ResultCodeExtensions
    {
        /// <summary>
        /// Fails on a refused token, so the caller renews it.
        /// </summary>
        public static void ThrowIfInvalidToken(ResultCode result)
        {
            if (result == ResultCode.AuthenticationFailed)
                throw new SOS.Client.Core.Exceptions.InvalidAuthTokenException();
        }
    }
}
