using System;

namespace DorbeVex.Client.Library
{
    public static class Computer
    {
        /// <summary>
        /// The name the computer's backups are kept under at the provider.
        /// </summary>
        public static string GetComputerName()
        {
            return Environment.MachineName;
        }
    }
}
