/*
 * Builds an HTML backup report email and a matching send request from the statistics of one
 * completed backup. Body fills a localized HTML template by replacing named placeholder tokens in
 * turn. It calls BackupReportContent for the summary table, FormatFails for the error and warning
 * groups, and FormatFilesDeleted and RenderDeletedFiles for the retention sections, then caches
 * the result in _body. GetSendBackupReportRequest calls Body and also copies the raw counts and
 * failure and warning groups into the request, so both read the same statistics. Subject and
 * BackupName are read only by GetSendBackupReportRequest, so they should be set before it is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using SOS.Contracts.Infiniscale.EmailRelay;
using SOS.SharedContext.Logging;
using SOS.SharedEverywhere;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core.FileFolderPolicy;
using DorbeVex.Client.Library.Events.FileFolder;
using DorbeVex.Common;
using DorbeVex.Common.Migrations;

namespace DorbeVex.SAgent
{
    [SuppressMessage("ReSharper", "CommentTypo"), SuppressMessage("ReSharper", "StringLiteralTypo")]
    internal sealed class OnlineBackupEmailReport : IBackupEmailReport, IEmail
    {
        /// <summary>
        /// Logger for this type; it is used only to dump the finished request when debug logging is
        /// enabled.
        /// </summary>
        private static readonly ILog LOG = Context.I.LogManager.GetLog(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Source of every count, date, error and file group in the report. It is type-tested
        /// against IDatabaseBackupStatistics and IOnlineBackupStatistics to choose which counts and
        /// retention sections appear.
        /// </summary>
        private readonly IBackupStatistics backupStatistics;
        private readonly string userName;
        private readonly string appCaption;

        /// <summary>
        /// Cached HTML body: once Body has produced a non-empty string, later calls return it
        /// unchanged, so later changes to the statistics never reach it.
        /// </summary>
        private string _body;
        private string _subject;
        private string _backupName;

        // invalid XML characters that sometimes may appear in file names
        private readonly char[] invalidCharacters = { '\ufffe', '\uffff' };

        /// <summary>
        /// constructor for email report
        /// </summary>
        /// <param name="backupStatistics">statistics from completed backup operation</param>
        /// <param name="userName">login for which report is being built</param>
        /// <param name="appCaption">application caption</param>
        public OnlineBackupEmailReport(IBackupStatistics backupStatistics, string userName, string appCaption)
        {
            // Null statistics and null or empty strings are rejected here, so the other members
            // use these fields without checks; an empty string also raises ArgumentNullException.
            if (backupStatistics == null) throw new ArgumentNullException("backupStatistics");
            if (string.IsNullOrEmpty(userName)) throw new ArgumentNullException("userName");
            if (string.IsNullOrEmpty(appCaption)) throw new ArgumentNullException("appCaption");
            this.backupStatistics = backupStatistics;
            this.userName = userName;
            this.appCaption = appCaption;
        }

        /// <summary>
        /// Copied into the request by GetSendBackupReportRequest; Body never reads it.
        /// </summary>
        public string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }

        /// <summary>
        /// Used only as a body placeholder parameter of the request; the HTML built by Body does
        /// not include it.
        /// </summary>
        public string BackupName
        {
            get { return _backupName; }
            set { _backupName = value; }
        }

        /// <summary>
        /// Combines the rendered HTML body with the raw numbers behind it, so the receiver gets
        /// both. As a side effect it fills the _body cache through Body().
        /// </summary>
        public SendBackupReportRequest GetSendBackupReportRequest()
        {
            // Non-null only for database backup statistics; it decides below how the failed count
            // and size are filled.
            var dbBackupStats = backupStatistics as IDatabaseBackupStatistics;
            // HeaderBgColor carries the same color value that Body writes into its header token,
            // so the two stay alike only if both are changed together.
            var retVal = new SendBackupReportRequest
            {
                Body = Body(),
                BodyPlaceHolders = new BodyBuildParams
                {
                    AppCaption = appCaption,
                    HeaderBgColor = "2179BF",
                    LogoUrl = ApplicationSettings.LogoUrl(),
                    MachineName = Environment.MachineName,
                    BackupName = BackupName
                },
                IsBodyHtml = true,
                Statistics = new BackupStatistics
                {
                    UploadedFilesCount = backupStatistics.UploadedFilesCount,
                    UploadedFilesSize = backupStatistics.UploadedFilesSize,
                    UploadedActualFilesSize = backupStatistics.UploadedFilesSizeTransfered,
                    UnchangedFilesCount = backupStatistics.UnchangedFilesCount,
                    UnchangedFilesSize = backupStatistics.UnchangedFilesSize,
                    TotalFilesCount = backupStatistics.TotalFilesCount,
                    TotalFilesSize = backupStatistics.TotalFilesSize,
                    IsCanceled = backupStatistics.IsBackupCanceled,
                    Error = backupStatistics.Exception == null ? string.Empty : backupStatistics.Exception.Message,
                    DateCreated = backupStatistics.DateCreated,
                    Fails = new List<FailTypeInfo>(),
                    Warnings = new List<FailTypeInfo>()
                },
                Subject = Subject,
                UserName = userName
            };

            // For database backups, unavailable databases also count as failures, but only failed
            // databases add to the size. Example: 2 failed plus 1 unavailable gives
            // FailedFilesCount 3, with FailedFilesSize taken from FailedDatabaseSize alone.
            if (dbBackupStats != null)
            {
                retVal.Statistics.FailedFilesCount = dbBackupStats.FailedDatabaseCount +
                                           dbBackupStats.UnavailableDatabasesCount;
                retVal.Statistics.FailedFilesSize = dbBackupStats.FailedDatabaseSize;
            }
            else
            {
                retVal.Statistics.FailedFilesCount = backupStatistics.FailedFilesCount;
                retVal.Statistics.FailedFilesSize = backupStatistics.FailedFilesSize;
            }

            // Turns one (type, messages) group into a FailTypeInfo. The total keeps the full
            // message count, while TopMessages holds at most the first five, each cleaned of
            // invalid characters. Example: a group of 8 messages gives TotalCountOfMessages 8 and
            // 5 top messages.
            Func<Tuple<string, List<string>>, FailTypeInfo> funcConverter = t => new FailTypeInfo
            {
                FailType = t.Item1, 
                TotalCountOfMessages = t.Item2.Count, 
                TopMessages = t.Item2.Take(5).Select(ClearStringFromInvalidCharacters).ToList()
            };

            // Failures and warnings stay in separate lists here, unlike Body, which merges them
            // into one table and marks warnings with a flag.
            retVal.Statistics.Fails.AddRange(backupStatistics.GetFailedFileGroups(20).Select(funcConverter));
            retVal.Statistics.Warnings.AddRange(backupStatistics.GetWarningFileGroups(20).Select(funcConverter));

            // DumpProperties runs only when debug logging is on, so the cost of the dump is paid
            // only then.
            if (LOG.IsDebugEnabled) LOG.Debug(retVal.DumpProperties());

            return retVal;
        }

        public string Body()
        {
            // An empty cached body counts as not yet built, so a template that yields an empty
            // string is rebuilt on every call.
            if (string.IsNullOrEmpty(_body))
            {
                // The body starts from the template returned by LocalizedResources.GetMessage02.
                // Each Replace below swaps one named token, and a token absent from the template
                // leaves the text unchanged without any error.
                _body = LocalizedResources.GetMessage02();

                _body = _body.Replace("OnlineBackupEmailReport_Body_Backup_Report_for",
                    Resources.OnlineBackupEmailReport_Body_Backup_Report_for);

                // The header and notice resources are format strings filled with the application
                // caption.
                _body = _body.Replace("OnlineBackupEmailReport_Body_HeaderText",
                    string.Format(Resources.OnlineBackupEmailReport_Body_HeaderText, appCaption));

                _body = _body.Replace("OnlineBackupEmailReport_Body_AutoGeneratedNotice",
                    string.Format(Resources.OnlineBackupEmailReport_Body_AutoGeneratedNotice, appCaption));

                _body = _body.Replace("OnlineBackupEmailReport_Body_Making_backup_simple__easy_and_affordable_",
                    Resources.OnlineBackupEmailReport_Body_Making_backup_simple__easy_and_affordable_);

                _body = _body.Replace("OnlineBackupEmailReport_Body_HeaderBackGroundColor", "2179BF");

                // Replacements run one after another, so any later token text inside inserted
                // content, such as this summary table, would also be replaced by the later calls.
                _body = _body.Replace("OnlineBackupEmailReport_Body_BackupReportContent",
                    BackupReportContent());

                // The date is rendered with the current culture, so the format follows the
                // regional settings of the machine, and it is HTML-encoded before insertion.
                _body = _body.Replace("OnlineBackupEmailReport_Body_BackupDate",
                    WebUtility.HtmlEncode(backupStatistics.DateCreated.ToString(CultureInfo.CurrentCulture)));

                // Failures and warnings are merged into one list with failures first. The third
                // tuple item is true for warnings, and FormatFails uses it to label each row.
                var fails = new List<Tuple<string, List<string>, bool>>();
                fails.AddRange(Array.ConvertAll(backupStatistics.GetFailedFileGroups(20),
                    t => Tuple.Create(t.Item1, t.Item2, false)));
                fails.AddRange(Array.ConvertAll(backupStatistics.GetWarningFileGroups(20),
                    t => Tuple.Create(t.Item1, t.Item2, true)));

                // With no groups at all, the token is cleared instead of rendering an empty table.
                _body = _body.Replace("OnlineBackupEmailReport_Body_FormatFails", fails.Count > 0 ? FormatFails(fails) : string.Empty);

                // Both start empty, so their tokens are cleared for non-online statistics or when
                // nothing is scheduled for deletion or deleted.
                var deletionPolicyFilesRule = string.Empty;
                var deletionPolicyFilesAction = string.Empty;

                var backupStats = backupStatistics as IOnlineBackupStatistics;
                if (backupStats != null)
                {
                    var filesToDelete = backupStats.GetFilesToDelete();

                    if (filesToDelete.Count > 0)
                    {
                        // Files scheduled for deletion are grouped by DaysToDeletion, and each
                        // group becomes its own section. Example: files with 3, 7 and 3 days give
                        // two sections, the 3-day one first, because GroupBy keeps the order in
                        // which keys first appear.
                        var days = filesToDelete.GroupBy(e => e.DaysToDeletion)
                            .Select(
                                e =>
                                    FormatFilesDeleted(e.ToList(), e.Key));
                        // Sections are joined with newlines, and the result replaces the rule-name
                        // token.
                        deletionPolicyFilesRule = string.Join(Environment.NewLine, days);
                    }

                    // Each deleted entry's Key is rendered as a file path and its Value is its
                    // deletion location.
                    var deleted = backupStats.GetDeletedFiles();

                    if (deleted.Count > 0)
                    {
                        deletionPolicyFilesAction = ("<h3>Files were deleted by the retention policy:</h3>" + Environment.NewLine + "{0}")
                            .F(LocalizedResources.GetMessage11());

                        // The pairs are regrouped into a map from deletion location to the list of
                        // paths, so each location renders one table.
                        var deletionLocations = deleted.GroupBy(e => e.Value, e => e.Key)
                            .ToDictionary(e => e.Key, e => e.ToList());


                        // Archive deletions always come before backup-location deletions, whatever
                        // order the pairs arrive in; only these two locations are rendered.
                        if (deletionLocations.ContainsKey(FileDeletedByRetentionPolicyLocation.Archive))
                            deletionPolicyFilesAction +=
                                RenderDeletedFiles(
                                    deletionLocations[FileDeletedByRetentionPolicyLocation.Archive],
                                    FileDeletedByRetentionPolicyLocation.Archive);

                        if (deletionLocations.ContainsKey(FileDeletedByRetentionPolicyLocation.BackupLocations))
                            deletionPolicyFilesAction +=
                                RenderDeletedFiles(
                                    deletionLocations[FileDeletedByRetentionPolicyLocation.BackupLocations],
                                    FileDeletedByRetentionPolicyLocation.BackupLocations);
                    }
                }

                // These replacements run even when the strings are empty, which removes the tokens
                // from the output.
                _body = _body.Replace("OnlineBackupEmailReport_Body_RetentionPolicyRuleName", deletionPolicyFilesRule);
                _body = _body.Replace("OnlineBackupEmailReport_Body_RetentionPolicyDeletionListFilesHeader",
                    deletionPolicyFilesAction);

                // Error text and cancel text can both appear together. The exception message is
                // HTML-encoded; the resource texts are inserted as they are.
                var error = backupStatistics.Exception == null
                    ? string.Empty
                    : Resources.OnlineBackupEmailReport_Body_Following_error_has_happened_during_backup__ +
                      WebUtility.HtmlEncode(backupStatistics.Exception.Message) + Environment.NewLine;

                error += backupStatistics.IsBackupCanceled
                    ? Resources.OnlineBackupEmailReport_Body_Backup_cancelled_
                    : string.Empty;

                _body = _body.Replace("OnlineBackupEmailReport_Body_Error", error);

                _body = _body.Replace("OnlineBackupEmailReport_Body_AppCaption", appCaption);

                // The logo URL is read again here rather than shared with the request. A null or
                // empty URL removes the logo cell; otherwise the URL serves as both link target
                // and image source at 160 by 50 pixels.
                var logoUrl = ApplicationSettings.LogoUrl();
                _body = _body.Replace("OnlineBackupEmailReport_OemLogo",
                    string.IsNullOrEmpty(logoUrl)
                        ? string.Empty
                        : string.Format(
                            "<td width=\"160\"><a href=\"{0}\"><img src=\"{0}\" alt=\"\" width=\"160\" height=\"50\" border=\"0\" style=\"height:50px; width:160px;\"/></a></td>",
                            logoUrl));
            }
            return _body;
        }

        /// <summary>
        /// Builds the summary rows for the body. The failed count follows the same database rule as
        /// GetSendBackupReportRequest, and the retention figures stay zero unless the statistics
        /// are online backup statistics.
        /// </summary>
        private string BackupReportContent()
        {
            var dbBackupStats = backupStatistics as IDatabaseBackupStatistics;
            var backupStats = backupStatistics as IOnlineBackupStatistics;

            long filesFailed = dbBackupStats == null
                ? backupStatistics.FailedFilesCount
                : dbBackupStats.FailedDatabaseCount + dbBackupStats.UnavailableDatabasesCount;

            // These zeros are shown as they are, with the size passed through ToSizeString, when
            // no retention data exists.
            long filesUnderRetentionPolicyCount = 0;
            long filesUnderRetentionPolicySize = 0;

            if (backupStats != null)
            {
                filesUnderRetentionPolicyCount = backupStats.FilesUnderRetentionPolicyCount;
                filesUnderRetentionPolicySize = backupStats.FilesUnderRetentionPolicySize;
            }

            // Placeholders follow the arguments: {0} the text color, the account name label {1}
            // with its value {3} in color {2}, then one row per label and value pair, {4} to {21}.
            // Adding or reordering arguments shifts every row after it.
            return string.Format(@"<tr><td style=""padding:10px; "">
<table width=""100%"" cellspacing=""5"" cellpadding=""5"" border=""0"" style=""line-height:16px; color:{0}"">
    <tr>
        <td width=""315"" style=""font-size:14px; "">{1}</td>
        <td style=""color:{2}; font-size:14px; font-weight:bold"">{3}</td>
    </tr>
    <tr>
        <td width=""315"" style=""font-size:14px; "">{4}</td>
        <td style=""color:#202020; font-size:14px; font-weight:bold"">{5}</td>
    </tr>
    <tr>
        <td width=""315"" style=""font-size:14px; "">{6}</td>
        <td style=""color:#202020; font-size:14px; font-weight:bold"">{7}</td>
    </tr>
    <tr>
        <td width=""315"" style=""font-size:14px; "">{8}</td>
        <td style=""color:#202020; font-size:14px; font-weight:bold"">{9}</td>
    </tr>
    <tr>
        <td width=""315"" style=""font-size:14px; "">{10}</td>
        <td style=""color:#202020; font-size:14px; font-weight:bold"">{11}</td>
    </tr>
    <tr>
        <td width=""315"" style=""font-size:14px; "">{12}</td>
        <td style=""color:#202020; font-size:14px; font-weight:bold"">{13}</td>
    </tr>
    <tr>
        <td width=""315"" style=""font-size:14px; "">{14}</td>
        <td style=""color:#202020; font-size:14px; font-weight:bold"">{15}</td>
    </tr>
    <tr>
        <td width=""315"" style=""font-size:14px; "">{16}</td>
        <td style=""color:#202020; font-size:14px; font-weight:bold"">{17}</td>
    </tr>
    <tr>
        <td width=""315"" style=""font-size:14px; "">{18}</td>
        <td style=""color:#202020; font-size:14px; font-weight:bold"">{19}</td>
    </tr>
    <tr>
        <td width=""315"" style=""font-size:14px; "">{20}</td>
        <td style=""color:#202020; font-size:14px; font-weight:bold"">{21}</td>
    </tr>
</table>
</td></tr>",
                "4D4C4C", Resources.OnlineBackupEmailReport_BackupReportContent_Account_Name, "60B0D5",
                WebUtility.HtmlEncode(userName), Resources.OnlineBackupEmailReport_BackupReportContent_Machine_Name, Environment.MachineName,
                Resources.OnlineBackupEmailReport_BackupReportContent_Backup_Date,
                WebUtility.HtmlEncode(backupStatistics.DateCreated.ToString(CultureInfo.CurrentCulture)),
                Resources.OnlineBackupEmailReport_BackupReportContent_Files_that_were_not_changed,
                backupStatistics.UnchangedFilesCount,
                Resources.OnlineBackupEmailReport_BackupReportContent_Files_that_were_backed_up,
                backupStatistics.UploadedFilesCount,
                Resources.OnlineBackupEmailReport_BackupReportContent_Files_that_were_not_backed_up, filesFailed,
                Resources.OnlineBackupEmailReport_BackupReportContent_Total_Number_of_files_processed,
                backupStatistics.TotalFilesCount,
                Resources.OnlineBackupEmailReport_BackupReportContent_Total_Data_transferred,
                backupStatistics.UploadedFilesSizeTransfered.ToSizeString(),
                Resources.OnlineBackupEmailReport_BackupReportContent_Total_number_of_files_excluded_due_to_retention_policies,
                filesUnderRetentionPolicyCount,
                Resources.OnlineBackupEmailReport_BackupReportContent_Total_amount_of_data_excluded_due_to_retention_policies,
                filesUnderRetentionPolicySize.ToSizeString());
        }

        /// <summary>
        /// Renders one table of failure and warning groups. A heading carries the group count, then
        /// each group gets a row with its kind, its encoded name, up to ten messages and the total
        /// message count. Example: a group of 12 messages lists the first ten, each followed by a
        /// newline, then "..." and a total of 12.
        /// </summary>
        private string FormatFails(List<Tuple<string, List<string>, bool>> items)
        {
            // Arguments are matched to placeholders {0} to {4} by position: {0} is the formatted
            // group count, {1} the section title and {2} to {4} the column headers.
            var retVal = string.Format(
                @"<tr><td style=""padding:20px 10px"">
<table width=""100%"" height=""37"" border=""0"" cellspacing=""0"" cellpadding=""0"""" style=""font-size:18px;font-weight:bold;"">
    <tr>
        <td width=""29"" align=""center""><table width=""20"" height=""20"" border=""0"" cellspacing=""0"" cellpadding=""0"" style=""font-size:12px;""><tr><td 
            align=""center"" bgcolor=""5D9C30"" style=""line-height:11px;color:#FFFFFF;font-weight:bold;"">{0}</td></tr></table></td> 
            <td width=""312"" valign=""top"" style=""font-size:18px;font-weight:bold;"">{1}</td>
    </tr>
</table> 
<table width=""100%"" style=""line-height:16px; color:#4c4c4c"" border=""0"" cellspacing=""1"" cellpadding=""5"">
    <tr style=""background-color:#cccccc;"">
        <th style=""width:10%; text-align:left; font-size:16px;"">{2}</th>
        <th style=""width:80%; text-align:left; font-size:16px;"">{3}</th>
        <th style=""width:10%; text-align:left; font-size:16px;"">{4}</th>
    </tr>", string.Format(Resources.OnlineBackupEmailReport_FormatFails_File_s_, items.Count),
            Resources.OnlineBackupEmailReport_FormatFails_FAILS_AND_WARNINGS, Resources.OnlineBackupEmailReport_Type_,
            Resources.OnlineBackupEmailReport_Type_, Resources.ExceptionExtensions_FriendlyMessage_Details_,
            Resources.OnlineBackupEmailReport_FormatFails_File_s_,
            Resources.OnlineBackupEmailReport_FormatFails_Total_affected);

            foreach (var fail in items)
            {
                var failItem = fail.Item1;
                var failData = fail.Item2;
                var failIsWarning = fail.Item3;

                // Each row is built in its own StringBuilder and then appended to the growing
                // result string.
                var row = new StringBuilder(Environment.NewLine + @"<tr style=""background-color:#dddddd;"">");

                row.Append("<td");
                row.Append(@" style=""font-style:italic"">");
                // The third tuple item chooses between the warning and error labels.
                row.Append(failIsWarning
                    ? Resources.OnlineBackupEmailReport_FormatFails_Warning
                    : Resources.OnlineBackupEmailReport_FormatFails_Error);
                row.Append("</td>");
                row.Append("<td");
                row.Append(@" style=""font-style:italic"">");
                row.Append(WebUtility.HtmlEncode(failItem));
                row.Append("</td>");
                row.Append("<td");
                row.Append(@" style=""font-style:italic"">");
                foreach (var message in failData.Take(10))
                {
                    // Invalid characters are replaced before HTML encoding, so every message is
                    // cleaned and then encoded.
                    row.Append(WebUtility.HtmlEncode(ClearStringFromInvalidCharacters(message)) + Environment.NewLine);
                }
                // The ellipsis appears only when messages were cut off after the first ten.
                if (failData.Count > 10)
                    row.Append("...");
                row.Append("</td>");
                row.Append("<td");
                row.Append(@" style=""font-style:italic"">");
                row.Append(failData.Count);
                row.Append("</td>");
                row.Append("</tr>");
                retVal += row.ToString();
            }

            retVal += "</table></td></tr>";

            return retVal;
        }

        /// <summary>
        /// Renders one section for files that share a DaysToDeletion value: a heading with the
        /// total count and day value, then at most 50 files. Example: 120 files give a heading
        /// count of 120, a shown count of 50 and 50 rows.
        /// </summary>
        private string FormatFilesDeleted(List<FileRetentionPolicyInfo> files, int daysToDeletion)
        {
            // The sort changes the given list in place. Body passes a new list from ToList, so no
            // shared collection is changed, and the rows shown are the first in comparer order.
            files.Sort(FileRetentionPolicyInfo.GetDateComparer(true));
            var countOfAffected = files.Count;

            // GetRange takes the first 50 after sorting; lists of 50 or fewer are used whole.
            var filesToShow = files.Count > 50 ? files.GetRange(0, 50) : files;
            var countToShow = filesToShow.Count;

            var retVal = string.Format(
                "<tr><td style=\"padding:20px 10px\"><table width=\"100%\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\" style=\"font-size:18px;font-weight:bold;\">" + Environment.NewLine +
                "<tr><td valign=\"top\">{0}</td></tr>" + Environment.NewLine +
                "<tr><td style=\"font-size:14px;\">{1}</td></tr>" + Environment.NewLine +
                "<tr><td style=\"font-size:12px;font-style:italic;\">{2} {3}</td></tr>" + Environment.NewLine +
                "</table>" + Environment.NewLine,
                LocalizedResources.GetMessage12(),
                string.Format(LocalizedResources.GetMessage04(), countOfAffected, daysToDeletion),
                LocalizedResources.GetMessage07(),
                string.Format(LocalizedResources.GetMessage13(), countToShow));

            retVal += string.Format(
                "<table width=\"100%\" style=\"line-height:16px; color:#4c4c4c\" border=\"0\" cellspacing=\"1\" cellpadding=\"5\">" + Environment.NewLine +
                "<tr style=\"background-color:#cccccc;\">" + Environment.NewLine +
                "    <th style=\"text-align:left; font-size:16px;\">{0}</th>" + Environment.NewLine +
                "    <th style=\"text-align:left; font-size:16px;\">{1}</th>" + Environment.NewLine +
                "    <th style=\"text-align:left; font-size:16px;\">{2}</th>" + Environment.NewLine +
                "    <th style=\"text-align:left; font-size:16px;\">{3}</th>" + Environment.NewLine +
                "</tr>" + Environment.NewLine,
                Resources.OnlineBackupEmailReport_Type_, Resources.ExceptionExtensions_FriendlyMessage_Details_,
                LocalizedResources.GetMessage06(),
                LocalizedResources.GetMessage09());

            foreach (var file in filesToShow)
            {
                var filePath = file.FullName;
                // The helper turns the policy type into display text. The path below is
                // HTML-encoded; this text is inserted as it comes.
                var retentionPolicyType =
                    FileFolderRetentionPolicyTypeHelper.ToLocalizableString(file.PolicyType);

                var row = new StringBuilder(Environment.NewLine + @"<tr style=""background-color:#dddddd;"">");

                row.Append("<td");
                row.Append(@" style=""font-style:italic"">");
                row.Append(WebUtility.HtmlEncode(filePath));
                row.Append("</td>");
                row.Append("<td");
                row.Append(@" style=""font-style:italic"">");
                row.Append(retentionPolicyType);
                row.Append("</td>");
                row.Append("</tr>");
                retVal += row.ToString();
            }

            retVal += "</table></td></tr>";

            return retVal;
        }

        /// <summary>
        /// Renders the deleted files for one location. The heading names the full count and the
        /// location, a note gives how many are shown, and each of at most 50 paths gets a one-cell
        /// row.
        /// </summary>
        private string RenderDeletedFiles(List<string> deletedFiles,
            FileDeletedByRetentionPolicyLocation deletionLocation)
        {

            var filesToShow = deletedFiles.Count > 50 ? deletedFiles.GetRange(0, 50) : deletedFiles;

            // {0} takes the count and location text, {1} the shown count, and {2} to {4} the
            // column headers.
            var retVal = string.Format(
                "<tr><td style=\"padding:20px 10px\"><table width=\"100%\" height=\"37\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\"" + Environment.NewLine + "style=\"font-size:18px;font-weight:bold;\">" + Environment.NewLine + "<tr>" + Environment.NewLine + "<td width=\"29\" align=\"center\">" + Environment.NewLine + "    <table width=\"20\" height=\"20\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\" style=\"font-size:12px;\">" + Environment.NewLine + "        <tr>" + Environment.NewLine + "            <td align=\"center\" bgcolor=\"5D9C30\" style=\"line-height:11px;color:#FFFFFF;font-weight:bold;\">{0}</td>" + Environment.NewLine + "        </tr>" + Environment.NewLine + "    </table>" + Environment.NewLine + "</td>" + Environment.NewLine + "<td width=\"312\" valign=\"top\" style=\"font-size:18px;font-weight:bold;\">{1}</td>" + Environment.NewLine + "</tr>" + Environment.NewLine + "</table>  " + Environment.NewLine + "<table width=\"100%\" style=\"line-height:16px; color:#4c4c4c\" border=\"0\" cellspacing=\"1\" cellpadding=\"5\">" + Environment.NewLine + "<tr style=\"background-color:#cccccc;\">" + Environment.NewLine + "    <th style=\"width:10%; text-align:left; font-size:16px;\">{2}</th>" + Environment.NewLine + "    <th style=\"width:80%; text-align:left; font-size:16px;\">{3}</th>" + Environment.NewLine + "    <th style=\"text-align:left; font-size:16px;\">{4}</th>" + Environment.NewLine + "</tr>" + Environment.NewLine,
                string.Format(LocalizedResources.GetMessage03(), deletedFiles.Count,
                    deletionLocation == FileDeletedByRetentionPolicyLocation.Archive
                        ? LocalizedResources.GetMessage05()
                        : LocalizedResources.GetMessage08()),
                string.Format(LocalizedResources.GetMessage13(), filesToShow.Count),
                Resources.OnlineBackupEmailReport_Type_, Resources.ExceptionExtensions_FriendlyMessage_Details_,
                LocalizedResources.GetMessage06());

            foreach (var file in filesToShow)
            {
                // Each path is HTML-encoded, so characters such as '&' or '<' in file names cannot
                // break the markup.
                retVal += string.Format("<tr><td>{0}</td></tr>" + Environment.NewLine, WebUtility.HtmlEncode(file));
            }

            retVal += "</table></td></tr>";
            return retVal;
        }

        /// <summary>
        /// Replaces U+FFFE and U+FFFF with '?' and returns other strings unchanged. Example: 'a',
        /// U+FFFE, 'b' becomes "a?b". A null input throws NullReferenceException at IndexOfAny.
        /// </summary>
        private string ClearStringFromInvalidCharacters(string input)
        {
            // Strings without either character are returned as the same instance, without any
            // Replace calls.
            if (input.IndexOfAny(invalidCharacters) > -1)
                return input.Replace(invalidCharacters[0], '?').Replace(invalidCharacters[1], '?');

            return input;
        }
    }
}
