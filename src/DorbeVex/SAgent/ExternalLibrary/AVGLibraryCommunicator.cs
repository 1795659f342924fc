/*
 * Reports backup sessions to a native security library. BackupSessionBegin stores the backup id
 * and start time, and BackupSessionEnd reads both to work out the session duration and to find the
 * image-stream task. So Begin must run before End for the same session. At the end it derives an
 * exit code, the next scheduled run time from the task scheduler, and the statistics counters,
 * then passes them all to one native call. Other calls map directly to native entry points.
 */
using SOS.Contracts.CentralManagement.DataContracts;

namespace DorbeVex.SAgent.ExternalLibrary
{
	using System;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Text;
	using SOS.SharedContext.Logging;
	using DorbeVex.Client.Library;
	using DorbeVex.Client.Library.Core.TaskSheduler;
	using DorbeVex.Client.Library.Exceptions;
	using DorbeVex.Client.Library.Tools;
	using DorbeVex.Common;
	using DorbeVex.SAgent.Contracts;
	using NativeMethods = Avg.AvgSos;

	public class AVGLibraryCommunicator : IVirusScanner
	{
		#region init

		private static readonly ILog Log = Context.I.LogManager.GetLog(MethodBase.GetCurrentMethod().DeclaringType);
		public const string DllNameConst = "avgsos.dll";
		private DateTime _startTime;
		private string _backupId;

		#endregion init

		public string DllName { get { return DllNameConst; } }

		public UInt32 Initialize()
		{
			return NativeMethods.Initialize2();
		}

		public bool IsScanningEnabled()
		{
			return true;
		}

		public void Uninitialize()
		{
			NativeMethods.Uninitialize2();
		}

		public void BackupSessionBegin(BackupType backupType, string backupId)
		{
			_backupId = backupId;
			_startTime = DateTime.Now;

			var eventBackupType = backupType.ToEventBackupType();
			if (Log.IsDebugEnabled)
			{
				Log.Debug("Sending [start event] to SOS Security [backup type: {0}]", eventBackupType);
			}
			NativeMethods.BackupSessionBegin2(eventBackupType);
		}

		/// <summary>
		/// The exception from the statistics takes precedence over the argument. The exit code is 0
		/// with no exception, 1 for LowBandwidthConnectionException, and otherwise the HRESULT of
		/// the exception.
		/// </summary>
		public void BackupSessionEnd(BackupType backupType, IBackupStatistics statistics, Exception exception)
		{
			var resultException = statistics.Exception ?? exception;
			var exitCode = resultException == null
							? 0
							: resultException is LowBandwidthConnectionException
								  ? 1
								  : Marshal.GetHRForException(resultException);

			var eventBackupType = backupType.ToEventBackupType();
			var nextRunTime = GetSystemTimeInformation(backupType);

			// Server policy is reported only when a policy was applied and the backup type is
			// incremental; any other type sends false.
			bool serverPolicyUsed = statistics.IsPolicyApplied && (eventBackupType == EventBackupType.Incremental);

			// Duration is truncated to whole seconds, so a session of 90.7 seconds is sent as 90.
			BackupSessionEndImpl(exitCode, eventBackupType,
				backupType.HasAll(BackupType.AutoBackup), statistics.IsBackupCanceled,
				serverPolicyUsed,
				(long)(DateTime.Now - _startTime).TotalSeconds, nextRunTime, ApplicationSettings.VersionString,
				statistics.UploadedFilesCount, statistics.UploadedFilesSize, statistics.FailedFilesCount,
				statistics.FailedFilesSize, statistics.UnchangedFilesCount, statistics.UnchangedFilesSize,
				statistics.BackupsetFilesCount, statistics.BackupsetFilesSize);
		}

		/// <summary>
		/// Virtual, so a subclass can replace the native call while still receiving the final
		/// values.
		/// </summary>
		protected virtual void BackupSessionEndImpl(
			int exitCode,
			EventBackupType backupType,
			bool isScheduled,
			bool isCancelled,
			bool serverPolicyUsed,
			long duration,
			SystemTime nextRunTime,
			string pcVersion,
			long uploadedCount,
			long uploadedSize,
			long errorCount,
			long errorSize,
			long unchangedCount,
			long unchangedSize,
			long totalCount,
			long totalSize)
		{
			if (Log.IsDebugEnabled)
			{
				// Builds the formatted date only when debug logging is on, which keeps the string
				// work out of normal runs.
				var nextRunTimeStr = String.Format("{0}/{1}/{2}@{3}:{4}:{5}.{6}", nextRunTime.Year, nextRunTime.Month, nextRunTime.Day, nextRunTime.Hour, nextRunTime.Minute, nextRunTime.Second, nextRunTime.Milliseconds);
				Log.Debug("Sending [end event] to SOS Security [exitCode: {0}] [backupType: {1}] [isScheduled: {2}] [isCancelled: {3}][isDefault: {4}] [duration: {5}] [nextRunTime: {6}] [pcVersion: {7}] [uploadedCount: {8}] [uploadedSize: {9}] [errorCount: {10}] [errorSize:{11}] [unchangedCount: {12}] [unchangedSize:{13}] [totalCount: {14}] [totalSize: {15}]", exitCode, backupType, isScheduled, isCancelled, serverPolicyUsed, duration, nextRunTimeStr, pcVersion, uploadedCount, uploadedSize, errorCount, errorSize, unchangedCount, unchangedSize, totalCount, totalSize);
			}

			NativeMethods.BackupSessionEnd2(exitCode, backupType, isScheduled, isCancelled, serverPolicyUsed, duration, nextRunTime,
				pcVersion, uploadedCount, uploadedSize, errorCount, errorSize, unchangedCount, unchangedSize, totalCount,
				totalSize);
		}

