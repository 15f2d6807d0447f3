/*
 * Runs one backup, restore or backup-history task described by an XML file and reports progress
 * through an INI file. Main resets the progress keys, then TaskExecute reads the task file and
 * connects the network share named in it. It builds parameters for the task type, hands them to a
 * backup or restore object, and disconnects the share. A CancelMonitor started at the beginning
 * forwards a cancel signal to whichever object subscribed to it, and the process exit code is the
 * resulting ErrorStatus value.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.IO;
using SQLBackupRestore.Classes;
using SQLBackupRestore;
using System.Security.Principal;
using System.Xml;
using System.Text;
using System.IO.Compression;

namespace SqlBackup
{
    /// <summary>
    /// Signature of CancelMonitor.CancelNotify; TaskExecute attaches the backup or restore object's
    /// cancel method to it.
    /// </summary>
    public delegate void SendCancelMessageHandler();
    class Program
    {
        /// <summary>
        /// 数据传输的结构
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TaskInfo
        {
            /// <summary>
            /// 消息类型
            /// </summary>
            public int MessageType;
            /// <summary>
            /// 内容大小
            /// </summary>
            public int size;

            /// <summary>
            /// 数据
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4096)]
            public byte[] bTaskXml;
        };

        #region Globals
        /// <summary>
        /// Read by isExistCommand; both fields must be set before it is called.
        /// </summary>
        public static ArrayList ArgumentList;
        public static CommandLineArgumentParser CommandParser;
        #endregion Globals

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, System.Text.StringBuilder lpReturnedString, int nSize, string lpFileName);

        /// <summary>
        /// Takes byte arrays, so each name and value is passed exactly as getBytes encoded it,
        /// including its terminating zero.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int WritePrivateProfileString(byte[] lpApplicationName, byte[] lpKeyName, byte[] lpString, string lpFileName);


        /// <summary>
        /// Appends a NUL because a byte array reaches native code with no terminator. For example,
        /// "ab" in UTF-8 becomes 61 62 00. A null string stays null.
        /// </summary>
        private static byte[] getBytes(string s, string encodingName = "UTF-8")
        {
            if (s != null)
                return System.Text.Encoding.GetEncoding(encodingName).GetBytes(s + "\0");

            return null;
        }

        internal static void writeIni(string lpApplicationName, string lpKeyName, string lpString)
        {
            // Every INI write targets database.ini in a fixed folder under the common application
            // data directory.
            string iniFile = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\DortavikBR\\database.ini";
            WritePrivateProfileString(getBytes(lpApplicationName), getBytes(lpKeyName), getBytes(lpString), iniFile);
        }

        /// <summary>
        /// True when a hyphen appears anywhere in the string, so "a-b" counts as well as "-p".
        /// </summary>
        private static bool checkArgs(string str)
        {
            return str.Contains("-");
        }

        /// <summary>
        /// True only when str is a token, another token follows it, and that following token is not
        /// itself in ArgumentList. For tokens -p x with -p listed, -p gives true, while -p -q with
        /// -q listed gives false.
        /// </summary>
        private static bool isExistCommand(string str)
        {
            bool result = false;
            if (CommandParser.Get(str) != null && CommandParser.Get(str).Take() != null && !ArgumentList.Contains(CommandParser.Get(str).Take().ToString()))
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Maps 0, 1 and 2 to no, fastest and optimal compression. Any other value, such as 5 or
        /// -1, falls back to no compression.
        /// </summary>
        private static CompressionLevel transformLevel(int level)
        {
            CompressionLevel cl = CompressionLevel.NoCompression;
            switch (level)
            {
                case 0:
                    cl = CompressionLevel.NoCompression;
                    break;
                case 1:
                    cl = CompressionLevel.Fastest;
                    break;
                case 2:
                    cl = CompressionLevel.Optimal;
                    break;
            }
            return cl;
        }

        /// <summary>
        /// Returns the count attribute of the image XML root, or 0 when the file, the root or the
        /// attribute is missing. A non-numeric count throws from int.Parse, and a 0 result makes
        /// TaskExecute run an incremental backup as a full one.
        /// </summary>
        internal static int GetBackupCount(string imgXmlPath)
        {
            int ret = 0;
            if (File.Exists(imgXmlPath))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(imgXmlPath);
                XmlElement xmlRoot = doc.DocumentElement;
                if (xmlRoot!=null)
                {
                    if (xmlRoot.HasAttribute("count"))
                    {
                        ret = int.Parse(xmlRoot.GetAttribute("count"));
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// 任务执行
        /// </summary>
        /// <param name="xmlFile">xml filename</param>
        /// <returns></returns>
        private static ErrorStatus TaskExecute(string xmlFile)
        {
            ErrorStatus result = ErrorStatus.OK;
            string nasPath = null;

            // Started before the try, so it polls for cancel during the whole task; handlers
            // subscribed later still receive the notification.
            CancelMonitor monitor = new CancelMonitor();
            monitor.startMonitor();
            CMN.WriteLog("TaskExecuteXml: " + xmlFile);
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(xmlFile);
                CMN.WriteLog("xmlDoc.Load");
                XmlElement rootElement = xmlDoc.DocumentElement;
                if (null != rootElement)
                {
                    CMN.WriteLog("null != rootElement");

                    // A missing attribute reads as an empty string, so these Int32.Parse calls
                    // throw and the catch turns that into RuntimeErr.
                    SqlType sqlType = (SqlType)Int32.Parse(rootElement.GetAttribute("SqlType"));
                    TaskType taskType = (TaskType)Int32.Parse(rootElement.GetAttribute("TaskType"));
                    string strTaskGuid = rootElement.GetAttribute("TaskGuid");
                    string strBackupPath = rootElement.GetAttribute("BackupPath");
                    string nasName = rootElement.GetAttribute("NasName");
                    string nasPassword = rootElement.GetAttribute("NasPassword");
                    nasPath = rootElement.GetAttribute("NasRootPath");
                    CMN.WriteLog("NasPath:" + nasPath);
                    // The share is connected before any task work. On a nonzero code the method
                    // returns NasAuthFailed straight away, without calling DisConnectRemote.
                    int code = NetworkShareConnect.ConnectToRemote(nasPath, nasName, nasPassword);
                    if (code != 0)
                    {
                        CMN.WriteLog(string.Format("UNC:{0},user:{1},code:{2}", nasPath, nasName, code));
                        return ErrorStatus.NasAuthFailed;
                    }
                    if (taskType == TaskType.BackupTask)
                    {
                        BackupType backupType = (BackupType)Int32.Parse(rootElement.GetAttribute("BackupType"));
                        CompressionLevel compreLevel = transformLevel(Int32.Parse(rootElement.GetAttribute("CompreLevel")));

                        // Path and GUID are joined without a separator, so BackupPath must end
                        // with one: \\srv\bk\ and g1 give \\srv\bk\g1.xml.
                        string ImgXmlPath = string.Format("{0}{1}.xml", strBackupPath, strTaskGuid);
                        // An incremental backup with no recorded count in the image XML runs as a
                        // full backup instead, and that effective type is what gets written to the
                        // config INI.
                        if (backupType==BackupType.Inc && GetBackupCount(ImgXmlPath) == 0)
                        {
                            CMN.WriteLog(" backuptype = BackupType.FullBackup;");
                            backupType = BackupType.FullBackup;
                        }
                        CMN.writeConfigIni("Progress", "BackupType", ((int)backupType).ToString());
                        SqlBackupParame BackupParame = new SqlBackupParame();
                        BackupParame.backupPath = strBackupPath;
                        BackupParame.sqltype = sqlType;
                        BackupParame.tasktype = taskType;
                        BackupParame.taskGuid = strTaskGuid;
                        BackupParame.backuptype = backupType;
                        // Each child element becomes one SqlNode. A child lacking any of these
                        // attributes makes attrs[...] null, and the Value access throws into the
                        // catch.
                        foreach (XmlNode n in rootElement.ChildNodes)
                        {
                            SqlNode bn = new SqlNode();
                            XmlAttributeCollection attrs = n.Attributes;
                            bn.server = attrs["Instance"].Value;
                            bn.user = attrs["UserName"].Value;
                            bn.password = attrs["Password"].Value;
                            bn.database = attrs["Database"].Value;
                            bn.ImgPassword = attrs["ImgPassword"].Value;
                            bn.loginType = (LoginType)Int32.Parse(attrs["LoginType"].Value);
                            bn.backupType = backupType;
                            bn.CompreLevel = compreLevel;
                            // A fresh GUID file name keeps each database's backup file distinct
                            // within the run.
                            bn.FileName = string.Format("{0}.bak", Guid.NewGuid());
                            BackupParame.BackupNode.Add(bn);
                        }
                        MMSQLBackup Backup = new MMSQLBackup(BackupParame);
                        // Subscribing before StartBackup lets a cancel signal reach the backup
                        // while it runs.
                        monitor.CancelNotify += Backup.cancel;
                        result = Backup.StartBackup();
                        CMN.WriteLog("EResult = Backup.StartBackup();");
                    }
                    else if (taskType == TaskType.RestoreTask)
                    {

                        SqlRestoreParameEx Restoreparame = new SqlRestoreParameEx();
                        Restoreparame.taskGuid = strTaskGuid;
                        Restoreparame.sqltype = sqlType;
                        Restoreparame.backupPath = strBackupPath;
                        if (rootElement.HasAttribute("IsOriginPath"))
                        {
                            
                            // Only the exact text "1" means true; "true" or "0" both give false.
                            Restoreparame.IsOriginPath = rootElement.GetAttribute("IsOriginPath") == "1";
                            CMN.WriteLog(rootElement.GetAttribute("IsOriginPath"));
                        }
                        if (rootElement.HasAttribute("IsOverWrite"))
                        {
                            Restoreparame.IsOverWrite = rootElement.GetAttribute("IsOverWrite") == "1";
                        }
                        // The attribute is read under the name ImgPasswors as written.
                        if (rootElement.HasAttribute("ImgPasswors"))
                        {
                            CMN.WriteLog("haspassword");
                            Restoreparame.imgPassword = rootElement.GetAttribute("ImgPasswors");
                        }
                        // Connection settings and BackupId come from the first child only, while
                        // the loop below takes a database name from every child, the first
                        // included.
                        XmlNode serverElement = rootElement.FirstChild;
                        if (null != serverElement)
                        {
                            CMN.WriteLog("null != Firstelem");
                            XmlAttributeCollection attrs = serverElement.Attributes;
                            Restoreparame.serverName = attrs["Instance"].Value;
                            Restoreparame.userName = attrs["UserName"].Value;
                            Restoreparame.password = attrs["Password"].Value;
                            Restoreparame.loginType = (LoginType)Int32.Parse(attrs["LoginType"].Value);
                            // BackupId must be an integer; a non-numeric value throws into the
                            // catch.
                            Restoreparame.BackupId =int.Parse( attrs["BackupId"].Value);
                            CMN.WriteLog("RestoreParame.BackupId");
                            foreach (XmlNode n in rootElement.ChildNodes)
                            {
                                Restoreparame.Databases.Add(n.Attributes["Database"].Value);
                            }
                        }
                        // Cancel is subscribed before StartRestore, so a signal reaches the
                        // running restore.
                        MMSQLRestore Restore = new MMSQLRestore(Restoreparame);
                        monitor.CancelNotify += Restore.Cancel;
                        result = Restore.StartRestore();
                    }
                    else if (taskType == TaskType.BackupHistory)
                    {
                        SqlBackupParame BackupParame = new SqlBackupParame();
                        BackupParame.backupPath = strBackupPath;
                        BackupParame.sqltype = sqlType;
                        BackupParame.tasktype = taskType;
                        BackupParame.taskGuid = strTaskGuid;
                        BackupParame.backuptype = BackupType.FullBackup;
                        foreach (XmlNode n in rootElement.ChildNodes)
                        {
                            SqlNode bn = new SqlNode();
                            XmlAttributeCollection attrs = n.Attributes;
                            // The file name is the text after the last '/': a/b/x.bak gives x.bak,
                            // and a path with no '/' is used whole.
                            string bkPath = attrs["BackupPath"].Value;
                            string[] sArray = bkPath.Split('/');
                            string fileName = sArray[sArray.GetUpperBound(0)];

                            bn.server = attrs["Instance"].Value;
                            bn.database = attrs["Database"].Value;
                            bn.CompreLevel = CompressionLevel.NoCompression;
                            bn.FileName = fileName;
                            bn.FilePath = bkPath;
                            BackupParame.BackupNode.Add(bn);
                        }
                        MMSQLRestore Restore = new MMSQLRestore(sqlType, 0, "");
                        PParameter Parame = new PParameter();
                        Parame.CompLevel = CompressionLevel.NoCompression;
                        Parame.BackupPath = strBackupPath;
                        Restore.BackupParame = BackupParame;
                        ArrayList fileList = new ArrayList();
                        foreach (SqlNode node in BackupParame.BackupNode)
                        {
                            // fileList skips repeated file names, so when two databases share
                            // x.bak the file is copied once.
                            if (!fileList.Contains(node.FileName))
                            {
                                fileList.Add(node.FileName);
                                Restore.copyFileFromDir(Parame, node);
                            }
                        }
                        // The return of copyFileFromDir is not checked, so this branch reports OK
                        // unless an exception is thrown.
                        result = ErrorStatus.OK;

                    }
                    else
                    {
                        // An unknown TaskType value still goes through the disconnect below.
                        result = ErrorStatus.ForamtErr;
                    }
                    // Runs after the task branches complete; when an exception is thrown above,
                    // the catch below disconnects the share.
                    code = NetworkShareConnect.DisConnectRemote(nasPath);
                    if (code != 0)
                    {
                        CMN.WriteLog(string.Format("DisConnectRemote Failed:Code:{0}", code));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from loading, parsing or the task sets RuntimeErr. The share is
                // disconnected only if NasRootPath had already been read.
                CMN.WriteLog(ex.Message);
                result = ErrorStatus.RuntimeErr;
                if (nasPath != null)
                {
                    NetworkShareConnect.DisConnectRemote(nasPath);
                }
            }
            return result;
        }

        /// <summary>
        /// 构建发送的消息
        /// </summary>
        /// <param name="bytes">要发送的字符串</param>
        /// <param name="type">要构建的结构体类型</param>
        /// <returns>返回发送的消息</returns>
        public static Object BytesToStruct(byte[] bytes, Type type)
        {
            //得到结构体的大小
            int iSize = Marshal.SizeOf(type);
            //byte数组长度小于结构体的大小
            if (iSize > bytes.Length)
            {
                //返回空
                return null;
            }
            //分配结构体大小的内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(iSize);
            //将byte数组拷到分配好的内存空间
            Marshal.Copy(bytes, 0, structPtr, iSize);
            //将内存空间转换为目标结构体
            Object obj = Marshal.PtrToStructure(structPtr, type);
            //释放内存空间
            Marshal.FreeHGlobal(structPtr);
            //返回结构体
            return obj;
        }

        /// <summary>
        /// Resets the Progress keys before the task runs, with ErrorCode set to 1 and Complete to
        /// 0. It then runs the fixed task file and uses the ErrorStatus value as the process exit
        /// code.
        /// </summary>
        static void Main(string[] args)
        {
            CMN.WriteLog("Start Task...");
            writeIni("Progress", "Complete", "0");
            writeIni("Progress", "Percent", "");
            writeIni("Progress", "BackupDir", "");
            writeIni("Progress", "Version", "");
            writeIni("Progress", "ErrorCode", "1");
            writeIni("Progress", "ErrorInfo", "");
            writeIni("Progress", "Cancel", "0");
            writeIni("Progress", "Database", "");
            ErrorStatus result = ErrorStatus.OK;
            try
            {
                string taskFile = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\DortavikBR\\SqlTaskInfo.xml";

                // TaskExecute catches its own exceptions once its try begins. If anything here
                // still throws, it is logged and result keeps OK.
                result = TaskExecute(taskFile);
            }
            catch (Exception ex)
            {
                CMN.WriteLog(ex.Message);
            }
            // Database is cleared again after the task, whatever its outcome.
            writeIni("Progress", "Database", "");

            CMN.WriteLog(SqlErrorStatus.GetErrorString(result));
            Environment.Exit((int)result);
        }

        /// <summary>
        /// A null info writes nothing, so earlier BackupInfo values stay in the file.
        /// </summary>
        public static void WriteBackupInfo(SqlBackupInfo info)
        {
            if (info != null)
            {
                writeIni("BackupInfo", "BackupSize", info.BackupSize);
                writeIni("BackupInfo", "FirstLsn", info.FirstLsn);
                writeIni("BackupInfo", "LastLsn", info.LastLsn);
                writeIni("BackupInfo", "CheckpointLsn", info.CheckpointLsn);
                writeIni("BackupInfo", "DatabaseBackupLsn", info.DatabaseBackupLsn);
                writeIni("BackupInfo", "LSN", info.LSN);
                writeIni("BackupInfo", "BackupStartDate", info.BackupStartDate);
                writeIni("BackupInfo", "BackupFinishDate", info.BackupFinishDate);
            }
        }

        /// <summary>
        /// Each key is kept with an empty value, since an empty string still encodes to a non-null
        /// byte array.
        /// </summary>
        public static void ClearBackupInfo()
        {
            writeIni("BackupInfo", "BackupSize", "");
            writeIni("BackupInfo", "FirstLsn", "");
            writeIni("BackupInfo", "LastLsn", "");
            writeIni("BackupInfo", "CheckpointLsn", "");
            writeIni("BackupInfo", "DatabaseBackupLsn", "");
            writeIni("BackupInfo", "LSN", "");
            writeIni("BackupInfo", "BackupStartDate", "");
            writeIni("BackupInfo", "BackupFinishDate", "");
        }
    }
}
