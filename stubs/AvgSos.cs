// Stand-in for the antivirus vendor's native library avgsos.dll, which cannot be loaded here. Its
// entry points, under the names the agent imports them by, record each call with its arguments;
// backups are always allowed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Avg
{
    public class LibraryCall
    {
        public LibraryCall(string entryPoint, params object[] arguments)
        {
            EntryPoint = entryPoint;
            Arguments = arguments;
        }

        public string EntryPoint { get; private set; }

        public object[] Arguments { get; private set; }
    }

    public static class AvgSos
    {
        private static readonly List<LibraryCall> CallList = new List<LibraryCall>();

        public static IList<LibraryCall> Calls
        {
            get
            {
                lock (CallList)
                    return CallList.ToList();
            }
        }

        public static uint Initialize2()
        {
            Record("Initialize");
            return 0;
        }

        public static void Uninitialize2()
        {
            Record("Uninitialize");
        }

        public static void BackupSessionBegin2(Enum backupType)
        {
            Record("BackupSessionBegin", backupType);
        }

        public static void BackupSessionEnd2(int exitCode, Enum backupType, bool isScheduled, bool isCancelled, bool serverPolicyUsed, long duration, ValueType nextRunTime, string pcVersion,
            long uploadedCount, long uploadedSize, long errorCount, long errorSize, long unchangedCount, long unchangedSize, long totalCount, long totalSize)
        {
            Record("BackupSessionEnd", exitCode, backupType, isScheduled, isCancelled, serverPolicyUsed, duration, nextRunTime, pcVersion,
                uploadedCount, uploadedSize, errorCount, errorSize, unchangedCount, unchangedSize, totalCount, totalSize);
        }

        public static bool IsBackupAllowed2(string username)
        {
            Record("IsBackupAllowed", username);
            return true;
        }

        private static void Record(string entryPoint, params object[] arguments)
        {
            lock (CallList)
                CallList.Add(new LibraryCall(entryPoint, arguments));
        }
    }
}
