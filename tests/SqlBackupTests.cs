using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;

namespace Tests
{
    [Collection("host")]
    public class SqlBackupTests
    {
        readonly Host host;
        readonly string bk;

        public SqlBackupTests(Host host)
        {
            this.host = host;
            // xUnit builds a new instance per test, so every test gets its own backup directory
            // under host.Work, which is deleted when the host is disposed; the trailing slash lets
            // paths be joined by plain concatenation.
            bk = Directory.CreateDirectory(Path.Combine(host.Work, Guid.NewGuid().ToString("N"))).FullName + "/";
        }

        /// <summary>
        /// TaskGuid is fixed at "t", which is the name Image() loads from the backup directory;
        /// each name in databases becomes one Database element on instance "." with the sa login.
        /// </summary>
        string Backup(int type, string attributes, params string[] databases)
        {
            return string.Format("<Task SqlType=\"0\" TaskType=\"0\" TaskGuid=\"t\" BackupPath=\"{0}\" BackupType=\"{1}\" CompreLevel=\"2\" {2}>{3}</Task>", bk, type, attributes,
                string.Concat(databases.Select(d => "<Database Instance=\".\" UserName=\"sa\" Password=\"top-secret\" Database=\"" + d + "\" ImgPassword=\"pw\" LoginType=\"1\" />")));
        }

        /// <summary>
        /// The attributes text is inserted raw, so callers pass IsOverWrite, IsOriginPath and
        /// ImgPasswors exactly as SqlBackup reads them; instance defaults to the default server.
        /// </summary>
        string Restore(string database, int id, string attributes, string instance = ".")
        {
            return string.Format("<Task SqlType=\"0\" TaskType=\"1\" TaskGuid=\"t\" BackupPath=\"{0}\" {1}><Database Instance=\"{2}\" UserName=\"sa\" Password=\"top-secret\" Database=\"{3}\" BackupId=\"{4}\" LoginType=\"1\" /></Task>",
                bk, attributes, instance, database, id);
        }

        XmlElement Image()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(bk + "t.xml");
            return doc.DocumentElement;
        }

        void Database(string name, string content)
        {
            File.WriteAllText(host.Data + "/" + name + ".mdf", content);
        }

        /// <summary>
        /// Polls up to 1000 times at 20 ms, about 20 seconds, then checks once more so a timeout
        /// fails the assertion instead of hanging.
        /// </summary>
        static void Wait(Func<bool> condition)
        {
            for (int i = 0; i < 1000 && !condition(); i++)
                Thread.Sleep(20);
            Assert.True(condition());
        }

        [Fact]
        public void FullBackupOfTwoDatabases()
        {
            Database("b1a", "one");
            Database("b1b", "two");
            Assert.Equal(0, host.Task(Backup(0, "", "b1a", "b1b")));
            XmlElement image = Image();
            Assert.Equal("1", image.GetAttribute("count"));
            Assert.Equal(new[] { "b1a", "b1b" }, image.ChildNodes.Cast<XmlElement>().Select(e => e.GetAttribute("Database")));
            foreach (XmlElement record in image.ChildNodes)
            {
                Assert.Equal("1", record.GetAttribute("Id"));
                Assert.Equal("0", record.GetAttribute("BackupType"));
                // Only the length is checked; the test expects 64 characters.
                Assert.Equal(64, record.GetAttribute("Password").Length);
                byte[] file = File.ReadAllBytes(bk + record.GetAttribute("FileName"));
                // The first two bytes must be the gzip magic bytes.
                Assert.Equal(new byte[] { 0x1f, 0x8b }, file.Take(2));
            }
            // No .raw file may be left in the backup directory after the task ends.
            Assert.Empty(Directory.GetFiles(bk, "*.raw"));
            // The server was started as 14.0.1000, yet database.ini must hold the minor part
            // padded to two digits, 14.00.1000.
            Assert.Equal("14.00.1000", Host.Ini("Progress", "Version"));
            Assert.Equal(bk, Host.Ini("Progress", "BackupDir"));
            Assert.Equal("100", Host.Ini("Progress", "Percent"));
            Assert.Equal("1", Host.Ini("Progress", "Complete"));
            Assert.Equal("0", Host.Ini("Progress", "ErrorCode"));
            Assert.Equal("3", Host.Ini("BackupInfo", "BackupSize"));
            Assert.Equal("", Host.Ini("BackupInfo", "LSN"));
        }

