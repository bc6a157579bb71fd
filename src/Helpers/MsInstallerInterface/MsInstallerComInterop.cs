using System;
using System.Runtime.InteropServices;
using System.Text;

namespace torneTec.SetupGen.Helpers.MsInstallerInterface
{
    public static class MsInstallerComInterop
    {
        //Required for MsiBeginTransaction()
        public enum MsiTransactionAttributes : uint
        {
            /// <summary>
            /// These have no explicit values, so they are 0, 1 and 2 in declaration order. They are
            /// passed to msi.dll as numbers, so reordering or inserting members changes what the
            /// native call receives.
            /// </summary>
            MSITRANSACTION_CLOSE_EXISTING_EMBEDDEDUI,
            MSITRANSACTION_CHAIN_EMBEDDEDUI,
            MSITRANSACTION_JOIN_EXISTING_EMBEDDEDUI,
        };

        //Required for MsiEndTransaction()
        public enum MsiTransactionState : uint
        {
            MSITRANSACTIONSTATE_ROLLBACK = 0,
            MSITRANSACTIONSTATE_COMMIT = 1
        };

        //Reinstallmode for MsiReinstallProduct()
        [Flags] public enum Reinstallmode
        {
            /// <summary>
            /// These are independent bits that are ORed into one mode. For example,
            /// FileOlderVersion | MachineData | UserData | Shortcut = 0x384.
            /// </summary>
            Repair = 0x00000001,
            FileMissing = 0x00000002,
            FileOlderVersion = 0x00000004,
            FileEqualVersion = 0x00000008,
            FileExact = 0x00000010,
            FileVerify = 0x00000020,
            FileReplace = 0x00000040,
            MachineData = 0x00000080,
            UserData = 0x00000100,
            Shortcut = 0x00000200,
            Package = 0x00000400
        };

        //INSTALLLOGMODE for MsiEnableLog()
        [Flags] public enum MsiEnableLogMode : uint
        {
            /// <summary>
            /// Several names share a value: PROPERTYDUMP and PROGRESS are both 0x400, VERBOSE and
            /// INITIALIZE 0x1000, EXTRADEBUG and TERMINATE 0x2000, LOGONLYONERROR and SHOWDIALOG
            /// 0x4000. ToString may print either name of a pair, and setting one sets the other.
            /// </summary>
            INSTALLLOGMODE_FATALEXIT = 0x00000001,
            INSTALLLOGMODE_ERROR = 0x00000002,
            INSTALLLOGMODE_WARNING = 0x00000004,
            INSTALLLOGMODE_USER = 0x00000008,
            INSTALLLOGMODE_INFO = 0x00000010,
            INSTALLLOGMODE_RESOLVESOURCE = 0x00000040,
            INSTALLLOGMODE_OUTOFDISKSPACE = 0x00000080,
            INSTALLLOGMODE_ACTIONSTART = 0x00000100,
            INSTALLLOGMODE_ACTIONDATA = 0x00000200,
            INSTALLLOGMODE_COMMONDATA = 0x00000800,
            INSTALLLOGMODE_PROPERTYDUMP = 0x00000400,
            INSTALLLOGMODE_VERBOSE = 0x00001000,
            INSTALLLOGMODE_EXTRADEBUG = 0x00002000,
            INSTALLLOGMODE_LOGONLYONERROR = 0x00004000,
            INSTALLLOGMODE_PROGRESS = 0x00000400,
            INSTALLLOGMODE_INITIALIZE = 0x00001000,
            INSTALLLOGMODE_TERMINATE = 0x00002000,
            INSTALLLOGMODE_SHOWDIALOG = 0x00004000,
            INSTALLLOGMODE_FILESINUSE = 0x00000020,
            INSTALLLOGMODE_RMFILESINUSE = 0x02000000,
            INSTALLLOGMODE_INSTALLSTART = 0x04000000,
            INSTALLLOGMODE_INSTALLEND = 0x08000000,
        };

        //INSTALLTYPE
        public enum InstallLevel
        {
            /// <summary>
            /// MAXIMUM is the installer's highest level, 0xFFFF.
            /// </summary>
            INSTALLLEVEL_DEFAULT = 0,
            INSTALLLEVEL_MINIMUM = 1,
            INSTALLLEVEL_MAXIMUM = 0xFFFF
        };

        //INSTALLMESSAGE_TYPE (bitfield)
        [Flags] public enum MsiInstallMessage : int
        {
            /// <summary>
            /// The message type is the top byte, not a single bit. FATALEXIT is 0, so HasFlag
            /// always reports it present. Joining types with | gives another type: ERROR | WARNING
            /// = 0x03000000, which is USER.
            /// </summary>
            INSTALLMESSAGE_FATALEXIT = 0x00000000,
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
            INSTALLMESSAGE_INSTALLSTART = 0x1A000000,
            INSTALLMESSAGE_INSTALLEND = 0x1B000000
        };

