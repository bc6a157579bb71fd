/*
 * Wraps Windows Installer functions from msi.dll through P/Invoke: turning on verbose MSI logging,
 * applying and removing patches, grouping installs into a multi-package transaction, and reading
 * the msi.dll version. The wrapper methods catch exceptions from the native calls and log them
 * with a stack trace instead of rethrowing. After such an exception the patch and transaction
 * wrappers return a code of the form 0xA000000x, and GetMsiVersion returns null. Reboot-initiated
 * and reboot-required results are reported through a rebootNeeded out flag and folded into
 * ERROR_SUCCESS. BeginTransaction opens a transaction, later installs in the process run inside
 * it, and EndTransaction commits or rolls it back.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using torneTec.SetupGen.Helpers.Logging;

namespace torneTec.SetupGen.Helpers
{
    public static class Msi
    {
        /// <summary>
        /// Exposed directly rather than wrapped. phWnd is passed by reference so the native call
        /// can hand back the previously used owner window.
        /// </summary>
        [DllImport("msi.dll", SetLastError = true)]
        static public extern Int32 MsiSetInternalUI(INSTALLUILEVEL dwUILevel, ref System.IntPtr phWnd);

        /// <summary>
        /// Opens a transaction that later installs in the process join until MsiEndTransaction.
        /// ExactSpelling together with the W entry point binds the Unicode export directly.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiBeginTransactionW", ExactSpelling = true)]
        private static extern UInt32 MsiBeginTransaction(
            [In, MarshalAs(UnmanagedType.LPWStr)] string transactionName,
            [In] MsiTransactionAttributes transactionAttributes,
            [Out] out UInt32 transactionID,
            [Out] out IntPtr changeOfOwnerEvent);

        /// <summary>
        /// Has no transaction id parameter; it ends the transaction that is current in the process.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiEndTransaction", ExactSpelling = true)]
        private static extern UInt32 MsiEndTransaction([In] MsiTransactionState transactionState);

        /// <summary>
        /// With INSTALLTYPE_SINGLE_INSTANCE, installPackage is taken as a product code rather than
        /// a package path. commandLine carries property settings such as REINSTALL.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiApplyPatchW", ExactSpelling = true)]
        private static extern UInt32 MsiApplyPatch(
            [In, MarshalAs(UnmanagedType.LPWStr)] string patchPackage,
            [In, MarshalAs(UnmanagedType.LPWStr)] string installPackage,
            [In] MsiApplyPatchInstallType installType,
            [In, MarshalAs(UnmanagedType.LPWStr)] string commandLine);

        /// <summary>
        /// patchList may name several patches separated by semicolons; UninstallPatch passes a
        /// single identifier.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiRemovePatchesW", ExactSpelling = true)]
        private static extern UInt32 MsiRemovePatches(
            [In, MarshalAs(UnmanagedType.LPWStr)] string patchList,
            [In, MarshalAs(UnmanagedType.LPWStr)] string productCode,
            [In] MsiApplyPatchInstallType installType,
            [In, MarshalAs(UnmanagedType.LPWStr)] string propertyList);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiEnableLogW", ExactSpelling = true)]
        private static extern UInt32 MsiEnableLog(
            [In] MsiEnableLogMode logMode,
            [In, MarshalAs(UnmanagedType.LPWStr)] string logFile,
            [In] LogAttributes attributes);

        /// <summary>
        /// Binds the DllGetVersion export of msi.dll. The struct must carry its own size in cbSize
        /// before the call.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "DllGetVersion", ExactSpelling = true)]
        private static extern UInt32 MsiDllGetVersion(
            [In, Out] ref DLLVERSIONINFO version);

        /// <summary>
        /// Values 0 to 5 select a single UI level, while 0x20, 0x40, 0x80 and 0x100 are modifier
        /// bits that may be OR'ed onto a level. For example, BASIC | PROGRESSONLY gives 0x43.
        /// </summary>
        [Flags]
        public enum INSTALLUILEVEL : int
        {
            INSTALLUILEVEL_NOCHANGE = 0,
            INSTALLUILEVEL_DEFAULT = 1,
            INSTALLUILEVEL_NONE = 2,
            INSTALLUILEVEL_BASIC = 3,
            INSTALLUILEVEL_REDUCED = 4,
            INSTALLUILEVEL_FULL = 5,
            INSTALLUILEVEL_ENDDIALOG = 0x80,
            INSTALLUILEVEL_PROGRESSONLY = 0x40,
            INSTALLUILEVEL_HIDECANCEL = 0x20,
            INSTALLUILEVEL_SOURCERESONLY = 0x100
        }

        /// <summary>
        /// The log setup methods pass only FLUSHEACHLINE, so the log file is written fresh rather
        /// than appended to.
        /// </summary>
        [Flags]
        private enum LogAttributes : uint
        {
            INSTALLLOGATTRIBUTES_APPEND = 0x01,
            INSTALLLOGATTRIBUTES_FLUSHEACHLINE = 0x02
        }

        /// <summary>
        /// InstallPatch and UninstallPatch both pass SINGLE_INSTANCE.
        /// </summary>
        private enum MsiApplyPatchInstallType : uint
        {
            INSTALLTYPE_DEFAULT = 0x000,
            INSTALLTYPE_NETWORK_IMAGE = 0x001,
            INSTALLTYPE_SINGLE_INSTANCE = 0x002
        }

        /// <summary>
        /// Most members shift 1 by their message type minus 0x10, so ERROR is 1 &lt;&lt; 1 = 2 and
        /// EXTRADEBUG is 1 &lt;&lt; 13 = 0x2000. Several pairs evaluate to the same bit, such as
        /// PROPERTYDUMP and PROGRESS, which are both 1 &lt;&lt; 10 = 0x400.
        /// </summary>
        [Flags]
        private enum MsiEnableLogMode : uint
        {
            INSTALLLOGMODE_FATALEXIT = (1 << (0x10 - 0x10)),
            INSTALLLOGMODE_ERROR = (1 << (0x11 - 0x10)),
            INSTALLLOGMODE_WARNING = (1 << (0x12 - 0x10)),
            INSTALLLOGMODE_USER = (1 << (0x13 - 0x10)),
            INSTALLLOGMODE_INFO = (1 << (0x14 - 0x10)),
            INSTALLLOGMODE_RESOLVESOURCE = (1 << (0x16 - 0x10)),
            INSTALLLOGMODE_OUTOFDISKSPACE = (1 << (0x17 - 0x10)),
            INSTALLLOGMODE_ACTIONSTART = (1 << (0x18 - 0x10)),
            INSTALLLOGMODE_ACTIONDATA = (1 << (0x19 - 0x10)),
            INSTALLLOGMODE_COMMONDATA = (1 << (0x1b - 0x10)),
            INSTALLLOGMODE_PROPERTYDUMP = (1 << (0x1a - 0x10)),
            INSTALLLOGMODE_VERBOSE = (1 << (0x1c - 0x10)),
            INSTALLLOGMODE_EXTRADEBUG = (1 << (0x1d - 0x10)),
            INSTALLLOGMODE_LOGONLYONERROR = (1 << (30 - 0x10)),
            INSTALLLOGMODE_PROGRESS = (1 << (0x1a - 0x10)),
            INSTALLLOGMODE_INITIALIZE = (1 << (0x1c - 0x10)),
            INSTALLLOGMODE_TERMINATE = (1 << (0x1d - 0x10)),
            INSTALLLOGMODE_SHOWDIALOG = (1 << (30 - 0x10)),
            INSTALLLOGMODE_FILESINUSE = (1 << (0x15 - 0x10)),
            /// <summary>
            /// These last three shift by the raw value instead, giving 0x2000000, 0x4000000 and
            /// 0x8000000.
            /// </summary>
            INSTALLLOGMODE_RMFILESINUSE = (1 << 0x19),
            INSTALLLOGMODE_INSTALLSTART = (1 << 0x1a),
            INSTALLLOGMODE_INSTALLEND = (1 << 0x1b)
        }

        /// <summary>
        /// The message type sits in the high byte; for example, ACTIONSTART is 0x08 shifted left by
        /// 24 bits.
        /// </summary>
        [Flags]
        private enum MsiInstallMessage : int
        {
            INSTALLMESSAGE_FATALEXIT = 0x00,
            INSTALLMESSAGE_ERROR = 0x01000000,
            INSTALLMESSAGE_WARNING = 0x02000000,
            INSTALLMESSAGE_USER = 0x03000000,
            INSTALLMESSAGE_INFO = 0x04000000,
            INSTALLMESSAGE_FILESINUSE = 0x05000000,
            INSTALLMESSAGE_RESOLVESOURCE = 0x06000000,
            INSTALLMESSAGE_OUTOFDISKSPACE = 0x07000000,
            INSTALLMESSAGE_ACTIONSTART = 0x08000000,
            INSTALLMESSAGE_ACTIONDATA = 0x09000000,
            INSTALLMESSAGE_PROGRESS = 0x0A000000,
            INSTALLMESSAGE_COMMONDATA = 0x0B000000,
            INSTALLMESSAGE_INITIALIZE = 0x0C000000,
            INSTALLMESSAGE_TERMINATE = 0x0D000000,
            INSTALLMESSAGE_SHOWDIALOG = 0x0E000000,
            INSTALLMESSAGE_RMFILESINUSE = 0x19000000,
            INSTALLMESSAGE_INSTALLSTART = 0x1a000000,
            INSTALLMESSAGE_INSTALLEND = 0x1b000000
        }

        /// <summary>
        /// BeginTransaction passes CHAIN_EMBEDDEDUI.
        /// </summary>
        private enum MsiTransactionAttributes : uint
        {
            MSITRANSACTION_CLOSE_EXISTING_EMBEDDEDUI = 0x00,
            MSITRANSACTION_CHAIN_EMBEDDEDUI = 0x01,
            MSITRANSACTION_JOIN_EXISTING_EMBEDDEDUI = 0x02
        }

        private enum MsiTransactionState : uint
        {
            MSITRANSACTIONSTATE_ROLLBACK = 0x00,
            MSITRANSACTIONSTATE_COMMIT = 0x01
        }

        /// <summary>
        /// Field order and int widths must match the native layout. Five 4-byte ints make
        /// Marshal.SizeOf return 20, which is the value written to cbSize.
        /// </summary>
        private struct DLLVERSIONINFO
        {
            public int cbSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformID;
        }

        /// <summary>
        /// Turns on full MSI logging for installs run later in this process, writing to a
        /// timestamped file under the temp folder. Failures are logged as warnings and never
        /// thrown.
        /// </summary>
        public static void SetLogMode()
        {
            try
            {
                Log.Logger.Trace("Set MSI log mode.");
                // Thirteen categories, from FATALEXIT through EXTRADEBUG, are combined.
                // LOGONLYONERROR is left out, so the log is written for every run and not only for
                // failed ones.
                MsiEnableLogMode dwMode = MsiEnableLogMode.INSTALLLOGMODE_FATALEXIT
                | MsiEnableLogMode.INSTALLLOGMODE_ERROR
                | MsiEnableLogMode.INSTALLLOGMODE_WARNING
                | MsiEnableLogMode.INSTALLLOGMODE_USER
                | MsiEnableLogMode.INSTALLLOGMODE_INFO
                | MsiEnableLogMode.INSTALLLOGMODE_RESOLVESOURCE
                | MsiEnableLogMode.INSTALLLOGMODE_OUTOFDISKSPACE
                | MsiEnableLogMode.INSTALLLOGMODE_ACTIONSTART
                | MsiEnableLogMode.INSTALLLOGMODE_ACTIONDATA
                | MsiEnableLogMode.INSTALLLOGMODE_COMMONDATA
                | MsiEnableLogMode.INSTALLLOGMODE_PROPERTYDUMP
                | MsiEnableLogMode.INSTALLLOGMODE_VERBOSE
                | MsiEnableLogMode.INSTALLLOGMODE_EXTRADEBUG;

                LogAttributes wAttributes = LogAttributes.INSTALLLOGATTRIBUTES_FLUSHEACHLINE;

                // compose logfilename
                string strLogFile = Filesystem.EndWithPathSeperator(Path.GetTempPath())
                    + @"torneTecInstaller\" + "MSI_"
                    + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".log";

                // The file name carries the time to the second, in the shape
                // MSI_yyyy-MM-dd_HH-mm-ss.log, so two calls within the same second produce the
                // same name.
                UInt32 dwErrorCode = MsiEnableLog(dwMode, strLogFile, wAttributes);
                if (Constants.ERROR_SUCCESS == dwErrorCode)
                {
                    Log.Logger.Info(string.Format("Setting the MSI logfile to \"{0}\".", strLogFile));
                }
                else
                {
                    Log.Logger.Warn(string.Format("Setting the MSI loglevel failed. The returned error was: {0} (0x{0:x8}).", dwErrorCode));
                }
            }
            catch (Exception excp)
            {
                // Catching every exception keeps a logging setup failure from stopping the install
                // that follows.
                Log.Logger.Warn(string.Format("Setting the MSI loglevel failed. Exception: \"{0}\"", excp.Message));
                Log.Logger.Warn("Stack trace: {0}", Log.FullStackTrace(excp));
            }
        }

        /// <summary>
        /// Same as SetLogMode, except the log goes to the torneTecInstallerUpdate folder, which
        /// keeps patch logs apart from install logs.
        /// </summary>
        public static void SetLogModePatch()
        {
            try
            {
                Log.Logger.Trace("Set MSI log mode.");
                MsiEnableLogMode dwMode = MsiEnableLogMode.INSTALLLOGMODE_FATALEXIT
                | MsiEnableLogMode.INSTALLLOGMODE_ERROR
                | MsiEnableLogMode.INSTALLLOGMODE_WARNING
                | MsiEnableLogMode.INSTALLLOGMODE_USER
                | MsiEnableLogMode.INSTALLLOGMODE_INFO
                | MsiEnableLogMode.INSTALLLOGMODE_RESOLVESOURCE
                | MsiEnableLogMode.INSTALLLOGMODE_OUTOFDISKSPACE
                | MsiEnableLogMode.INSTALLLOGMODE_ACTIONSTART
                | MsiEnableLogMode.INSTALLLOGMODE_ACTIONDATA
                | MsiEnableLogMode.INSTALLLOGMODE_COMMONDATA
                | MsiEnableLogMode.INSTALLLOGMODE_PROPERTYDUMP
                | MsiEnableLogMode.INSTALLLOGMODE_VERBOSE
                | MsiEnableLogMode.INSTALLLOGMODE_EXTRADEBUG;

                LogAttributes wAttributes = LogAttributes.INSTALLLOGATTRIBUTES_FLUSHEACHLINE;

                // compose logfilename
                string strLogFile = Filesystem.EndWithPathSeperator(Path.GetTempPath())
                    + @"torneTecInstallerUpdate\" + "MSI_"
                    + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".log";

                // Apart from the folder name, the mode bits and attributes match SetLogMode, so a
                // change made to one copy does not reach the other.
                UInt32 dwErrorCode = MsiEnableLog(dwMode, strLogFile, wAttributes);
                if (Constants.ERROR_SUCCESS == dwErrorCode)
                {
                    Log.Logger.Info(string.Format("Setting the MSI logfile to \"{0}\".", strLogFile));
                }
                else
                {
                    Log.Logger.Warn(string.Format("Setting the MSI loglevel failed. The returned error was: {0} (0x{0:x8}).", dwErrorCode));
                }
            }
            catch (Exception excp)
            {
                Log.Logger.Warn(string.Format("Setting the MSI loglevel failed. Exception: \"{0}\"", excp.Message));
                Log.Logger.Warn("Stack trace: {0}", Log.FullStackTrace(excp));
            }
        }

        /// <summary>
        /// Opens a multi-package transaction named transactionName and returns the raw MSI result,
        /// with TransactionID filled in by msi.dll; EndTransaction closes it.
        /// </summary>
        public static UInt32 BeginTransaction(string transactionName, out UInt32 TransactionID)
        {
            Log.Logger.Trace("Begin transaction.");

            UInt32 dwRetVal;
            IntPtr pPtr;

            try
            {
                // CHAIN_EMBEDDEDUI asks msi.dll to keep an embedded UI open until the transaction
                // ends.
                dwRetVal = MsiBeginTransaction(transactionName, Msi.MsiTransactionAttributes.MSITRANSACTION_CHAIN_EMBEDDEDUI, out TransactionID, out pPtr);
            }
            catch (Exception excp)
            {
                Log.Logger.Fatal("Exception occurred while calling MsiBeginTransaction(): \"{0}\".", excp.Message);
                Log.Logger.Fatal("Stack trace: {0}", Log.FullStackTrace(excp));
                // After an exception, TransactionID is set to 0 and the nonzero code 0xA0000001u
                // is returned, so the caller sees a failure.
                TransactionID = 0;
                return 0xA0000001u;
            }

            Log.Logger.Trace("Begin transaction result: {0} (0x{0:x8}).", dwRetVal);
            return dwRetVal;
        }

        /// <summary>
        /// Applies one patch file to the installed product named by productCode and returns the MSI
        /// result. Reboot results come back as ERROR_SUCCESS with rebootNeeded set to true.
        /// </summary>
        public static UInt32 InstallPatch(FileInfo patchFile, string productCode, string installProperties, out bool rebootNeeded)
        {
            // Inserting at index 0 twice puts the last insert first, so installProperties "FOO=1"
            // becomes "REINSTALL=ALL DSBOOTSTRAP=1 FOO=1". A null installProperties leaves only
            // the two prefixes, followed by a trailing space.
            StringBuilder command = new StringBuilder(installProperties);
            command.Insert(0, "DSBOOTSTRAP=1 ");
            command.Insert(0, "REINSTALL=ALL ");

            Log.Logger.Trace("Install MSI patch: \"{0}\"", patchFile.FullName);
            Log.Logger.Trace("CommandLine: \"{0}\"", command.ToString());

            UInt32 dwErrorCode;
            try
            {
                dwErrorCode = MsiApplyPatch(patchFile.FullName, productCode, MsiApplyPatchInstallType.INSTALLTYPE_SINGLE_INSTANCE, command.ToString());
            }
            catch (Exception excp)
            {
                Log.Logger.Error("Exception occurred while calling MsiApplyPatch() for MSI patch file \"{0}\": {1}", patchFile.FullName, excp.Message);
                Log.Logger.Error("Stack trace: {0}", Log.FullStackTrace(excp));
                // 0xA0000006u marks an exception on this path and is returned as it is.
                dwErrorCode = 0xA0000006u;
            }

            Log.Logger.Trace("MsiApplyPatch() result: \"{0}\" (0x{0:x8})", dwErrorCode);

            // in case we shall reboot
            if ((Constants.ERROR_SUCCESS_REBOOT_INITIATED == dwErrorCode)
                || (Constants.ERROR_SUCCESS_REBOOT_REQUIRED == dwErrorCode))
            {
                Log.Logger.Trace("MsiApplyPatch returned ERROR_SUCCESS_REBOOT_INITIATED or ERROR_SUCCESS_REBOOT_REQUIRED. Setting the RebootNeeded property.");
                // Both reboot codes count as success, so callers test only for ERROR_SUCCESS and
                // read the reboot need from the out flag.
                rebootNeeded = true;
                dwErrorCode = Constants.ERROR_SUCCESS;
            }
            else
            {
                rebootNeeded = false;
            }

            return dwErrorCode;
        }

        /// <summary>
        /// Removes one patch, identified by patchGuid, from productCode. Result and reboot handling
        /// mirror InstallPatch.
        /// </summary>
        public static UInt32 UninstallPatch(string patchGuid, string productCode, out bool rebootNeeded)
        {
            Log.Logger.Trace("Uninstall MSI patch: \"{0}\" from product \"{1}\".", patchGuid, productCode);

            UInt32 dwErrorCode;
            try
            {
                // Only DSBOOTSTRAP=1 is passed as the property list; unlike InstallPatch, no
                // REINSTALL or caller properties are added.
                dwErrorCode = MsiRemovePatches(patchGuid, productCode, MsiApplyPatchInstallType.INSTALLTYPE_SINGLE_INSTANCE, "DSBOOTSTRAP=1");
            }
            catch (Exception excp)
            {
                Log.Logger.Error("Exception occurred while calling MsiRemovePatches() for MSI patch \"{0}\", productCode \"{1}\". Exception: \"{2}\"", patchGuid, productCode, excp.Message);
                Log.Logger.Error("Stack trace: {0}", Log.FullStackTrace(excp));
                // 0xA0000007u tells an exception here apart from the 0xA0000006u returned by
                // InstallPatch.
                dwErrorCode = 0xA0000007u;
            }

            Log.Logger.Trace("MsiRemovePatches() result: \"{0}\" (0x{0:x8})", dwErrorCode);

            // in case we shall reboot
            if ((Constants.ERROR_SUCCESS_REBOOT_INITIATED == dwErrorCode)
                || (Constants.ERROR_SUCCESS_REBOOT_REQUIRED == dwErrorCode))
            {
                Log.Logger.Trace("MsiRemovePatches returned ERROR_SUCCESS_REBOOT_INITIATED or ERROR_SUCCESS_REBOOT_REQUIRED. Setting the RebootNeeded property.");
                rebootNeeded = true;
                dwErrorCode = Constants.ERROR_SUCCESS;
            }
            else
            {
                rebootNeeded = false;
            }

            return dwErrorCode;
        }

        /// <summary>
        /// Commits the open transaction when installSuccessful is true and otherwise rolls it back.
        /// Both branches fold reboot results into ERROR_SUCCESS and set rebootNeeded.
        /// </summary>
        public static UInt32 EndTransaction(bool installSuccessful, out bool rebootNeeded)
        {
            UInt32 dwErrorCode;

            if (installSuccessful)
            {
                Log.Logger.Trace("Doing MsiEndTransaction: commit");

                try
                {
                    dwErrorCode = MsiEndTransaction(MsiTransactionState.MSITRANSACTIONSTATE_COMMIT);
                }
                catch (Exception excp)
                {
                    Log.Logger.Error("Exception occurred while calling MsiEndTransaction(commit): {0}", excp.Message);
                    Log.Logger.Error("Stack trace: {0}", Log.FullStackTrace(excp));
                    // Commit and rollback exceptions share 0xA0000002u, so the code alone does not
                    // show which state was requested; the log lines do.
                    dwErrorCode = 0xA0000002u;
                }

                if ((Constants.ERROR_SUCCESS_REBOOT_INITIATED == dwErrorCode)
                    || (Constants.ERROR_SUCCESS_REBOOT_REQUIRED == dwErrorCode))
                {
                    Log.Logger.Trace("MsiEndTransaction returned ERROR_SUCCESS_REBOOT_INITIATED or ERROR_SUCCESS_REBOOT_REQUIRED. Setting the RebootNeeded property.");
                    rebootNeeded = true;
                    dwErrorCode = Constants.ERROR_SUCCESS;
                }
                else
                {
                    rebootNeeded = false;
                }

                if (Constants.ERROR_SUCCESS == dwErrorCode)
                {
                    Log.Logger.Trace("MsiEndTransaction: commit successful");
                }
                else
                {
                    Log.Logger.Error("Error on MsiEndTransaction(): commit: {0} (0x{0:x8})", dwErrorCode);
                }
            }
            else
            {
                Log.Logger.Trace("MsiEndTransaction: initiating a rollback");

                try
                {
                    // A rollback can also report a reboot result, which is handled the same way as
                    // for a commit.
                    dwErrorCode = MsiEndTransaction(MsiTransactionState.MSITRANSACTIONSTATE_ROLLBACK);
                }
                catch (Exception excp)
                {
                    Log.Logger.Error("Exception occurred while calling MsiEndTransaction(rollback): {0}", excp.Message);
                    Log.Logger.Error("Stack trace: {0}", Log.FullStackTrace(excp));
                    dwErrorCode = 0xA0000002u;
                }

                if ((Constants.ERROR_SUCCESS_REBOOT_INITIATED == dwErrorCode)
                    || (Constants.ERROR_SUCCESS_REBOOT_REQUIRED == dwErrorCode))
                {
                    Log.Logger.Trace("MsiEndTransaction returned ERROR_SUCCESS_REBOOT_INITIATED or ERROR_SUCCESS_REBOOT_REQUIRED. Setting the RebootNeeded property.");
                    rebootNeeded = true;
                    dwErrorCode = Constants.ERROR_SUCCESS;
                }
                else
                {
                    rebootNeeded = false;
                }

                if (Constants.ERROR_SUCCESS == dwErrorCode)
                {
                    Log.Logger.Trace("MsiEndTransaction(rollback): successful");
                }
                else
                {
                    Log.Logger.Error("Error on MsiEndTransaction(rollback): {0} (0x{0:x8})", dwErrorCode);
                }

                Log.Logger.Trace("Install end transaction: end");
            }

            // Every path above assigns both dwErrorCode and rebootNeeded, either from the native
            // call or in the exception handler.
            return dwErrorCode;
        }

        /// <summary>
        /// Reads the msi.dll version through DllGetVersion and returns major, minor and build, with
        /// 0 as the fourth part. Returns null when the call throws or reports failure.
        /// </summary>
        public static MsiVersion GetMsiVersion()
        {
            DLLVERSIONINFO version = new DLLVERSIONINFO();
            // DllGetVersion reads cbSize to learn which structure it is filling, so cbSize must be
            // set before the call; here it is 20.
            version.cbSize = Marshal.SizeOf(version);

            UInt32 retval;

            try
            {
                retval = MsiDllGetVersion(ref version);
            }
            catch (System.Exception excep)
            {
                Log.Logger.Error("Exception occurred while calling MsiDllGetVersion(): \"{0}\".", excep.Message);
                Log.Logger.Error("Stack trace: {0}", Log.FullStackTrace(excep));
                return null;
            }

            // Any result other than ERROR_SUCCESS is logged only at Trace level and yields null,
            // so callers must handle a null version.
            if (Constants.ERROR_SUCCESS != retval)
            {
                Log.Logger.Trace("MsiDllGetVersion returned the result code: {0} (0x{0:x8}).", retval);
                return null;
            }

            return new MsiVersion(version.dwMajorVersion, version.dwMinorVersion, version.dwBuildNumber, 0 /*patch*/);
        }
    }
}
