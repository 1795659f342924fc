using System;

namespace DorbeVex.Common.Logging
{
    /// <summary>
    /// The log of the older report code.
    /// </summary>
    public interface ILog
    {
        void Error(string message);

        void Error(Exception exception, string message);
    }
}