        /// <summary>
        /// APPEND and FLUSHEACHLINE are separate bits; with APPEND unset an existing log file is
        /// overwritten.
        /// </summary>
        [Flags] public enum LogAttributes : uint
        {
            INSTALLLOGATTRIBUTES_APPEND = 0x00000001,
            INSTALLLOGATTRIBUTES_FLUSHEACHLINE = 0x00000002
        };

        //The Microsoft Windows Installer Service can display dialog boxes for
        //  - User interface events (for example, opening the UI and displaying the progress of the installation)
        //  - Actions that invoke a handler function that returns IDOK or IDCANCEL
        //Use INSTALLUILEVEL to set the installer internal UI level.
        [Flags] public enum INSTALLUILEVEL
        {
            /// <summary>
            /// Values 0 to 5 are exclusive levels. Only the bits from 0x20 upward act as
            /// independent modifiers. For example, BASIC | PROGRESSONLY = 0x43, and ORing two
            /// levels gives a wrong level: BASIC | REDUCED = 7.
            /// </summary>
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
        };

        //INSTALLSTATE
        public enum MsiInstallState
        {
            /// <summary>
            /// The numbers are the installer's own codes, not an order, so keep the explicit values
            /// when editing.
            /// </summary>
            INSTALLSTATE_LOCAL = 3,
            INSTALLSTATE_ABSENT = 2,
            INSTALLSTATE_SOURCE = 4,
            INSTALLSTATE_DEFAULT = 5,
            INSTALLSTATE_ADVERTISED = 1
        };

        // Interop for the most relevant MsiGetProductInfo() properties.
        public static String INSTALLPROPERTY_INSTALLEDPRODUCTNAME = "InstalledProductName";
        public static String INSTALLPROPERTY_VERSIONSTRING = "VersionString";
        public static String INSTALLPROPERTY_HELPLINK = "HelpLink";
        public static String INSTALLPROPERTY_HELPTELEPHONE = "HelpTelephone";
        public static String INSTALLPROPERTY_INSTALLLOCATION = "InstallLocation";
        public static String INSTALLPROPERTY_INSTALLSOURCE = "InstallSource";
        public static String INSTALLPROPERTY_INSTALLDATE = "InstallDate";
        public static String INSTALLPROPERTY_PUBLISHER = "Publisher";
        public static String INSTALLPROPERTY_LOCALPACKAGE = "LocalPackage";
        public static String INSTALLPROPERTY_URLINFOABOUT = "URLInfoAbout";
        public static String INSTALLPROPERTY_URLUPDATEINFO = "URLUpdateInfo";
        public static String INSTALLPROPERTY_VERSIONMINOR = "VersionMinor";
        public static String INSTALLPROPERTY_VERSIONMAJOR = "VersionMajor";
        public static String INSTALLPROPERTY_PRODUCTID = "ProductID";
        public static String INSTALLPROPERTY_REGCOMPANY = "RegCompany";
        public static String INSTALLPROPERTY_REGOWNER = "RegOwner";
        public static String INSTALLPROPERTY_UNINSTALLABLE = "Uninstallable";
        /// <summary>
        /// Product state and patch state use the same property name. The product or patch code
        /// passed in decides which one is read.
        /// </summary>
        public static String INSTALLPROPERTY_PRODUCTSTATE = "State";
        public static String INSTALLPROPERTY_PATCHSTATE = "State";
        public static String INSTALLPROPERTY_PATCHTYPE = "PatchType";
        public static String INSTALLPROPERTY_LUAENABLED = "LUAEnabled";
        public static String INSTALLPROPERTY_DISPLAYNAME = "DisplayName";
        public static String INSTALLPROPERTY_MOREINFOURL = "MoreInfoURL";

