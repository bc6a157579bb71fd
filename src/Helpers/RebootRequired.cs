/*
 * Detects a pending restart from either of two HKEY_LOCAL_MACHINE sources: a marker key that this
 * class sets itself, or Windows' own queue of file renames. SetIsPrevRebootRequired creates the
 * marker key SOFTWARE\torneTec\_PendingReboot as a volatile key through native registry calls.
 * CheckIsPreviousRebootRequired reports true while that key exists. Windows keeps volatile keys
 * only in memory, so the marker lasts until the next restart.
 * FindPendingFileRenameOperationsKeyValue looks under Session Manager for the
 * PendingFileRenameOperations value.
 */
using System;
using System.Runtime.InteropServices;
using torneTec.SetupGen.Helpers.Logging;
using Microsoft.Win32;

namespace torneTec.SetupGen.Helpers
{
    public class RebootRequired
    {
        /// <summary>
        /// Values for call to createsub
        /// </summary>
        [Flags]
        public enum RegSAM
        {
            QueryValue = 0x00000001,
            SetValue = 0x00000002,
            CreateSubKey = 0x00000004,
            EnumerateSubKeys = 0x00000008,
            Notify = 0x00000010,
            CreateLink = 0x00000020,
            WOW64_32Key = 0x00000200,
            WOW64_64Key = 0x00000100,
            WOW64_Res = 0x00000300,
            Read = 0x00020019,
            Write = 0x00020006,
            Execute = 0x00020019,
            AllAccess = 0x000f003f
        }

        /// <summary>
        /// Options type for call to create
        /// </summary>
        [Flags]
        public enum RegOption
        {
            NonVolatile = 0x0,
            Volatile = 0x1,
            CreateLink = 0x2,
            BackupRestore = 0x4,
            OpenLink = 0x8
        }

        /// <summary>
        /// Disposition parm result RegCreateEx
        /// </summary>
        public enum RegResult
        {
            CreatedNewKey = 0x00000001,
            OpenedExistingKey = 0x00000002,
        }

        [StructLayout(LayoutKind.Sequential)]
        public class SECURITY_ATTRIBUTES
        {
            public int nLength = 0;
            public IntPtr lpSecurityDescriptor = IntPtr.Zero;
            public int bInheritHandle = 0;
        }

        private const int KEY_WOW64_64KEY = 0x0100;
        /// <summary>
        /// The &amp; binds tighter than |, so this evaluates to 0x00020000 | (0x19 &amp;
        /// ~0x00100000) = 0x00020019, the same value as RegSAM.Read.
        /// </summary>
        private const int KEY_READ = ((0x00020000 | (0x0001 | 0x0008 | 0x0010) & (~0x00100000)));

        /// <summary>
        /// RegistryHive values equal the predefined native HKEY handle values, so
        /// RegistryHive.LocalMachine is passed directly as the root key handle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern int RegCreateKeyEx(RegistryHive hKey, string lpSubKey, int Reserved, string lpClass, RegOption dwOptions, RegSAM samDesired, SECURITY_ATTRIBUTES lpSecurityAttributes, out UIntPtr phkResult, out RegResult lpdwDisposition);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyEx(RegistryHive hKey, string subKey, uint options, int sam, out UIntPtr phkResult);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern int RegCloseKey(UIntPtr hKey);

        /// <summary>
        /// Returns true only while the marker key exists; any exception, lack of access included,
        /// is swallowed and reported as false.
        /// </summary>
        public static bool CheckIsPreviousRebootRequired()
        {
            var rebootRequired = false;

            try
            {
                //Check if the key exists
                RegistryKey rebootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\torneTec\_PendingReboot", false);
                if (rebootKey != null)
                {
                    rebootRequired = true;
                    rebootKey.Close();
                }
            }
            catch (Exception)
            {
            }

            return rebootRequired;
        }

        /// <summary>
        /// Returns the Win32 status from RegCreateKeyEx, where 0 means success; if an exception is
        /// thrown, it is logged as a warning and the initial 0 is returned.
        /// </summary>
        public static int SetIsPrevRebootRequired()
        {
            int lresult = 0;

            try
            {
                var securityAttr = new SECURITY_ATTRIBUTES();

                //Create the key with volatile option
                var regKey = @"SOFTWARE\torneTec\_PendingReboot";
                UIntPtr ptrSubKey;
                RegOpenKeyEx(RegistryHive.LocalMachine, @"Software", 0, KEY_READ, out ptrSubKey);
                // ptrSubKey is reused as the out parameter of RegCreateKeyEx below, so this handle
                // is closed before that call.
                RegCloseKey(ptrSubKey);
                RegResult regCreate;
                // RegOption.Volatile keeps the key only in memory, so after a restart it is gone
                // and CheckIsPreviousRebootRequired returns false again; an existing key is opened
                // instead of created.
                lresult = RegCreateKeyEx(RegistryHive.LocalMachine, regKey, 0, string.Empty, RegOption.Volatile, RegSAM.AllAccess, securityAttr, out ptrSubKey, out regCreate);

                RegCloseKey(ptrSubKey);
            }
            catch (Exception err)
            {
                Log.Logger.Warn("Failed to create key: {0}", err.Message);
            }
            return lresult;
        }

        /// <summary>
        /// Windows records file moves and deletions queued for the next restart in the
        /// PendingFileRenameOperations value, so finding it means a restart is outstanding. Names
        /// are compared case-insensitively, and any exception gives false.
        /// </summary>
        public static bool FindPendingFileRenameOperationsKeyValue()
        {
            var pendingReboot = false;

            try
            {
                //Check if the key exists
                RegistryKey rebootKey = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Session Manager", false);
                if (rebootKey != null)
                {
                    string[] valueNames = rebootKey.GetValueNames();
                    foreach (string valueName in valueNames)
                    {
                        if (valueName.Equals("PendingFileRenameOperations", StringComparison.OrdinalIgnoreCase))
                        {
                            pendingReboot = true;
                            Log.Logger.Warn("PendingFileRenameOperations found!");
                        }
                    }
                    rebootKey.Close();
                }
            }
            catch (Exception)
            {
            }

            return pendingReboot;
        }

    }
}
