namespace DorbeVex.Client.Library.Core.User
{
    /// <summary>
    /// An account's login, password and server token; credentials of the same login and password
    /// are equal.
    /// </summary>
    public class Credentials
    {
        public string Login { get; set; }

        public string Password { get; set; }

        public string AuthToken { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as Credentials;
            return other != null && string.Equals(other.Login, Login, System.StringComparison.OrdinalIgnoreCase)
                && other.Password == Password;
        }

        public override int GetHashCode()
        {
            return Login == null ? 0 : Login.ToUpperInvariant().GetHashCode();
        }
    }
}
