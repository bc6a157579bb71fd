using System;
using System.Windows.Forms;
using System.Resources;
using System.ComponentModel;
using System.Drawing;
using torneTec.SetupGen.PatchInstaller.UserInterface.Forms.Properties;

namespace torneTec.SetupGen.PatchInstaller.UserInterface.Forms
{
    /// <summary>
    /// Provides main dialog of Patch Installer.
    /// </summary>
    public class MainBackgroundForm : Form
    {
        #region Form Control Fields

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Label text for progress information.
        /// </summary>
        private System.Windows.Forms.Label lblProgressText;
        /// <summary>
        /// Label text for counter of current progress count.
        /// </summary>
        public System.Windows.Forms.Label lblProgressCount;
        /// <summary>
        /// Label text for the delimiter of current and total progress. Typical text: "of"
        /// </summary>
        private System.Windows.Forms.Label lblProgressOf;
        /// <summary>
        /// Label text for total progress count.
        /// </summary>
        public System.Windows.Forms.Label lblProgressTotal;
        /// <summary>
        /// Panel grouping following to activity group.
        /// </summary>
        private System.Windows.Forms.Panel pnlActivity;
        /// <summary>
        /// Label text for current activity description.
        /// </summary>
        public System.Windows.Forms.Label lblActivity;
        /// <summary>
        /// Label text for describing the label which displays a dynamic text.
        /// </summary>
        private System.Windows.Forms.Label lblActivityText;
        /// <summary>
        /// Panel grouping progress group.
        /// </summary>
        public System.Windows.Forms.Panel pnlProgress;
        /// <summary>
        /// Progress bar.
        /// </summary>
        public System.Windows.Forms.ProgressBar pbarProgress;
        public System.Windows.Forms.Label lblDisplaynameSetupInfo;

        #endregion

        #region Constructor
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <remarks>
        /// Creates necessary constructor. This form class is used as background window and installation
        /// manager main progress and activity dialog. Plus, it contains some initializing routines at class 
        /// level to successfully create this form.
        /// </remarks>
        public MainBackgroundForm()
        {
            InitializeComponent();
        }
        #endregion

        #region Dispose method from Windows Form Designer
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
        #endregion

        #region Windows Form Designer generated code 
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainBackgroundForm));
            this.pbarProgress = new System.Windows.Forms.ProgressBar();
            this.lblProgressText = new System.Windows.Forms.Label();
            this.lblProgressCount = new System.Windows.Forms.Label();
            this.lblProgressOf = new System.Windows.Forms.Label();
            this.lblProgressTotal = new System.Windows.Forms.Label();
            this.pnlActivity = new System.Windows.Forms.Panel();
            this.lblActivity = new System.Windows.Forms.Label();
            this.lblActivityText = new System.Windows.Forms.Label();
            this.pnlProgress = new System.Windows.Forms.Panel();
            this.lblDisplaynameSetupInfo = new System.Windows.Forms.Label();
            this.pnlActivity.SuspendLayout();
            this.pnlProgress.SuspendLayout();
            this.SuspendLayout();
            // 
            // pbarProgress
            // 
            this.pbarProgress.AccessibleRole = System.Windows.Forms.AccessibleRole.ProgressBar;
            resources.ApplyResources(this.pbarProgress, "pbarProgress");
            this.pbarProgress.Name = "pbarProgress";
            this.pbarProgress.Step = 1;
            this.pbarProgress.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // lblProgressText
            // 
            resources.ApplyResources(this.lblProgressText, "lblProgressText");
            this.lblProgressText.AccessibleRole = System.Windows.Forms.AccessibleRole.StaticText;
            this.lblProgressText.Name = "lblProgressText";
            // 
            // lblProgressCount
            // 
            resources.ApplyResources(this.lblProgressCount, "lblProgressCount");
            this.lblProgressCount.AccessibleRole = System.Windows.Forms.AccessibleRole.Text;
            this.lblProgressCount.Name = "lblProgressCount";
            // 
            // lblProgressOf
            // 
            resources.ApplyResources(this.lblProgressOf, "lblProgressOf");
            this.lblProgressOf.AccessibleRole = System.Windows.Forms.AccessibleRole.StaticText;
            this.lblProgressOf.Name = "lblProgressOf";
            // 
            // lblProgressTotal
            // 
            resources.ApplyResources(this.lblProgressTotal, "lblProgressTotal");
            this.lblProgressTotal.AccessibleRole = System.Windows.Forms.AccessibleRole.Text;
            this.lblProgressTotal.Name = "lblProgressTotal";
            // 
            // pnlActivity
            // 
            resources.ApplyResources(this.pnlActivity, "pnlActivity");
            this.pnlActivity.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this.pnlActivity.Controls.Add(this.lblActivity);
            this.pnlActivity.Controls.Add(this.lblActivityText);
            this.pnlActivity.Controls.Add(this.pnlProgress);
            this.pnlActivity.Name = "pnlActivity";
            // 
            // lblActivity
            // 
            resources.ApplyResources(this.lblActivity, "lblActivity");
            this.lblActivity.MaximumSize = new System.Drawing.Size(562, 0);
            this.lblActivity.MinimumSize = new System.Drawing.Size(100, 0);
            this.lblActivity.Name = "lblActivity";
            // 
            // lblActivityText
            // 
            resources.ApplyResources(this.lblActivityText, "lblActivityText");
            this.lblActivityText.Name = "lblActivityText";
            // 
            // pnlProgress
            // 
            resources.ApplyResources(this.pnlProgress, "pnlProgress");
            this.pnlProgress.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this.pnlProgress.Controls.Add(this.pbarProgress);
            this.pnlProgress.Controls.Add(this.lblProgressText);
            this.pnlProgress.Controls.Add(this.lblProgressTotal);
            this.pnlProgress.Controls.Add(this.lblProgressOf);
            this.pnlProgress.Controls.Add(this.lblProgressCount);
            this.pnlProgress.Name = "pnlProgress";
            // 
            // lblDisplaynameSetupInfo
            // 
            this.lblDisplaynameSetupInfo.AccessibleRole = System.Windows.Forms.AccessibleRole.StaticText;
            this.lblDisplaynameSetupInfo.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.lblDisplaynameSetupInfo, "lblDisplaynameSetupInfo");
            this.lblDisplaynameSetupInfo.ForeColor = System.Drawing.Color.White;
            this.lblDisplaynameSetupInfo.Name = "lblDisplaynameSetupInfo";
            this.lblDisplaynameSetupInfo.UseMnemonic = false;
            // 
            // MainBackgroundForm
            // 
            resources.ApplyResources(this, "$this");
            this.AccessibleRole = System.Windows.Forms.AccessibleRole.Application;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackgroundImage = Resources.imgMainWindowBackground;
            this.ControlBox = false;
            this.Controls.Add(this.lblDisplaynameSetupInfo);
            this.Controls.Add(this.pnlActivity);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainBackgroundForm";
            this.ShowIcon = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.pnlActivity.ResumeLayout(false);
            this.pnlActivity.PerformLayout();
            this.pnlProgress.ResumeLayout(false);
            this.pnlProgress.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion
    }

}
