/*
 * Runs one backup task on SQL Server. For each SqlNode in order, it connects, backs the database
 * up to a temporary .raw file, passes the backup header to Program.WriteBackupInfo, gzips the .raw
 * file to backupPath plus FileName, deletes it and appends a record to the task's XML image file.
 * Progress and the final result go to the Progress settings through CMN.writeConfigIni, and every
 * exit passes through Finish. The static helpers for connecting, parameterised commands,
 * compression, the image path and password hashing are also used by MMSQLRestore. Cancelling only
 * sets a flag that is polled between steps, so a running BACKUP statement runs to its end.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using SQLBackupRestore.Classes;
using SqlBackup;

namespace SQLBackupRestore
{
    /// <summary>
    /// Backs up each database of a task on SQL Server, gzips each backup into the backup folder and
    /// records it in the task's image file.
    /// </summary>
    public class MMSQLBackup
    {
        private readonly SqlBackupParame parame;
        /// <summary>
        /// Written by cancel, possibly from another thread, hence volatile. It is read only at the
        /// checks inside StartBackup.
        /// </summary>
        private volatile bool isCancel = false;

        public MMSQLBackup(SqlBackupParame parame)
        {
            this.parame = parame;
        }

        public void cancel()
        {
            isCancel = true;
        }

        public ErrorStatus StartBackup()
        {
            Program.ClearBackupInfo();
            string imgPath = ImagePath(parame.backupPath, parame.taskGuid);
            // Every database of one run shares one image Id.
            int id = Program.GetBackupCount(imgPath) + 1;
            int done = 0;
            foreach (SqlNode node in parame.BackupNode)
            {
                if (isCancel)
                    return Finish(ErrorStatus.UserCancel);
                CMN.writeConfigIni("Progress", "Database", node.database);
                SqlConnection conn;
                try
                {
                    // A failed connection ends the whole task with ConnectErr. Later databases are
                    // not tried, and earlier ones keep their files and image records.
                    conn = Connect(node.server, node.user, node.password, node.loginType);
                }
                catch (Exception ex)
                {
                    CMN.WriteLog(ex.Message);
                    return Finish(ErrorStatus.ConnectErr);
                }
                // Disposing here closes the connection on the early returns inside the block as
                // well as on normal completion.
                using (conn)
                {
                    try
                    {
                        CMN.writeConfigIni("Progress", "Version", conn.ServerVersion);
                        CMN.writeConfigIni("Progress", "BackupDir", parame.backupPath);
                        // No separator is inserted. For example, a backupPath of "D:\Bak\" and a
                        // FileName of "Sales.bak" give "D:\Bak\Sales.bak".
                        string file = parame.backupPath + node.FileName;
                        string raw = file + ".raw";
                        if (isCancel)
                            return Finish(ErrorStatus.UserCancel);
                        // WITH INIT overwrites any backup sets already in the .raw file, so the
                        // HEADERONLY query below sees this backup as row 0.
                        Command(conn, "BACKUP DATABASE @db TO DISK = @file WITH INIT" + (node.backupType == BackupType.Inc ? ", DIFFERENTIAL" : ""),
                            "@db", node.database, "@file", raw).ExecuteNonQuery();
                        // A header query that returns no rows throws here and ends the task with
                        // BackupErr.
                        DataRow header = Query(conn, "RESTORE HEADERONLY FROM DISK = @file", "@file", raw).Rows[0];
                        SqlBackupInfo info = new SqlBackupInfo();
                        info.BackupSize = header["BackupSize"].ToString();
                        info.FirstLsn = header["FirstLSN"].ToString();
                        info.LastLsn = header["LastLSN"].ToString();
                        info.CheckpointLsn = header["CheckpointLSN"].ToString();
                        info.DatabaseBackupLsn = header["DatabaseBackupLSN"].ToString();
                        // For a full backup the column is DBNull, whose ToString gives an empty
                        // string.
                        info.LSN = header["DifferentialBaseLSN"].ToString();
                        info.BackupStartDate = header["BackupStartDate"].ToString();
                        info.BackupFinishDate = header["BackupFinishDate"].ToString();
                        Program.WriteBackupInfo(info);
                        if (isCancel)
                            return Finish(ErrorStatus.UserCancel);
                        // If compression throws, the .raw file is left behind and no image record
                        // is written for this database.
                        Compress(raw, file, node.CompreLevel);
                        File.Delete(raw);
                        // The record is added only after the compressed file exists, so a database
                        // that failed at any step has no entry in the image.
                        AddImageRecord(imgPath, id, node.database, node.server, node.backupType, node.FileName, node.ImgPassword);
                    }
                    catch (Exception ex)
                    {
                        CMN.WriteLog(ex.Message);
                        return Finish(ErrorStatus.BackupErr);
                    }
                }
                // Integer percent after each database. With 3 nodes the values are 33, 66 and 100.
                // An empty BackupNode list never reaches this and ends OK at once.
                CMN.writeConfigIni("Progress", "Percent", (++done * 100 / parame.BackupNode.Count).ToString());
            }
            return Finish(ErrorStatus.OK);
        }

        /// <summary>
        /// Marks the task complete and stores the result's number and text. Cancel is set only for
        /// UserCancel. It returns its argument, so callers can end with return Finish(...).
        /// </summary>
        internal static ErrorStatus Finish(ErrorStatus result)
        {
            if (result == ErrorStatus.UserCancel)
                CMN.writeConfigIni("Progress", "Cancel", "1");
            CMN.writeConfigIni("Progress", "Complete", "1");
            CMN.writeConfigIni("Progress", "ErrorCode", ((int)result).ToString());
            CMN.writeConfigIni("Progress", "ErrorInfo", SqlErrorStatus.GetErrorString(result));
            return result;
        }

        /// <summary>
        /// Opens the connection and hands it to the caller, who must dispose it. With Windows
        /// authentication, IntegratedSecurity makes SqlClient ignore the user and password also
        /// placed in the string.
        /// </summary>
        internal static SqlConnection Connect(string server, string user, string password, LoginType loginType)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = server;
            builder.UserID = user;
            builder.Password = password;
            builder.IntegratedSecurity = loginType == LoginType.WindowsAuth;
            SqlConnection conn = new SqlConnection(builder.ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// nameValues: each parameter's name followed by its value.
        /// </summary>
        internal static SqlCommand Command(SqlConnection conn, string sql, params string[] nameValues)
        {
            // A timeout of 0 means no limit, since backups and restores of large databases can run
            // long.
            SqlCommand cmd = new SqlCommand(sql, conn);
            cmd.CommandTimeout = 0;
            // nameValues is read in pairs, so an odd count throws IndexOutOfRangeException on the
            // last name. Values go in as strings through AddWithValue.
            for (int i = 0; i < nameValues.Length; i += 2)
                cmd.Parameters.AddWithValue(nameValues[i], nameValues[i + 1]);
            return cmd;
        }

        internal static DataTable Query(SqlConnection conn, string sql, params string[] nameValues)
        {
            DataTable dt = new DataTable();
            // The adapter loads the first result set into the table. StartBackup reads row 0 of
            // it, and RestoreFile reads every row.
            new SqlDataAdapter(Command(conn, sql, nameValues)).Fill(dt);
            return dt;
        }

        internal static void Compress(string source, string target, CompressionLevel level)
        {
            // File.Create overwrites any existing target. Disposing the GZipStream flushes it and
            // closes the target stream it wraps.
            using (FileStream input = File.OpenRead(source))
            using (GZipStream output = new GZipStream(File.Create(target), level))
                input.CopyTo(output);
        }

        internal static string ImagePath(string backupPath, string taskGuid)
        {
            // For example, "D:\Bak\" and "abc" give "D:\Bak\abc.xml". The folder must end with a
            // separator.
            return string.Format("{0}{1}.xml", backupPath, taskGuid);
        }

        internal static string PasswordHash(string password)
        {
            // Null and empty passwords both become "", so such a record matches only a restore
            // given a null or empty password.
            if (string.IsNullOrEmpty(password))
                return "";
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Adds one backup to the image file and sets its count to that backup's Id.
        /// </summary>
        internal static void AddImageRecord(string imgPath, int id, string database, string instance, BackupType type, string fileName, string password)
        {
            // The whole image is loaded, extended and rewritten. A missing file starts a new Image
            // root.
            XmlDocument doc = new XmlDocument();
            if (File.Exists(imgPath))
                doc.Load(imgPath);
            else
                doc.AppendChild(doc.CreateElement("Image"));
            XmlElement backup = doc.CreateElement("Backup");
            backup.SetAttribute("Id", id.ToString());
            backup.SetAttribute("Database", database);
            backup.SetAttribute("Instance", instance);
            backup.SetAttribute("BackupType", ((int)type).ToString());
            backup.SetAttribute("FileName", fileName);
            backup.SetAttribute("Password", PasswordHash(password));
            backup.SetAttribute("Time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // Records are appended in call order, and MMSQLRestore relies on that order when it
            // picks the latest earlier full backup.
            doc.DocumentElement.AppendChild(backup);
            // count is set to this id rather than incremented, so several databases of one run
            // leave it at the same value.
            doc.DocumentElement.SetAttribute("count", id.ToString());
            doc.Save(imgPath);
        }
    }
}