		/// <summary>
		/// Finds the next run time of the scheduled task for this backup type, converted to UTC.
		/// Exchange and SQL Server check two tasks and keep the earlier time.
		/// </summary>
		private SystemTime GetSystemTimeInformation(BackupType backupType)
		{
			// The default DateTime marks "no run time found" and is what gets sent if no task
			// exists: year 1, month 1, day 1, zero time.
			DateTime nextRunTime = default(DateTime);
			string taskName = String.Empty;
			string fullTaskName = String.Empty;

			// The switch acts on the result of FinalBackupType rather than on the raw backupType
			// value.
			BackupType type = backupType.FinalBackupType();
			switch (type)
			{
				case BackupType.FileAndFolder:
					taskName = TaskService.GetOnlineBackupTaskName(Global.Account.Login);
					break;
				case BackupType.ImageStream:
					taskName = TaskService.GetImageStreamTaskName(Global.Account.Login, _backupId);
					break;
				case BackupType.Exchange:
					taskName = ScheduledTaskNaming.GetExchangeTaskName(ApplicationSettings.ApplicationCaptionEmbedded, Global.Account.Login, false);
					fullTaskName = ScheduledTaskNaming.GetExchangeTaskName(ApplicationSettings.ApplicationCaptionEmbedded, Global.Account.Login, true);
					break;
				case BackupType.SqlServer:
					taskName = ScheduledTaskNaming.GetMsSqlTaskName(ApplicationSettings.ApplicationCaptionEmbedded, Global.Account.Login, false);
					fullTaskName = ScheduledTaskNaming.GetMsSqlTaskName(ApplicationSettings.ApplicationCaptionEmbedded, Global.Account.Login, true);
					break;
				case BackupType.ControlPanel:
				case BackupType.None:
					break;

			}

			// An empty task name skips the scheduler lookup, which happens for ControlPanel, None
			// and any type not listed above.
			if (!String.IsNullOrEmpty(taskName))
			{
				using (var scheduler = new SOS.Integration.Scheduler2.Scheduler())
				{
					var task = scheduler.OpenTask(taskName);
					if (task != null)
						nextRunTime = task.NextRunTime.ToUniversalTime();
				}
			}

			if (!String.IsNullOrEmpty(fullTaskName))
			{
				using (var scheduler = new SOS.Integration.Scheduler2.Scheduler())
				{
					var task = scheduler.OpenTask(fullTaskName);
					if (task != null)
					{
						var fullTaskNextRunTime = task.NextRunTime.ToUniversalTime();
						// If the first task was missing, nextRunTime is still the default value,
						// so the second task's time replaces it.
						if (nextRunTime == default(DateTime) || fullTaskNextRunTime < nextRunTime)
						{
							nextRunTime = fullTaskNextRunTime;
						}
					}
				}
			}

			return new SystemTime
				   {
					   Year = (UInt16)nextRunTime.Year,
					   Month = (UInt16)nextRunTime.Month,
					   Day = (UInt16)nextRunTime.Day,
					   DayOfWeek = (UInt16)nextRunTime.DayOfWeek,
					   Hour = (UInt16)nextRunTime.Hour,
					   Minute = (UInt16)nextRunTime.Minute,
					   Second = (UInt16)nextRunTime.Second,
					   Milliseconds = (UInt16)nextRunTime.Millisecond
				   };
		}

		public bool IsBackupAllowed(string username)
		{
			return NativeMethods.IsBackupAllowed2(username);
		}

		public bool ScanFile(string filePath, StringBuilder sb, UInt32 length)
		{
			return false;
		}

		/// <summary>
		/// P/Invoke declarations for the native library's entry points. CharSet.Unicode marshals
		/// the string parameters, such as username and pcVersion, as UTF-16.
		/// </summary>
		private static class AvgsosImports
		{
			[DllImport("avgsos.dll", EntryPoint = "Initialize", CharSet = CharSet.Unicode)]
			public static extern UInt32 Initialize2();

			[DllImport("avgsos.dll", EntryPoint = "Uninitialize", CharSet = CharSet.Unicode)]
			public static extern void Uninitialize2();

			[DllImport("avgsos.dll", EntryPoint = "BackupSessionBegin", CharSet = CharSet.Unicode)]
			public static extern void BackupSessionBegin2(EventBackupType backupType);

			[DllImport("avgsos.dll", EntryPoint = "BackupSessionEnd", CharSet = CharSet.Unicode)]
			public static extern void BackupSessionEnd2(int exitCode, EventBackupType backupType, bool isScheduled, bool isCancelled, bool serverPolicyUsed, Int64 duration, SystemTime nextRunTime, string pcVersion, Int64 uploadedCount, Int64 uploadedSize, Int64 errorCount, Int64 errorSize, Int64 unchangedCount, Int64 unchangedSize, Int64 totalCount, Int64 totalSize);

			[DllImport("avgsos.dll", EntryPoint = "IsBackupAllowed", CharSet = CharSet.Unicode)]
			public static extern bool IsBackupAllowed2(string username);
		}
	}
}
