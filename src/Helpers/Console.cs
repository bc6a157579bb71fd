/*
 * Lets a process attach to the console of the process that started it, so that its output appears
 * in that console. The parent process id is found by walking a Toolhelp process snapshot until the
 * record of the current process turns up. ConnectToParentConsole then calls AttachConsole with
 * that id and, on success, rebinds the framework console's output and error to fresh auto-flushing
 * writers. Because the class name hides System.Console in this namespace, the framework class is
 * named in full here.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using torneTec.SetupGen.Helpers.Logging;

namespace torneTec.SetupGen.Helpers
{
    public static class Console
    {
        #region MSDN PInvoke
        /// <summary>
        /// AttachConsole failures are read through Marshal.GetLastWin32Error, which needs
        /// SetLastError = true.
        /// </summary>
        [DllImport ("kernel32", SetLastError = true)]
        static extern bool AttachConsole (int dwProcessId);

        /// <summary>
        /// Toolhelp snapshot selectors; only Process is used, to list the running processes.
        /// </summary>
        [Flags]
        enum SnapshotFlags : uint
        {
            HeapList    = 0x00000001,
            Process     = 0x00000002,
            Thread      = 0x00000004,
            Module      = 0x00000008,
            Module32    = 0x00000010,
            Inherit     = 0x80000000,
            All         = 0x0000001F
        }

        /// <summary>
        /// Managed layout of the Toolhelp process record. dwSize must be set to the marshalled size
        /// before Process32First, and th32ParentProcessID is the field that is read.
        /// </summary>
        [StructLayout (LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct PROCESSENTRY32
        {
            const Int32 MAX_PATH = 260;

            internal UInt32 dwSize;
            internal UInt32 cntUsage;
            internal UInt32 th32ProcessID;
            internal IntPtr th32DefaultHeapID;
            internal UInt32 th32ModuleID;
            internal UInt32 cntThreads;
            internal UInt32 th32ParentProcessID;
            internal Int32  pcPriClassBase;
            internal UInt32 dwFlags;

            [MarshalAs (UnmanagedType.ByValTStr, SizeConst=MAX_PATH)]
            internal string szExeFile;
        }

        [DllImport("kernel32.dll", SetLastError=true)]
        static extern IntPtr CreateToolhelp32Snapshot(UInt32 dwFlags, UInt32 th32ProcessID);

        /// <summary>
        /// Differs from the overload above only in the flag type; this enum overload is the one
        /// called.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true)]
        static extern IntPtr CreateToolhelp32Snapshot(SnapshotFlags dwFlags, UInt32 th32ProcessID);

        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32", SetLastError=true, CharSet = CharSet.Auto)]
        static extern bool Process32First ([In] IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32", SetLastError=true, CharSet = CharSet.Auto)]
        static extern bool Process32Next ([In] IntPtr hSnapshot, ref PROCESSENTRY32 lppe);
        #endregion

        private static Process CurrentParentProcess
        {
            get
            {
                return GetParentProcess (Process.GetCurrentProcess ().Id);
            }
        }

        /// <summary>
        /// Scans the snapshot for the record of pid and returns its parent as a Process, or null if
        /// no record matches. Any failure, including the ApplicationException for a failed first
        /// read, is wrapped in a further ApplicationException that keeps the original as inner
        /// exception.
        /// </summary>
        private static Process GetParentProcess(int pid)
        {
            Process parentProcess = null;
            IntPtr hSS = IntPtr.Zero;

            try {
                PROCESSENTRY32 procEntry = new PROCESSENTRY32 ();
                procEntry.dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32));

                // For a process snapshot the id argument is ignored and all processes are listed,
                // so 0 is passed.
                hSS = CreateToolhelp32Snapshot(SnapshotFlags.Process, 0);

                if (Process32First (hSS, ref procEntry))
                {
                    do
                    {
                        if (pid == procEntry.th32ProcessID)
                        {
                            // GetProcessById throws if the parent has already exited, and the
                            // catch below wraps that exception.
                            parentProcess = Process.GetProcessById ((int)procEntry.th32ParentProcessID);
                            break;
                        }
                    } while (Process32Next(hSS, ref procEntry));
                }
                else
                {
                    throw new ApplicationException(string.Format("GetParentProcess: Failed with win32 error code {0}", Marshal.GetLastWin32Error()));
                }
            }
            catch (Exception exc)
            {
                throw new ApplicationException ("Can't get the process.", exc);
            }
            finally
            {
                // The snapshot is a kernel handle of its own and is closed on every path.
                if (IntPtr.Zero != hSS)
                {
                    CloseHandle(hSS);
                }
            }

            return parentProcess;
        }

        /// <summary>
        /// Failures are logged, never thrown. A parent that cannot be resolved falls back to -1,
        /// and a failed attach only skips rebinding the output streams.
        /// </summary>
        public static void ConnectToParentConsole ()
        {
            Process parentProcess;
            try
            {
                parentProcess = CurrentParentProcess;
            }
            catch (Exception exc)
            {
                parentProcess = null;
                Log.Logger.Trace("Error: {0}", exc.Message);
            }
            int parentProcessId;
            if (null != parentProcess)
            {
                parentProcessId = parentProcess.Id;
                Log.Logger.Trace("ParentProcess.Id: {0}", parentProcess.Id.ToString());
            }
            else
            {
                // -1 is the AttachConsole value for "parent of the current process", so the attach
                // is still tried without a known parent id.
                parentProcessId = -1;
            }
            Log.Logger.Trace("This process: {0}, PID: {1}.", Process.GetCurrentProcess().MainModule.FileName, Process.GetCurrentProcess().Id);
            int win32Error = 0;
            bool success = true;
            try
            {
                if (! AttachConsole (parentProcessId))
                {
                    win32Error = Marshal.GetLastWin32Error ();
                    success = false;
                    Log.Logger.Trace("Attempt to attach the console output to the parent process failed. Win32Error: {0}", win32Error);
                }
                else
                {
                    Log.Logger.Trace("Console output attached successfully to process {0}.", parentProcessId);
                }
            }
            catch (System.ComponentModel.Win32Exception exc)
            {
                Log.Logger.Trace("Attempt to attach the console output to the parent process failed. Win32Exception: {0}.", exc.Message);
                win32Error = exc.NativeErrorCode;
                success = false;
            }
            catch (Exception exc)
            {
                Log.Logger.Trace("Attempt to attach the console output to the parent process failed. Exception: {0}.", exc.Message);
                success = false;
            }
            // These codes only choose the log message; any non-zero code has already cleared
            // success above. Code 31 is logged as a warning, the others as trace.
            if (5 == win32Error)
            {
                Log.Logger.Trace("Can't connect to parent console: the calling process is already attached to a console.");
                success = false;
            }
            else
            {
                if (6 == win32Error)
                {
                    Log.Logger.Trace("Can't connect to parent console: the specified process {0} does not have a console.", parentProcessId);
                    success = false;
                }
                else
                {
                    if (31 == win32Error)
                    {
                        Log.Logger.Warn("Can't connect to parent console: the specified process {0} does not exist.", parentProcessId);
                        success = false;
                    }
                }
            }
            if (success)
            {
                // Reset the standard output, if the attach was successful.
                System.Console.SetOut (new System.IO.StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
                // Standard error gets the same treatment. AutoFlush on both writers pushes each
                // write to the attached console at once instead of leaving it in the writer's
                // buffer.
                System.Console.SetError (new System.IO.StreamWriter(System.Console.OpenStandardError()) { AutoFlush = true });
            }
            Log.Logger.Trace("Reset standard output done.");
        }
    }
}