        [Fact]
        public void IncrementalBackupIsFullFirstThenDifferential()
        {
            Database("b2", "v1");
            Assert.Equal(0, host.Task(Backup(1, "", "b2")));
            // The first incremental run has no base to build on, so database.ini records
            // BackupType 0.
            Assert.Equal("0", Host.Ini("Progress", "BackupType"));
            string fullLsn = Host.Ini("BackupInfo", "FirstLsn");
            Database("b2", "v2");
            Assert.Equal(0, host.Task(Backup(1, "", "b2")));
            XmlElement image = Image();
            Assert.Equal("2", image.GetAttribute("count"));
            Assert.Equal(new[] { "1:0", "2:1" }, image.ChildNodes.Cast<XmlElement>().Select(e => e.GetAttribute("Id") + ":" + e.GetAttribute("BackupType")));
            // The second run's record gets Id 2 with BackupType 1, and its LSN must equal the
            // FirstLsn written by the full backup.
            Assert.Equal(fullLsn, Host.Ini("BackupInfo", "LSN"));
        }

        [Fact]
        public void RestoresAFullAndAnIncrementalBackup()
        {
            Database("b3", "v1");
            Assert.Equal(0, host.Task(Backup(0, "", "b3")));
            Database("b3", "v2");
            Assert.Equal(0, host.Task(Backup(1, "", "b3")));
            Database("b3", "v3");
            // Id 1 is the full backup of v1, so v3 is overwritten back to v1; Id 2 then gives v2.
            Assert.Equal(0, host.Task(Restore("b3", 1, "IsOverWrite=\"1\" IsOriginPath=\"1\" ImgPasswors=\"pw\"")));
            Assert.Equal("v1", File.ReadAllText(host.Data + "/b3.mdf"));
            Assert.Equal(0, host.Task(Restore("b3", 2, "IsOverWrite=\"1\" IsOriginPath=\"1\" ImgPasswors=\"pw\"")));
            Assert.Equal("v2", File.ReadAllText(host.Data + "/b3.mdf"));
            // With IsOriginPath 0 the file is expected in the SQLEXPRESS data directory instead.
            Assert.Equal(0, host.Task(Restore("b3", 1, "IsOverWrite=\"1\" IsOriginPath=\"0\" ImgPasswors=\"pw\"", "localhost\\SQLEXPRESS")));
            Assert.Equal("v1", File.ReadAllText(host.NamedData + "/b3.mdf"));
            Assert.Equal("1", Host.Ini("Progress", "Complete"));
        }

        [Fact]
        public void RefusesAnExistingDatabaseAWrongPasswordAndAMissingBackup()
        {
            Database("b3e", "v1");
            Assert.Equal(0, host.Task(Backup(0, "", "b3e")));
            // Exit code 6 is expected both here, where IsOverWrite is 0, and for BackupId 2, which
            // no record has; a wrong ImgPasswors gives 7.
            Assert.Equal(6, host.Task(Restore("b3e", 1, "IsOverWrite=\"0\" ImgPasswors=\"pw\"")));
            Assert.Equal(7, host.Task(Restore("b3e", 1, "IsOverWrite=\"1\" ImgPasswors=\"wrong\"")));
            Assert.Equal(6, host.Task(Restore("b3e", 2, "IsOverWrite=\"1\" ImgPasswors=\"pw\"")));
            // None of the three refused restores may touch the file.
            Assert.Equal("v1", File.ReadAllText(host.Data + "/b3e.mdf"));
        }

