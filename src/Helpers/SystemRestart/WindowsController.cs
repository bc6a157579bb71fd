using System;
using System.Runtime.InteropServices;
using torneTec.SetupGen.Helpers.Logging;

namespace torneTec.SetupGen.Helpers.SystemRestart
{
    /// <summary>
    /// Logs off, shuts down or restarts Windows after taking the shutdown privilege.
    /// </summary>
    public static class WindowsController
    {
        #region Types
        /// <summary>
        /// How Windows is to be ended (flags of ExitWindowsEx).
        /// </summary>
        public enum RestartOptions
        {
            /// <summary>Logs the user off.</summary>
            LogOff = 0x0,
            /// <summary>Shuts down the system.</summary>
            ShutDown = 0x1,
            /// <summary>Shuts down and restarts the system.</summary>
            Reboot = 0x2,
            /// <summary>Shuts down and turns the power off.</summary>
            PowerOff = 0x8
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public long Luid;
            public int Attributes;
        }
        #endregion

        #region Native methods
        private const int TOKEN_QUERY = 0x0008;
        private const int TOKEN_ADJUST_PRIVILEGES = 0x0020;
        private const int SE_PRIVILEGE_ENABLED = 0x0002;
        private const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        private const int EWX_FORCE = 0x4;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, int desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW", SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(int flags, int reason);
        #endregion

        #region Methods
        /// <summary>
        /// Ends the Windows session as given.
        /// </summary>
        /// <param name="how">Log off, shut down, reboot or power off.</param>
        /// <param name="force">True to end the running applications without asking them.</param>
        /// <exception cref="PrivilegeException">The shutdown privilege could not be taken.</exception>
        public static void ExitWindows(RestartOptions how, bool force)
        {
            Log.Logger.Trace("Exit Windows: \"{0}\", force: {1}.", how, force);

            EnableShutdownPrivilege();

            int flags = (int)how | (force ? EWX_FORCE : 0);
            if (!ExitWindowsEx(flags, 0))
            {
                int error = Marshal.GetLastWin32Error();
                Log.Logger.Error("ExitWindowsEx failed with error {0}.", error);
                throw new PrivilegeException(string.Format("ExitWindowsEx failed with error {0}.", error));
            }
        }

        /// <summary>
        /// Takes the shutdown privilege for this process.
        /// </summary>
        private static void EnableShutdownPrivilege()
        {
            IntPtr token;
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
            {
                throw new PrivilegeException(string.Format("OpenProcessToken failed with error {0}.", Marshal.GetLastWin32Error()));
            }

            TOKEN_PRIVILEGES privileges = new TOKEN_PRIVILEGES();
            privileges.PrivilegeCount = 1;
            privileges.Attributes = SE_PRIVILEGE_ENABLED;
            if (!LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, out privileges.Luid))
            {
                throw new PrivilegeException(string.Format("LookupPrivilegeValue failed with error {0}.", Marshal.GetLastWin32Error()));
            }

            if (!AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero))
            {
                throw new PrivilegeException(string.Format("AdjustTokenPrivileges failed with error {0}.", Marshal.GetLastWin32Error()));
            }
        }
        #endregion
    }
}
