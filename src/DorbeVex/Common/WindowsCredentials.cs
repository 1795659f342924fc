namespace DorbeVex.Common
{
    /// <summary>
    /// A Windows account (DOMAIN\login, or a local login) and its password.
    /// </summary>
    public class WindowsCredentials
    {
        public WindowsCredentials(string domainAndLogin, string password)
        {
            DomainAndLogin = domainAndLogin;
            Password = password;
        }

        public string DomainAndLogin { get; private set; }

        public string Password { get; private set; }
    }
}
