using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using torneTec.SetupGen.Helpers.Logging;

namespace torneTec.SetupGen.Helpers.SystemRestart
{
    /// <summary>
    /// Logs off, shuts down or restarts Windows.
    /// </summary>
    public static class WindowsController
    {
        #region PInvoke
        private const int TOKEN_ADJUST_PRIVILEGES = 0x0020;
        private const int TOKEN_QUERY = 0x0008;
        private const int SE_PRIVILEGE_ENABLED = 0x0002;
        private const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        private const int EWX_FORCE = 0x0004;
        /// <summary>
        /// SHTDN_REASON_MAJOR_APPLICATION | SHTDN_REASON_MINOR_INSTALLATION | SHTDN_REASON_FLAG_PLANNED.
        /// </summary>
        private const uint SHTDN_REASON_PLANNED_INSTALLATION = 0x80040002;

        /// <summary>
        /// One privilege: the LUID sits at offset 4, so the structure is packed to 4 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public long Luid;
            public int Attributes;
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, int desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW", ExactSpelling = true)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(int flags, uint reason);
        #endregion

        /// <summary>
        /// How to end the session: the ExitWindowsEx flags.
        /// </summary>
        public enum RestartOptions
        {
            LogOff = 0,
            ShutDown = 1,
            Reboot = 2,
            PowerOff = 8
        }

        /// <summary>
        /// Takes the shutdown privilege and ends the session as how says; force closes the
        /// applications without asking them. Throws PrivilegeException when the privilege cannot
        /// be taken and Win32Exception when Windows refuses the request.
        /// </summary>
        public static void ExitWindows(RestartOptions how, bool force)
        {
            Log.Logger.Trace("ExitWindows: {0}, force: {1}.", how, force);

            IntPtr token;
            TOKEN_PRIVILEGES privileges = new TOKEN_PRIVILEGES();
            privileges.PrivilegeCount = 1;
            privileges.Attributes = SE_PRIVILEGE_ENABLED;

            // AdjustTokenPrivileges succeeds even when the privilege is not held, and then only
            // the last error (ERROR_NOT_ALL_ASSIGNED) tells.
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token)
                || !LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, out privileges.Luid)
                || !AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero)
                || (0 != Marshal.GetLastWin32Error()))
            {
                string message = string.Format("Cannot take the shutdown privilege. Win32 error: {0}.", Marshal.GetLastWin32Error());
                Log.Logger.Fatal(message);
                throw new PrivilegeException(message);
            }

            if (!ExitWindowsEx((int)how | (force ? EWX_FORCE : 0), SHTDN_REASON_PLANNED_INSTALLATION))
            {
                int error = Marshal.GetLastWin32Error();
                Log.Logger.Fatal("ExitWindowsEx failed. Win32 error: {0}.", error);
                throw new Win32Exception(error);
            }
            Log.Logger.Info("ExitWindowsEx: {0} initiated.", how);
        }
    }
}
