/*
 * Reconnects mapped network drives. It asks WMI for logical disks with drive type 4 (network), and
 * for each disk that has both a provider UNC path and a drive letter, it connects that path to
 * that letter. Any failure during the query or the loop is logged and swallowed, so callers carry
 * on.
 */
using System.Management;
using System.IO;
using System;
using DorbeVex.Common;
using DorbeVex.Common.Logging;
using DorbeVex.Client.Library.Backup;
using DorbeVex.Client.Library.Core.Backup;


namespace DorbeVex.SAgent
{
    public class Net
    {
        public Net(ILog log)
        {
            Guard.AgainstNull(log, "log");
            this.log = log;
        }

        ILog log;

        public void ReConnectNetworkDrives()
        {
            try
            {
                using (var search = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk WHERE DriveType = 4"))
                {
                    // The collection and each returned object are disposed; entries that lack a
                    // provider name or a device ID are skipped.
                    using (ManagementObjectCollection results = search.Get())
                    foreach (ManagementObject result in results)
                    using (result)
                    {
                        Object unc = result["ProviderName"];
                        Object letter = result["DeviceID"];
                        if (unc == null || letter == null)
                            continue;

                        var path = unc.ToString();
                        var driveLetter = letter.ToString();
                        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(driveLetter))
                            continue;

                        // The UNC path is given a trailing separator, so \\server\share becomes
                        // \\server\share\ before the connect call.
                        if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                            path += System.IO.Path.DirectorySeparatorChar;

                        new NetworkDriveInformation(path, driveLetter, DriveType.Network, true)
                            .Connect(CONNECT.INTERACTIVE);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

    }

}
