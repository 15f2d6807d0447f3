/*
 * Runs SqlQuery against the shared host and reads back what it writes to database.ini: one section
 * per instance, plus a section under the fixed Key holding status and error values. Only
 * database.ini is checked; exit codes from Run are ignored.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    [Collection("host")]
    public class SqlQueryTests
    {
        const string Key = "C4BAD7D2-2930-4331-88B8-7ABBEEED888A";
        readonly Host host;

        public SqlQueryTests(Host host)
        {
            this.host = host;
            // Recreated for each test so the default instance always has a user database named
            // sales.
            File.WriteAllBytes(host.Data + "/sales.mdf", new byte[] { 1, 2, 3 });
        }

        [Fact]
        public void ListsTheInstancesOfTheRegistry()
        {
            // Deleting the file first makes every value read afterwards come from this run alone.
            File.Delete(Host.Dir + "/database.ini");
            host.Run("SqlQuery");
            Assert.Equal("14.0.1000", Host.Ini("MSSQLSERVER", "Version"));
            Assert.Equal("15.0.2000", Host.Ini("SQLEXPRESS", "Version"));
            Assert.Equal("", Host.Ini("MSSQLSERVER", "Database"));
            Assert.Equal("", Host.Ini("SQLEXPRESS", "Database"));
            Assert.Equal("1", Host.Ini(Key, "EXIST"));
            // The instance order is not fixed, so the list is sorted before it is compared.
            string[] instances = Host.Ini(Key, "INSTANCE").Split(',');
            Array.Sort(instances);
            Assert.Equal(new[] { "MSSQLSERVER", "SQLEXPRESS" }, instances);
        }
    
        [Fact]
        public void ListsTheDatabasesOfTheDefaultInstance()
        {
            host.Run("SqlQuery", "-server", ".", "-userName", "sa", "-password", "top-secret", "-auth", "sql");
            string[] databases = Host.Ini("MSSQLSERVER", "Database").Split(',');
            // The four system databases must come first; sales may appear anywhere after them.
            Assert.Equal(new[] { "master", "tempdb", "model", "msdb" }, databases.Take(4));
            Assert.Contains("sales", databases);
            Assert.Equal("0", Host.Ini(Key, "Error"));
        }

        [Fact]
        public void WritesANamedInstanceUnderItsOwnName()
        {
            // No -auth is passed here, and the result must still land under the SQLEXPRESS
            // section.
            host.Run("SqlQuery", "-server", "localhost\\SQLEXPRESS", "-userName", "sa", "-password", "top-secret");
            Assert.StartsWith("master,tempdb,model,msdb", Host.Ini("SQLEXPRESS", "Database"));
            Assert.Equal("0", Host.Ini(Key, "Error"));
        }

        [Fact]
        public void ReportsAMissingArgumentAndAFailedLogin()
        {
            // Leaving out -password is reported as "argument error"; a wrong password gives the
            // server's login failure text.
            host.Run("SqlQuery", "-server", ".", "-userName", "sa");
            Assert.Equal("1", Host.Ini(Key, "Error"));
            Assert.Equal("argument error", Host.Ini(Key, "ErrorInfo"));
            host.Run("SqlQuery", "-server", ".", "-userName", "sa", "-password", "wrong");
            Assert.Equal("1", Host.Ini(Key, "Error"));
            Assert.StartsWith("Login failed for user 'sa'.", Host.Ini(Key, "ErrorInfo"));
        }
    }
}
