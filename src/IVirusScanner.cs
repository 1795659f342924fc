/*
 * Virus scanner lifecycle: initialize with a uint result, bracket backup sessions, scan files with
 * details and options, and check whether a path may be backed up.
 */
using System;
using System.Text;
using DorbeVex.Client.Library;
using DorbeVex.SAgent.Contracts;

internal interface IVirusScanner
{
    uint Initialize();

    bool IsScanningEnabled();

    void Uninitialize();

    void BackupSessionBegin(BackupType backupType, string backupName);

    void BackupSessionEnd(BackupType backupType, IBackupStatistics statistics, Exception error);

    bool ScanFile(string filePath, StringBuilder details, uint options);

    string DllName { get; }

    bool IsBackupAllowed(string path);
}
