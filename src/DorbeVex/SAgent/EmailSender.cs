/*
 * Sends a backup report by email to each address on the account through the email web service and
 * returns whether all of them were sent. The sender address comes from application settings; if it
 * is empty, nothing is sent. Each send is retried once with a refreshed token if authentication
 * fails. The first failure stops the loop and returns false.
 */
using System;
using SOS.Client.Core.Web;
using SOS.Contracts.Infiniscale.EmailRelay;
using SOS.Contracts.Shared;
using SOS.SharedContext.Logging;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Common;

namespace DorbeVex.SAgent
{
	public static class EmailSender
	{
		private static readonly ILog Log = Context.I.LogManager.GetLog(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Throws for a null report, account or address list. Any other failure is logged and
		/// turned into a false result.
		/// </summary>
		public static bool Send(IBackupEmailReport email, Account account)
		{
			if (email == null)
			{
				throw new ArgumentNullException("email");
			}
			if (account == null)
			{
				throw new ArgumentNullException("account");
			}

			var emails = account.Emails;
			if (emails == null)
			{
				throw new ArgumentNullException("emails");
			}

			var fromAddress = ApplicationSettings.EmailReportsFromAddress;

			try
			{
				// Check for the empty return address in the settings.
				if (String.IsNullOrEmpty(fromAddress))
				{
					Log.Error("Return email address is invalid. Check the settings");
					return false;
				}

				SendBackupReportRequest request = email.GetSendBackupReportRequest();
				request.From = fromAddress;

				using (IWebService<IEmailUtilities> service = WS.Init<IEmailUtilities>())
				{
					foreach (string emailAddress in emails)
					{
						Log.Info("Sending email: {0}", emailAddress);

						// The token is set again before each address because SendEmail may have
						// refreshed it for an earlier address.
						request.AuthenticationToken = account.AuthToken;
						request.To = emailAddress;
						SendBackupReportResult result = SendEmail(account, request, service);
						if (result == null || result.Result == null || result.Result.ResultCode != ResultCode.Success)
						{
							var resultDescription = "Unknown error";
							if (result != null && result.Result != null)
							{
								resultDescription = String.Format("Error description: {0}", result.Result.Description());
							}

							Log.Error("Error sending report to email address {0}. {1}", emailAddress, resultDescription);
							// Returning here skips every address after the one that failed.
							return false;
						}
						Log.Info("Email sent");
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Unable to send email report");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Makes one retry, and only on AuthenticationFailed. It forces the account information to
		/// refresh, copies the new token into the request and sends it again. That second result is
		/// returned whatever it is.
		/// </summary>
		private static SendBackupReportResult SendEmail(Account account, SendBackupReportRequest request, IWebService<IEmailUtilities> service)
		{
			SendBackupReportResult result = service.Channel.SendBackupReport(request);

			if ((result != null) && (result.Result != null))
			{
				if (result.Result.ResultCode == SOS.Contracts.Shared.ResultCode.AuthenticationFailed)
				{
					account.RefreshInformation(true);

					request.AuthenticationToken = account.AuthToken;
					result = service.Channel.SendBackupReport(request);
				}
			}
			return result;
		}
	}
}
