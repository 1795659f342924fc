namespace SOS.Client.Core.DB.Repositories.Protect.Items
{
    /// <summary>
    /// A record of the protect database, keyed by the file's path.
    /// </summary>
    public abstract class ProtectRecordBase
    {
        public string Path { get; set; }
    }
}
