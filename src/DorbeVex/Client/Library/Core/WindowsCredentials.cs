namespace DorbeVex.Client.Library.Core
{
    /// <summary>
    /// A Windows account's user name and password, for the servers the agent signs in to.
    /// </summary>
    public class WindowsCredentials
    {
        public WindowsCredentials(string user, string password)
        {
            User = user;
            Password = password;
        }

        public string User { get; private set; }

        public string Password { get; private set; }
    }
}
