using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;

namespace SqlQuery
{
    /**
     @brief   Query the list of instance names in the registry and the database list of instance names.
     @remarks generate the ini file to the specified directory
     */
    class Program
    {
        //mmsql key
        private const string MmsqlKey = "C4BAD7D2-2930-4331-88B8-7ABBEEED888A";

        //mysql key
        private const string MysqlKey = "BDE1C1C2-3E48-40de-9D7D-1BD78B7AE6EB";

        //Path to the ini file in the CommonAppData directory
        public static string filePath;

        //ini operating function
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);

        //ini operating function
        [DllImport("kernel32")]
        private static extern int WritePrivateProfileString(byte[] lpApplicationName, byte[] lpKeyName, byte[] lpString, string lpFileName);

        //for write ini
        private static byte[] getBytes(string s, string encodingName = "UTF-8")
        {
            if (s == null)
            {
                return null;
            }
            // Throws for an unknown encoding name.
            return System.Text.Encoding.GetEncoding(encodingName).GetBytes(s + "\0");
        }

        //write to ini
        private static void writeIni(string lpApplicationName, string lpKeyName, string lpString)
        {
            // The ini path is rebuilt on every call. The static filePath field is not read here.
            String filePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\DortavikBR\\database.ini";
            // Section, key and value are passed as UTF-8 bytes to the ANSI entry point, so
            // non-ASCII text is stored as UTF-8 rather than in the system code page. A null
            // section, key or value stays null, which WritePrivateProfileString treats as a
            // delete.
            WritePrivateProfileString(getBytes(lpApplicationName, "UTF-8"), getBytes(lpKeyName, "UTF-8"), getBytes(lpString, "UTF-8"), filePath);
        }

        //Query instance registry
        //when isWrite = true then, write the paths to the ini file
        private static String[] GetAllInstance(bool isWrite)
        {

            // The Wow6432Node path is tried first. The native path is read only when it is absent,
            // so instances are never merged from both views.
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Microsoft\\Microsoft SQL Server\\Instance Names\\SQL", false);
            String[] instanceNames = null;
            if (key != null)
            {
                instanceNames = key.GetValueNames();
                foreach (String name in instanceNames)
                {
                    // Each value under Instance Names\SQL holds the instance's internal id, which
                    // names the key holding its CurrentVersion.
                    String tempPath = "SOFTWARE\\Wow6432Node\\Microsoft\\Microsoft SQL Server\\" + key.GetValue(name).ToString() + "\\MSSQLServer\\CurrentVersion";
                    RegistryKey tempKey = Registry.LocalMachine.OpenSubKey(tempPath, false);
                    if (tempKey != null)
                    {
                        // The version is written whether or not isWrite is set, so
                        // ExistSqlServerService also updates the ini.
                        writeIni(name, "Version", tempKey.GetValue("CurrentVersion").ToString());
                        tempKey.Close();
                    }
                }
                key.Close();
            }
            else
            {
                key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\Instance Names\\SQL", false);
                if (key != null)
                {
                    instanceNames = key.GetValueNames();
                    foreach (String name in instanceNames)
                    {
                        String tempPath = "SOFTWARE\\Microsoft\\Microsoft SQL Server\\" + key.GetValue(name).ToString() + "\\MSSQLServer\\CurrentVersion";
                        RegistryKey tempKey = Registry.LocalMachine.OpenSubKey(tempPath, false);
                        if (tempKey != null)
                        {
                            writeIni(name, "Version", tempKey.GetValue("CurrentVersion").ToString());
                            tempKey.Close();
                        }
                    }
                    key.Close();
                }
            }
            if (isWrite)
            {
                // EXIST is reset to "0" first and only raised to "1" when at least one instance
                // name was read, so a machine with the key but no values still reports "0".
                writeIni(MmsqlKey, "EXIST", "0");
                String instanceStr = "";
                if (instanceNames != null)
                {
                    int count = 1;
                    foreach (String name in instanceNames)
                    {
                        instanceStr = instanceStr + name;
                        // A comma goes after every name except the last, e.g. three instances give
                        // "A,B,C". No instances give "".
                        if (count < instanceNames.Length)
                        {
                            instanceStr = instanceStr + ",";
                        }
                        count++;
                        // Clears any Database list left from an earlier run. A later call with
                        // -server fills it in again.
                        writeIni(name, "Database", "");
                    }
                    if (instanceNames.Length > 0)
                    {
                        writeIni(MmsqlKey, "EXIST", "1");
                    }
                    
                }
                writeIni(MmsqlKey, "INSTANCE", instanceStr);
            }
            return instanceNames;
        }

        //Query a list of databases on the specified instance with administrative rights
        private static String GetAllDatabases(String instance, String userName, String password, bool isWindowsAuth)
        {
            String databaseStr = "";

            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.Password = password;
            builder.UserID = userName;
            builder.DataSource = instance;
            // With IntegratedSecurity set, the current Windows account is used for the connection.
            builder.IntegratedSecurity = isWindowsAuth;
            SqlConnection conn = new SqlConnection(builder.ConnectionString);

            DataTable dt = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter("select * from master..sysdatabases", conn);
            // Fill opens and closes the connection itself when it is closed. Any login or
            // query failure comes out of here as an exception, which Main catches.
            da.Fill(dt);
            int count = 1;
            foreach (DataRow row in dt.Rows)
            {
                databaseStr = databaseStr + row["name"].ToString();
                if (count < dt.Rows.Count)
                {
                    databaseStr = databaseStr + ",";
                }
                count++;
            }
            return databaseStr;
        }

