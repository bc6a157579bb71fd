using System;
using System.Resources;
using System.Windows.Forms;
using torneTec.SetupGen.PatchInstaller.UserInterface.Forms;

namespace torneTec.SetupGen.PatchInstaller
{
    /// <summary>
    /// Provides a collection of constant values, error codes 
    /// and short, long or extensive error messages.
    /// </summary>
    public static class Constants
    {

        #region Constant String Messages
        /// <summary>
        /// Short information about an unhandled Exception during runtime.
        /// </summary>
        public static string UnhandledExceptionShortMsg { get { return unhandledExceptionShortMsg; } }

        /// <summary>
        /// Short information about an uncaught Exception during runtime.
        /// </summary>
        public static string UnhandledErrorShortMsg { get { return unhandledErrorShortMsg; } }

        /// <summary>
        /// Long information about an uncaught Exception during runtime.
        /// </summary>
        public static string UnhandledErrorLongMsg { get { return unhandledErrorLongMsg; } }


        /// <summary>
        /// These texts are read once, when Constants is first used, in the culture then set on
        /// Resources.Culture, or the thread's UI culture if that is null. A later culture switch
        /// does not change them. If a key is missing from every resource set, the property returns
        /// null.
        /// </summary>
        private static string unhandledExceptionShortMsg = UserInterface.Forms.Properties.Resources.PatchInstaller_Main_UnhandledExceptionShortMsg;
        private static string unhandledErrorShortMsg = UserInterface.Forms.Properties.Resources.PatchInstaller_Main_UnhandledErrorShortMsg;
        private static string unhandledErrorLongMsg = UserInterface.Forms.Properties.Resources.PatchInstaller_Main_UnhandledErrorLongMsg;
        #endregion

        #region Patch archive
        /// <summary>
        /// Separator between the installer's own bytes and the self-extracting archive appended to
        /// it in a patch package. The bytes are made from a string at run time, so the built
        /// executable holds them only in UTF-16 form and the search never stops inside itself.
        /// </summary>
        public static readonly byte[] PatchArchiveSelfExtractingArchivePrefix =
            System.Text.Encoding.ASCII.GetBytes("#torneTecPatchArchive:SelfExtractingArchive#");
        #endregion

        #region Constant Error codes
        /// <summary>
        /// Describes all result codes of Main object.
        /// </summary>
        [Flags]
        public enum MainResultCodes
        {
            /// <summary>Result code: Installation or uninstallation completed successfully.</summary>
            ResultNoErrorCode = 0,
            /// <summary>Result code: Installation completed successfully but a reboot is required.</summary>
            ResultRebootNeededCode = 1,
            /// <summary>Result code: Installation or uninstallation failed.</summary>
            ResultErrorCode = 2,            
        }
        #endregion
    }
}
