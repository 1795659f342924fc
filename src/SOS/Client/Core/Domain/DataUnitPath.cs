namespace SOS.Client.Core.Domain
{
    /// <summary>
    /// A path's last part.
    /// </summary>
    public class DataUnitPath
    {
        public DataUnitPath(string path)
        {
            var trimmed = (path ?? string.Empty).TrimEnd('\\', '/');
            var last = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            Tail = last < 0 ? trimmed : trimmed.Substring(last + 1);
        }

        public string Tail { get; private set; }
    }

    /// <summary>
    /// The name an uploaded file has on the server.
    /// </summary>
    public static class PackedFileName
    {
        public static string Extension
        {
            get { return "dat"; }
        }
    }
}
