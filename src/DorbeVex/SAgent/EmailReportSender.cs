/*
 * Builds an HTML backup report from a BackupResultsAccumulator and sends it through the email web
 * service to each address in the account's report setting. Send checks the account settings and
 * then gets the body from GetBody. GetBody reads a template file and fills its placeholders with a
 * totals block, an error table from GetErrorsByFolder and GenerateFileDetailLine, and a trailing
 * error block. Per-recipient errors returned by the service are logged but do not change Send's
 * result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.ServiceModel;
using SOS.Contracts.BackupServer.RDSS;
using SOS.Contracts.Shared;
using SOS.SharedEverywhere;
using DorbeVex.Client.Library;
using DorbeVex.Common.Logging;
using DorbeVex.Common;


namespace DorbeVex.SAgent
{
    public static class EmailReportSender
    {
        /// <summary>
        /// Returns false when reporting is switched off or no address is set, and false after
        /// logging any exception. Otherwise it returns true, even if the service reported an error
        /// for some recipients.
        /// </summary>
        public static bool Send(BackupResultsAccumulator accumulator, ILog log, Exception backupError, string footerMessage = "")
        {
            var send = accumulator.Account.SendEmailReport && !String.IsNullOrEmpty(accumulator.Account.EmailAddressToSendReportsTo);
            if (send)
            {
                try
                {
                    // Local time is used as the report time; the subject formats it with the
                    // invariant culture, while the body uses the current culture's ToString.
                    DateTime pstStart = DateTime.Now;
                    String siteEmailFromLiveKey = Client.Library.BuildLoader.Build.EmailSenderFromAddress;
                    String subject = ApplicationSettings.ApplicationCaptionBranded + " Backup Report for " + pstStart.ToString(CultureInfo.InvariantCulture);
                    String message = GetBody(accumulator, backupError, footerMessage, pstStart);
                    
                    using (WebService<IEmailUtilities> email = WS.Init<IEmailUtilities>())
                    {
                        // Empty entries produced by adjacent separators are dropped, so each
                        // remaining address gets exactly one sendEmail2 call.
                        string[] toArr = accumulator.Account.EmailAddressToSendReportsTo.Split(Regexes.EmailSplitChars, StringSplitOptions.RemoveEmptyEntries);
                        foreach (String to in toArr)
                        {
                            // The service reports a failure through argStrErrorMessage rather than
                            // by throwing, so the loop logs it and moves on to the next address.
                            sendEmail2Response response = email.Channel.sendEmail2(to, siteEmailFromLiveKey, subject, message, true);
                            if (!string.IsNullOrEmpty(response.argStrErrorMessage))
                            {
                                log.Error(response.argStrErrorMessage);
                            }
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    log.Error(ex, "BtS - Thread: DailyReportMonitor - * Email report failed.");
                    return false;
                }
            }
            return false;
        }

        private static string GetBody(BackupResultsAccumulator accumulator, Exception backupError, string footerMessage, DateTime pstStart)
        {
            // The template path is relative, so it resolves against the process's current
            // directory; a missing file throws, and Send's catch turns that into a false result.
            string message = System.IO.File.ReadAllText("BackupReportEmail.html");

            // Skipped files are derived by subtraction, for example 100 processed minus 60
            // uploaded minus 30 unchanged gives 10 skipped.
            long skippedFilesCount = accumulator.TotalFilesProcessedCount - accumulator.UploadedFilesCount - accumulator.UnchangedFilesCount;
            // Placeholders {0} and {1} are filled with empty strings, so the block starts directly
            // with the computer heading.
            string totals = String.Format(
                                          "{0}{1}" +
                                          "<h4>Computer: {2}:{3}<br/>" +
                                          "Backup for Day: {4}</h4>" +
                                          "<p class=celltext2>" +
                                          "Unchanged (not uploaded): {5}<br/>" +
                                          "Uploaded to Backup Server: {6}<br/>" +
                                          "Skipped due to Error: {7}<br/>" +
                                          "Total of all Files Processed: {8}<br/>" +
                                          "Total Bytes Uploaded: {9}</p>", 
                                          String.Empty,
                                          String.Empty,
                                          accumulator.Account.Login ,
                                          System.Environment.MachineName ,
                                          pstStart.ToString() ,
                                          accumulator.UnchangedFilesCount ,
                                          accumulator.UploadedFilesCount ,
                                          skippedFilesCount ,
                                          accumulator.TotalFilesProcessedCount,
                                          accumulator.UploadedFilesSize.ToSizeString(10));


            message = message.Replace("##TOTALS##", totals);
            message = message.Replace("##START##", pstStart.ToString());
            message = message.Replace("##ERRORS_BY_FOLDER##", GetErrorsByFolder(accumulator, 20));
            message = message.Replace("##ERRORS_AT_END##", GenerateErrorHtmlForExceptionsReceived(backupError, footerMessage));
            message = message.Replace("##APPLICATION_CAPTION##", ApplicationSettings.ApplicationCaptionBranded);
            return message;
        }
        /// <summary>
        /// Emits at most errorFilesLimit rows. The first pass takes the first path of each error
        /// entry, and the second pass adds the remaining paths not already listed; both passes
        /// share one counter.
        /// </summary>
        static string GetErrorsByFolder(BackupResultsAccumulator accumulator, int errorFilesLimit)
        {
            if (!accumulator.HasErrors)
                return String.Empty;
            
            string message = String.Format("<div class=\"header1\">{0}{1}", "File(s) that caused ERROR(S) - Why they",
                " did'nt get backed up:</div>");

            const int INDEX = 0;
            int errorsSpentCount = 0;
            var errFilePath = new List<String> { };
            foreach (KeyValuePair<string, List<string>> lastErrorPair in accumulator.FilesErrors)
            {
                // The check uses post-increment, so with a limit of 20 the first 20 entries are
                // written and the 21st check breaks out.
                if (errorsSpentCount++ >= errorFilesLimit)
                    break;

                // Each error entry's list must hold at least one path, because an empty list would
                // throw here.
                errFilePath.Add(lastErrorPair.Value[INDEX]); // filePath is always index 0
                message += GenerateFileDetailLine(lastErrorPair, lastErrorPair.Value[INDEX]);
            }

            foreach (KeyValuePair<string, List<string>> errorsPair in accumulator.FilesErrors)
            {
                foreach (var filePath in errorsPair.Value)
                {
                    if (!errFilePath.Contains(filePath))
                    {
                        // This break leaves only the inner loop, but the counter keeps growing on
                        // every later check, so no further rows are added.
                        if (errorsSpentCount++ >= errorFilesLimit)
                            break;

                        errFilePath.Add(filePath);
                        message += GenerateFileDetailLine(errorsPair, filePath);
                    }
                }
            }
            
            message += "</table>";
            return message;
        }
        /// <summary>
        /// Builds one table row with three cells: the file path, the error key, and the number of
        /// paths recorded under that key.
        /// </summary>
        static string GenerateFileDetailLine(KeyValuePair<string, List<string>> keyValuePair, string filePath)
        {
            string cellHead = "<td class=\"celltext\">";
            string listItemStart = "<span><ul><li>";
            var logText = new System.Text.StringBuilder();
            logText.Append("<tr>");
            logText.Append(cellHead);
            logText.Append(listItemStart);
            logText.Append(filePath);
            logText.Append("</span></li></ul></td>");
            logText.Append(cellHead);
            logText.Append(listItemStart);
            logText.Append(keyValuePair.Key);
            logText.Append("</span></li></ul></td>");
            logText.Append(cellHead);
            logText.Append(listItemStart);
            logText.Append(keyValuePair.Value.Count);
            logText.Append("</span></li></ul></td></tr>");
            return logText.ToString();
        }
        /// <summary>
        /// Returns the exception's message wrapped in a paragraph, followed by the footer as given;
        /// when both are absent, the result is an empty string.
        /// </summary>
        static string GenerateErrorHtmlForExceptionsReceived(Exception afterBackupErrorException, string footerMessage)
        {
            string encounteredErrorsFormatted = (afterBackupErrorException != null)
                            ? "<p><b>Encountered errors:</b>" + afterBackupErrorException.Message + "</p>"
                            : string.Empty;

            encounteredErrorsFormatted += !String.IsNullOrEmpty(footerMessage) ? footerMessage : string.Empty;
            
            return encounteredErrorsFormatted;
        }

    }
}
