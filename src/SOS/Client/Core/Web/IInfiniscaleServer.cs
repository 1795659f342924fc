namespace SOS.Client.Core.Web
{
    /// <summary>
    /// The account's settings service: the settings the provider keeps for a backup.
    /// </summary>
    public interface IInfiniscaleServer
    {
    }
}
