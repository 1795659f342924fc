namespace SOS.Client.Core
{
    public interface ICancelation
    {
        bool IsCanceled();
    }

    /// <summary>
    /// A cancelation that never cancels.
    /// </summary>
    public class EmptyCancelation : ICancelation
    {
        public bool IsCanceled()
        {
            return false;
        }
    }
}
