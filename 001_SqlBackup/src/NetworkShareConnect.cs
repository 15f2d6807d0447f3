/*
 * Connects to and disconnects from a remote network share through the Win32 networking API in
 * Mpr.dll. ConnectToRemote first drops all existing connections with the net use command and
 * cancels any connection to the target. It then authenticates with the given user and password,
 * and DisConnectRemote releases the share afterwards. Connect is a separate path that adds a
 * remembered mapping through WNetAddConnection2A.
 */
using System;
using System.Runtime.InteropServices;
using SQLBackupRestore.Classes;

namespace SqlBackup
{
    public class NetworkShareConnect
    {
        #region declares

        /// <summary>
        /// Declared as a class so it is passed by reference. Its empty-string defaults are
        /// marshalled as empty strings, not null pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class CNETRESOURCE
        {
            public int dwScope = 0;
            public int dwType = 0;
            public int dwDisplayType = 0;
            public int dwUsage = 0;
            public string lpLocalName = "";
            public string lpRemoteName = "";
            public string lpComment = "";
            public string lpProvider = "";
        }
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
            public string lpLocalName;
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
            public string lpRemoteName;
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
            public string lpComment;
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
            public string lpProvider;
        }

        /// <summary>
        /// Only CONNECT_UPDATE_PROFILE is passed below; the other calls use 0.
        /// </summary>
        const int CONNECT_INTERACTIVE = 8;
        const int CONNECT_PROMPT = 16;
        const int CONNECT_UPDATE_PROFILE = 1;

        [DllImport("Mpr.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private extern static int WNetUseConnection(
         IntPtr hwndOwner,
         NetworkShareConnect.CNETRESOURCE lpNetResource,
         string lpPassword,
         string lpUserID,
         int dwFlags,
         string lpAccessName,
         string lpBufferSize,
         string lpResult
        );
        /// <summary>
        /// The one-element array is marshalled as a pointer to its first NETRESOURCE.
        /// </summary>
        [DllImport("Mpr.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private extern static int WNetAddConnection2A(NetworkShareConnect.NETRESOURCE[] lpNetResource, string lpPassword, string lpUserName, int dwFlags);

        [DllImport("Mpr.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private extern static int WNetAddConnection3A(IntPtr hwndOwner, NetworkShareConnect.CNETRESOURCE lpNetResource,
            string lpPassword, string lpUserID, int dwFlags);


        [DllImport("Mpr.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private extern static int WNetCancelConnection2(string lpName,
         int dwFlags, bool fForce);

        #endregion
        /// <summary>  
        /// 连接远程共享  
        /// </summary>  
        public static int ConnectToRemote(string remoteUNC, string userName, string password)
        {
            // Every existing connection, and then any connection to the target, is removed first,
            // so the new call starts without an earlier session to that share.
            ClearConnect();
            DisConnectRemote(remoteUNC);
            CNETRESOURCE netResource = new CNETRESOURCE();
            // dwType 1 marks a disk resource, as in Connect; the other fields keep their zero or
            // empty defaults.
            netResource.dwType = 1;
            netResource.lpRemoteName = remoteUNC;
            int ret = 0;
            // With an empty user name or password no connection is attempted and ret stays 0, so
            // the method reports success.
            if (!string.IsNullOrEmpty(userName)&&!string.IsNullOrEmpty(password))
            {
                ret = WNetUseConnection(System.IntPtr.Zero, netResource, password, userName, 0, null, null, null);
            }
            // On return code 1219 the connections are cleared once more and the call is repeated.
            // The retry's return value is replaced by 0, so this path always returns 0.
            if (ret==1219)
            {
                CMN.WriteLog("WNetUseConnection Error:1219");
                ClearConnect();
                DisConnectRemote(remoteUNC);
                ret = WNetUseConnection(System.IntPtr.Zero, netResource, password, userName, 0, null, null, null);
                ret = 0;
            }
            return ret;
        }
        /// <summary>
        /// Returns the result of WNetAddConnection2A unchanged; 0 means the share was added.
        /// </summary>
        public static int Connect(string remotePath, string userName, string password)
        {
            NETRESOURCE[] nr = new NETRESOURCE[1];
            // dwScope 2, dwType 1, dwDisplayType 3, dwUsage 1 describe a remembered disk share;
            // CONNECT_UPDATE_PROFILE asks for the mapping to be saved in the user profile.
            nr[0].dwScope = 2;
            nr[0].dwType = 1;
            nr[0].dwDisplayType = 3;
            nr[0].dwUsage = 1;
            nr[0].lpRemoteName = remotePath;
            int ret = WNetAddConnection2A(nr, password, userName, CONNECT_UPDATE_PROFILE);
            return ret;
        }


        public static int DisConnectRemote(string remoteUNC)
        {
            // CONNECT_UPDATE_PROFILE also removes the remembered mapping, and fForce true drops it
            // even when files are open.
            return WNetCancelConnection2(remoteUNC, CONNECT_UPDATE_PROFILE, true);
        }

        /// <summary>
        /// Runs net use * /del /y in a hidden cmd.exe to delete every network connection without a
        /// confirmation prompt. The appended &amp;exit ends the shell, so the output stream closes.
        /// </summary>
        public static void ClearConnect()
        {
            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            proc.StartInfo.FileName = "cmd.exe";
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardInput = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.CreateNoWindow = true;
            proc.Start();
            proc.StandardInput.WriteLine("net use * /del /y" + "&exit");
           // Setting AutoFlush to true also flushes the command written above, so cmd receives it
           // before ReadToEnd starts waiting for output.
           proc.StandardInput.AutoFlush = true;
            // Reading the output to the end before WaitForExit keeps cmd from blocking on a full
            // output pipe.
            string strOutput = proc.StandardOutput.ReadToEnd();
            CMN.WriteLog("ClearConnect"+strOutput);
            proc.WaitForExit();
            proc.Close();
        }  
    }


}
