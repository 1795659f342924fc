using System.Collections.Generic;
using System.ServiceModel;

namespace SOS.Contracts.BackupServer.FMS.BackupDataService
{
    /// <summary>
    /// Files the server asks the client to upload again (their stored data is lost).
    /// </summary>
    [ServiceContract]
    public interface IBackupDataService
    {
        [OperationContract]
        GetReuploadFilesResult GetReuploadFiles(GetReuploadFilesRequest request);
    }

    public class GetReuploadFilesRequest
    {
        public string UserName { get; set; }

        public string Token { get; set; }

        public string SystemName { get; set; }

        /// <summary>
        /// Files with a greater id are listed.
        /// </summary>
        public long FileId { get; set; }

        public int FilesCount { get; set; }
    }

    public enum GetReuploadFilesResultEnum
    {
        Success,
        InvalidAuthToken
    }

    public class GetReuploadFilesResult
    {
        public GetReuploadFilesResultEnum Result { get; set; }

        public List<ReuploadFileInfo> Files { get; set; }
    }

    public class ReuploadFileInfo
    {
        public long Id { get; set; }

        public string FileName { get; set; }
    }
}