        [Fact]
        public void BackupHistoryIsCopiedOnceAndRestorable()
        {
            string source = Directory.CreateDirectory(bk + "source").FullName;
            // The backups are made straight through SqlClient against the default instance, giving
            // two .bak files whose contents are "a" and "b".
            using (SqlConnection conn = new SqlConnection("Data Source=.;User ID=sa;Password=top-secret"))
            {
                conn.Open();
                foreach (string name in new[] { "a", "b" })
                {
                    Database("b4", name);
                    SqlCommand cmd = new SqlCommand("BACKUP DATABASE @db TO DISK = @file WITH INIT", conn);
                    cmd.Parameters.AddWithValue("@db", "b4");
                    cmd.Parameters.AddWithValue("@file", source + "/" + name + ".bak");
                    cmd.ExecuteNonQuery();
                }
            }
            string node = "<Database Instance=\".\" Database=\"b4\" BackupPath=\"" + source + "/{0}.bak\" />";
            // The node for a.bak is listed twice, before and after b.bak, yet the image must hold
            // only two records.
            Assert.Equal(0, host.Task(string.Format("<Task SqlType=\"0\" TaskType=\"2\" TaskGuid=\"t\" BackupPath=\"{0}\">{1}{2}{1}</Task>", bk,
                string.Format(node, "a"), string.Format(node, "b"))));
            XmlElement image = Image();
            Assert.Equal("2", image.GetAttribute("count"));
            Assert.Equal(new[] { "1:a.bak:0", "2:b.bak:0" }, image.ChildNodes.Cast<XmlElement>().Select(e => e.GetAttribute("Id") + ":" + e.GetAttribute("FileName") + ":" + e.GetAttribute("BackupType")));
            // The copied history is restored with an empty ImgPasswors.
            Assert.Equal(0, host.Task(Restore("b4", 1, "IsOverWrite=\"1\" IsOriginPath=\"1\" ImgPasswors=\"\"")));
            Assert.Equal("a", File.ReadAllText(host.Data + "/b4.mdf"));
        }

        [Fact]
        public void CancelStopsTheRunningTask()
        {
            Database("b5", "x");
            // The task file is written directly because Begin, unlike Task, returns at once and
            // leaves the process running.
            File.WriteAllText(Host.Dir + "/SqlTaskInfo.xml", Backup(0, "", "b5"));
            string evt = "/tmp/Global_{C38D3B32-04D2-4eec-8D57-E71D3E9B7A57}";
            Process p;
            // The server is held still, so that the task is seen running when the event is signalled.
            Host.Signal(host.Server, "STOP");
            try
            {
                p = host.Begin("SqlBackup");
                // database.ini naming b5 shows the task is underway.
                Wait(() => Host.Ini("Progress", "Database") == "b5");
                File.WriteAllText(evt, "");
                // The event file's removal is taken as the sign that SqlBackup saw it.
                Wait(() => !File.Exists(evt));
            }
            finally
            {
                // The server is always resumed, even when a Wait fails, or every later test in the
                // collection would stall on it.
                Host.Signal(host.Server, "CONT");
            }
            Assert.True(p.WaitForExit(60000));
            // A cancelled task must end with code 8, set Cancel to 1 and leave no image behind.
            Assert.Equal(8, p.ExitCode);
            Assert.Equal("1", Host.Ini("Progress", "Cancel"));
            Assert.False(File.Exists(bk + "t.xml"));
        }

        [Fact]
        public void NasShareIsConnectedFirst()
        {
            Database("b6", "x");
            // A share that cannot be reached gives exit code 3; the same task with the backup
            // directory as NasRootPath succeeds.
            Assert.Equal(3, host.Task(Backup(0, "NasRootPath=\"\\\\nas\\none\" NasName=\"u\" NasPassword=\"p\"", "b6")));
            Assert.Equal(0, host.Task(Backup(0, "NasRootPath=\"" + bk + "\" NasName=\"u\" NasPassword=\"p\"", "b6")));
        }

        [Fact]
        public void BadTaskFiles()
        {
            Assert.Equal(2, host.Task("<Task SqlType=\"0\" TaskType=\"5\" />"));
            // Removing the Database attribute, with its trailing space, from the only Database
            // element gives exit code 1; an unknown TaskType 5 gives 2.
            Assert.Equal(1, host.Task(Backup(0, "", "b7").Replace("Database=\"b7\" ", "")));
        }
    }
}
