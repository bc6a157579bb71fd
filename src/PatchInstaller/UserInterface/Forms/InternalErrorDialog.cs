/*
 * Reports an unrecoverable error to the user in a modal dialog after writing it to the log.
 * ShowInternalErrorDialog logs the short message and each line of the long message. It then shows
 * the dialog only while PatchInstaller.MainResultErrorReported is not yet true, running it on the
 * background window's thread through Invoke when that window has a handle, and finally sets that
 * flag. The dialog fills its labels from the two messages and from Log.LogFileName, hiding the log
 * labels when no file name exists.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using torneTec.SetupGen.Helpers.Logging;
using torneTec.SetupGen.PatchInstaller.UserInterface.Forms.Properties;

namespace torneTec.SetupGen.PatchInstaller.UserInterface.Forms
{
    public class InternalErrorDialog : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel pnlTopPanel;
        private System.Windows.Forms.PictureBox picTornetecLogo;
        private System.Windows.Forms.Panel pnlMiddlePanel;
        private System.Windows.Forms.Panel pnlBottomPanel;
        private System.Windows.Forms.Label lblHeaderTitle;
        private System.Windows.Forms.Label lblHeaderText;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.GroupBox gbxDividerMiddleBottomPanel;
        private System.Windows.Forms.GroupBox gbxDividerTopMiddlePanel;
        /// <summary>
        /// AsyncShowInternalErrorDialog sets this and the other public labels directly. Sizes,
        /// positions and default texts come from the resources applied in InitializeComponent.
        /// </summary>
        public System.Windows.Forms.Label lblLongError;
        private System.Windows.Forms.Label lblLogfileLocationHeader;
        public System.Windows.Forms.Label lblLogfileLocation;
        public System.Windows.Forms.Label lblShortError;

        public InternalErrorDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InternalErrorDialog));
            this.pnlTopPanel = new System.Windows.Forms.Panel();
            this.lblHeaderText = new System.Windows.Forms.Label();
            this.lblHeaderTitle = new System.Windows.Forms.Label();
            this.picTornetecLogo = new System.Windows.Forms.PictureBox();
            this.pnlMiddlePanel = new System.Windows.Forms.Panel();
            this.lblShortError = new System.Windows.Forms.Label();
            this.lblLogfileLocationHeader = new System.Windows.Forms.Label();
            this.lblLogfileLocation = new System.Windows.Forms.Label();
            this.lblLongError = new System.Windows.Forms.Label();
            this.gbxDividerTopMiddlePanel = new System.Windows.Forms.GroupBox();
            this.pnlBottomPanel = new System.Windows.Forms.Panel();
            this.gbxDividerMiddleBottomPanel = new System.Windows.Forms.GroupBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.pnlTopPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picTornetecLogo)).BeginInit();
            this.pnlMiddlePanel.SuspendLayout();
            this.pnlBottomPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlTopPanel
            // 
            resources.ApplyResources(this.pnlTopPanel, "pnlTopPanel");
            this.pnlTopPanel.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this.pnlTopPanel.BackColor = System.Drawing.Color.White;
            this.pnlTopPanel.Controls.Add(this.lblHeaderText);
            this.pnlTopPanel.Controls.Add(this.lblHeaderTitle);
            this.pnlTopPanel.Controls.Add(this.picTornetecLogo);
            this.pnlTopPanel.Name = "pnlTopPanel";
            // 
            // lblHeaderText
            // 
            resources.ApplyResources(this.lblHeaderText, "lblHeaderText");
            this.lblHeaderText.AccessibleRole = System.Windows.Forms.AccessibleRole.StaticText;
            this.lblHeaderText.AutoEllipsis = true;
            this.lblHeaderText.Name = "lblHeaderText";
            // 
            // lblHeaderTitle
            // 
            resources.ApplyResources(this.lblHeaderTitle, "lblHeaderTitle");
            this.lblHeaderTitle.AccessibleRole = System.Windows.Forms.AccessibleRole.StaticText;
            this.lblHeaderTitle.Name = "lblHeaderTitle";
            // 
            // picTornetecLogo
            // 
            resources.ApplyResources(this.picTornetecLogo, "picTornetecLogo");
            this.picTornetecLogo.AccessibleRole = System.Windows.Forms.AccessibleRole.Graphic;
            this.picTornetecLogo.Image = Resources.imgdSPACELogo;
            this.picTornetecLogo.Name = "picTornetecLogo";
            this.picTornetecLogo.TabStop = false;
            // 
            // pnlMiddlePanel
            // 
            resources.ApplyResources(this.pnlMiddlePanel, "pnlMiddlePanel");
            this.pnlMiddlePanel.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this.pnlMiddlePanel.BackColor = System.Drawing.Color.Transparent;
            this.pnlMiddlePanel.Controls.Add(this.lblShortError);
            this.pnlMiddlePanel.Controls.Add(this.lblLogfileLocationHeader);
            this.pnlMiddlePanel.Controls.Add(this.lblLogfileLocation);
            this.pnlMiddlePanel.Controls.Add(this.lblLongError);
            this.pnlMiddlePanel.Controls.Add(this.gbxDividerTopMiddlePanel);
            this.pnlMiddlePanel.Name = "pnlMiddlePanel";
            // 
            // lblShortError
            // 
            resources.ApplyResources(this.lblShortError, "lblShortError");
            this.lblShortError.AccessibleRole = System.Windows.Forms.AccessibleRole.StaticText;
            this.lblShortError.Name = "lblShortError";
            // 
            // lblLogfileLocationHeader
            // 
            resources.ApplyResources(this.lblLogfileLocationHeader, "lblLogfileLocationHeader");
            this.lblLogfileLocationHeader.AccessibleRole = System.Windows.Forms.AccessibleRole.StaticText;
            this.lblLogfileLocationHeader.Name = "lblLogfileLocationHeader";
            // 
            // lblLogfileLocation
            // 
            resources.ApplyResources(this.lblLogfileLocation, "lblLogfileLocation");
            this.lblLogfileLocation.AccessibleRole = System.Windows.Forms.AccessibleRole.StaticText;
            this.lblLogfileLocation.Name = "lblLogfileLocation";
            // 
            // lblLongError
            // 
            resources.ApplyResources(this.lblLongError, "lblLongError");
            this.lblLongError.AccessibleRole = System.Windows.Forms.AccessibleRole.StaticText;
            this.lblLongError.Name = "lblLongError";
            // 
            // gbxDividerTopMiddlePanel
            // 
            resources.ApplyResources(this.gbxDividerTopMiddlePanel, "gbxDividerTopMiddlePanel");
            this.gbxDividerTopMiddlePanel.AccessibleRole = System.Windows.Forms.AccessibleRole.Separator;
            this.gbxDividerTopMiddlePanel.BackColor = System.Drawing.Color.Transparent;
            this.gbxDividerTopMiddlePanel.Name = "gbxDividerTopMiddlePanel";
            this.gbxDividerTopMiddlePanel.TabStop = false;
            // 
            // pnlBottomPanel
            // 
            resources.ApplyResources(this.pnlBottomPanel, "pnlBottomPanel");
            this.pnlBottomPanel.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this.pnlBottomPanel.BackColor = System.Drawing.Color.Transparent;
            this.pnlBottomPanel.Controls.Add(this.gbxDividerMiddleBottomPanel);
            this.pnlBottomPanel.Controls.Add(this.btnOk);
            this.pnlBottomPanel.Name = "pnlBottomPanel";
            // 
            // gbxDividerMiddleBottomPanel
            // 
            resources.ApplyResources(this.gbxDividerMiddleBottomPanel, "gbxDividerMiddleBottomPanel");
            this.gbxDividerMiddleBottomPanel.AccessibleRole = System.Windows.Forms.AccessibleRole.Separator;
            this.gbxDividerMiddleBottomPanel.Name = "gbxDividerMiddleBottomPanel";
            this.gbxDividerMiddleBottomPanel.TabStop = false;
            // 
            // btnOk
            // 
            resources.ApplyResources(this.btnOk, "btnOk");
            this.btnOk.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Name = "btnOk";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // InternalErrorDialog
            // 
            resources.ApplyResources(this, "$this");
            this.AccessibleRole = System.Windows.Forms.AccessibleRole.Dialog;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnOk;
            this.ControlBox = false;
            this.Controls.Add(this.pnlBottomPanel);
            this.Controls.Add(this.pnlMiddlePanel);
            this.Controls.Add(this.pnlTopPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "InternalErrorDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.pnlTopPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picTornetecLogo)).EndInit();
            this.pnlMiddlePanel.ResumeLayout(false);
            this.pnlBottomPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Shows a "dead end" dialog informing the user of the short and long error message.
        /// </summary>
        /// <param name="shortErrorMsg">A short, descriptive error string.</param>
        /// <param name="longErrorMsg">A detailed error string which usually contains an exception with stack trace.</param>
        public static void ShowInternalErrorDialog(string shortErrorMsg, string longErrorMsg)
        {
            Log.Logger.Trace("Show internal error message dialog:");
            Log.Logger.Trace("Short error message: \"{0}\".", shortErrorMsg);

            Log.Logger.Trace("Long error message start  ---------------------------------------");
            // Splitting on line breaks gives each line of a multi-line message, such as a stack
            // trace, its own Error entry.
            using (TextReader textReader = new StringReader(longErrorMsg))
            {
                string line = textReader.ReadLine();
                while (null != line)
                {
                    Log.Logger.Error("{0}", line);
                    line = textReader.ReadLine();
                }
            }
            Log.Logger.Error("End of long error message ---------------------------------------.");

            // Only the first error reaching this point shows a dialog; later calls just log. Both
            // branches block until the dialog is closed, since Invoke waits for the delegate, so
            // the flag is set only afterwards.
            if (true != PatchInstaller.MainResultErrorReported)
            {
                // IsHandleCreated is required because Invoke needs a window handle to marshal to.
                // Without one, the dialog is shown on the calling thread.
                if (null != BackgroundWindow.backgroundForm && BackgroundWindow.backgroundForm.IsHandleCreated)
                {
                    BackgroundWindow.backgroundForm.Invoke
                        (new AsyncShowInternalErrorDialogDelegate(AsyncShowInternalErrorDialog),
                         new object[] { shortErrorMsg, longErrorMsg }
                        );
                }
                else
                {
                    AsyncShowInternalErrorDialog(shortErrorMsg, longErrorMsg);
                }

                PatchInstaller.MainResultErrorReported = true;
            }
        }

        /// <summary>
        /// A concrete delegate type is needed to pass AsyncShowInternalErrorDialog to
        /// Control.Invoke with an argument array.
        /// </summary>
        private delegate DialogResult AsyncShowInternalErrorDialogDelegate(string shortErrorMsg, string longErrorMsg);

        /// <summary>
        /// Shows the torneTec Setup internal error dialog by invoking it on the BackgroundWindow thread.
        /// </summary>
        private static DialogResult AsyncShowInternalErrorDialog(String shortErrorMsg, String longErrorMsg)
        {
            DialogResult result = System.Windows.Forms.DialogResult.None;

            // From MSDN: To ensure the resources are freed when using a modal form, 
            //            the application must call form.Dispose on the form object returned from ShowDialog.
            //  -> Call Dispose by calling the using() method.
            using (InternalErrorDialog dialog = new InternalErrorDialog())
            {
                dialog.lblShortError.Text = shortErrorMsg;
                dialog.lblLongError.Text = longErrorMsg;

                // With no log file name, the header and path labels are hidden instead of showing
                // an empty path.
                if (null != Log.LogFileName && 0 < Log.LogFileName.Length)
                {
                    dialog.lblLogfileLocation.Text = Log.LogFileName;
                }
                else
                {
                    dialog.lblLogfileLocationHeader.Visible = false;
                    dialog.lblLogfileLocation.Visible = false;
                }

                if (null != BackgroundWindow.backgroundForm && true == BackgroundWindow.backgroundForm.Created)
                {
                    dialog.Owner = BackgroundWindow.backgroundForm;
                }

                // ShowDialog accepts a null owner, so this also works when no background window
                // exists. The result is copied out before the using block disposes the form.
                result = dialog.ShowDialog(BackgroundWindow.backgroundForm);
            }

            return result;
        }
    }
}
