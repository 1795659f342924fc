namespace DorbeVex.Client.Library.Core.User
{
    /// <summary>
    /// The settings of a user of the Managed Upload edition.
    /// </summary>
    public class PmuSettings
    {
        public string Username { get; private set; }

        public static PmuSettings Load(string username)
        {
            return new PmuSettings { Username = username };
        }
    }
}
