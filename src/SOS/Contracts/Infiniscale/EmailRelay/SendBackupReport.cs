/*
 * Carries a backup report to the email relay. The request holds the account's login and token, the
 * sender, recipient, subject and body, the values for the relay's own template, and the run's
 * totals with its failures and warnings grouped by kind. The result returns the relay's outcome.
 */
using System;
using System.Collections.Generic;
using SOS.Contracts.Shared;

namespace SOS.Contracts.Infiniscale.EmailRelay
{
    /// <summary>
    /// A backup report for the email relay to send to one address.
    /// </summary>
    public class SendBackupReportRequest
    {
        public string UserName { get; set; }

        public string AuthenticationToken { get; set; }

        public string From { get; set; }

        public string To { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        /// <summary>
        /// Tells the relay whether Body is HTML or plain text.
        /// </summary>
        public bool IsBodyHtml { get; set; }

        public BodyBuildParams BodyPlaceHolders { get; set; }

        public BackupStatistics Statistics { get; set; }
    }

    /// <summary>
    /// The values the relay puts into its own report template.
    /// </summary>
    public class BodyBuildParams
    {
        public string AppCaption { get; set; }

        public string HeaderBgColor { get; set; }

        public string LogoUrl { get; set; }

        public string MachineName { get; set; }

        public string BackupName { get; set; }
    }

    public class BackupStatistics
    {
        public long UploadedFilesCount { get; set; }

        public long UploadedFilesSize { get; set; }

        public long UploadedActualFilesSize { get; set; }

        public long UnchangedFilesCount { get; set; }

        public long UnchangedFilesSize { get; set; }

        public long FailedFilesCount { get; set; }

        public long FailedFilesSize { get; set; }

        public long TotalFilesCount { get; set; }

        public long TotalFilesSize { get; set; }

        public bool IsCanceled { get; set; }

        public string Error { get; set; }

        public DateTime DateCreated { get; set; }

        /// <summary>
        /// One entry per kind of failure, each with its count and first messages.
        /// </summary>
        public List<FailTypeInfo> Fails { get; set; }

        /// <summary>
        /// The same grouping for warnings.
        /// </summary>
        public List<FailTypeInfo> Warnings { get; set; }
    }

    public class SendBackupReportResult
    {
        public OperationResult Result { get; set; }
    }
}