        #region Rollback MSI Transaction Support
        /// <summary>
        /// Starts a Windows Installer transaction and returns a handle to the transaction.
        /// </summary>
        /// <param name="transactionName">Specifies a name for the transaction.</param>
        /// <param name="transactionAttributes">
        /// Specifies one of the folowing,
        /// Value Meaning
        /// MSITRANSACTION_CLOSE_EXISTING_EMBEDDEDUI 
        /// Indicates that the internal UI session opened by the current installation should be closed.
        /// See "Examples" for more information.
        /// MSITRANSACTION_CHAIN_EMBEDDEDUI
        /// Specifies that the UI session associated with this installation should be kept open for future
        /// installations. Subsequent installations are expected to create a transaction handle with 
        /// MSITRANSACTION_JOIN_EXISTING_EMBEDDEDUI.
        /// If the installation does not allow "chaining" (that is, if ALLOWCHAININGPACKAGEUI is not enabled 
        /// or not supported), the install continues with the MSITRANSACTION_CLOSE_EXISTING_EMBEDDEDUI option.
        /// MSITRANSACTION_JOIN_EXISTING_EMBEDDEDUI
        /// Indicates that installation should try to join the existing internal UI session opened by a 
        /// previous installation using MSITRANSACTION_CHAIN_EMBEDDEDUI.
        /// See "Examples" for more information.
        /// If there is not an opened internal UI session, the installation fails and the error is ignored.
        /// </param>
        /// <param name="transactionID">The code identifying the Windows Installer transaction.</param>
        /// <param name="changeOfOwnerEvent">Returns an event handle.</param>
        /// <returns>If the function succeeds, the return value is ERROR_SUCCESS.</returns>
        /// <remarks>
        /// Call this function before calling MsiInstallProduct.
        /// If you call this function, but not the MsiInstallProduct function, the handle for the 
        /// changeOfOwner event is not closed. Therefore, always call these functions in pairs.
        /// </remarks>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true, 
                   CallingConvention = CallingConvention.StdCall, EntryPoint = "MsiBeginTransactionW")]
        public static extern uint MsiBeginTransaction(
            string transactionName, 
            MsiTransactionAttributes transactionAttributes, 
            out uint transactionID, out System.IntPtr changeOfOwnerEvent);

        /// <summary>
        /// Without EntryPoint, the managed name is the native export name, and ExactSpelling stops
        /// any A/W suffix search.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true,
                   CallingConvention = CallingConvention.StdCall)]
        public static extern uint MsiEndTransaction(MsiTransactionState transactionState);
        #endregion

        #region MSI-Installer gernelal support
        /// <summary>
        /// The command line carries property assignments for the package. Pass an empty string or
        /// null for none.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true, 
                   CallingConvention = CallingConvention.StdCall, EntryPoint = "MsiInstallProductW")]
        public static extern uint MsiInstallProduct(string packagePath, string commandLine);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true, 
                   CallingConvention = CallingConvention.StdCall, EntryPoint = "MsiReinstallProductW")]
        public static extern uint MsiReinstallProduct(string productCode, Reinstallmode reinstallMode);
    
        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true,
                   CallingConvention = CallingConvention.StdCall, EntryPoint = "MsiConfigureProductW")]
        public static extern uint MsiConfigureProduct(
            string product, InstallLevel installLevel, MsiInstallState installState);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true,
                   CallingConvention = CallingConvention.StdCall, EntryPoint = "MsiConfigureProductExW")]
        public static extern uint MsiConfigureProductEx(string product, InstallLevel installLevel, 
                                                        MsiInstallState installState, string commandLine);

        /// <summary>
        /// The feature name must match a feature in the installed product named by the product
        /// code.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true,
                   CallingConvention = CallingConvention.StdCall, EntryPoint = "MsiConfigureFeatureW")]
        public static extern uint MsiConfigureFeature(string product, string feature, 
                                                      MsiInstallState installState);
    
        /// <summary>
        /// This declaration has no CharSet or ExactSpelling, unlike the others. The return value is
        /// the previous UI level. The window handle is passed by ref, so on return it holds the
        /// previous owner window.
        /// </summary>
        [DllImport("msi.dll", SetLastError=true)]
        public static extern int MsiSetInternalUI(
            INSTALLUILEVEL dwUILevel, ref IntPtr phWnd);

        /// <summary>
        /// A null logFile turns logging off. The mode bits choose which message kinds are written.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true,
                   CallingConvention = CallingConvention.StdCall, EntryPoint = "MsiEnableLogW")]
        public static extern uint MsiEnableLog(
                MsiEnableLogMode logMode, string logFile, LogAttributes attributes);

        /// <summary>
        /// The private native form takes a caller-sized buffer. Use the public wrapper below, which
        /// handles resizing.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true,
                   CallingConvention = CallingConvention.StdCall, EntryPoint = "MsiGetProductInfoW")]
        private static extern uint __MsiGetProductInfo(string product, string property, StringBuilder value, 
                                                       ref uint valueCapacity);

        // see documentation of variables above
        public static uint MsiGetProductInfo(string product, string property, out string value)
        {
            uint retVal = 0;

            // Start with a 512-character buffer. Most product properties fit, so one native call
            // is usually enough.
            StringBuilder sb = new StringBuilder(512);
            // The native call reads this as the buffer size in characters. On return it holds the
            // length of the value, without the terminating null.
            uint valueSize = (uint)sb.Capacity;
            retVal = __MsiGetProductInfo(product, property, sb, ref valueSize);

            // ERROR_MORE_DATA means the buffer was too small and valueSize now holds the needed
            // length. Any other return code skips the retry, and its value comes back unchanged.
            if (ErrorCodes.ERROR_MORE_DATA == retVal)
            {
                // realloc buffer and try again
                valueSize += 1;
                // Add one for the terminating null. For example, a 600-character value reports
                // 600, so the capacity becomes 601.
                sb.Capacity = (int)valueSize;
                retVal = __MsiGetProductInfo(product, property, sb, ref valueSize);
            }

            // If both calls fail, this is whatever the buffer holds, so callers must check the
            // return code before trusting the value.
            value = sb.ToString();
            return retVal;
        }

        /// <summary>
        /// Closes every MSI handle the process has open. Call this only when no other code still
        /// uses a handle.
        /// </summary>
        [DllImport("msi.dll", ExactSpelling = true,
                   CallingConvention = CallingConvention.StdCall)]
        public static extern uint MsiCloseAllHandles();
        #endregion
    };
}
