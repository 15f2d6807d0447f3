using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host>
    {
    }

    /// <summary>
    /// This machine as the programs see it: the Windows stand-ins, a registry of its own, and two
    /// SQL Server stand-ins, the default instance and SQLEXPRESS. The programs run as the front end
    /// runs them, through stubs/run.
    /// </summary>
    public class Host : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public static readonly string Dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/DortavikBR";
        public readonly string Work = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string Data, NamedData;
        public readonly Process Server, NamedServer;

        public Host()
        {
            Data = Directory.CreateDirectory(Path.Combine(Work, "data")).FullName;
            NamedData = Directory.CreateDirectory(Path.Combine(Work, "named")).FullName;
            Directory.CreateDirectory(Dir);
            Server = StartServer("MSSQLSERVER", 1433, Data, "14.0.1000");
            NamedServer = StartServer("SQLEXPRESS", 1435, NamedData, "15.0.2000");
        }

        Process StartServer(string instance, int port, string data, string version)
        {
            // The password holds a hyphen, which SqlQuery must take as a value, not as a flag.
            Process p = Start("mono", string.Format("{0}/stubs/SqlServer/bin/Debug/net48/SqlServer.exe {1} {2} {3} sa top-secret {4}", Root, instance, port, data, version));
            p.StandardOutput.ReadLine();
            return p;
        }

        Process Start(string file, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Work, "registry");
            return Process.Start(info);
        }

        /// <summary>Starts SqlQuery or SqlBackup with these arguments.</summary>
        public Process Begin(string program, params string[] args)
        {
            string exe = string.Format("{0}/{1}/bin/Debug/net48/{2}.exe", Root, program == "SqlQuery" ? "002_SqlQuery" : "001_SqlBackup", program);
            Process p = Start(Root + "/stubs/run", "mono " + exe + string.Concat(args.Select(a => " \"" + a + "\"")));
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        /// <summary>Runs SqlQuery or SqlBackup to its end and gives its exit code.</summary>
        public int Run(string program, params string[] args)
        {
            Process p = Begin(program, args);
            Assert.True(p.WaitForExit(60000), program + " did not end");
            return p.ExitCode;
        }

        /// <summary>Runs SqlBackup on this task file.</summary>
        public int Task(string xml)
        {
            File.WriteAllText(Dir + "/SqlTaskInfo.xml", xml);
            return Run("SqlBackup");
        }

        /// <summary>A value of database.ini, or null where it has none.</summary>
        public static string Ini(string section, string key)
        {
            string file = Dir + "/database.ini", current = null;
            foreach (string line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
            {
                if (line.StartsWith("["))
                    current = line.Trim('[', ']');
                else if (current == section && line.StartsWith(key + "="))
                    return line.Substring(key.Length + 1);
            }
            return null;
        }

        public static void Signal(Process p, string signal)
        {
            Process.Start("kill", "-" + signal + " " + p.Id).WaitForExit();
        }

        public void Dispose()
        {
            foreach (Process p in new[] { Server, NamedServer })
                p.Kill();
            Directory.Delete(Work, true);
        }
    }
}
