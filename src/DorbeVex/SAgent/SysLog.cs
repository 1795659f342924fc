/*
 * Static logging shortcuts that forward to a log named SysLog from the shared context's log
 * manager.
 */
using System;
using SOS.SharedContext.Logging;

namespace DorbeVex.SAgent
{
    /// <summary>
    /// The agent's own log, for code that has no log of its own.
    /// </summary>
    public static class SysLog
    {
        public static ILog Log
        {
            // The log manager of Context.I is asked on every access; nothing is cached here.
            get { return Context.I.LogManager.GetLog("SysLog"); }
        }

        public static void Info(string format, params object[] args)
        {
            Log.Info(format, args);
        }

        public static void Warn(Exception exception)
        {
            Log.Warn(exception);
        }

        public static void Warn(Exception exception, string format, params object[] args)
        {
            Log.Warn(exception, format, args);
        }

        public static void Error(Exception exception, string message)
        {
            Log.Error(exception, message);
        }
    }
}
