using DorbeVex.Client.Library.Core.User;

namespace DorbeVex.Client.Library
{
    public static class Global
    {
        /// <summary>
        /// The account signed in last.
        /// </summary>
        public static Account Account { get; set; }
    }
}
