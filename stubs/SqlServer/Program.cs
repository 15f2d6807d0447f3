// Stand-in for Microsoft SQL Server, for running and testing the programs where there is none:
// one instance a process, on a loopback TCP port, speaking the part of TDS 7.4 ([MS-TDS]) and the
// statements that the programs send. A database is the file <name>.mdf in the data folder.
// Usage: SqlServer.exe [instance] [port] [dataFolder] [user] [password] [version]
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    class Refusal : Exception
    {
        public readonly int Number;
        public Refusal(int number, string message) : base(message) { Number = number; }
    }

    class Program
    {
        static string instance, dataDir, user, password, version;
        static int port;
        static readonly string[] SystemDatabases = { "master", "tempdb", "model", "msdb" };
        static readonly string[] HeaderColumns = { "DatabaseName", "BackupType", "BackupSize", "FirstLSN", "LastLSN", "CheckpointLSN",
            "DatabaseBackupLSN", "DifferentialBaseLSN", "BackupStartDate", "BackupFinishDate", "LogicalName", "PhysicalName" };
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        /// <summary>
        /// These counters and differential bases live only in memory and start empty each time the
        /// stub runs. Real SQL Server keeps the differential base in the database, so a
        /// differential taken after restarting the stub fails with 3035 where the real server
        /// accepts it.
        /// </summary>
        static readonly Dictionary<string, long> lsnCounter = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, long> lastFull = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> restoring = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static void Main(string[] args)
        {
            instance = args.Length > 0 ? args[0] : "MSSQLSERVER";
            port = args.Length > 1 ? int.Parse(args[1]) : 1433;
            dataDir = Path.GetFullPath(args.Length > 2 ? args[2] : "data");
            user = args.Length > 3 ? args[3] : "sa";
            password = args.Length > 4 ? args[4] : "";
            version = args.Length > 5 ? args[5] : "14.0.1000";
            Directory.CreateDirectory(dataDir);
            // Registered as an installation does, so that the instance is found like a real one.
            string id = "MSSQL" + version.Split('.')[0] + "." + instance;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                key.SetValue(instance, id);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + id + @"\MSSQLServer\CurrentVersion"))
                key.SetValue("CurrentVersion", version);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            if (instance != "MSSQLSERVER")
                new Thread(Browser) { IsBackground = true }.Start();
            Console.WriteLine("SQL Server stand-in {0} {1} listening on 127.0.0.1:{2}, data in {3}", instance, version, port, dataDir);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        // SQL Server Browser: answers a client's request for one instance (CLNT_UCAST_INST) with its port.
        static void Browser()
        {
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = udp.Receive(ref from);
                if (request.Length < 2 || request[0] != 4 || !Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0').Equals(instance, StringComparison.OrdinalIgnoreCase))
                    continue;
                byte[] text = Encoding.ASCII.GetBytes(string.Format("ServerName;{0};InstanceName;{1};IsClustered;No;Version;{2};tcp;{3};;", Dns.GetHostName(), instance, version, port));
                byte[] answer = new byte[] { 5, (byte)text.Length, (byte)(text.Length >> 8) }.Concat(text).ToArray();
                udp.Send(answer, answer.Length, from);
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    byte type;
                    byte[] message;
                    while ((message = Receive(stream, out type)) != null)
                    {
                        MemoryStream answer = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(answer, Encoding.Unicode);
                        bool close = false;
                        if (type == 0x12)
                            // PRELOGIN: VERSION, ENCRYPTION (not supported), INSTOPT, MARS
                            w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                                14, 0, 0, 0, 0, 0, 2, 0, 0 });
                        else if (type == 0x10)
                            close = !Login(w, message);
                        else if (type == 1)
                            Answer(w, Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0)), null);
                        else if (type == 3)
                            Rpc(w, message);
                        else
                            continue;
                        Send(stream, answer.ToArray());
                        if (close)
                            return;
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        static byte[] Receive(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] head = new byte[8];
            do
            {
                if (!Fill(stream, head))
                {
                    type = 0;
                    return null;
                }
                byte[] body = new byte[(head[2] << 8 | head[3]) - 8];
                if (!Fill(stream, body))
                {
                    type = 0;
                    return null;
                }
                message.Write(body, 0, body.Length);
                type = head[0];
            } while ((head[1] & 1) == 0);
            return message.ToArray();
        }

        static bool Fill(Stream stream, byte[] buffer)
        {
            for (int n = 0, read; n < buffer.Length; n += read)
                if ((read = stream.Read(buffer, n, buffer.Length - n)) == 0)
                    return false;
            return true;
        }

        static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                // Packets are cut at a fixed 4096 bytes and the packet size asked for at login is
                // ignored, whereas SQL Server uses the negotiated size.
                int n = Math.Min(4088, data.Length - offset);
                byte[] packet = new byte[n + 8];
                packet[0] = 4;
                packet[1] = (byte)(offset + n == data.Length ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = id++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < data.Length);
        }

        static string Field(byte[] login, int at)
        {
            return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), 2 * BitConverter.ToUInt16(login, at + 2));
        }

        static bool Login(BinaryWriter w, byte[] login)
        {
            string loginUser = Field(login, 40);
            byte[] secret = new byte[2 * BitConverter.ToUInt16(login, 46)];
            Buffer.BlockCopy(login, BitConverter.ToUInt16(login, 44), secret, 0, secret.Length);
            for (int i = 0; i < secret.Length; i++)
            {
                int b = secret[i] ^ 0xA5;
                secret[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
            if (loginUser != user || Encoding.Unicode.GetString(secret) != password)
            {
                Error(w, 18456, 14, string.Format("Login failed for user '{0}'.", loginUser));
                Done(w, 2, 0);
                return false;
            }
            // Every login is put in master and the database named in the login record is ignored.
            // SQL Server switches to the requested or default database.
            Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, "master"); BVarChar(t, "master"); });
            Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
            string[] v = version.Split('.');
            int build = v.Length > 2 ? int.Parse(v[2]) : 0;
            Token(w, 0xAD, t =>
            {
                t.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                BVarChar(t, "Microsoft SQL Server");
                t.Write(new byte[] { byte.Parse(v[0]), v.Length > 1 ? byte.Parse(v[1]) : (byte)0, (byte)(build >> 8), (byte)build });
            });
            Done(w, 0, 0);
            return true;
        }

        // RPC: only sp_executesql (ProcID 10), with NVARCHAR parameters.
        static void Rpc(BinaryWriter w, byte[] m)
        {
            int i = BitConverter.ToInt32(m, 0);
            int nameLength = BitConverter.ToUInt16(m, i);
            int procId = nameLength == 0xFFFF ? BitConverter.ToUInt16(m, i + 2) : -1;
            i += 2 + (nameLength == 0xFFFF ? 2 : 2 * nameLength) + 2;
            List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
            while (i < m.Length)
            {
                string name = Encoding.Unicode.GetString(m, i + 1, 2 * m[i]);
                i += 1 + 2 * m[i] + 1;
                if (m[i] != 0xE7)
                {
                    Error(w, 8000, 16, "The SQL Server stand-in serves only NVARCHAR parameters.");
                    Done(w, 2, 0);
                    return;
                }
                int max = BitConverter.ToUInt16(m, i + 1);
                i += 8;
                StringBuilder value = new StringBuilder();
                if (max == 0xFFFF)
                {
                    bool isNull = BitConverter.ToInt64(m, i) == -1;
                    for (i += 8; !isNull;)
                    {
                        int chunk = BitConverter.ToInt32(m, i);
                        value.Append(Encoding.Unicode.GetString(m, i + 4, chunk));
                        i += 4 + chunk;
                        if (chunk == 0)
                            break;
                    }
                    values.Add(new KeyValuePair<string, string>(name, isNull ? null : value.ToString()));
                }
                else
                {
                    int length = BitConverter.ToUInt16(m, i);
                    values.Add(new KeyValuePair<string, string>(name, length == 0xFFFF ? null : Encoding.Unicode.GetString(m, i + 2, length)));
                    i += 2 + (length == 0xFFFF ? 0 : length);
                }
            }
            if (procId != 10 || values.Count < 2)
            {
                Error(w, 2812, 16, "The SQL Server stand-in serves no stored procedure but sp_executesql.");
                Done(w, 2, 0);
                return;
            }
            Answer(w, values[0].Value, values.Skip(2).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase));
        }

        static void Answer(BinaryWriter w, string sql, Dictionary<string, string> parameters)
        {
            try
            {
                List<string[]> rows = new List<string[]>();
                string[] columns;
                // This lock makes statements from all connections run one at a time. SQL Server
                // runs them concurrently.
                lock (lsnCounter)
                    columns = Execute(Regex.Replace(sql.Trim().TrimEnd(';'), @"\s+", " "), parameters ?? new Dictionary<string, string>(), rows);
                if (columns == null)
                {
                    Done(w, 0, 0);
                    return;
                }
                w.Write((byte)0x81);
                w.Write((ushort)columns.Length);
                foreach (string column in columns)
                {
                    w.Write(0);
                    w.Write((ushort)1);
                    w.Write((byte)0xE7);
                    w.Write((ushort)8000);
                    w.Write(Collation);
                    BVarChar(w, column);
                }
                foreach (string[] row in rows)
                {
                    w.Write((byte)0xD1);
                    foreach (string value in row)
                    {
                        w.Write(value == null ? (ushort)0xFFFF : (ushort)(2 * value.Length));
                        w.Write(Encoding.Unicode.GetBytes(value ?? ""));
                    }
                }
                Done(w, 0x10, rows.Count);
            }
            catch (Refusal e)
            {
                Error(w, e.Number, 16, e.Message);
                Done(w, 2, 0);
            }
        }

        static string Parameter(Dictionary<string, string> parameters, string name)
        {
            string value;
            if (!parameters.TryGetValue(name, out value) || value == null)
                throw new Refusal(137, string.Format("Must declare the scalar variable \"{0}\".", name));
            return value;
        }

        static string DatabaseFile(string name)
        {
            return Path.Combine(dataDir, name + ".mdf");
        }

        static string[] Execute(string sql, Dictionary<string, string> p, List<string[]> rows)
        {
            Match m;
            if (Regex.IsMatch(sql, @"^select \* from master\.\.sysdatabases$", RegexOptions.IgnoreCase))
            {
                IEnumerable<string> names = SystemDatabases.Concat(Directory.GetFiles(dataDir, "*.mdf").Select(Path.GetFileNameWithoutExtension)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase);
                rows.AddRange(names.Select(n => new[] { n, DatabaseFile(n) }));
                // Only name and filename are returned, whereas the real master..sysdatabases has
                // many more columns.
                return new[] { "name", "filename" };
            }
            if (Regex.IsMatch(sql, @"^select serverproperty\('InstanceDefaultDataPath'\)$", RegexOptions.IgnoreCase))
            {
                rows.Add(new[] { dataDir + Path.DirectorySeparatorChar });
                return new[] { "" };
            }
            if ((m = Regex.Match(sql, @"^backup database (@\w+) to disk = (@\w+) with init(, differential)?$", RegexOptions.IgnoreCase)).Success)
            {
                Backup(Parameter(p, m.Groups[1].Value), Parameter(p, m.Groups[2].Value), m.Groups[3].Success);
                return null;
            }
            if ((m = Regex.Match(sql, @"^restore (headeronly|filelistonly) from disk = (@\w+)$", RegexOptions.IgnoreCase)).Success)
            {
                byte[] data;
                string[] header = ReadBackup(Parameter(p, m.Groups[2].Value), out data);
                bool files = m.Groups[1].Value.Equals("filelistonly", StringComparison.OrdinalIgnoreCase);
                // A backup here holds one file, so FILELISTONLY returns a single row with no log
                // file, where SQL Server lists every data and log file. HEADERONLY returns 10 of
                // the many real columns.
                rows.Add(files ? header.Skip(10).ToArray() : header.Take(10).ToArray());
                return files ? HeaderColumns.Skip(10).ToArray() : HeaderColumns.Take(10).ToArray();
            }
            if ((m = Regex.Match(sql, @"^restore database (@\w+) from disk = (@\w+) with (.+)$", RegexOptions.IgnoreCase)).Success)
            {
                Restore(Parameter(p, m.Groups[1].Value), Parameter(p, m.Groups[2].Value), m.Groups[3].Value.Split(',').Select(o => o.Trim()).ToArray(), p);
                return null;
            }
            throw new Refusal(40000, "The SQL Server stand-in does not serve this statement: " + sql);
        }

        // A backup file: the header's values, then the database's bytes.
        static void Backup(string database, string file, bool differential)
        {
            string path = DatabaseFile(database);
            // tempdb is accepted here, although SQL Server refuses backups of tempdb.
            if (!SystemDatabases.Contains(database, StringComparer.OrdinalIgnoreCase) && !File.Exists(path))
                throw new Refusal(911, string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", database));
            long full;
            bool hasFull = lastFull.TryGetValue(database, out full);
            if (differential && !hasFull)
                throw new Refusal(3035, string.Format("Cannot perform a differential backup for database \"{0}\", because a current database backup does not exist.", database));
            string start = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // A differential copies the whole database, where SQL Server's holds only the extents
            // changed since the last full backup.
            byte[] data = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            long counter;
            lsnCounter.TryGetValue(database, out counter);
            long lsn = (lsnCounter[database] = counter + 1) * 1000;
            string[] header = { database, differential ? "5" : "1", data.Length.ToString(), lsn.ToString(), (lsn + 1).ToString(), lsn.ToString(),
                hasFull ? full.ToString() : "0", differential ? full.ToString() : null, start, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), database, path };
            using (BinaryWriter w = new BinaryWriter(File.Create(file)))
            {
                foreach (string value in header)
                    w.Write(value ?? "");
                w.Write(data.Length);
                w.Write(data);
            }
            if (!differential)
                lastFull[database] = lsn;
        }

        static string[] ReadBackup(string file, out byte[] data)
        {
            if (!File.Exists(file))
                throw new Refusal(3201, string.Format("Cannot open backup device '{0}'. Operating system error 2(The system cannot find the file specified.).", file));
            using (BinaryReader r = new BinaryReader(File.OpenRead(file)))
            {
                string[] header = HeaderColumns.Select(c => r.ReadString()).Select(v => v == "" ? null : v).ToArray();
                data = r.ReadBytes(r.ReadInt32());
                return header;
            }
        }

        static void Restore(string database, string file, string[] options, Dictionary<string, string> p)
        {
            byte[] data;
            string[] header = ReadBackup(file, out data);
            string target = header[11];
            foreach (string option in options)
            {
                Match move = Regex.Match(option, @"^move (@\w+) to (@\w+)$", RegexOptions.IgnoreCase);
                // A MOVE whose logical name is not in the backup is skipped silently here. SQL
                // Server refuses it with error 3234.
                if (move.Success && Parameter(p, move.Groups[1].Value) == header[10])
                    target = Parameter(p, move.Groups[2].Value);
                else if (!move.Success && !new[] { "REPLACE", "NORECOVERY", "RECOVERY" }.Contains(option.ToUpperInvariant()))
                    throw new Refusal(40000, "The SQL Server stand-in does not serve the restore option " + option);
            }
            bool replace = options.Contains("REPLACE", StringComparer.OrdinalIgnoreCase);
            // Only the restoring state is checked. The stub does not verify that the differential
            // belongs to the full backup just restored, which SQL Server does.
            if (header[1] == "5" && !restoring.Contains(database))
                throw new Refusal(3117, "The log or differential backup cannot be restored because no files are ready to rollforward.");
            if (header[1] != "5" && File.Exists(DatabaseFile(database)) && !replace && !restoring.Contains(database))
                throw new Refusal(3159, string.Format("The tail of the log for the database \"{0}\" has not been backed up. Use WITH REPLACE if you want to overwrite it.", database));
            File.WriteAllBytes(target, data);
            if (options.Contains("NORECOVERY", StringComparer.OrdinalIgnoreCase))
                restoring.Add(database);
            else
                restoring.Remove(database);
        }

        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            MemoryStream data = new MemoryStream();
            body(new BinaryWriter(data, Encoding.Unicode));
            w.Write(token);
            w.Write((ushort)data.Length);
            w.Write(data.ToArray());
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        static void Error(BinaryWriter w, int number, byte severity, string message)
        {
            Token(w, 0xAA, t =>
            {
                t.Write(number);
                t.Write((byte)1);
                t.Write(severity);
                t.Write((ushort)message.Length);
                t.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(t, instance);
                BVarChar(t, "");
                t.Write(1);
            });
        }

        static void Done(BinaryWriter w, ushort status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }
    }
}
