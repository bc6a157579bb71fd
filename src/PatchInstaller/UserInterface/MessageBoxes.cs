using System;
using System.Windows.Forms;
using torneTec.SetupGen.Helpers.Logging;
using torneTec.SetupGen.PatchInstaller.CommandLine;
using torneTec.SetupGen.PatchInstaller.UserInterface.Forms.Properties;

namespace torneTec.SetupGen.PatchInstaller.UserInterface
{
    /// <summary>
    /// The message boxes of the patch installer. Each one is owned by the background window and
    /// takes its caption and text from the resources.
    /// </summary>
    public static class MessageBoxes
    {
        #region General
        /// <summary>
        /// Shows a message box owned by the background window.
        /// </summary>
        /// <returns>The button the user clicked.</returns>
        public static DialogResult MainErrorMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            Log.Logger.Trace("Message box \"{0}\": \"{1}\".", caption, text);
            DialogResult result = MessageBox.Show(BackgroundWindow.backgroundForm, text, caption, buttons, icon);
            Log.Logger.Trace("Message box \"{0}\" answered \"{1}\".", caption, result);
            return result;
        }

        /// <summary>
        /// Final note after a run that needs no reboot.
        /// </summary>
        public static void Finished_Note()
        {
            MainErrorMessageBox(Resources.FinishedPatch_Note_Text, Resources.Finished_Note_Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Asks whether to reboot now.
        /// </summary>
        /// <param name="install">True after an install, false after an uninstall.</param>
        /// <returns>OK to reboot now, Cancel otherwise; OK without asking under --nogui, which
        /// reboots without confirmation.</returns>
        public static DialogResult AskForReboot(bool install)
        {
            if (Options.ClOptions.NoGui)
            {
                return DialogResult.OK;
            }
            string setupName = (null != BackgroundWindow.backgroundForm) ? BackgroundWindow.backgroundForm.lblDisplaynameSetupInfo.Text : Resources.Title_TornetecPatch;
            string text = install ? Resources.AskUserForReboot_Install_Text : Resources.AskUserForReboot_UninstallPatch_Text;
            return MainErrorMessageBox(string.Format(text, setupName), Resources.AskUserForReboot_Caption, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        }

        /// <summary>
        /// Asks again when OK was clicked with no product selected.
        /// </summary>
        /// <returns>No to return to the selection, Yes to go on without a product.</returns>
        public static DialogResult NoProductSelected()
        {
            return MainErrorMessageBox(Resources.NoProductSelected_Text, Resources.Title_TornetecPatch, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }
        #endregion

        #region Errors
        public static void TempDirectoryCreateError()
        {
            MainErrorMessageBox(Resources.TempDirectoryCreateError_Text, Resources.Title_TornetecPatch, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void PatchDataExtractionError()
        {
            MainErrorMessageBox(Resources.PatchDataExtractionError_Text, Resources.PatchDataExtractionError_Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void ProductNotInstalledError(string product)
        {
            MainErrorMessageBox(string.Format(Resources.ProductNotInstalledError_Text, product), Resources.ProductNotInstalledError_Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void ProductIncompatibelWithPatchError(string product)
        {
            MainErrorMessageBox(string.Format(Resources.ProductIncompatibelWithPatchError_Text, product), Resources.ProductIncompatibelWithPatchError_Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void AplyPatchToProductError(string product)
        {
            MainErrorMessageBox(string.Format(Resources.AplyPatchToProductError_Text, product), Resources.AplyPatchToProductError_Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void UninstallPatchFromProductError(string product)
        {
            MainErrorMessageBox(string.Format(Resources.UninstallPatchFromProductError_Text, product), Resources.UninstallPatchFromProductError_Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void NoPatchableProductInstalledError()
        {
            MainErrorMessageBox(Resources.NoPatchableProductInstalledError_Text, Resources.NoPatchableProductInstalledError_Caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        public static void CheckPreconditions_NotAdminError()
        {
            MainErrorMessageBox(Resources.CheckPreconditionsPatch_NotAdminErrorBoxMessage_Text, Resources.CheckPreconditions_NotAdminErrorBoxMessage_Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void CheckPreconditions_NotMsi45Error()
        {
            MainErrorMessageBox(Resources.CheckPreconditionsPatch_NotMsi45ErrorBoxMessage_Text, Resources.CheckPreconditions_NotMsi45ErrorBoxMessage_Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        #endregion
    }
}
