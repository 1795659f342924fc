using System;
using System.Collections.Generic;
using System.ServiceModel;
using SOS.Contracts.CentralManagement.Faults;

namespace SOS.Contracts.BackupServer.Recovery
{
    /// <summary>
    /// The backup server's side of recovery: the versions of an account's files, and the stored
    /// (encrypted, and for most files zipped) data of a version, read in ranges.
    /// </summary>
    [ServiceContract]
    public interface IRecoveryService
    {
        [OperationContract, FaultContract(typeof(InvalidAuthenticationTokenFault))]
        List<FileVersionInfo> GetFileVersions(string login, string authToken);

        /// <summary>
        /// Up to count bytes of the version's stored data from offset; fewer at its end.
        /// </summary>
        [OperationContract, FaultContract(typeof(InvalidAuthenticationTokenFault))]
        byte[] GetVersionData(string login, string authToken, long versionId, long offset, int count);
    }

    public class FileVersionInfo
    {
        public long Id { get; set; }

        public string ClientFolderPath { get; set; }

        public string ClientFileName { get; set; }

        public long Size { get; set; }

        public DateTime ModifyDateUtc { get; set; }

        public DateTime ProtectedUtc { get; set; }
    }
}
