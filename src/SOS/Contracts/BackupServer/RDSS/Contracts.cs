using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace SOS.Contracts.BackupServer.RDSS
{
    /// <summary>
    /// The backup server: where to upload, which content it already holds, and the registration of
    /// uploaded files as versions of the account's files.
    /// </summary>
    [ServiceContract]
    public interface IRdssService
    {
        [OperationContract]
        string GetServerName();

        /// <summary>
        /// A folder of the upload server for that many bytes.
        /// </summary>
        [OperationContract]
        string GetUploadPath(string login, string authToken, long length);

        [OperationContract]
        List<ProtectByHashFileInfoResult> ProtectByHash(string login, string authToken, List<ProtectByHashFileInfo> files);

        [OperationContract, FaultContract(typeof(ProtectFault))]
        List<ProtectFileInfoResult> Protect(string login, string authToken, List<ProtectFileInfo> files);

        /// <summary>
        /// Unpacks an uploaded package into its folder; false when it is not whole.
        /// </summary>
        [OperationContract]
        bool ExtractFile(string login, string authToken, string packageName, long length);

        [OperationContract]
        void DeleteFile(string login, string authToken, string path);

        /// <summary>
        /// Deletes every version of the account's file at the client's path, or of the files in
        /// the folder at that path and below it; how many were deleted.
        /// </summary>
        [OperationContract]
        int DeleteVersions(string login, string authToken, string clientPath);
    }

    public class ProtectFault
    {
        public string Result { get; set; }
    }

    public class ProtectByHashFileInfo
    {
        public int Index { get; set; }

        public string ClientFileHash { get; set; }

        public DateTime ClientFileMofifyDateUtc { get; set; }

        public long ClientFileSize { get; set; }

        public string ClientFileName { get; set; }

        public string ClientFolderPath { get; set; }

        public BackupType BackupType { get; set; }
    }

    public enum ProtectByHashFileStatus
    {
        Unspecified,
        SaControllerFailed,
        Uploaded,
        Protected
    }

    public class ProtectByHashFileInfoResult
    {
        public int Index { get; set; }

        public ProtectByHashFileStatus Status { get; set; }

        public string ErrorMessage { get; set; }

        public long? BaselineId { get; set; }

        public string BaselineHash { get; set; }
    }

    public class ProtectFileInfo
    {
        public int Index { get; set; }

        public string ClientFileHash { get; set; }

        public DateTime ClientFileMofifyDateUtc { get; set; }

        public long ClientFileSize { get; set; }

        public string ClientFileName { get; set; }

        public string ClientFolderPath { get; set; }

        public long? ServerBaselineId { get; set; }

        public string ClientBaselineFileHash { get; set; }

        public string ServerFileName { get; set; }

        public long ServerFileSize { get; set; }

        public int ServerFileCrc { get; set; }

        public string ServerFolderPath { get; set; }

        public BackupType BackupType { get; set; }
    }

    public enum ProtectFileStatus
    {
        Ok,
        Failed,
        PathLengthExceeded,
        CaseMissMatch
    }

    public class ProtectFileInfoResult
    {
        public int Index { get; set; }

        public ProtectFileStatus Status { get; set; }

        public long? BaselineId { get; set; }

        public string ErrorMessage { get; set; }
    }
}
