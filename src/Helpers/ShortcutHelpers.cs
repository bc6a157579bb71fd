/*
 * Finds the Programs folder of the all-users Start menu by calling the shell32 API.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace torneTec.SetupGen.Helpers
{
    public class ShortcutHelpers
    {
        internal const int CSIDL_COMMON_PROGRAMS = 0x17;

        [DllImport("shell32.dll")]
        private static extern bool SHGetSpecialFolderPath(
            IntPtr hwndOwner,
            [Out] System.Text.StringBuilder lpszPath,
            int nFolder,
            bool fCreate);

        public static string GetAllUsersProgramFolder()
        {
            // The buffer is 260 characters, the MAX_PATH size that the shell call fills.
            System.Text.StringBuilder lpszPath = new StringBuilder(260);
            // Passing false for fCreate means the folder is not created if it is missing.
            SHGetSpecialFolderPath(IntPtr.Zero, lpszPath, CSIDL_COMMON_PROGRAMS, false);
            return lpszPath.ToString();
        }
    }
}
