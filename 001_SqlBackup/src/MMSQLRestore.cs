/*
 * Restores chosen databases from one backup run recorded in the task's XML image file.
 * StartRestore opens one connection. For each name in Databases, it collects the record with the
 * requested BackupId and, for a differential, the latest earlier full record, and checks each
 * record's password hash. RestoreFile then unzips each file to a temporary .raw file and restores
 * it, leaving all but the last with NORECOVERY. Like MMSQLBackup, it reports through the Progress
 * settings and ends every path in MMSQLBackup.Finish. copyFileFromDir is a separate path: it needs
 * BackupParame set, gzips an outside file and appends a full-backup record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Xml;
using SQLBackupRestore.Classes;
using SqlBackup;

namespace SQLBackupRestore
{
    /// <summary>
    /// Restores a backup of the task's image file on SQL Server, and adds backup files from
    /// elsewhere to an image.
    /// </summary>
    public class MMSQLRestore
    {
        private readonly SqlRestoreParameEx parame;
        /// <summary>
        /// Set by Cancel and polled only between databases and between files, so a running RESTORE
        /// statement is not interrupted.
        /// </summary>
        private volatile bool isCancel = false;
        /// <summary>
        /// Read only by copyFileFromDir, for the taskGuid that names the image file.
        /// </summary>
        public SqlBackupParame BackupParame;

        public MMSQLRestore(SqlRestoreParameEx parame)
        {
            this.parame = parame;
        }

        /// <summary>
        /// Sets only the type, Id and image password. The server, login, path and database list
        /// keep their defaults.
        /// </summary>
        public MMSQLRestore(SqlType sqlType, int backupId, string imgPassword)
        {
            parame = new SqlRestoreParameEx();
            parame.sqltype = sqlType;
            parame.BackupId = backupId;
            parame.imgPassword = imgPassword;
        }

        public void Cancel()
        {
            isCancel = true;
        }

        public ErrorStatus StartRestore()
        {
            SqlConnection conn;
            try
            {
                conn = MMSQLBackup.Connect(parame.serverName, parame.userName, parame.password, parame.loginType);
            }
            catch (Exception ex)
            {
                CMN.WriteLog(ex.Message);
                return MMSQLBackup.Finish(ErrorStatus.ConnectErr);
            }
            using (conn)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(MMSQLBackup.ImagePath(parame.backupPath, parame.taskGuid));
                    // Without the origin path, files go into the instance's default data folder.
                    string dataPath = parame.IsOriginPath ? null : MMSQLBackup.Query(conn, "SELECT SERVERPROPERTY('InstanceDefaultDataPath')").Rows[0][0].ToString();
                    int done = 0;
                    foreach (string database in parame.Databases)
                    {
                        if (isCancel)
                            return MMSQLBackup.Finish(ErrorStatus.UserCancel);
                        CMN.writeConfigIni("Progress", "Database", database);
                        // An incremental backup is restored on the latest full one before it.
                        List<XmlElement> chain = new List<XmlElement>();
                        XmlElement full = null;
                        // Records come in file order, which is append order. For example, with Ids
                        // 1 full, 2 differential, 3 full, 4 differential and a BackupId of 4, Id 4
                        // goes into the chain and full ends as Id 3, because it overwrites Id 1.
                        foreach (XmlElement record in doc.DocumentElement.GetElementsByTagName("Backup"))
                        {
                            // A record without a numeric Id throws here, and the task ends with
                            // RestoreErr.
                            int id = int.Parse(record.GetAttribute("Id"));
                            if (record.GetAttribute("Database") != database || id > parame.BackupId)
                                continue;
                            if (id == parame.BackupId)
                                chain.Add(record);
                            else if (record.GetAttribute("BackupType") == ((int)BackupType.FullBackup).ToString())
                                full = record;
                        }
                        // Whether the run is a differential is judged from the first record found
                        // with the requested Id.
                        bool isInc = chain.Count > 0 && chain[0].GetAttribute("BackupType") == ((int)BackupType.Inc).ToString();
                        // Databases already restored in this run stay restored when a later one
                        // fails here.
                        if (chain.Count == 0 || (isInc && full == null))
                            return MMSQLBackup.Finish(ErrorStatus.RestoreErr);
                        // The full backup goes first so that the differential is restored on top
                        // of it.
                        if (isInc)
                            chain.Insert(0, full);
                        foreach (XmlElement record in chain)
                        {
                            // All hashes are checked before any file of this database is restored.
                            if (record.GetAttribute("Password") != MMSQLBackup.PasswordHash(parame.imgPassword))
                                return MMSQLBackup.Finish(ErrorStatus.PasswordErr);
                        }
                        for (int i = 0; i < chain.Count; i++)
                        {
                            if (isCancel)
                                return MMSQLBackup.Finish(ErrorStatus.UserCancel);
                            // Only the last file is restored WITH RECOVERY. A lone full backup
                            // gets RECOVERY, while a full plus differential gets NORECOVERY and
                            // then RECOVERY.
                            RestoreFile(conn, database, chain[i].GetAttribute("FileName"), i == chain.Count - 1, dataPath);
                        }
                        // Integer percent of the databases done. For example, with 4 databases the
                        // values are 25, 50, 75 and 100.
                        CMN.writeConfigIni("Progress", "Percent", (++done * 100 / parame.Databases.Count).ToString());
                    }
                }
                catch (Exception ex)
                {
                    CMN.WriteLog(ex.Message);
                    return MMSQLBackup.Finish(ErrorStatus.RestoreErr);
                }
            }
            return MMSQLBackup.Finish(ErrorStatus.OK);
        }

        private void RestoreFile(SqlConnection conn, string database, string fileName, bool recovery, string dataPath)
        {
            // The temporary file sits next to the compressed one in backupPath.
            string raw = parame.backupPath + fileName + ".raw";
            using (GZipStream input = new GZipStream(File.OpenRead(parame.backupPath + fileName), CompressionMode.Decompress))
            using (FileStream output = File.Create(raw))
                input.CopyTo(output);
            try
            {
                // Name and value pairs in the order that MMSQLBackup.Command expects.
                List<string> args = new List<string> { "@db", database, "@file", raw };
                List<string> options = new List<string>();
                if (parame.IsOverWrite)
                    options.Add("REPLACE");
                options.Add(recovery ? "RECOVERY" : "NORECOVERY");
                // dataPath is null when IsOriginPath is set, so no MOVE is added and the files
                // return to the paths stored in the backup.
                if (dataPath != null)
                {
                    DataTable files = MMSQLBackup.Query(conn, "RESTORE FILELISTONLY FROM DISK = @file", "@file", raw);
                    for (int i = 0; i < files.Rows.Count; i++)
                    {
                        // One numbered MOVE per file in the backup. For example, two files give
                        // @logical0 and @physical0, then @logical1 and @physical1, and
                        // "C:\Old\Sales.mdf" becomes dataPath followed by "Sales.mdf".
                        options.Add(string.Format("MOVE @logical{0} TO @physical{0}", i));
                        args.AddRange(new[] { "@logical" + i, files.Rows[i]["LogicalName"].ToString(),
                            "@physical" + i, dataPath + Path.GetFileName(files.Rows[i]["PhysicalName"].ToString()) });
                    }
                }
                MMSQLBackup.Command(conn, "RESTORE DATABASE @db FROM DISK = @file WITH " + string.Join(", ", options), args.ToArray()).ExecuteNonQuery();
            }
            finally
            {
                // The .raw file is removed even when the restore throws.
                File.Delete(raw);
            }
        }

        /// <summary>
        /// Gzips a backup file from elsewhere into the backup folder and records it as a full backup.
        /// </summary>
        public void copyFileFromDir(PParameter parame, SqlNode node)
        {
            // The parameter named parame hides the field, so the folder and level come from
            // PParameter. The record's password is "", so a restore of it must be given an empty
            // or null image password.
            MMSQLBackup.Compress(node.FilePath, parame.BackupPath + node.FileName, parame.CompLevel);
            string imgPath = MMSQLBackup.ImagePath(parame.BackupPath, BackupParame.taskGuid);
            MMSQLBackup.AddImageRecord(imgPath, Program.GetBackupCount(imgPath) + 1, node.database, node.server, BackupType.FullBackup, node.FileName, "");
        }
    }
}
