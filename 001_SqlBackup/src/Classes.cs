/*
 * Defines the enums and plain data holders that the backup and restore code pass around, the
 * message text for each result status, and two helpers. One helper appends timestamped lines to a
 * log file, and the other forwards settings writes to Program.writeIni. BackupType and ErrorStatus
 * values are stored as numbers in the image file and in the progress settings, so renumbering them
 * would misread records that were already written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace SQLBackupRestore.Classes
{
    public enum SqlType { SqlServer = 0, MySql = 1 }

    public enum TaskType { BackupTask = 0, RestoreTask = 1, BackupHistory = 2 }

    /// <summary>
    /// Inc is a differential backup. MMSQLBackup adds DIFFERENTIAL for it, and MMSQLRestore
    /// restores it on top of the latest earlier full backup of the same database.
    /// </summary>
    public enum BackupType { FullBackup = 0, Inc = 1 }

    public enum LoginType { WindowsAuth = 0, SqlServerAuth = 1 }

    /// <summary>
    /// The result of a task, and the process exit code.
    /// </summary>
    public enum ErrorStatus { OK = 0, RuntimeErr, ForamtErr, NasAuthFailed, ConnectErr, BackupErr, RestoreErr, PasswordErr, UserCancel }

    public static class SqlErrorStatus
    {
        /// <summary>
        /// RuntimeErr has no case of its own, so it falls to the default text, as does any
        /// undefined number cast to ErrorStatus.
        /// </summary>
        public static string GetErrorString(ErrorStatus status)
        {
            switch (status)
            {
                case ErrorStatus.OK: return "The task completed successfully.";
                case ErrorStatus.ForamtErr: return "The task file is not in a known format.";
                case ErrorStatus.NasAuthFailed: return "The connection to the network share was refused.";
                case ErrorStatus.ConnectErr: return "The connection to the database server failed.";
                case ErrorStatus.BackupErr: return "The backup failed.";
                case ErrorStatus.RestoreErr: return "The restore failed.";
                case ErrorStatus.PasswordErr: return "The image password is wrong.";
                case ErrorStatus.UserCancel: return "The task was cancelled by the user.";
                default: return "The task failed with an unexpected error.";
            }
        }
    }

    public static class CMN
    {
        public static void WriteLog(string message)
        {
            // AppendAllText creates the log file if it is missing, but it does not create the
            // DortavikBR folder.
            string logFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\DortavikBR\\SqlBackup.log";
            // Each line starts with the local time to the second, then a space, then the message.
            File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + message + Environment.NewLine);
        }

        public static void writeConfigIni(string section, string key, string value)
        {
            // Backup and restore report their state through this under the Progress section, with
            // keys such as Database, Percent, Complete and ErrorCode.
            SqlBackup.Program.writeIni(section, key, value);
        }
    }

    /// <summary>
    /// One database to back up, with its connection settings, backup type and gzip level. FileName
    /// is appended to the backup folder with no separator. FilePath is read only by
    /// copyFileFromDir, as the source file.
    /// </summary>
    public class SqlNode
    {
        public string server;
        public string user;
        public string password;
        public string database;
        /// <summary>
        /// Never stored as given. The image record keeps its SHA-256 hex, and a restore compares
        /// hashes.
        /// </summary>
        public string ImgPassword;
        public LoginType loginType;
        public BackupType backupType;
        public CompressionLevel CompreLevel;
        public string FileName;
        public string FilePath;
    }

    /// <summary>
    /// backupPath must end with a directory separator, because file names and the taskGuid image
    /// name are appended to it directly.
    /// </summary>
    public class SqlBackupParame
    {
        public string backupPath;
        public SqlType sqltype;
        public TaskType tasktype;
        public string taskGuid;
        public BackupType backuptype;
        public List<SqlNode> BackupNode = new List<SqlNode>();
    }

    /// <summary>
    /// BackupId picks which run of the image to restore, and Databases are restored in list order.
    /// When IsOriginPath is false, the files are moved into the instance's default data folder.
    /// </summary>
    public class SqlRestoreParameEx
    {
        public string taskGuid;
        public SqlType sqltype;
        public string backupPath;
        public bool IsOriginPath;
        public bool IsOverWrite;
        public string imgPassword;
        public string serverName;
        public string userName;
        public string password;
        public LoginType loginType;
        public int BackupId;
        public List<string> Databases = new List<string>();
    }

    public class PParameter
    {
        public CompressionLevel CompLevel;
        public string BackupPath;
    }

    /// <summary>
    /// Values are copied as text from the RESTORE HEADERONLY row. LSN holds DifferentialBaseLSN,
    /// which is empty for a full backup.
    /// </summary>
    public class SqlBackupInfo
    {
        public string BackupSize;
        public string FirstLsn;
        public string LastLsn;
        public string CheckpointLsn;
        public string DatabaseBackupLsn;
        public string LSN;
        public string BackupStartDate;
        public string BackupFinishDate;
    }
}
