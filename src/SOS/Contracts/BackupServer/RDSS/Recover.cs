using System;
using System.Collections.Generic;
using System.ServiceModel;
using SOS.Contracts.Shared;

namespace SOS.Contracts.BackupServer.RDSS
{
    /// <summary>
    /// The files removed from an account's backup on the server, so clients can forget them.
    /// </summary>
    [ServiceContract]
    public interface IRecover
    {
        [OperationContract]
        GetMaxDeletedFileIdResult GetMaxDeletedFileId(GetMaxDeletedFileIdRequest request);

        /// <summary>
        /// The removals after the given one, oldest first, a page at a time.
        /// </summary>
        [OperationContract]
        GetDeletedFilesListPagedResult GetDeletedFilesListPaged(GetDeletedFilesListPagedRequest request);
    }

    public class GetMaxDeletedFileIdRequest
    {
        public string UserName { get; set; }

        public string Token { get; set; }
    }

    public class GetMaxDeletedFileIdResult
    {
        public ResultCode Result { get; set; }

        public long MaxDeletedFileId { get; set; }

        public DateTime LastDeletedDate { get; set; }
    }

    public class GetDeletedFilesListPagedRequest
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public string Token { get; set; }

        public string SystemName { get; set; }

        public int PageSize { get; set; }

        public long LastIid { get; set; }

        public DateTime LastDeletedDate { get; set; }
    }

    public class GetDeletedFilesListPagedResult
    {
        public ResultCode Result { get; set; }

        public List<DeletedFileInfo> DelitedFiles { get; set; }

        public long LastIid { get; set; }

        public DateTime LastDeletedDate { get; set; }

        public bool IsLastPage { get; set; }
    }

    /// <summary>
    /// A removed file, or a removed folder when FileName is empty.
    /// </summary>
    public class DeletedFileInfo
    {
        public string FolderPath { get; set; }

        public string FileName { get; set; }
    }
}