        //To determine whether there is a SQLServer service on this machine
        public static bool ExistSqlServerService()
        {
            bool result = false;
            String[] strArr = GetAllInstance(false);
            if (strArr != null && strArr.Length > 0)
            {
                result = true;
            }
            return result;
        }

        //Determine whether the relevant service exists on this machine
        public static int isExistMySql()
        {

            int hasMySql = 0;

            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                // The comparison is exact and case-sensitive, so only a service named exactly
                // "MySQL" counts.
                if (service.ServiceName == "MySQL")
                {
                    hasMySql = 1;
                }
            }
            return hasMySql;
        }

        //test connect
        public static bool testConnect(String server, String userName, String password)
        {
            bool result = false;

            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.Password = password;
            builder.UserID = userName;
            builder.DataSource = server;
            builder.InitialCatalog = "master";
            builder.IntegratedSecurity = false;
            SqlConnection conn = new SqlConnection(builder.ConnectionString);

            try
            {
                conn.Open();
                conn.Close();
                result = true;
            }
            catch (Exception e)
            {
                result = false;
                writeIni(MmsqlKey, "Error", "1");
                writeIni(MmsqlKey, "ErrorInfo", e.Message);
            }

            return result;
        }

        public static bool checkArgs(String arg)
        {
            return arg.StartsWith("-");
        }

        static void Main(string[] args)
        {
            String server = "";
            String userName = "";
            String password = "";
            bool isWindowsAuth = false;
            //setting path
            filePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\DortavikBR\\database.ini";

            // Error state and MySQL EXIST are reset on every run, so values left from an earlier
            // run never remain.
            writeIni(MmsqlKey, "Error", "0");
            writeIni(MmsqlKey, "ErrorInfo", "");
            writeIni(MysqlKey, "EXIST", "0");

            //If no parameters are specified, return a list of instances.
            if (args.Length == 0)
            {
                // With no arguments, the instances and the MySQL check are all that get written.
                // No connection is attempted.
                GetAllInstance(true);
                int hasMySql = isExistMySql();
                writeIni(MysqlKey, "EXIST", hasMySql.ToString());
                return;
            }

            //Determine the parameters
            for (int i = 0; i < args.Length; i++)
            {
                string command = args[i];
                //Get the instance name
                if (command.Equals("-server"))
                {
                    // The flag takes the next argument as its value. If that argument starts
                    // with '-', i is stepped back so it is parsed as the next flag and this value
                    // stays empty. The same holds for the other flags. A flag given as the last
                    // argument gets an empty value.
                    server = i + 1 < args.Length ? args[++i] : "";
                    if (checkArgs(server))
                    {
                        i--;
                        server = "";
                    }

                }
                //Administrator account name or based on Windows authentication
                else if (command.Equals("-userName"))
                {
                    userName = i + 1 < args.Length ? args[++i] : "";
                    if (checkArgs(userName))
                    {
                        i--;
                        userName = "";
                    }
                }
                //Administrator password or based on Windows authentication
                else if (command.Equals("-password"))
                {
                    password = i + 1 < args.Length ? args[++i] : "";
                    if (checkArgs(password))
                    {
                        i--;
                        password = "";
                    }
                }
                //Authentication type
                else if (command.Equals("-auth"))
                {
                    String auth = i + 1 < args.Length ? args[++i] : "";
                    if (checkArgs(auth))
                    {
                        i--;
                    }
                    else
                    {
                        // Only the exact text "windows" switches to integrated security. Any other
                        // value keeps SQL login.
                        if (auth == "windows")
                        {
                            isWindowsAuth = true;
                        }
                    }
                }
                //Database type
                else if (command.Equals("-type"))
                {
                    // The value is read only so it is skipped. It does not change what runs.
                    String type = i + 1 < args.Length ? args[++i] : "";
                    if (checkArgs(type))
                    {
                        i--;
                    }
                }
            }

            //Check for errors
            //if auth == sql then check userName and password 
            if (!isWindowsAuth)
            {
                // Under Windows authentication, the server is not checked here. An empty server
                // then fails in GetAllDatabases and is reported through the catch below.
                if (String.IsNullOrEmpty(server) || String.IsNullOrEmpty(userName) || String.IsNullOrEmpty(password))
                {
                    writeIni(MmsqlKey, "Error", "1");
                    writeIni(MmsqlKey, "ErrorInfo", "argument error");
                    return;
                }
            }

            //Test connect
            if (!isWindowsAuth && !testConnect(server, userName, password))
            {
                return;
            }

            //Get a list of specified database instances
            try
            {
                String databaseStr = GetAllDatabases(server, userName, password, isWindowsAuth);
                //The instance name may contain backslashes, and in the ini you cannot use backslashes as key names, 
                //so you need to cut off the data that follows the '\'.
                //or if "." then set MSSQLSERVER
                if (server.Equals("."))
                {
                    // "." is written under the section "MSSQLSERVER", which is the value name the
                    // registry gives the default instance.
                    server = "MSSQLSERVER";
                }
                else if (server.Contains("\\"))
                {
                    // Keeps only the part after the first backslash, so "HOST\SQLEXPRESS" becomes
                    // "SQLEXPRESS". That matches the section name GetAllInstance writes for a
                    // named instance, so the database list lands beside that instance's Version
                    // entry.
                    server = server.Remove(0, server.IndexOf("\\") + 1);
                }

                writeIni(server, "Database", databaseStr);
                // Error is written as "0" again only after the database list was stored.
                writeIni(MmsqlKey, "Error", "0");
            }
            catch (Exception e)
            {
                writeIni(MmsqlKey, "Error", "1");
                writeIni(MmsqlKey, "ErrorInfo", e.Message);
            }
        }
    }
}
