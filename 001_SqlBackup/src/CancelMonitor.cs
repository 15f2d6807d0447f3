/*
 * Polls a named global Win32 event on a worker thread so a running task can be cancelled through
 * the CancelNotify event. startMonitor must be called first; Abort then sets the shared flag and
 * waits for the worker thread to finish.
 */
using System;

namespace SqlBackup
{
    /// <summary>
    /// Watches a named global event from a background thread and raises CancelNotify once, either
    /// when the event is signalled or when Abort stops the loop.
    /// </summary>
    class CancelMonitor
    {
        /// <summary>
        /// Shared between the caller and the worker thread: Abort sets it, and the poll loop reads
        /// it each second.
        /// </summary>
        private bool isCancel = false;
        private System.Threading.Thread m_Thread;
        public event SendCancelMessageHandler CancelNotify;
        [System.Runtime.InteropServices.DllImport("kernel32", EntryPoint = "CreateEvent")]
        private static extern IntPtr CreateEvent(Int32 lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject")]
        private static extern uint WaitForSingleObject(IntPtr Handle, uint dwMilliseconds);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr Handle);
        public void startMonitor()
        {
            m_Thread = new System.Threading.Thread(WaitForCancel);
            isCancel = false;
            m_Thread.Start();
        }
        public void Abort()
        {
            isCancel = true;
            if (m_Thread!=null)
            {
                m_Thread.Join();
            }
        }
        private void WaitForCancel()
        {
            IntPtr evt = CreateEvent(0, false, false, "Global\\{C38D3B32-04D2-4eec-8D57-E71D3E9B7A57}");
            // WaitForSingleObject returns 0 only when the event is signalled. The 1000 ms timeout
            // lets the loop recheck isCancel, so Abort waits at most about a second.
            do
            {
            } while (WaitForSingleObject(evt, 1000) != 0 && !isCancel);
          
            if (CancelNotify!=null)
            {
                CancelNotify();
            }
            CloseHandle(evt);
        }
    }
}
