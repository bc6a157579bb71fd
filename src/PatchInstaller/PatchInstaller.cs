/*
 * Runs a patch setup for installed products. Main sets an en-US culture and a temp log, holds a
 * named mutex so only one instance runs, then checks the command line, compatibility mode, running
 * MSI work, admin rights, the MSI version and pending reboots before it calls PatchInstallerMain.
 * That method installs for one product (--install), uninstalls (--uninstall), or installs for
 * every compatible product, applying or removing MSI patches inside one MSI transaction per
 * product. Static flags for error, reported error, reboot, install mode, cleanup and the product's
 * install properties carry results back to Main. Main then prompts for reboot, turns the error
 * flag into the exit code, copies logs and may delete the installed copy.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Xml;
using System.Collections;
using System.Linq;
using System.Xml.Linq;
using System.Security.Principal;
using Microsoft.Win32;
using System.Text;
using System.Globalization;
using System.Xml.Schema;
using torneTec.SetupGen.Helpers;
using torneTec.SetupGen.Helpers.Logging;
using torneTec.SetupGen.Helpers.Arp;
using torneTec.SetupGen.Helpers.Parser;
using torneTec.SetupGen.PatchInstaller.UserInterface.Forms;
using torneTec.SetupGen.Helpers.SystemRestart;
using torneTec.SetupGen.PatchInstaller.CommandLine;
using torneTec.SetupGen.PatchInstaller.torneTecPatch;
using Console = System.Console;

namespace torneTec.SetupGen.PatchInstaller
{
    /// <summary>
    /// Main class with main Method
    /// </summary>
    public static class PatchInstaller
    {
        #region Properties (static)

        /// <summary>
        /// Boolean variable to carry back the info to MergedPatchInstaller 
        /// whether a reboot is needed
        /// </summary>
        private static bool m_MainResultRebootNeeded = false;
        /// <summary>
        /// Boolean variable to carry back the info to MergedPatchInstaller 
        /// whether an error occurred
        /// </summary>
        private static bool m_MainResultError = false;
        /// <summary>
        /// Boolean variable to carry back the info to MergedPatchInstaller 
        /// whether an error message has been shown
        /// </summary>
        private static bool m_MainResultErrorReported = false;
        /// <summary>
        /// Flag to carry back the info if PatchInstaller should install 
        /// the update, or go into an uninstall mode
        /// </summary>
        private static bool m_DoInstall = true;
        /// <summary>
        /// Install properties string of the main product, passed on to the post-MSI actions
        /// </summary>
        private static string m_PropertiesFromRegistry = string.Empty;
        /// <summary>
        /// Backing field for CanClearUp. It is set to true only in the uninstall branch, after a
        /// successful uninstall leaves no product with this patch version, and Main then runs
        /// ClearUpPatchInstaller.
        /// </summary>
        private static bool m_CanClearUp = false;

        /// <summary>
        /// Returns true if reboot is needed
        /// </summary>
        public static bool MainResultRebootNeeded
        {
            // InstallPatch and UninstallPatches combine this flag with |= for each MSI call and
            // transaction end, so a single reboot request stays set for the rest of the run. Main
            // reads it at the end to decide whether to call AskForAndInitiateSystemRebootNow.
            get
            {
                return m_MainResultRebootNeeded;
            }
            set
            {
                m_MainResultRebootNeeded = value;
            }
        }

        /// <summary>
        /// Returns true if an error occurred or error flag was set
        /// </summary>
        public static bool MainResultError
        {
            // ComputeMainResultCode reads only this flag. Each branch of PatchInstallerMain sets
            // it to true first and clears it only on success or on a cancel by the user, so any
            // early return without a reset ends as an error code.
            get
            {
                return m_MainResultError;
            }
            set
            {
                m_MainResultError = value;
            }
        }

        /// <summary>
        /// Returns true if an error was reported
        /// </summary>
        public static bool MainResultErrorReported
        {
            // When true, Main skips the final "finished" note. It does not change the exit code,
            // which depends on MainResultError alone, so a run can report no error and still
            // suppress the note.
            get
            {
                return m_MainResultErrorReported;
            }
            set
            {
                m_MainResultErrorReported = value;
            }
        }

        /// <summary>
        /// returns true if there is no other patch applied for the affected product
        /// </summary>
        public static bool CanClearUp
        {
            // Main reads this after copying the logs. The setter is internal, and within this
            // class it is written at the start of Main and after an uninstall.
            get
            {
                return m_CanClearUp;
            }
            internal set
            {
                m_CanClearUp = value;
            }
        }

        /// <summary>
        /// True by default and set to false only in the uninstall branch. Its only reader here is
        /// AskForReboot, which receives it when the reboot prompt is built.
        /// </summary>
        private static bool DoInstall
        {
            get
            {
                return m_DoInstall;
            }
            set
            {
                m_DoInstall = value;
            }
        }

        /// <summary>
        /// Holds the InstallProperties string read from the main product's ARP entry. It is
        /// assigned before Install or Uninstall runs and again by InstallPatch for each MSP, and
        /// SetEvironmentFromPropertyString parses it into DS_ variables.
        /// </summary>
        public static string PropertiesFromRegistry
        {
            get
            {
                return m_PropertiesFromRegistry;
            }
            set
            {
                m_PropertiesFromRegistry = value;
            }
        }
            #endregion

        #region Methods (static)

        /// <summary>
        /// Main method
        /// </summary>
        /// <param name="args">Arguments</param>
        [STAThread]
        private static int Main(string[] args)
        {

            // change current culture
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US", false);
            // Both the formatting culture and the UI culture are fixed, so version strings, number
            // formats and culture-sensitive calls such as ToUpper behave the same on every
            // machine, whatever the user's locale is.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US", false);

            // console output
            Helpers.Console.ConnectToParentConsole();
            // Writes to the console the process was attached to just above, so a caller that
            // starts the setup from a command prompt sees the progress lines and the
            // PATCHINSTALLER_GLOBALRETURN line.
            Console.WriteLine("");
            Console.WriteLine("Starting torneTec Setup");

            // set new log file for PatchInstaller
            string patchInstallerLogLocation = Filesystem.EndWithPathSeperator(Path.GetTempPath()) + @"torneTecInstallerUpdate\torneTecInstaller.log";
            // The log goes to a fixed folder under %TEMP%. CopyLogfiles later moves every *.log
            // file found there into a folder under ProgramData named after the patch GUID.
            Log.SetNewLoggingFile(patchInstallerLogLocation);

            // Set by the Mutex constructor. It is true only when this process created the named
            // mutex, which with initiallyOwned true also means this process holds it while the
            // using block runs.
            bool mutexCreated;
            Mutex mutexPatchInstaller;
            // Exit code of the process. Most paths compute it with ComputeMainResultCode, but the
            // compatibility-mode and running-MSI exits set 2 directly, and the mutex and outer
            // failure paths return -1.
            int rc = 0;
            // The named mutex lets only one PatchInstaller run at a time. A second process gets
            // mutexCreated == false and exits with -1 without touching any product.
            using (mutexPatchInstaller = new Mutex(true, "nameMutexPatchInstaller", out mutexCreated))
            {
                // A second process finds the mutex already existing and goes to the else branch
                // without touching any product.
                if (mutexCreated)
                {
                    try
                    {
                        // Initialize global variables
                        rc = 0;
                        // Reset so that only an uninstall in this run can request cleanup of the
                        // installed files.
                        PatchInstaller.CanClearUp = false;
                        // Default name for the log folder. It is used for every exit before
                        // PatchInstallerMain returns, and PatchInstallerMain replaces it once a
                        // patch description has been read.
                        string mainPatchGuid = "torneTecInstaller";

                        try
                        {
                            // Enable visual styles and set render
                            Application.EnableVisualStyles();
                            // WinForms requires this call before the first window is created, so
                            // it has to come before any message box or the background window is
                            // shown.
                            Application.SetCompatibleTextRenderingDefault(false);

                            // Errors that no caller catches are reported in the internal error dialog
                            Application.ThreadException += new ThreadExceptionEventHandler(OnUnhandledThreadException);
                            // ThreadException catches exceptions escaping a WinForms message loop
                            // and UnhandledException catches those on any other thread. Both
                            // handlers set MainResultError, so a run that still reaches
                            // ComputeMainResultCode reports an error.
                            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);

                            // Operating system, environment and argument line are logged before
                            // any check, so a failed run's log shows the conditions it started
                            // under.
                            Log.Logger.Info("Operating System is: \"{0}\"", OsInfo.GetOSString());

                            Log.Logger.Info("EnvironmentVariables for this process: ");
                            // Each variable of this process's environment is logged on its own
                            // line, which also shows values read later, such as __COMPAT_LAYER.
                            IDictionary environmentVariables = Environment.GetEnvironmentVariables();
                            foreach (DictionaryEntry de in environmentVariables)
                            {
                                Log.Logger.Info("  {0} = {1}", de.Key, de.Value);
                            }

                            // Builds the argument line with a space before each argument; for
                            // example, args "--install" and "X" give " --install X".
                            StringBuilder argsLine = new StringBuilder();
                            foreach (string cmdArg in args)
                            {
                                argsLine.Append(" ");
                                argsLine.Append(cmdArg);
                            }
                            Log.Logger.Info("Argument line is: {0}", argsLine.ToString());

                            // Test for command line parameters supplied.
                            bool mainResultCmdLine = true;
                            try
                            {
                                Console.WriteLine("Checking commandLine");
                                // A false result means either help was requested or the arguments
                                // are invalid. An exception from the parser is logged and treated
                                // like false, so the two cases are told apart below by the Help
                                // option.
                                mainResultCmdLine = Options.ParseCommandLine(args, false);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("CommandLine error:");
                                Log.Logger.Error("Error processing command line parameters, reason:");
                                Log.Logger.Error(ex.Message);
                                Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                                mainResultCmdLine = false;
                            }

                            // On a false parse result, the run ends before any precondition check
                            // or product change.
                            if (!mainResultCmdLine)
                            {
                                if (Options.ClOptions.Help)
                                {
                                    // Help ends the run with the code from ComputeMainResultCode,
                                    // which is the no-error code here because MainResultError has
                                    // not been set. No logs are copied on this path.
                                    rc = PatchInstaller.ComputeMainResultCode();
                                    return rc;
                                }
                                else
                                {
                                    // Invalid arguments set the error flag first, so
                                    // ComputeMainResultCode returns the error code, and the logs
                                    // are copied under the default folder name.
                                    Log.Logger.Error("Error in the supplied command line parameters.");
                                    PatchInstaller.MainResultError = true;
                                    rc = PatchInstaller.ComputeMainResultCode();
                                    Console.WriteLine("PATCHINSTALLER_GLOBALRETURN: {0}", rc.ToString());
                                    Log.Logger.Info("PATCHINSTALLER_GLOBALRETURN: {0}", rc.ToString());
                                    CopyLogfiles("", mainPatchGuid);
                                    return rc;
                                }
                            }
                            else
                            {

                                // Check Compatibility mode: 
                                // Exit with Errormessage if patch not supports compatibility mode
                                string compabilityLayer = Environment.GetEnvironmentVariable("__COMPAT_LAYER");

                                // Windows sets __COMPAT_LAYER when a program runs in a
                                // compatibility mode. An empty or missing value skips the check.
                                if (!string.IsNullOrEmpty(compabilityLayer))
                                {
                                    // Both sides are upper-cased, so the test is a
                                    // case-insensitive prefix match; for example, a layer value
                                    // "WinXPSp3" starts with "WINXP" and stops the run.
                                    if ((compabilityLayer.ToUpper().StartsWith("Vista".ToUpper()))
                                        || (compabilityLayer.ToUpper().StartsWith("Win95".ToUpper()))
                                        || (compabilityLayer.ToUpper().StartsWith("Win98".ToUpper()))
                                        || (compabilityLayer.ToUpper().StartsWith("NT4".ToUpper()))
                                        || (compabilityLayer.ToUpper().StartsWith("Win2000".ToUpper()))
                                        || (compabilityLayer.ToUpper().StartsWith("WinXP".ToUpper()))
                                        || (compabilityLayer.ToUpper().StartsWith("WinSRV".ToUpper())))
                                    {
                                        Console.WriteLine(UserInterface.Forms.Properties.Resources.Msg_NoCompatLayerPatch);
                                        Log.Logger.Warn(UserInterface.Forms.Properties.Resources.Msg_NoCompatLayerPatch);
                                        // A fixed 2 is used instead of ComputeMainResultCode, and
                                        // MainResultError stays false on this path.
                                        rc = 2;
                                        Console.WriteLine("PATCHINSTALLER_GLOBALRETURN: {0}", rc.ToString());
                                        Log.Logger.Info("PATCHINSTALLER_GLOBALRETURN: {0}", rc.ToString());
                                        // In --nogui mode the message only goes to the console and
                                        // the log.
                                        if (!Options.ClOptions.NoGui)
                                        {
                                            UserInterface.MessageBoxes.MainErrorMessageBox(UserInterface.Forms.Properties.Resources.Msg_NoCompatLayerPatch, UserInterface.Forms.Properties.Resources.Title_NoCompatLayer, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                        }
                                        CopyLogfiles("", mainPatchGuid);
                                        return rc;
                                    }
                                }

                                // Test if commandline parameter to ignore pending reboot (execute in test mode) is set.
                                // And if print warn message to console output
                                if (Options.ClOptions.IgnorePendingReboot)
                                {
                                    // The warning is printed as soon as the option is seen. The
                                    // option itself is acted on twice later: once for the pending
                                    // reboot check before installing, and once for the reboot
                                    // prompt at the end.
                                    Console.WriteLine("");
                                    Console.WriteLine("!!! Warning !!!");
                                    Console.WriteLine("Using --ignorependingreboot disables the  torneTec Setup check for pending reboot!");
                                    Console.WriteLine("");

                                    Log.Logger.Warn("!!! Warning !!!");
                                    Log.Logger.Warn("Using --ignorependingreboot disables the torneTec Setup check for pending reboot!");
                                }

                                // Test if bootstrapper runs in help mode and skip checking for running setups
                                // ============== STEP 1 Start ============== 
                                if (!Options.ClOptions.Help)
                                {
                                    // Any other MSI execution? Then don`t start!
                                    UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_WaitMSI);
                                    // The activity text is written to the log too, so the log
                                    // shows where the run waited.
                                    Helpers.Logging.Log.Logger.Trace(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_WaitMSI);
                                    // A true result from the poll makes the run stop here with
                                    // code 2, before the background window or any product is
                                    // touched. In help mode the wait is skipped.
                                    if (MsiInProgress.PollIsNoMsiInProgress(1, 30))
                                    {
                                        if (!Options.ClOptions.NoGui)
                                        {
                                            UserInterface.MessageBoxes.MainErrorMessageBox(
                                                UserInterface.Forms.Properties.Resources.Msg_Error_RunningMsiOperations,
                                                UserInterface.Forms.Properties.Resources.Title_TornetecPatch, MessageBoxButtons.OK,
                                                MessageBoxIcon.Exclamation);
                                        }
                                        Console.WriteLine("An external MSI operation is still in progress. torneTec Setup can't continue.");
                                        Log.Logger.Error("An external MSI operation is still in progress. torneTec Setup can't continue.");
                                        // As with compatibility mode, a fixed 2 is returned and
                                        // the error flag is not set.
                                        rc = 2;
                                        Console.WriteLine("PATCHINSTALLER_GLOBALRETURN: {0}", rc.ToString());
                                        Log.Logger.Info("PATCHINSTALLER_GLOBALRETURN: {0}", rc.ToString());
                                        CopyLogfiles("", mainPatchGuid);
                                        return (rc);
                                    }
                                }
                                // ============== STEP 1 End ============== 

                                UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_CollectingUserInput);

                                // Detect OS and check for special preconditions: administrator rights, MSI 4.5
                                // ============== STEP 2 Start ============== 
                                // Check for preconditions
                                Console.WriteLine("Checking preconditions");
                                // CheckPreconditions tests for administrator rights and Windows
                                // Installer 4.5 or later, and shows its own message box when a GUI
                                // is allowed.
                                if (!CheckPreconditions())
                                {
                                    // Failed preconditions set the error flag and return at once,
                                    // copying logs under the default folder name.
                                    Log.Logger.Error("Aborting: preconditions not met!");
                                    PatchInstaller.MainResultError = true;
                                    rc = PatchInstaller.ComputeMainResultCode();
                                    Console.WriteLine("PATCHINSTALLER_GLOBALRETURN: {0}", rc.ToString());
                                    Log.Logger.Info("PATCHINSTALLER_GLOBALRETURN: {0}", rc.ToString());
                                    CopyLogfiles("", mainPatchGuid);
                                    return rc;
                                }
                                else
                                {
                                    Log.Logger.Info("Check of preconditions sucessfull");
                                }
                                // ============== STEP 2 End ============== 

                                // Test to ignore pending reboot and prevent continuing
                                // install if reboot was pending, and user did not use overwrite: --ignorePendingReboot
                                if (RebootRequired.CheckIsPreviousRebootRequired() || RebootRequired.FindPendingFileRenameOperationsKeyValue())
                                {
                                    // With --ignorependingreboot a pending reboot is only logged
                                    // and the setup continues.
                                    if (Options.ClOptions.IgnorePendingReboot)
                                    {
                                        Log.Logger.Warn("Pending reboot was detected!");
                                        Log.Logger.Warn("torneTec Setup will ignore required reboots before or after installing torneTec products.");
                                        Console.WriteLine("WARN: Pending reboot was detected!");
                                        Console.WriteLine("torneTec Setup will ignore required reboots before or after installing torneTec products.");
                                    }
                                    else
                                    {
                                        // Without the option, a pending reboot, whether recorded
                                        // by an earlier run or found as pending file rename
                                        // operations, stops the setup with an error.
                                        Log.Logger.Error("{0}", UserInterface.Forms.Properties.Resources.Msg_Error_PreviousRebootRequired);
                                        if (!Options.ClOptions.NoGui)
                                        {
                                            UserInterface.MessageBoxes.MainErrorMessageBox(UserInterface.Forms.Properties.Resources.Msg_Error_PreviousRebootRequired, UserInterface.Forms.Properties.Resources.Title_TornetecPatch, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        }
                                        PatchInstaller.MainResultError = true;
                                        rc = PatchInstaller.ComputeMainResultCode();
                                        Console.WriteLine("PATCHINSTALLER_GLOBALRETURN: {0}", rc.ToString());
                                        Log.Logger.Info("PATCHINSTALLER_GLOBALRETURN: {0}", rc.ToString());
                                        CopyLogfiles("", mainPatchGuid);
                                        return rc;
                                    }
                                }

                                // From here on the returned GUID names the log directory. It stays
                                // "torneTecInstaller" if no patch description was read.
                                mainPatchGuid = PatchInstallerMain();
                                // The returned GUID keeps its value even when PatchInstallerMain
                                // returns early, so the logs of a cancelled or failed run still go
                                // to the folder of that patch.
                                Log.Logger.Trace("PatchInstallerMain returns GUID String: \"{0}\"", mainPatchGuid);
                            }
                            // End of   if (!mainResultCmdLine)

                        }
                        catch (Exception ex)
                        {
                            // Any exception from the steps above ends up here, including the one
                            // rethrown by the all-products branch of PatchInstallerMain, and the
                            // run then continues with the finishing steps below.
                            Console.WriteLine(ex.Message);
                            Log.Logger.Fatal("Exception in main(): \"{0}\".", ex.Message);
                            Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                            PatchInstaller.MainResultError = true;
                            // Marking the error as reported keeps the "finished" note from
                            // appearing after the error box.
                            PatchInstaller.MainResultErrorReported = true;
                            if (!Options.ClOptions.NoGui)
                            {
                                UserInterface.MessageBoxes.MainErrorMessageBox(ex.Message, UserInterface.Forms.Properties.Resources.Title_TornetecPatch, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }

                        // In any case do the following end steps

                        UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_Finishing);
                        // Final progress step; along the --install path this brings the bar to its
                        // maximum of 5.
                        UserInterface.BackgroundWindow.ProgressBarIncrement(1);

                        // When the program terminates, display what the final action was.
                        if (PatchInstaller.MainResultRebootNeeded || RebootRequired.FindPendingFileRenameOperationsKeyValue())
                        {
                            // The reboot prompt also appears when MSI reported no reboot but
                            // pending file rename operations exist, for example files that were in
                            // use during patching.
                            AskForAndInitiateSystemRebootNow();
                        }
                        else
                        {
                            // The "finished" note is shown only when no error box was shown
                            // before; errors that were only logged still get the note.
                            if (PatchInstaller.MainResultErrorReported == false)
                            {
                                Log.Logger.Info("No Reboot required.");
                                if (!Options.ClOptions.NoGui)
                                {
                                    UserInterface.MessageBoxes.Finished_Note();
                                }
                            }
                        }
                        
                        // Copy Logfiles
                        rc = PatchInstaller.ComputeMainResultCode();
                        // This line is printed and logged on every path that reaches the end of
                        // Main, so callers can read the result from the console output.
                        Console.WriteLine("PATCHINSTALLER_GLOBALRETURN: {0}", rc.ToString());
                        Log.Logger.Info("PATCHINSTALLER_GLOBALRETURN: {0}", rc.ToString());
                        // Logs are copied before cleanup starts, because ClearUpPatchInstaller
                        // schedules deletion of the installed copy of this program.
                        CopyLogfiles("", mainPatchGuid);

                        // Cleanup runs only after an uninstall that left no product with this
                        // patch version installed.
                        if (PatchInstaller.CanClearUp)
                        {
                            UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_WaitMSI);
                            Helpers.Logging.Log.Logger.Trace(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_WaitMSI);
                            // Waits for MSI work to end before deleting files of the installed
                            // copy; the poll result is not used here.
                            MsiInProgress.PollIsNoMsiInProgress(1, 30);
                            try
                            {
                                // Exceptions from the cleanup are dropped, so a failed cleanup
                                // never changes the exit code computed above.
                                ClearUpPatchInstaller();
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // The exit code is the same value that was printed and logged above.
                        return rc;

                    }
                    catch (Exception ex)
                    {
                        // Last-resort handler for exceptions in the finishing steps or the setup
                        // code outside the inner try. It shows a plain message box even in --nogui
                        // mode, because it does not consult the options.
                        Console.WriteLine(String.Format("{0}", ex.Message));
                        MessageBox.Show(String.Format("{0}", ex.Message));
                        return -1;
                    }

                }
                else
                {
                    // The second instance has not parsed its command line, so it cannot honor
                    // --nogui and always shows this message box.
                    Console.WriteLine("PatchInstaller is already running!");
                    // Returns -1 while the first instance keeps running undisturbed.
                    UserInterface.MessageBoxes.MainErrorMessageBox("PatchInstaller is already running!", UserInterface.Forms.Properties.Resources.Title_TornetecPatch, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    Console.WriteLine("PatchInstaller aborts.");
                    return -1;
                }
            }
        }

        /// <summary>
        /// Reports an exception that escaped a window's message loop.
        /// </summary>
        internal static void OnUnhandledThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // The error flag is set before the dialog is shown, so the exit code reports the
            // failure if the program continues after the dialog.
            PatchInstaller.MainResultError = true;
            InternalErrorDialog.ShowInternalErrorDialog(Constants.UnhandledExceptionShortMsg,
                Constants.UnhandledErrorLongMsg + Environment.NewLine + Environment.NewLine + e.Exception.Message);
        }

        /// <summary>
        /// Reports an error that escaped any other thread.
        /// </summary>
        internal static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Also sets the error flag, so a process that survives the dialog reports the failure.
            PatchInstaller.MainResultError = true;
            // ExceptionObject can be any object, not only an Exception, so the cast may give null.
            Exception ex = e.ExceptionObject as Exception;
            // With a real Exception the exception variant of the short text is used and its
            // message is appended; otherwise the error variant is used and nothing is appended.
            InternalErrorDialog.ShowInternalErrorDialog(null != ex ? Constants.UnhandledExceptionShortMsg : Constants.UnhandledErrorShortMsg,
                Constants.UnhandledErrorLongMsg + Environment.NewLine + Environment.NewLine + (null != ex ? ex.Message : String.Empty));
        }

        /// <summary>
        /// Main method of PatchInstaller
        /// </summary>
        /// <returns></returns>
        private static string PatchInstallerMain()
        {
            // start Backgroundwindow and set step counter
            UserInterface.BackgroundWindow.ShowBackgroundWindow();
            // The bar runs from 1 to 5. On the --install path it gains one step before Install,
            // one after a successful install, one when CustomInstall.bat runs, and one in Main's
            // finishing steps, which makes 5.
            UserInterface.BackgroundWindow.SetProgressBarMaximum(5);
            UserInterface.BackgroundWindow.SetProgressBarValue(1);
            UserInterface.BackgroundWindow.ShowProgressBar();
            UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_CheckRunningProgs);

            // Returned unchanged when the run ends before a patch description is read, so Main's
            // log folder then uses the default name.
            string mainPatchGuid = "torneTecInstaller";

            // ============== STEP 3 Start ============== 
            // Check, if Processes of the manual update or its components are still running = GUI message!
            Log.Logger.Info("Checking running processes start:");
            // Reused for each round of the running-program message; it is emptied before each new
            // message is built.
            StringBuilder stringBuilderRunningProgramms = new StringBuilder();
            // Both lists are replaced by the out parameters of CheckRunningProgramsFromResourceXml
            // on each call; the empty lists here only exist so the variables are assigned before
            // use.
            IList<string> listGUIrunningExe = new List<string>();
            IList<string> listGUIlessrunningExe = new List<string>();

            // Check for GUI running programms -
            // if this check is true, GUIless running programs will be terminated
            if (!Options.ClOptions.NoGui)
            {
                // In GUI mode the check repeats until no listed GUI program remains or the user
                // cancels. Each round the user is asked to close the programs, and after OK the
                // loop waits before checking again.
                do
                {
                    // Both lists are cleared before each round so that names from an earlier round
                    // are not carried over.
                    listGUIlessrunningExe.Clear();
                    Console.WriteLine("Checking running programs");
                    listGUIrunningExe.Clear();
                    // When reading the executable list fails the call returns false and this round
                    // shows no message.
                    if (CheckRunningProgramsFromResourceXml(out listGUIrunningExe, out listGUIlessrunningExe))
                    {
                        // List.Remove drops only the first matching name and does nothing if the
                        // name is absent, so it can be called for any list content.
                        if (listGUIrunningExe != null && (listGUIrunningExe.Count > 0))
                        {
                            // Remove the PatchInstaller and bootstrapper processes from the checklist
                            listGUIrunningExe.Remove("BootStrapper");
                        }
                        // This program's own process names are taken off the list so that the
                        // setup does not ask the user to close itself.
                        if (listGUIrunningExe != null && (listGUIrunningExe.Count > 0))
                        {
                            // Remove the PatchInstaller and bootstrapper processes from the checklist
                            listGUIrunningExe.Remove("MergedPatchInstaller");
                        }
                        // Do not check for python programms in test mode
                        if (Options.ClOptions.Test)
                        {
                            // In test mode python and pythonw are removed too, so they do not hold
                            // up the run.
                            if (listGUIrunningExe != null && (listGUIrunningExe.Count > 0))
                            {
                                // Remove the python executable files from the checklist
                                listGUIrunningExe.Remove("pythonw");
                            }
                            if (listGUIrunningExe != null && (listGUIrunningExe.Count > 0))
                            {
                                // Remove the python executable files from the checklist
                                listGUIrunningExe.Remove("python");
                            }
                        }

                        // Only names still present after the removals are shown to the user.
                        if (listGUIrunningExe != null && (listGUIrunningExe.Count > 0))
                        {
                            // Clears the previous round's text so that the message lists only the
                            // programs found in this round.
                            stringBuilderRunningProgramms.Remove(0, stringBuilderRunningProgramms.Length);

                            stringBuilderRunningProgramms.Append(UserInterface.Forms.Properties.Resources.Msg_CloseRunningPrograms);
                            stringBuilderRunningProgramms.Append(Environment.NewLine);
                            stringBuilderRunningProgramms.Append(Environment.NewLine);
                            foreach (string m in listGUIrunningExe)
                            {
                                Console.WriteLine("Close the following program first: {0}", m);
                                Log.Logger.Info("Close the following program first: {0}", m);
                                stringBuilderRunningProgramms.Append(m + Environment.NewLine);
                            }
                            // The user can close the listed programs and press OK to check again,
                            // or press Cancel to stop the setup.
                            DialogResult runningProgramsDialogResult = UserInterface.MessageBoxes.MainErrorMessageBox(
                            stringBuilderRunningProgramms.ToString(),
                            UserInterface.Forms.Properties.Resources.Title_RunningPrograms,
                            MessageBoxButtons.OKCancel,
                            MessageBoxIcon.Exclamation
                            );
                            // Cancel returns without setting the error flag, so Main ends with the
                            // no-error code.
                            if (DialogResult.Cancel == runningProgramsDialogResult)
                            {
                                Log.Logger.Info("User calcelled Setup.");
                                return mainPatchGuid;
                            }
                            // After OK, waits 4000 ms before checking again, so programs closed by
                            // the user have time to exit.
                            System.Threading.Thread.Sleep(4000);
                        }
                    }
                    // Prevent infinite loop
                    if (listGUIrunningExe.Count <= 0)
                        break;

                    // check running programs again
                }
                while (listGUIrunningExe != null);
            }
                // Oh no, we have a GUI-less installation mode
            else
            {
                // In --nogui mode there is a single check and no retry; the user cannot be asked
                // to close programs.
                listGUIlessrunningExe.Clear();
                listGUIrunningExe.Clear();
                // The same removals of this program's own names are applied as in GUI mode, but
                // python entries are not removed here.
                if (CheckRunningProgramsFromResourceXml(out listGUIrunningExe, out listGUIlessrunningExe))
                {
                    // Remove the PatchInstaller and bootstrapper processes from the checklist
                    if (listGUIrunningExe != null && (listGUIrunningExe.Count > 0))
                    {
                        // Remove the PatchInstaller and bootstrapper processes from the checklist
                        listGUIrunningExe.Remove("BootStrapper");
                    }
                    if (listGUIrunningExe != null && (listGUIrunningExe.Count > 0))
                    {
                        // Remove the PatchInstaller and bootstrapper processes from the checklist
                        listGUIrunningExe.Remove("MergedPatchInstaller");
                    }

                    // Any listed GUI program still running after the removals stops an unattended
                    // run with an error.
                    if (listGUIrunningExe != null && (listGUIrunningExe.Count > 0))
                    {
                        // GUI processes are still running - abort
                        Log.Logger.Error("Running programs found:");
                        Console.WriteLine("Running programs found:");
                        foreach (string m in listGUIrunningExe)
                        {
                            Log.Logger.Warn("Close the following programs first: {0}", m);
                            Console.WriteLine("Close the following programs first: {0}", m);
                        }
                        Log.Logger.Warn("and restart torneTec Setup.");
                        Log.Logger.Warn("torneTec Setup aborts.");
                        Console.WriteLine("and restart torneTec Setup.");
                        Console.WriteLine("torneTec Setup aborts.");
                        // Sets the error flag, and the default GUID is returned, so the logs go to
                        // the default folder.
                        PatchInstaller.MainResultError = true;
                        return mainPatchGuid;
                    }
                }
            }

            // NoGui in This section continue here
            // rebooting is skipped, and we can terminate the GUIless processes 
            // because the installation will be restarted automatically
            if (listGUIlessrunningExe != null && (listGUIlessrunningExe.Count > 0))
            {
                // GUI-less processes are ended instead of asking the user; this step is reached
                // only after no GUI program is left on the list or none was found.
                Log.Logger.Info("Terminate the following NoGui processes: {0}", string.Join(", ", listGUIlessrunningExe));
                // The names from the executable list have no extension, so ".exe" is appended
                // before killing; for example, "Foo" becomes "Foo.exe".
                RunningPrograms.KillProceses(listGUIlessrunningExe.Select(exe => exe + ".exe").ToList());
            }
            // ============== STEP 3 End ============== 
            Log.Logger.Info("Checking running processes finished.");

            // ============== STEP 4 Start ============== 
            UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_InitializingPatch);
            // Each of the three branches below reads the patch description, finds the target
            // product or products and calls Install or Uninstall.
            Console.WriteLine(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_InitializingPatch);

            // --install names a single target, given either as a main product code GUID or as an
            // installation directory.
            if (Options.ClOptions.Install != null && Options.ClOptions.Install.Length > 0)
            {
                // Option for 'Install' is given
                Console.WriteLine("The --install option is supplied: installing patch for main product \"{0}\".", Options.ClOptions.Install);
                Log.Logger.Trace("The --install option is supplied: installing patch for main product \"{0}\".", Options.ClOptions.Install);

                // Created below and deleted in the finally block, even when the install fails.
                DirectoryInfo patchTempDir = null;
                DoInstall = true;
                // Set to true before any work, so each early return below counts as an error
                // unless it resets the flag.
                PatchInstaller.MainResultError = true;

                try
                {
                    // As a first step, create a temporary directory.
                    // Create a unique directory name under ...\AppData\Temp (OS message for it is (%Temp%))
                    patchTempDir = Filesystem.CreateUniqueDirectory(null, "dSPACEtemp", string.Empty);
                    // A null result and a directory that does not exist are both treated as
                    // failure.
                    if (patchTempDir == null || !patchTempDir.Exists)
                    {
                        Helpers.Logging.Log.Logger.Error("Cannot create the temporary directory.");
                        if (!Options.ClOptions.NoGui)
                        {
                            UserInterface.MessageBoxes.TempDirectoryCreateError();
                        }
                        PatchInstaller.MainResultError = true;
                        return mainPatchGuid;
                    }

                    // At this point, we have a temporary directory.
                    Console.WriteLine("Extracting the patch data to the new temporary directory \"{0}\".", patchTempDir);
                    Log.Logger.Trace("Extracting the patch data to the new temporary directory \"{0}\".", patchTempDir);
                    // Extracts the patch archive contained in this executable into the temp
                    // folder, validates PatchDescription.xml against the embedded schema and
                    // parses it; null means one of these steps failed.
                    PatchDescription patchDescr = GetPatchDescriptionAndFiles(patchTempDir);
                    if (patchDescr == null)
                    {
                        Log.Logger.Error("Cannot create the PatchDescription object.");
                        if (!Options.ClOptions.NoGui)
                        {
                            UserInterface.MessageBoxes.PatchDataExtractionError();
                        }
                        PatchInstaller.MainResultError = true;
                        return mainPatchGuid;
                    }

                    // For each MainProductCode, check whether it`s installed. That is called "compatible".
                    Helpers.Logging.Log.Logger.Trace("Find the installed product for product description string \"{0}\", that can be updated with \"{1}\".", Options.ClOptions.Install, patchDescr);
                    // Returns null when the GUID has no ARP entry or no product is installed in
                    // the given directory; a missing directory throws and is caught by the catch
                    // of this branch.
                    ArpMainEntry installedProduct = FindInstalledProduct(Options.ClOptions.Install, patchDescr);
                    if (installedProduct == null)
                    {
                        Log.Logger.Error("No Product found: {0}!", Options.ClOptions.Install);
                        PatchInstaller.MainResultError = true;
                        return mainPatchGuid;
                    }
                    // Get information from patchDescription for UI
                    string patchInstallationInfoName = patchDescr.PatchVersion.InstallationInfoName;
                    // Shows the patch name in the background window before any dialog appears.
                    UserInterface.BackgroundWindow.backgroundForm.lblDisplaynameSetupInfo.Text = patchInstallationInfoName;

                    // Exit if Product installation is deactivated
                    if (!installedProduct.IsActiveInstance)
                    {
                        // A product marked as not active is skipped without error. The message
                        // shows its install location, or "Unknown" when the ARP entry has none.
                        string path = "Unknown";
                        string installLocation = installedProduct.InstallLocation;
                        if (!String.IsNullOrEmpty(installLocation))
                        { path = installLocation; }
                        // The message resource is formatted with the path and the ARP key name of
                        // the product.
                        string notActiveMessage = string.Format(UserInterface.Forms.Properties.Resources.Msg_Patch_Set_Not_Active, path, installedProduct.ArpRegistryKeyName);
                        Log.Logger.Error(notActiveMessage);
                        if (!Options.ClOptions.NoGui)
                        {
                            MessageBox.Show(UserInterface.BackgroundWindow.backgroundForm, notActiveMessage, UserInterface.Forms.Properties.Resources.Title_TornetecPatch, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        }
                        // continue Silently if no Gui
                        PatchInstaller.MainResultError = false;
                        // Returns with the error flag cleared, because an inactive product is not
                        // a failure.
                        return mainPatchGuid;
                    }

                    // From here on, Main's log folder is named after this patch's GUID, also on
                    // cancel or failure.
                    mainPatchGuid = patchDescr.PatchVersion.MainPatchGuid;

                    UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_CollectingUserInput);
                    if (!Options.ClOptions.NoGui)
                    {
                        // In --nogui mode no welcome dialog is shown and the setup proceeds
                        // directly.
                        DialogResult welcomeDialogResult = ShowPatchInstallerWelcomeDialog();
                        if (DialogResult.Cancel == welcomeDialogResult)
                        {
                            Console.WriteLine("User cancelled torneTec Setup.");
                            Log.Logger.Trace("User cancelled torneTec Setup.");
                            // A cancel by the user is not an error.
                            PatchInstaller.MainResultError = false;
                            return mainPatchGuid;
                        }
                    }

                    if (installedProduct == null)
                    {
                        Log.Logger.Error("Can't update product \"{0}\", because it is not installed", Options.ClOptions.Install);
                        if (!Options.ClOptions.NoGui)
                        {
                            UserInterface.MessageBoxes.ProductNotInstalledError(Options.ClOptions.Install);
                        }
                        PatchInstaller.MainResultError = true;
                    }
                    else
                    {
                        Log.Logger.Trace("Installed product \"{0}\" found. Find the sub-patch to apply.");
                        // FindPatchToInstall returns the first sub-patch listing this product's
                        // code whose version range contains the installed version, or null.
                        PatchDescriptionPatch patchToInstall = FindPatchToInstall(patchDescr, installedProduct);

                        // Without a matching sub-patch the error flag, still true from the start
                        // of the branch, stays set.
                        if (patchToInstall == null)
                        {
                            Log.Logger.Error("No applicable sub-patch found.");
                            if (!Options.ClOptions.NoGui)
                            {
                                UserInterface.MessageBoxes.ProductIncompatibelWithPatchError(Options.ClOptions.Install);
                            }
                            // Marks the error as reported so that Main shows no "finished" note
                            // afterwards.
                            PatchInstaller.MainResultErrorReported = true;
                        }
                        else
                        {

                            // Search for forbidden updates (="mutual exclusive updates")
                            string instPath = installedProduct.InstallLocation;
                            // FindForbiddenPatches shows its own message when an excluded update
                            // is installed; the run returns with the error flag still set.
                            if (FindForbiddenPatches(patchDescr, instPath))
                            {
                                Log.Logger.Warn("Forbidden Patch found in current Installation");
                                Log.Logger.Warn("torneTec Setup aborts!");
                                return mainPatchGuid;
                            }

                            // At this point the product, the sub-patch and the extracted files are
                            // all known.
                            Log.Logger.Trace("Found sub-patch to use.");
                            Log.Logger.Trace("Installing patch \"{0}\" to product \"{1}\".", patchDescr.PatchVersion.MainPatchGuid, installedProduct.ArpRegistryKeyName);
                            // Second progress step, before the MSI work starts.
                            UserInterface.BackgroundWindow.ProgressBarIncrement(1);
                            // Get InstallProps
                            PropertiesFromRegistry = GetValueDataFromProductArp(installedProduct, "InstallProperties");

                            // Install copies the setup files, applies the MSI patches in a
                            // transaction, writes the ARP patch entry and runs the post action; a
                            // false result means one of these stages failed.
                            if (Install(patchDescr, patchToInstall, installedProduct))
                            {
                                Log.Logger.Trace("Patch successfully installed.");
                                UserInterface.BackgroundWindow.ProgressBarIncrement(1);
                                // Only a successful install clears the error flag set at the start
                                // of the branch.
                                PatchInstaller.MainResultError = false;
                            }
                            else
                            {
                                // A failed install keeps the error flag set and marks it as
                                // reported after the message.
                                Log.Logger.Error("Patch can not be successfully installed.");
                                if (!Options.ClOptions.NoGui)
                                {
                                    UserInterface.MessageBoxes.AplyPatchToProductError(Options.ClOptions.Install);
                                }
                                PatchInstaller.MainResultErrorReported = true;
                            }

                            UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_WaitMSI);
                            Helpers.Logging.Log.Logger.Trace(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_WaitMSI);
                            // Waits for MSI activity to end before the finally block deletes the
                            // temp folder.
                            MsiInProgress.PollIsNoMsiInProgress(1, 30);
                        }
                    }
                }
                // try ends directly after InstallProduct
                catch (Exception ex)
                {
                    // An exception in this branch is logged and reported, but it is not rethrown,
                    // so Main continues with its finishing steps.
                    Log.Logger.Error("Got exception while installing patch for product \"{0}\". Exception: \"{1}\"", Options.ClOptions.Install, ex.Message);
                    Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                    if (!Options.ClOptions.NoGui)
                    {
                        UserInterface.MessageBoxes.AplyPatchToProductError(Options.ClOptions.Install);
                    }
                    // The error flag stays true from the start of the branch, so the exit code
                    // reports the failure.
                    PatchInstaller.MainResultErrorReported = true;
                }
                finally
                {
                    // Deletion of the temp folder runs after success, failure and the early
                    // returns alike.
                    try
                    {
                        // Null when the folder could not be created.
                        if (patchTempDir != null)
                        {
                            Log.Logger.Trace("Delete temporary directory \"{0}\".", patchTempDir.FullName);
                            // Failures while deleting are only logged, so they do not change the
                            // result.
                            Filesystem.DeleteDirectory(patchTempDir);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Ignoring these errors keeps a leftover temp folder from turning a
                        // successful install into a failed run.
                        Log.Logger.Warn("Ignoring errors during cleanup: \"{0}\".", ex.Message);
                        Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                        // Ignore the exception but take note
                    }
                }
                // Logged on every path that does not return early from this branch.
                Log.Logger.Trace("Finished installing patch for main product \"{0}\".", Options.ClOptions.Install);
            }
            else if (Options.ClOptions.Uninstall != null && Options.ClOptions.Uninstall.Length > 0)
            {
                // Option for 'Uninstall' is given
                Log.Logger.Trace("The --uninstall option is supplied: uninstalling patch version \"{0}\" for main product \"{1}\".", Options.ClOptions.Version, Options.ClOptions.Uninstall);

                // Uninstall mode changes the text of the reboot prompt shown later.
                DoInstall = false;
                // As in the install branch, every early return counts as an error unless the flag
                // is reset.
                PatchInstaller.MainResultError = true;
                
                // Get EntryPointDirectory path 
                FileInfo executable = new FileInfo(Application.ExecutablePath);
                // GetPatchDescriptionAndFiles reads PatchDescription.xml directly from this
                // folder, because the Uninstall option is set.
                DirectoryInfo tempDirPath = new DirectoryInfo(executable.DirectoryName);
                // Can be null when the XML is missing or invalid; the log folder then keeps the
                // default name.
                PatchDescription patchDescr = GetPatchDescriptionAndFiles(tempDirPath);
                // Only a valid description provides the GUID for the log folder.
                if (patchDescr != null)
                {
                    mainPatchGuid = patchDescr.PatchVersion.MainPatchGuid;
                }

                try
                {
                    // --version gives the version of the patch to remove.
                    Log.Logger.Trace("Searching installed patch version \"{0}\" for product \"{1}\" to uninstall.", Options.ClOptions.Version, Options.ClOptions.Uninstall);
                    ArpMainEntry installedProduct;
                    ArpPatchEntry installedPatch;
                    // Finds the main product by GUID or directory, then the installed patch whose
                    // version equals --version; false means the product or the patch was not
                    // found.
                    if (!FindInstalledProductAndPatch(Options.ClOptions.Uninstall, Options.ClOptions.Version, patchDescr, out installedProduct, out installedPatch))
                    {
                        Log.Logger.Error("Cannot remove update from product \"{0}\", because the product is not installed", Options.ClOptions.Uninstall);
                        if (!Options.ClOptions.NoGui)
                        {
                            UserInterface.MessageBoxes.ProductNotInstalledError(Options.ClOptions.Uninstall);
                        }
                        PatchInstaller.MainResultErrorReported = true;
                    }
                    else
                    {
                        // The product and its matching patch entry were found.
                        Log.Logger.Trace("Found installed product and patch. Asking user to confirm the uninstall.");

                        // Get information from patchDescription for Uninstall UI
                        string patchInstallationInfoName = patchDescr.PatchVersion.InstallationInfoName;
                        // Shows the patch name in the background window, as in the install branch.
                        UserInterface.BackgroundWindow.backgroundForm.lblDisplaynameSetupInfo.Text = patchInstallationInfoName;

                        // From here on, the log folder is named after this patch's GUID.
                        mainPatchGuid = patchDescr.PatchVersion.MainPatchGuid;
                        // This entry is built from the raw --uninstall string and is used only for
                        // the install location in the inactive-product message below.
                        ArpMainEntry mainProductUninstall = new ArpMainEntry(Options.ClOptions.Uninstall);

                        // Is it Hotfix without uninstall possibility? Then exit
                        if (!patchDescr.Arp.Visible)
                        {
                            // A patch whose ARP entry is hidden cannot be uninstalled; the user is
                            // told and the run ends without error.
                            Log.Logger.Info(UserInterface.Forms.Properties.Resources.Msg_UninstallNotSupported, patchDescr.PatchVersion.MainPatchVersion);
                            if (!Options.ClOptions.NoGui)
                            {
                                // The message is formatted with the patch's display name and
                                // display version.
                                MessageBox.Show(UserInterface.BackgroundWindow.backgroundForm,
                                    string.Format(UserInterface.Forms.Properties.Resources.Msg_UninstallNotSupported,
                                    patchDescr.Arp.DisplayName, patchDescr.Arp.DisplayVersion), UserInterface.Forms.Properties.Resources.Title_TornetecPatch,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);
                            }
                            // Not being able to uninstall a hidden patch is not an error.
                            PatchInstaller.MainResultError = false;
                            return mainPatchGuid;
                        }

                        // Exit if Product installation is deactivated
                        if (!installedProduct.IsActiveInstance)
                        {
                            // Same check as in the install branch: an inactive product is skipped
                            // without error.
                            string path = "Unknown";
                            // The install location comes from the entry built from the raw option
                            // string, not from installedProduct.
                            string installLocation = mainProductUninstall.InstallLocation;
                            if (!String.IsNullOrEmpty(installLocation))
                            { path = installLocation; }
                            string notActiveMessage = string.Format(UserInterface.Forms.Properties.Resources.Msg_Patch_Set_Not_Active, path, installedProduct.ArpRegistryKeyName);
                            Log.Logger.Error(notActiveMessage);
                            if (!Options.ClOptions.NoGui)
                            {
                                MessageBox.Show(UserInterface.BackgroundWindow.backgroundForm, notActiveMessage, UserInterface.Forms.Properties.Resources.Title_TornetecPatch, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            }
                            // continue Silently if no Gui
                            PatchInstaller.MainResultError = false;
                            // Returns with the error flag cleared.
                            return mainPatchGuid;
                        }

                        // Ask user for uninstall confirmation
                        DialogResult confirmUninstallDialogResult = DialogResult.Yes;
                        // In --nogui mode no dialog is shown and the confirmation keeps its Yes
                        // value.
                        if (!Options.ClOptions.NoGui)
                        {
                            UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_CollectingUserInput);
                            // The welcome dialog comes before the uninstall confirmation.
                            DialogResult welcomeDialogResult = ShowPatchInstallerWelcomeDialog();
                            if (DialogResult.Cancel == welcomeDialogResult)
                            {
                                Log.Logger.Trace("User cancelled torneTec Setup.");
                                PatchInstaller.MainResultError = false;
                                return mainPatchGuid;
                            }
                            // The confirmation text lists the patch name, the install path if
                            // known, and the question.
                            StringBuilder sbPatchToUnInstall = new StringBuilder();
                            sbPatchToUnInstall.Append(patchInstallationInfoName);
                            // The install path is read from the main product's ARP InstallLocation
                            // value; an empty result leaves the path out of the text.
                            string instLocation = GetValueDataFromProductArp(installedProduct, "InstallLocation");
                            if (!string.IsNullOrEmpty(instLocation)) {
                                sbPatchToUnInstall.Append(Environment.NewLine);
                                sbPatchToUnInstall.Append(UserInterface.Forms.Properties.Resources.Summary_InstallPathPrefix);
                                sbPatchToUnInstall.Append(" \"");
                                sbPatchToUnInstall.Append(instLocation);
                                sbPatchToUnInstall.Append("\"");
                            }
                            sbPatchToUnInstall.Append(Environment.NewLine);
                            sbPatchToUnInstall.Append(Environment.NewLine);
                            sbPatchToUnInstall.Append(UserInterface.Forms.Properties.Resources.Boottrapper_Uninstall_ConfirmUninstallPatch_Text);

                            // No is the default button, so pressing Enter declines the uninstall.
                            confirmUninstallDialogResult = MessageBox.Show(UserInterface.BackgroundWindow.backgroundForm,
                            sbPatchToUnInstall.ToString(),
                            UserInterface.Forms.Properties.Resources.Boottrapper_Uninstall_ConfirmUninstall_Caption,
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                        }

                        // Uninstall has been cancellend in Gui by user
                        if (DialogResult.No == confirmUninstallDialogResult)
                        {
                            // Declining is logged, and the run ends without error.
                            Log.Logger.Info("User has cancelled the uninstall.");

                            // The uninstall was declined, which is not an error.
                            PatchInstaller.MainResultError = false;
                            return mainPatchGuid;
                        }


                        // Uninstall starts here
                        PropertiesFromRegistry = GetValueDataFromProductArp(installedProduct, "InstallProperties");
                        // Progress step before the MSI work starts.
                        UserInterface.BackgroundWindow.ProgressBarIncrement(1);
                        Console.WriteLine("Uninstalling update...");
                        // Uninstall removes the MSI patches listed in the ARP patch entry in one
                        // transaction, removes that entry and runs the post action from this
                        // program's folder.
                        if (Uninstall(installedPatch, installedProduct))
                        {
                            Log.Logger.Trace("Patch successfully uninstalled: {0}", installedPatch);
                            UserInterface.BackgroundWindow.ProgressBarIncrement(1);
                            // Checks each product code of each sub-patch for an ARP key named
                            // product code plus this patch version; a count of 0 means no product
                            // keeps this version.
                            Dictionary<ArpMainEntry, PatchDescriptionPatch> checkIfLastPatch = FindInstalledPatchInstances(patchDescr);
                            // With no product left holding this patch version, Main may delete the
                            // installed copy of this setup.
                            if (checkIfLastPatch.Count == 0)
                            {
                                PatchInstaller.CanClearUp = true;
                            }
                            else
                            {
                                PatchInstaller.CanClearUp = false;
                            }
                            // Only a successful uninstall clears the error flag set at the start
                            // of the branch.
                            PatchInstaller.MainResultError = false;
                        }
                        else
                        {
                            // A failed uninstall keeps the error flag set.
                            Log.Logger.Error("Patch can not be uninstalled.");
                            if (!Options.ClOptions.NoGui)
                            {
                                UserInterface.MessageBoxes.UninstallPatchFromProductError(Options.ClOptions.Uninstall);
                            }
                            // Marks the error as reported, so Main shows no "finished" note.
                            PatchInstaller.MainResultErrorReported = true;
                        }
                        // Waits for MSI activity to end before Main continues with the reboot
                        // check and log copy.
                        UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_WaitMSI);
                        Helpers.Logging.Log.Logger.Trace(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_WaitMSI);
                        // The poll result is not used here.
                        MsiInProgress.PollIsNoMsiInProgress(1, 30);
                    }
                }
                catch (Exception ex)
                {
                    // An exception here is logged and reported but not rethrown.
                    Log.Logger.Error("Got exception while uninstalling update: \"{0}\" for product \"{1}\". Exception: \"{2}\"", Options.ClOptions.Version, Options.ClOptions.Uninstall, ex.Message);
                    Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                    if (!Options.ClOptions.NoGui)
                    {
                        UserInterface.MessageBoxes.UninstallPatchFromProductError(Options.ClOptions.Uninstall);
                    }
                    // The error flag stays true from the start of the branch.
                    PatchInstaller.MainResultErrorReported = true;
                }

                // Printed whether the uninstall succeeded or not.
                Console.WriteLine("Finished uninstalling patch version \"{0}\" for main product \"{1}\".", Options.ClOptions.Version, Options.ClOptions.Uninstall);
                Log.Logger.Trace("Finished uninstalling patch version \"{0}\" for main product \"{1}\".", Options.ClOptions.Version, Options.ClOptions.Uninstall);
            }
            else
            {
                // Option for 'Uninstall' is NOT given so we have to check for compatible products.
                Log.Logger.Trace("Neither the --install nor the --uninstall option was supplied. Searching all installed products, that can be updated.");
                // No product was named, so every installed product that matches a sub-patch is a
                // candidate.
                DirectoryInfo patchTempDir = null;
                // Becomes false as soon as one product fails, and decides the final error flag
                // after the loop.
                bool retStatus = true;
                // Set first, so every early return below counts as an error unless the flag is
                // reset.
                PatchInstaller.MainResultError = true;

                try
                {
                    // Same temp folder handling as in the install branch.
                    patchTempDir = Filesystem.CreateUniqueDirectory(null, "dSPACEtemp", string.Empty);
                    if (patchTempDir == null || !patchTempDir.Exists)
                    {
                        Helpers.Logging.Log.Logger.Error("Cannot create the temporary directory.");
                        if (!Options.ClOptions.NoGui)
                        {
                            UserInterface.MessageBoxes.TempDirectoryCreateError();
                        }
                        // Unlike the install branch this does not return; the else branch is
                        // skipped and the finally block still runs.
                        PatchInstaller.MainResultErrorReported = true;
                    }
                    else
                    {
                        Log.Logger.Trace("Extracting the patch data to the new temporary directory \"{0}\".", patchTempDir);
                        // Extracts, validates and parses the patch description; null means one of
                        // these steps failed.
                        PatchDescription patchDescr = GetPatchDescriptionAndFiles(patchTempDir);
                        if (patchDescr == null)
                        {
                            Log.Logger.Error("Cannot create the PatchDescription object.");
                            if (!Options.ClOptions.NoGui)
                            {
                                UserInterface.MessageBoxes.PatchDataExtractionError();
                            }
                            // The error flag stays true from the start of the branch.
                            PatchInstaller.MainResultErrorReported = true;
                        }
                        else
                        {
                            Log.Logger.Trace("Find all installed products that can be updated with: \"{0}\".", patchDescr);
                            // Each entry maps an installed, active product within a sub-patch's
                            // version range to that sub-patch.
                            var products = FindAllCompatibleInstallations(patchDescr);
                            // The label is set from the first entry with a key and the loop stops,
                            // so the same patch name stands for all products.
                            foreach (KeyValuePair<ArpMainEntry, PatchDescriptionPatch> foundMainProduct in products)
                            {
                                // Keys of entries from FindAllCompatibleInstallations are never
                                // null here, but the check guards the label update.
                                if (foundMainProduct.Key != null)
                                {
                                    string patchInstallationInfoName = patchDescr.PatchVersion.InstallationInfoName;
                                    UserInterface.BackgroundWindow.backgroundForm.lblDisplaynameSetupInfo.Text = patchInstallationInfoName;
                                    UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_CollectingUserInput);
                                    // Only one pass is needed because the label text does not
                                    // depend on the product.
                                    break;
                                }
                            }

                            // From here on the log folder is named after this patch's GUID.
                            mainPatchGuid = patchDescr.PatchVersion.MainPatchGuid;                    


                            // The welcome and readme dialogs are shown in a loop, so the readme
                            // dialog can send the user back to the welcome dialog.
                            bool lastMinuteInfoConfirmed = false;
                            // In --nogui mode neither the welcome dialog nor the readme is shown.
                            if (!Options.ClOptions.NoGui)
                            {
                                // The loop ends once the readme dialog returns anything other than
                                // Retry, or no readme exists.
                                while (!lastMinuteInfoConfirmed)
                                {
                                    // Stays OK when the patch contains no readme, which ends the
                                    // loop after the welcome dialog.
                                    DialogResult lastMinuteInfoResult = DialogResult.OK;

                                    // Cancel here is confirmed inside
                                    // ShowPatchInstallerWelcomeDialog before it is returned.
                                    DialogResult welcomeDialogResult = ShowPatchInstallerWelcomeDialog();
                                    if (DialogResult.Cancel == welcomeDialogResult)
                                    {
                                      Log.Logger.Trace("User cancelled torneTec Setup.");
                                      PatchInstaller.MainResultError = false;
                                      return mainPatchGuid;
                                    }

                                    // Reset on every pass, so a Retry from the previous pass does
                                    // not carry over.
                                    lastMinuteInfoResult = DialogResult.OK;

                                    // Look for Readme file in patch data
                                    string readmefile = Filesystem.EndWithPathSeperator(patchTempDir.ToString()) + "readme.txt";
                                    // The rich text readme is used only when no plain text readme
                                    // exists.
                                    string readmefileRtf = Filesystem.EndWithPathSeperator(patchTempDir.ToString()) + "readme.rtf";

                                    // Without any readme the dialog step is skipped and the loop
                                    // ends.
                                    if (File.Exists(readmefile) || File.Exists(readmefileRtf))
                                    {
                                        // readme.txt takes precedence when both files exist.
                                        if (File.Exists(readmefile))
                                        {
                                            lastMinuteInfoResult = ShowLastMinuteInformationDialog(readmefile);
                                        }
                                        else if (File.Exists(readmefileRtf))
                                        {
                                            lastMinuteInfoResult = ShowLastMinuteInformationDialog(readmefileRtf);
                                        }

                                        // A confirmed cancel in the readme dialog ends the run
                                        // without error.
                                        if (DialogResult.Cancel == lastMinuteInfoResult)
                                        {
                                            Log.Logger.Trace("User cancelled torneTec Setup.");
                                            PatchInstaller.MainResultError = false;
                                            return mainPatchGuid;
                                        }
                                    }

                                    // Retry shows the welcome dialog again; any other result ends
                                    // the loop.
                                    if (DialogResult.Retry == lastMinuteInfoResult)
                                    {
                                        lastMinuteInfoConfirmed = false;
                                    }
                                    else
                                    {
                                        lastMinuteInfoConfirmed = true;
                                    }

                                }// end while loop
                            }//end nogui

                            // find compatible products
                            if (products.Count == 0)
                            {
                                // No compatible product is not an error, but the error is marked
                                // as reported so Main shows no "finished" note.
                                Log.Logger.Warn("No installed product found, that can be updated with this update.");
                                PatchInstaller.MainResultError = false;
                                if (!Options.ClOptions.NoGui)
                                {
                                    UserInterface.MessageBoxes.NoPatchableProductInstalledError();
                                }
                                // In GUI mode this happens after the welcome and readme dialogs
                                // were shown.
                                PatchInstaller.MainResultErrorReported = true;
                            }
                            else if (1 < products.Count)
                            {
                                // More could be installed so ask the user which one(s)!
                                Log.Logger.Trace("More than one instance installed: asking user which instances are to be updated.");
                                // With more than one candidate the user picks the products to
                                // update; a single candidate is updated without asking.
                                products = ShowSelectProductInstancesToPatchDialog(patchDescr, products);
                                // Null means the user confirmed a cancel; the update block below
                                // is then skipped.
                                if (null == products) // the user selected cancel
                                {
                                    Log.Logger.Info("User selected \"Cancel\".");
                                    // Cancelling the selection is not an error.
                                    PatchInstaller.MainResultError = false;
                                }
                                else if (0 == products.Count) // the user selected OK but no product or patch.
                                {
                                    // An empty selection is not an error either; the update block
                                    // below is skipped because the dictionary is empty.
                                    Log.Logger.Info("User selected no instance to be updated.");
                                    PatchInstaller.MainResultError = false;
                                }
                            }

                            // At this point we have one or more ARP entries to update, and we have the temporary data
                            // patchDescription and patchArchive.

                            if ((products != null) && (products.Count > 0))
                            {
                                // now it`s time to begin modifications!
                                DoInstall = true;
                                // Progress step before the first product is patched.
                                UserInterface.BackgroundWindow.ProgressBarIncrement(1);
                                // Each product is patched on its own; a failure or exception for
                                // one product is recorded and the loop moves on to the next.
                                foreach (KeyValuePair<ArpMainEntry, PatchDescriptionPatch> applicableProduct in products)
                                {
                                    // The catch of this try covers a single product only.
                                    try
                                    {
                                        Log.Logger.Trace("Installing patch \"{0}\" to product \"{1}\".", patchDescr.PatchVersion.MainPatchGuid, applicableProduct.Key.ArpRegistryKeyName);

                                        // Get information from patchDescription for UI
                                        mainPatchGuid = patchDescr.PatchVersion.MainPatchGuid;
                                        string patchInstallationInfoName = patchDescr.PatchVersion.InstallationInfoName;
                                        UserInterface.BackgroundWindow.backgroundForm.lblDisplaynameSetupInfo.Text = patchInstallationInfoName;

                                        // Each product has its own install properties, which the
                                        // post action receives as DS_ environment variables.
                                        PropertiesFromRegistry = GetValueDataFromProductArp(applicableProduct.Key, "InstallProperties");

                                        // An empty value is not treated as an error here, but
                                        // InstallPatch refuses to patch without it.
                                        if (!string.IsNullOrEmpty(PropertiesFromRegistry))
                                        {
                                            Log.Logger.Trace("Stored Property String from Product is: \"{0}\"", PropertiesFromRegistry);
                                        }

                                        // Search for forbidden updates (="mutual exclusive updates")
                                        if (FindForbiddenPatches(patchDescr, applicableProduct.Key.InstallLocation)) {
                                            Log.Logger.Warn("Forbidden Patch found in current Installation");
                                            Log.Logger.Warn("Setup aborts!");
                                            return mainPatchGuid;
                                        }

                                        // Install uses the sub-patch paired with this product by
                                        // FindAllCompatibleInstallations.
                                        if (Install(patchDescr, applicableProduct.Value, applicableProduct.Key))
                                        {
                                            Log.Logger.Trace("Patch successfully installed.");

                                            // This reset is provisional; after the loop the flag
                                            // is overwritten from retStatus.
                                            PatchInstaller.MainResultError = false;
                                        }
                                        else
                                        {
                                            Log.Logger.Error("Patch could not be successfully installed to product \"{0}\".", applicableProduct.Key.ArpRegistryKeyName);
                                            // One failed product makes the whole run an error
                                            // after the loop, even if others succeed.
                                            retStatus = false;

                                            if (!Options.ClOptions.NoGui)
                                            {
                                                UserInterface.MessageBoxes.AplyPatchToProductError(applicableProduct.Key.InstallLocation);
                                            }
                                            // Marks the error as reported, so Main shows no
                                            // "finished" note.
                                            PatchInstaller.MainResultErrorReported = true;
                                        }

                                        UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_WaitMSI);
                                        Helpers.Logging.Log.Logger.Trace(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_WaitMSI);
                                        // Waits for MSI activity to end before the next product is
                                        // patched.
                                        MsiInProgress.PollIsNoMsiInProgress(1, 30);
                                        // Restores the activity text for the next product.
                                        UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_InitializingPatch);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Exceptions for one product are logged and the loop
                                        // continues with the next product.
                                        Log.Logger.Error("Cannot install patch \"{0}\" for product \"{1}\". Exception: \"{2}\".", patchDescr.PatchVersion.MainPatchGuid, applicableProduct.Key.ArpRegistryKeyName, ex.Message);
                                        Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                                        // As with a false result from Install, the failure is
                                        // recorded for the final error flag.
                                        retStatus = false;

                                        if (!Options.ClOptions.NoGui)
                                        {
                                            UserInterface.MessageBoxes.AplyPatchToProductError(applicableProduct.Key.InstallLocation);
                                        }
                                        // Marks the error as reported after the message.
                                        PatchInstaller.MainResultErrorReported = true;
                                    }
                                }
                                // iterate installed products

                                UserInterface.BackgroundWindow.ProgressBarIncrement(1);
                                // Decides the final error flag from all products; for example,
                                // with two products where the first fails and the second succeeds,
                                // retStatus is false and the flag becomes true.
                                PatchInstaller.MainResultError = !retStatus;

                            }// count compatible installations > 0
                        }
                    }
                }// end of try
                catch (Exception ex)
                {
                    // Exceptions outside the per-product try reach this catch and are rethrown
                    // after logging.
                    PatchInstaller.MainResultError = true;
                    Log.Logger.Error("Got exception while installing the patch. Exception: \"{0}\"", ex.Message);
                    Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                    // Rethrown to Main, whose catch reports the error; the finally block below
                    // runs first.
                    throw;
                }
                finally
                {
                    try
                    {
                        // Null when the temp folder could not be created.
                        if (patchTempDir != null)
                        {
                            Log.Logger.Trace("Delete temporary directory \"{0}\".", patchTempDir.FullName);
                            // Deletion runs after success, failure, early returns and rethrown
                            // exceptions alike.
                            Filesystem.DeleteDirectory(patchTempDir);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Cleanup errors are logged but never change the result.
                        Log.Logger.Fatal("Ignoring exception during cleanup: \"{0}\".", ex.Message);
                        Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                        // Ignore the exception
                    }
                }

                // Reflects the final value set after the loop or by an early return.
                if (PatchInstaller.MainResultError)
                {
                    Log.Logger.Error("Error updating all installed products!");
                }
                else
                {
                    Log.Logger.Trace("Finished updating all installed products, that can be updated.");
                }
            }

            // Returns the GUID of the patch whenever its description was read, and the default
            // name otherwise.
            return mainPatchGuid;
        }

        /// <summary>
        /// This method shows the last minute information dialog
        /// As default it shows the file readme.txt
        /// Several buttons for options are available. With a back-button user can step 
        /// back to other dialogs. With a cancel button the cancel action must be confirmed 
        /// by the user otherwise torneTec Setup continues with the actions which have been aborted 
        /// before by the cancel action.
        /// </summary>
        internal static DialogResult ShowLastMinuteInformationDialog(string readMeFile)
        {

            // A new dialog instance is created for each call.
            Bootstrapper.UserInterface.Forms.TornetecLastMinuteInfoDialog dialog = new Bootstrapper.UserInterface.Forms.TornetecLastMinuteInfoDialog();

            // Returned unchanged when the file name is empty or the file does not exist, without
            // showing anything; the caller only calls this for an existing file.
            DialogResult dialogResult = DialogResult.Cancel;
            dialog.btnBack.Enabled = true;
            // The path is placed in the text box first and replaced when LoadFile reads the file.
            dialog.richTextBoxInfo.Text = readMeFile;

            // The dialog is shown again when the user starts a cancel and then withdraws it.
            bool showAgain = true;
            while (showAgain)
            {
                showAgain = false;

                // An empty file name skips the loop body, so the result stays Cancel.
                if (readMeFile != "")
                {
                    FileInfo readmeFile = new FileInfo(readMeFile);
                    if (readmeFile.Exists)
                    {
                        // The extension test is exact, so only lower-case .rtf and .txt files are
                        // loaded; any other extension leaves the path text in the box.
                        if (readmeFile.Extension.Equals(".rtf"))
                        {
                            dialog.richTextBoxInfo.LoadFile(readmeFile.FullName, RichTextBoxStreamType.RichText);
                        }
                        else if (readmeFile.Extension.Equals(".txt"))
                        {
                            dialog.richTextBoxInfo.LoadFile(readmeFile.FullName, RichTextBoxStreamType.PlainText);
                        }

                        // The dialog is modal and owned by the background window.
                        dialogResult = dialog.ShowDialog(UserInterface.BackgroundWindow.backgroundForm);

                        // A cancel must be confirmed before it is returned.
                        if (DialogResult.Cancel == dialogResult)
                        {
                            // The confirmation defaults to No, so pressing Enter returns the user
                            // to the dialog.
                            if (DialogResult.No == MessageBox.Show(UserInterface.BackgroundWindow.backgroundForm, UserInterface.Forms.Properties.Resources.UIAction_ShowUIDialogWithStdSize_ConfirmInstallCancel_Text, UserInterface.Forms.Properties.Resources.UIAction_ShowUIDialogWithStdSize_ConfirmInstallCancel_Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2))
                            {
                                // No in the confirmation shows the readme dialog again; Yes leaves
                                // Cancel as the result.
                                showAgain = true;
                            }
                        }
                    }
                }
            }

            // The result can be OK, Cancel, Retry or whatever else the dialog's buttons return;
            // PatchInstallerMain treats Retry as a request to go back.
            return dialogResult;
        }

        /// <summary>
        /// Excecutes one given Post-MSI Action - Astricted to hold/start Services
        /// that were stopped before due to installation.
        /// </summary>
        /// <param name="fileName">Fullname of action</param>
        /// <returns>true, call was successufl</returns>
        private static bool ExcecutePostMspAction(string fileName)
        {
            // Returns false when the environment could not be set or the file is missing. A
            // non-zero exit code is only logged and still returns true.
            // Set Enviroment arguments from InstallProps
            bool returnStatus = SetEvironmentFromPropertyString();

            // The batch file runs only when the environment was set without failure and the file
            // exists; otherwise the method returns false without running anything.
            if (!(string.IsNullOrEmpty(fileName)) && File.Exists(fileName) && returnStatus != false)
            {
                // The DS_ variables set by SetEvironmentFromPropertyString were written into this
                // process's environment just before this call.
                FileInfo bat = new FileInfo(fileName);

                try
                {
                    string output = String.Empty;
                    // Runs the batch file without arguments; its output text is collected but not
                    // used here.
                    var procExitCode = Execute.ExecuteCommandEx(bat, "", true, out output);

                    // A non-zero exit code is only logged; returnStatus keeps its value.
                    if (procExitCode != 0)
                    {
                        Log.Logger.Error("Can't excecute post action \"{0}\".", bat.FullName);
                    }
                }
                catch (Exception ex)
                {
                    Log.Logger.Fatal("Error executing post action \"{0}\". Exception: \"{1}\".", bat, ex.Message);
                    Log.Logger.Trace(Log.FullStackTrace(ex));
                    // Only an exception while starting or running the batch file turns the result
                    // to false.
                    returnStatus = false;
                }
            }
            else
            {
                // Reached when the file name is empty, the file is missing or setting the
                // environment failed.
                returnStatus = false;
            }

            // Install and Uninstall return this value as their own result.
            return returnStatus;
        }

        /// <summary>
        /// This method writes all given properties in the properies string as readwrite process environment variables
        /// The Properties are given with the prefix "DS_"
        /// </summary>
        /// <returns></returns>
        private static bool SetEvironmentFromPropertyString()
        {
            // Stays true unless setting one of the variables throws.
            bool returnStatus = true;

            // Collect Parameters from Registry, that normaly passed from different actions in MSI Database,
            // but the porped are given in MSI logs only - and can`t accessed by patchinstaller
            // so we read it from ArpMain key and pass as envirnoment variables
            Dictionary<string, string> properties = new Dictionary<string, string>();
            
            // Every variable gets this prefix; for example, property DSTARGETDIR becomes
            // DS_DSTARGETDIR and the install flag becomes DS_Install.
            string variablePrefix = "DS_";

            // Shows the raw properties string that the values are parsed from.
            Log.Logger.Trace("PropertiesFromRegistry: \"{0}\"", PropertiesFromRegistry);

            // Only the property names in this list are read from the string; all other properties
            // in it are ignored.
            List<string> existingProperties = new List<string>();
			        existingProperties.Add("MAINPRODUCTCODE");
					existingProperties.Add("ProgramFilesFolder");  
			        existingProperties.Add("ProgramMenuFolder");
			        existingProperties.Add("CommonFilesFolder");  
			        existingProperties.Add("CommonFiles64Folder");
			        existingProperties.Add("CommonAppDataFolder");
			        existingProperties.Add("SystemFolder");

                    // All names in the list are distinct, so the Add calls further down never meet
                    // a duplicate key; a repeated name would make Dictionary.Add throw outside any
                    // try.
                    existingProperties.Add("SIMKERNELSERVER");

					existingProperties.Add("SDGCC345_ROOT");
					existingProperties.Add("DSGCC345ROOT");
					existingProperties.Add("MsiSearchPath");
					existingProperties.Add("BSTARGETDIR");
					existingProperties.Add("DSTOOLSDIR");
					existingProperties.Add("DSTARGETDIR");
					existingProperties.Add("DSDOKUTARGET");
					existingProperties.Add("DSSIMKERNELSERVER");
					existingProperties.Add("DSSIMKERNELSERVER2");
					existingProperties.Add("SDGCC345ROOT2");
					existingProperties.Add("SQLSERVER");

					// These names are passed through as they stand.
					existingProperties.Add("SC_0001");
					existingProperties.Add("SC_0002");
					existingProperties.Add("SC_0003");
					existingProperties.Add("SC_0004");
					existingProperties.Add("SC_0005");
					existingProperties.Add("SC_0006");
					existingProperties.Add("SC_0007");
					existingProperties.Add("SC_0008");
			
			        // The list ends with these names; any name added later must stay distinct from
			        // the others.
			        existingProperties.Add("DSPACEROOT");
					existingProperties.Add("DSGLOBALROOT");
			        existingProperties.Add("DSPYTHONTEMP");
			        existingProperties.Add("LICENSEFILE");
                    existingProperties.Add("LICENSEFILE_SKIPPED");

			        // add new DS_Install= and DS_Uninstall properties
			        if (string.IsNullOrEmpty(Options.ClOptions.Uninstall))
			        {
				        // Exactly one of DS_Install and DS_Uninstall is set, depending on whether
				        // the --uninstall option is empty.
				        properties.Add(variablePrefix + "Install", "1");
			        }
			        else
			        {
				        // In uninstall mode DS_Uninstall=1 is set instead of DS_Install.
				        properties.Add(variablePrefix + "Uninstall", "1");
			        }

			        // Each listed name is looked up in PropertiesFromRegistry.
			        foreach (string propertyName in existingProperties)
                    {
                        if (!string.IsNullOrEmpty(propertyName))
                        {
                            // Parser.GetPropertyFromString extracts the value for this name from
                            // the properties string.
                            string propertyValue = Parser.GetPropertyFromString(propertyName, PropertiesFromRegistry);
                            if (!string.IsNullOrEmpty(propertyValue))
                            {
                                // Properties missing from the string or with empty values get no
                                // variable.
                                properties.Add(variablePrefix + propertyName, propertyValue);
                            }
                        }
                    }

			

            // Variables are set one by one, so one failure does not stop the others.
            foreach (KeyValuePair<string, string> kvp in properties)
            {
                try
                {
                    // Empty keys and values are skipped here as well.
                    if (!string.IsNullOrEmpty(kvp.Key) && !string.IsNullOrEmpty(kvp.Value))
                    {
                        // Target Process changes only this process's environment block, which
                        // child processes started afterwards, such as the batch file, normally
                        // receive.
                        Environment.SetEnvironmentVariable(kvp.Key, kvp.Value, EnvironmentVariableTarget.Process);
                    }
                }
                catch (Exception ex)
                {
                    Log.Logger.Error("Failed to set EnvironmentVariable: \"{0}\"", kvp.Key);
                    Log.Logger.Error("Reason: \"{0}\"", ex.Message);

                    // A failure is logged, makes the whole method report false, and the loop
                    // continues with the next variable.
                    returnStatus = false;
                }
            }
            // False makes ExcecutePostMspAction skip the batch file.
            return returnStatus;
        }

        /// <summary>
        /// Reads a string value from the ARP registry entry of the main product
        /// </summary>
        /// <param name="arpMainEntry"></param>
        /// <param name="valueName"></param>
        /// <returns></returns>
        private static string GetValueDataFromProductArp(ArpMainEntry arpMainEntry, string valueName)
        {
            // Returns an empty string, never null, whenever the value cannot be read.
            string valueData = string.Empty;

            // Get keyname
            if (arpMainEntry.RegKeyExists)
            {
                // Exceptions while reading the value are swallowed and give an empty result.
                try
                {
                    // Read property string
                    RegistryData registryData;
                    // Only a registry value of kind String with non-empty data counts; for
                    // example, an expandable string or multi-string value is treated as missing.
                    if (arpMainEntry.Values.TryGetValue(valueName, out registryData) && registryData.kind == RegistryValueKind.String && registryData.data != null && (string)(registryData.data)!="")
                    {
                        valueData = (string)(registryData.data);
                    }
                    else
                    {
                        valueData = string.Empty;
                        // A missing or unsuitable value is only a warning here; callers decide
                        // whether an empty result is fatal.
                        Log.Logger.Warn("No value String found for installation \"{0}\"", arpMainEntry);
                    }
                }
                catch(Exception)
                {
                    // An exception while reading the value also results in an empty string.
                    valueData = string.Empty;
                    Log.Logger.Warn("Failed to read value data from Registry value: \"{0}\"", valueName);
                }
            }
            else
            {
                // A product without an existing registry key gives an empty result.
                Log.Logger.Warn("Can't find registry key: \"{0}\" to read value data for main Product.", arpMainEntry.ToString());
            }
            // Callers compare against empty rather than null.
            return valueData;
        }

        /// <summary>
        /// Prepares the patch files and reads the description. In uninstall mode it reads
        /// PatchDescription.xml from the given folder; otherwise it first extracts the patch
        /// archive contained in this executable into that folder. The XML is validated against the
        /// embedded schema before parsing. Returns null on any failure, and throws for a null or
        /// missing folder.
        /// </summary>
        private static PatchDescription GetPatchDescriptionAndFiles(DirectoryInfo tempDirectory)
        {
            // A null folder is a programming error and throws instead of returning null.
            if (tempDirectory == null)
            {
                Log.Logger.Fatal("Parameter tempDirectory must not be null.");
                throw new ArgumentNullException("tempDirectory", "Parameter tempDirectory must not be null.");
            }
            // The folder must already exist; this method never creates it.
            if (!tempDirectory.Exists)
            {
                Log.Logger.Fatal("The temporary directory \"{0}\" does not exist.", tempDirectory.FullName);
                throw new InvalidOperationException(string.Format("The temporary directory \"{0}\" does not exist.", tempDirectory.FullName));
            }

            // Path of the XML file, chosen by the mode below.
            string strInfoFile = string.Empty;
            PatchDescription patchDescr = null;

            // The mode is chosen from the --uninstall option, not from the caller, so an uninstall
            // run never extracts anything.
            if (Options.ClOptions.Uninstall != null && Options.ClOptions.Uninstall.Length > 0)
            {
                // In uninstall mode the description must already be in the given folder.
                strInfoFile = Filesystem.EndWithPathSeperator(tempDirectory.ToString()) + "PatchDescription.xml";
                Log.Logger.Trace("Reading local settings for Uninstall from: \"{0}\"", strInfoFile);
            }
            else
            {
                Log.Logger.Trace("Extracting patch data to directory \"{0}\".", tempDirectory);
                // The archive is read from this program's own executable file.
                if (!PatchArchive.ExtractAndUnpackPatchArchive(new FileInfo(Application.ExecutablePath), tempDirectory))
                {
                    Log.Logger.Error("Error extracting the patch files to \"{0}\".", tempDirectory.FullName);
                    return null;
                }
                // After extraction PatchDescription.xml is expected at the top of the temp folder.
                strInfoFile = Filesystem.EndWithPathSeperator(tempDirectory.FullName) + "PatchDescription.xml";
            }
            // Created before validation; PatchDescription.FromXmlFile reads it.
            FileInfo patchInfoFile = new FileInfo(strInfoFile);
            Log.Logger.Trace("Extracting the patch description from the PatchInfo file: \"{0}\".", strInfoFile);

            Log.Logger.Trace("Validating PatchDescription file: \"{0}\".", strInfoFile);
            // The schema text comes from the program's resources, not from a file.
            if (ValidateXmlByShema(strInfoFile, UserInterface.Forms.Properties.Resources.PatchDescription))
            {
                Log.Logger.Trace("Validating PatchDescription file passed.");
                // The folder is stored with the description as TemporaryDirectory; Install copies
                // files from it and looks for CustomInstall.bat there.
                patchDescr = PatchDescription.FromXmlFile(patchInfoFile, tempDirectory);
                
                if (patchDescr != null)
                {
                    Log.Logger.Trace("Extracted the patch description for patch: \"{0}\".", patchDescr.PatchVersion.MainPatchGuid);
                }
                else
                {
                    Log.Logger.Error("Cannot extract the patch description from the PatchInfo file: \"{0}\".", strInfoFile);
                    // A parse failure sets the error flag and returns null.
                    PatchInstaller.MainResultError = true;
                }
            }
            else
            {
                Log.Logger.Error("Validating PatchDescription file failed!");
                // A validation failure also sets the error flag and returns null.
                PatchInstaller.MainResultError = true;
            }
                
            // Null unless validation and parsing both succeeded.
            return patchDescr;
        }


        /// <summary>
        /// Validate an XML file by given Schema Resource 
        /// </summary>
        /// <param name="xmlFileToValidate"></param>
        /// <param name="shemaResource"></param>
        /// <returns></returns>
        private static bool ValidateXmlByShema(string xmlFileToValidate, string shemaResource)
        {
            // Set to false by any exception during loading or validation, or when an input is
            // missing.
            bool validateSuccess = true;

            // Both the XML file and the schema text are required; otherwise validation fails
            // without reading anything.
            if (File.Exists(xmlFileToValidate) && !(String.IsNullOrEmpty(shemaResource)))
            {
                XmlReader schemaReader = null;
                XmlReader validatingReader = null;
                try
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    // The schema is read from the string content itself, not from a path.
                    schemaReader = XmlReader.Create(new System.IO.StringReader(shemaResource));
                    // A null target namespace takes the namespace declared in the schema.
                    settings.Schemas.Add(null, schemaReader);
                    // Makes the reader created next validate against the added schema while it
                    // reads.
                    settings.ValidationType = ValidationType.Schema;
                    // The settings have no ValidationEventHandler, so a schema error found while
                    // reading throws an XmlSchemaValidationException.
                    validatingReader = XmlReader.Create(xmlFileToValidate, settings);
                    XmlDocument document = new XmlDocument();
                    // An invalid file therefore throws during Load and fails validation in the
                    // catch below.
                    document.Load(validatingReader);
                    ValidationEventHandler eventHandler = new ValidationEventHandler(ValidationEventHandler);
                    // Errors reported to the handler by this second validation are only logged and
                    // do not change the result.
                    document.Validate(eventHandler);
                }
                catch (Exception ex)
                {
                    // Covers malformed XML, schema errors during Load and I/O errors.
                    Log.Logger.Error("XML validation failed: {0}", ex.Message);
                    validateSuccess = false;
                }
                finally
                {
                    // Both readers are closed here only, also when Load throws, so the file is not kept open.
                    if (null != schemaReader) schemaReader.Close();
                    if (null != validatingReader) validatingReader.Close();
                }
            }
            else
            {
                // Missing inputs fail validation; each missing input is logged separately.
                validateSuccess = false;
                Log.Logger.Warn("Can't validate Reason(s):");
                // Both missing inputs can be logged in the same call.
                if (String.IsNullOrEmpty(shemaResource))
                {
                    Log.Logger.Warn("Validation shema not found!");
                }
                if (!File.Exists(xmlFileToValidate))
                {
                    Log.Logger.Warn("XML file to validate not found!");
                }
            }
            // True only when Load and Validate finished without throwing.
            return validateSuccess;
        }

        /// <summary>
        /// Validates an XML file with scheme and validation event handler
        /// </summary>
        public static void ValidationEventHandler(object sender, ValidationEventArgs e)
        {
            // Only Error-severity events are logged, at warning level; warnings are ignored, and
            // neither kind fails validation.
            switch (e.Severity)
            {
                // Messages logged here come from document.Validate in ValidateXmlByShema.
                case XmlSeverityType.Error:
                    Log.Logger.Warn("Error: {0}", e.Message);
                    break;
            }
        } 


        /// <summary>
        /// Searches for installed product(s) which are compatible with a patch
        /// </summary>
        /// <param name="productDescription">Search Parameter ArpMainKey</param>
        /// <param name="patchDescription">Patch to look for</param>
        /// <returns>Product to update or null</returns>
        private static ArpMainEntry FindInstalledProduct(string productDescription, PatchDescription patchDescription)
        {
            // An empty description is a programming error and throws.
            if (string.IsNullOrEmpty(productDescription))
            {
                Log.Logger.Fatal("Parameter productDescription must not be empty.");
                throw new ArgumentNullException("productDescription", "Parameter productDescription must not be empty.");
            }

            // The description may be a product code GUID or an install directory; the GUID test
            // below decides which.
            Log.Logger.Trace("Searching product \"{0}\" that is compatible with update: \"{1}\".", productDescription, patchDescription.PatchVersion.MainPatchGuid);

            Guid productGuid;
            string productCode;

            try
            {
                // Any string that is not a GUID, such as a directory path, throws here and is
                // treated as a directory.
                productGuid = new Guid(productDescription);
                // The "B" format adds braces and ToUpper gives upper-case hex; for example, a GUID
                // ending in "ab" without braces becomes "{...AB}", the form used as ARP key name.
                productCode = productGuid.ToString("B").ToUpper();
            }
            catch (Exception)
            {
                // Null marks the description as a directory.
                productCode = null;
            }

            ArpMainEntry installedProduct;
            // A normalized product code is looked up directly in the ARP entries.
            if (!string.IsNullOrEmpty(productCode))
            {
                Log.Logger.Trace("The product description string contains a MainProductCode guid: \"{0}\". Get the ARP entry.", productCode);

                // Test if there is an installation of the product with the given GUID.
                try
                {
                    // The ArpMainEntry constructor may throw for an unknown code; that is treated
                    // as not installed.
                    installedProduct = new ArpMainEntry(productCode);
                }
                catch (Exception ex)
                {
                    Log.Logger.Warn("Can't find an ARP entry for product \"{0}\". Exception: {1}", productCode, ex.Message);
                    Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                    // Null leads to the "no installed product" return below.
                    installedProduct = null;
                }
            }
            else
            {
                // Exceptions from the directory search, such as a missing directory, are not
                // caught here and reach the caller's catch.
                Log.Logger.Trace("The product description string contains a directory: Searching the corresponding ARP entry.");

                // The product description is a directory: Find a product installed in that directory.
                installedProduct = FindMainProductForDirectory(productDescription, patchDescription);
            }

            // An entry without an existing registry key counts as not installed.
            if (installedProduct == null || !installedProduct.RegKeyExists)
            {
                Log.Logger.Warn("No installed product found for product description string \"{0}\".", productDescription);
                return null;
            }

            Log.Logger.Trace("Found installed product \"{0}\".", installedProduct.ArpRegistryKeyName);
            // The returned entry has an existing registry key.
            return installedProduct;
        }

        /// <summary>
        /// Returns a Dictionary with main installation keys (="installed products") as keys
        /// and the corresponding patch definition as the values
        /// </summary>
        private static Dictionary<ArpMainEntry, PatchDescriptionPatch> FindAllCompatibleInstallations(PatchDescription patchDescription)
        {
            // Checks every product code of every sub-patch and returns those that are installed,
            // active and within that sub-patch's version range.
            Log.Logger.Trace("Searching all installed products that can be updated with: \"{0}\", version \"{1}\".", patchDescription.PatchVersion.MainPatchGuid, patchDescription.PatchVersion.MainPatchVersion);

            // Each found product is paired with the sub-patch that matched it.
            Dictionary<ArpMainEntry, PatchDescriptionPatch> foundProducts = new Dictionary<ArpMainEntry, PatchDescriptionPatch>();

            // Sub-patches are tried in the order of the description.
            foreach (PatchDescriptionPatch patch in patchDescription.Patch)
            {
                // A failure for one product code only skips that code.
                foreach (PatchDescriptionPatchMainProductCode mainProductCode in patch.MainProductCode)
                {
                    try
                    {
                        // Test if there is an installation of the product.
                        Log.Logger.Trace("Check, if product \"{0}\" is installed.", mainProductCode.MainProductCode);
                        // Product codes are upper-cased to match the ARP key names.
                        ArpMainEntry installedProduct = new ArpMainEntry(mainProductCode.MainProductCode.ToUpper());
                        // Codes without an ARP registry key are not installed and are skipped.
                        if (!installedProduct.RegKeyExists)
                        {
                            Log.Logger.Trace("Product \"{0}\" is not installed.", mainProductCode.MainProductCode);
                            continue;
                        }

                        // Test if the installed version of the product is within the min/max version defined in the update.
                        Log.Logger.Trace("Checking version info of installed product \"{0}\".", installedProduct.ArpRegistryKeyName);
                        MsiVersion minVersion;
                        MsiVersion maxVersion;
                        try
                        {
                            // Invalid version strings in a sub-patch skip that product code only.
                            minVersion = new MsiVersion(patch.MainProductVersion.MinVersion);
                            maxVersion = new MsiVersion(patch.MainProductVersion.MaxVersion);
                        }
                        catch (Exception ex)
                        {
                            Log.Logger.Error("No valid min \"{0}\" or max \"{1}\" version info found in sub-patch of patch \"{2}\".", patch.MainProductVersion.MinVersion, patch.MainProductVersion.MaxVersion, patchDescription.PatchVersion.MainPatchGuid);
                            Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                            // Continues with the next product code of the same sub-patch.
                            continue;
                        }

                        Log.Logger.Trace("Comparing found version \"{0}\" with minimum required version \"{1}\" and maximum allowed version \"{2}\".", installedProduct.Version.ToString(), minVersion.ToString(), maxVersion.ToString());
                        // The minimum is inclusive and the maximum exclusive; for example, with
                        // min 2.0 and max 3.0, 2.0 and 2.9 match while 3.0 does not.
                        if (!VersionIsInRange(installedProduct.Version, minVersion, maxVersion))
                        {
                            Log.Logger.Trace("Product \"{0}\" has wrong version number and can not be updated with: \"{1}\".", installedProduct.ArpRegistryKeyName, patchDescription.PatchVersion.MainPatchGuid);
                            continue;
                        }

                        // Inactive products are skipped silently; the --install branch reports
                        // them instead.
                        if (!installedProduct.IsActiveInstance)
                        {
                            Log.Logger.Trace("Product \"{0}\" is inactive set and will be ignored.", installedProduct.InstallLocation);
                            continue;
                        }

                        Log.Logger.Trace("Product \"{0}\" can be updated with: \"{1}\".", installedProduct.ArpRegistryKeyName, patchDescription.PatchVersion.MainPatchGuid);
                        // Dictionary.Add throws on a key already present; that exception is caught
                        // below and the code is skipped.
                        foundProducts.Add(installedProduct, patch);

                    }
                    catch (Exception ex)
                    {
                        // Exceptions are logged at trace level only and the search continues.
                        Log.Logger.Trace("Got exception while trying to get an ArpMainEntry object for product \"{0}\". Exception: {1}", mainProductCode.MainProductCode, ex.Message);
                        Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                        Log.Logger.Trace("Continuing with next product.");
                    }
                }
            }

            Log.Logger.Trace("Found \"{0}\" products that can be updated.", foundProducts.Count);
            return foundProducts;
        }

        /// <summary>
        /// Searches all installed products, that patch with the same version number is applied
        /// </summary>
        /// <returns>all installed products and the patches for them</returns>
        private static Dictionary<ArpMainEntry, PatchDescriptionPatch> FindInstalledPatchInstances(PatchDescription patchDescription)
        {
            // Used after an uninstall to learn whether any product still has this patch version
            // installed.
            Log.Logger.Trace("Find all installed instances of current patch version");
       
            // Keys are the ARP entries of the patches, not of the main products.
            Dictionary<ArpMainEntry, PatchDescriptionPatch> foundInstances = new Dictionary<ArpMainEntry, PatchDescriptionPatch>();

            string patchArpKeyName = string.Empty;

            // Every product code of every sub-patch is checked.
            foreach (PatchDescriptionPatch patch in patchDescription.Patch)
            {
                foreach (PatchDescriptionPatchMainProductCode mainProductCode in patch.MainProductCode)
                {
                    // The patch's ARP key name is the upper-cased product code followed by the
                    // main patch version; for example, "{A}" with version "1.2" gives "{A}1.2",
                    // the same form FindForbiddenPatches checks.
                    try
                    {
                        // Test if there is an existing patch registry entry
                        patchArpKeyName = mainProductCode.MainProductCode.ToUpper() + patchDescription.PatchVersion.MainPatchVersion;
                        Log.Logger.Trace("Check if patch with current version \"{0}\" is installed.", patchArpKeyName);

                        // The patch entry is opened through ArpMainEntry, as a top-level ARP key.
                        ArpMainEntry patchRegistryEntry = new ArpMainEntry(patchArpKeyName);

                        if (!patchRegistryEntry.RegKeyExists)
                        {
                            Log.Logger.Trace("No Patch with current version found: \"{0}\".", patchArpKeyName);
                            continue;
                        }

                        Log.Logger.Trace("Found Patch with current version: \"{0}\".");
                        // Only existing keys are added; the count is what the uninstall branch
                        // uses.
                        foundInstances.Add(patchRegistryEntry, patch);
                    }
                    catch (Exception ex)
                    {
                        Log.Logger.Trace("Got exception while trying to get an ArpMainEntry object for product \"{0}\". Exception: {1}", mainProductCode.MainProductCode, ex.Message);
                        Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                        Log.Logger.Trace("Continuing with next product.");
                    }
                }
            }

            Log.Logger.Trace("Found \"{0}\" products that can be updated.", foundInstances.Count);
            // An empty dictionary means no product still has this patch version.
            return foundInstances;
        }

        /// <summary>
        /// Searches for an installed patch having the specified product GUID and update version.
        /// </summary>
        /// <param name="productDescription">Search Parameter ArpMainKey</param>
        /// <param name="patchVersion">Patchnumer ArpPatchKey</param>
        /// <param name="patchDescription"></param>
        /// <param name="mainProductArpEntry"></param>
        /// <param name="patchArpEntry"></param>
        /// <returns >True if installed patch is found, othwerwise False</returns>
        private static bool FindInstalledProductAndPatch(string productDescription, string patchVersion, PatchDescription patchDescription, out ArpMainEntry mainProductArpEntry, out ArpPatchEntry patchArpEntry)
        {
            // A missing product description is a programming error and throws.
            if (productDescription == null || productDescription.Length == 0)
            {
                Log.Logger.Fatal("Parameter productDescription must not be empty.");
                throw new ArgumentNullException("productDescription", "Parameter productDescription must not be empty.");
            }
            // A missing patch version also throws.
            if (patchVersion == null || patchVersion.Length == 0)
            { 
                Log.Logger.Fatal("Parameter patchVersion must not be empty.");
                throw new ArgumentNullException("patchVersion", "Parameter patchVersion must not be empty.");
            }

            Log.Logger.Trace("Search installed product \"{0}\" that has patch \"{1}\" applied.", productDescription, patchVersion);

            Guid productGuid;
            string productCode;

            try
            {
                // As in FindInstalledProduct, a string that is not a GUID is treated as a
                // directory.
                productGuid = new Guid(productDescription);
                productCode = productGuid.ToString("B").ToUpper();
            }
            catch (Exception)
            {
                productCode = null;
            }

            // A GUID is looked up directly in the ARP entries.
            if (productCode != null)
            {
                Log.Logger.Trace("The product description string contains a MainProductCode guid: \"{0}\". Get the ARP entry.", productCode);

                // Test if there is an installation of the product with the given GUID.
                try
                {
                    // Exceptions from the constructor mean the product is not found.
                    mainProductArpEntry = new ArpMainEntry(productCode);
                }
                catch (Exception ex)
                {
                    Log.Logger.Info("Can't find an ARP entry for product \"{0}\". Exception: {1}", productCode, ex.Message);
                    Log.Logger.Info("Stack trace: {0}", Log.FullStackTrace(ex));
                    mainProductArpEntry = null;
                }
            }
            else
            {
                Log.Logger.Trace("The product description string contains a directory: find the corresponding ARP entry.");

                // The product description is a directory: Find a product installed in that directory.
                try
                {
                    // Unlike FindInstalledProduct, exceptions from the directory search are caught
                    // here and lead to a false result.
                    mainProductArpEntry = FindMainProductForDirectory(productDescription, patchDescription);
                }
                catch (Exception ex)
                {
                    Log.Logger.Info("Can't find an ARP entry for product path \"{0}\". Exception: {1}", productDescription, ex.Message);
                    Log.Logger.Info("Stack trace: {0}", Log.FullStackTrace(ex));
                    mainProductArpEntry = null;
                }
            }

            // Both out parameters are assigned on every return path.
            if (mainProductArpEntry == null || !mainProductArpEntry.RegKeyExists)
            {
                Log.Logger.Warn("No installed product found for product description string \"{0}\".", productDescription);
                patchArpEntry = null;
                return false;
            }

            Log.Logger.Trace("Search all installed patches for found product \"{0}\".", mainProductArpEntry.ArpRegistryKeyName);

            // And then get all patches installed for that product.
            List<ArpPatchEntry> installedPatches = ArpPatchEntry.GetAllPatches(mainProductArpEntry);
            
            // The count is logged only when a list was returned.
            if (installedPatches != null)
            {
                Log.Logger.Trace("Found \"{0}\" installed patches for product \"{1}\".", installedPatches.Count.ToString(), mainProductArpEntry.ArpRegistryKeyName);
            }
            // A product without installed patches cannot have the requested one.
            if (installedPatches == null || installedPatches.Count == 0)
            {
                Log.Logger.Warn("Patch with version \"{0}\" not installed for product \"{1}\".", patchVersion, mainProductArpEntry.ArpRegistryKeyName);
                patchArpEntry = null;
                return false;
            }

            MsiVersion patchVersionToFind;
            try
            {
                // An invalid version string gives false instead of an exception.
                patchVersionToFind = new MsiVersion(patchVersion);
            }
            catch (Exception ex)
            {
                Log.Logger.Error("Cannot normalize patch version \"{0}\".", patchVersion);
                Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                patchArpEntry = null;
                return false;
            }

            // Only logs when the parsed version prints differently from the trimmed input; the
            // comparison below always uses the parsed value.
            if (patchVersionToFind.ToString() != patchVersion.Trim())
            {
                Log.Logger.Trace("Using normalized version \"{0}\" instead of \"{1}\".", patchVersionToFind.ToString(), patchVersion);
            }
               
            // Now search the installed patches, if it contains the patch having the specified patch.
            foreach (ArpPatchEntry installedPatch in installedPatches)
            {
                Log.Logger.Trace("Comparing version of installed patch \"{0}\" with sought after version \"{1}\".", installedPatch.Version, patchVersion);
                // The first installed patch whose version equals the parsed version is returned.
                if (installedPatch.Version == patchVersionToFind)
                {
                    Log.Logger.Trace("Installed patch with version number \"{0}\" found for product \"{1}\": \"{2}\".", patchVersion, mainProductArpEntry.ArpRegistryKeyName, installedPatch.ArpRegistryKeyName);
                    patchArpEntry = installedPatch;
                    return true;
                }
            }

            Log.Logger.Warn("No installed patch with version number \"{0}\" found for product \"{1}\".", patchVersion, mainProductArpEntry.ArpRegistryKeyName);
            patchArpEntry = null;
            // No installed patch had the requested version.
            return false;
        }

        /// <summary>
        /// Finds an installed product installed in the specified directory.
        /// </summary>
        /// <param name="installDirectoryName">The directory to find a product in.</param>
        /// <param name="patchDescription">The patch to find a compatible product for.</param>
        /// <returns>The found installed product or null.</returns>
        private static ArpMainEntry FindMainProductForDirectory(string installDirectoryName, PatchDescription patchDescription)
        {
            // Argument checks throw for an empty name, a name DirectoryInfo rejects, a missing
            // directory and a null description, in that order.
            if (String.IsNullOrEmpty(installDirectoryName))
            {
                Console.WriteLine("Parameter installDirectoryName must not be empty.");
                Log.Logger.Fatal("Parameter installDirectoryName must not be empty.");
                throw new ArgumentNullException("installDirectoryName", "Parameter installDirectoryName must not be empty.");
            }
            DirectoryInfo installDirectory;
            try
            {
                // Invalid path strings throw here and are wrapped in InvalidOperationException.
                installDirectory = new DirectoryInfo(installDirectoryName);
            }
            catch (Exception ex)
            {
                Log.Logger.Fatal("Can't get DirectoryInfo object for directory \"{0}\". Exception: \"{1}\"", installDirectoryName, ex.Message);
                Log.Logger.Trace(Log.FullStackTrace(ex));
                throw new InvalidOperationException(string.Format("Can't get DirectoryInfo object for directory \"{0}\".", installDirectoryName), ex);
            };

            // The directory must exist, otherwise nothing could be installed in it.
            if (!installDirectory.Exists)
            {
                Log.Logger.Error("The directory \"{0}\" does not exist.", installDirectory.FullName);
                throw new InvalidOperationException(string.Format("The directory \"{0}\" does not exist.", installDirectory.FullName));
            }
            // The description is checked after the directory, so a missing directory is reported
            // first.
            if (null == patchDescription)
            {
                Log.Logger.Fatal("Parameter patchDescription must not be null.");
                throw new ArgumentNullException("patchDescription", "Parameter patchDescription must not be null.");
            }

            Log.Logger.Trace("Searching product installed in directory \"{0}\" that can be updated with: \"{1}\".", installDirectory.FullName, patchDescription.PatchVersion.MainPatchGuid);
            // Sub-patches and their product codes are checked in document order; the first
            // installed product in the directory wins.
            foreach (PatchDescriptionPatch patch in patchDescription.Patch)
            {
                foreach (PatchDescriptionPatchMainProductCode productCode in patch.MainProductCode)
                {
                    try
                    {
                        // Test if there is an installation of the product.
                        string productCodeString = productCode.MainProductCode.ToUpper();
                        // Codes are upper-cased before the lookup, as in the other searches.
                        Log.Logger.Trace("Check, if the product \"{0}\" is installed in directory \"{1}\".", productCodeString, installDirectory.FullName);
                        ArpMainEntry installedMainProductArpEntry;
                        try
                        {
                            // A failing constructor means the product is not installed and the
                            // search goes on.
                            installedMainProductArpEntry = new ArpMainEntry(productCodeString);
                        }
                        catch (Exception ex)
                        {
                            Log.Logger.Trace("Can't create an ARP entry for product \"{0}\". Ignoring exception: \"{1}\"", productCodeString, ex.Message);
                            Log.Logger.Trace(Log.FullStackTrace(ex));
                            installedMainProductArpEntry = null;
                        }

                        // Only products with an existing registry key are compared.
                        if (installedMainProductArpEntry == null || !installedMainProductArpEntry.RegKeyExists)
                        {
                            Log.Logger.Trace("Ignoring not installed product \"{0}\". Continuing the search.", productCodeString);
                            continue;
                        }

                        // A match needs a non-empty TornetecCreated value and install location,
                        // and the paths must be equal apart from case; for example, "C:\App\" and
                        // "C:\App" differ.
                        if (!string.IsNullOrEmpty(installedMainProductArpEntry.TornetecCreated)
                            && (!string.IsNullOrEmpty(installedMainProductArpEntry.InstallLocation))
                            && installDirectory.FullName.ToUpper().Equals(installedMainProductArpEntry.InstallLocation.ToUpper()))
                        {
                            Log.Logger.Trace("Found product \"{0}\" installed in directory \"{1}\".", installedMainProductArpEntry.ArpRegistryKeyName, installDirectory.FullName);
                            // Returns as soon as one product matches.
                            return installedMainProductArpEntry;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other exception skips this product code only.
                        Log.Logger.Trace("Got exception while searching for installed product \"{0}\" in directory \"{1}\". Exception: \"{2}\" ", productCode.MainProductCode, installDirectory.FullName, ex.Message);
                        Log.Logger.Trace(Log.FullStackTrace(ex));
                        Log.Logger.Trace("Continuing the search.");
                        // Ignore the exception: It simply means, that the product is not installed.
                        continue;
                    }
                }
            }
            Log.Logger.Trace("All MainProductCodes in the PatchInfo are examined and no match was found.");
            // Null means no listed product is installed in the directory.
            return null;
        }

        /// <summary>
        /// Installs a patch. This is done by patching all MSI installations for
        /// the specified products.
        /// </summary>
        /// <param name="patchDescription">Description of the patch to install.</param>
        /// <param name="patchToUse">The applicable signset within the patch description used ot install the patch.</param>
        /// <param name="mainProductToPatch">The product for which to install the patch.</param>
        /// <returns>True in case of success.</returns>
        private static bool Install(PatchDescription patchDescription, PatchDescriptionPatch patchToUse, ArpMainEntry mainProductToPatch)
        {
            // Null arguments are programming errors and throw.
            if (null == patchDescription)
            {
                Log.Logger.Fatal("Parameter patchDescription must not be null.");
                throw new ArgumentNullException("patchDescription", "Parameter patchDescription must not be null.");
            }
            if (mainProductToPatch == null)
            {
                Log.Logger.Fatal("Parameter mainProductToPatch must not be null.");
                throw new ArgumentNullException("mainProductToPatch", "Parameter mainProductToPatch must not be null.");
            }

            // The stages run in order: prepare the target folder, copy the files, check the copied
            // executable, apply the MSI patches, write the ARP entry, run the post action.
            Log.Logger.Trace("Installing patch \"{0}\" for product \"{1}\".", patchDescription.PatchVersion.MainPatchGuid.ToUpper(), mainProductToPatch.ArpRegistryKeyName);

            // copy patch installer to the common program files
            UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_InstallingPatch);
            // Stays empty unless the patch is visible in ARP and CustomInstall.bat was extracted.
            string fileNameOfPostMSIAction = string.Empty;

            // The folder the patch archive was extracted to.
            DirectoryInfo patchTempDir = new DirectoryInfo(Filesystem.EndWithPathSeperator(patchDescription.TemporaryDirectory.ToString()));
            // Points into the temp folder first; for a visible patch it is replaced by the copy in
            // the target folder.
            FileInfo mergedPatchInstallerToUse = new FileInfo(Filesystem.EndWithPathSeperator(patchTempDir.FullName) + "MergedPatchInstaller.exe");

            // Used only in the log and error messages below.
            string mergedPatchInstallerActualLocation = Filesystem.EndWithPathSeperator(patchDescription.TemporaryDirectory.ToString()) +
                "MergedPatchInstaller.exe";

            // Target folder per patch GUID under the common program files; for example, GUID
            // "{AB}" gives a path ending in "\{AB}\PatchInstaller".
            string mergedPatchInstallerTargetLocation = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) +
					@"\torneTec\Setup\" +
					Filesystem.EndWithPathSeperator(patchDescription.PatchVersion.MainPatchGuid.ToUpper()) + @"PatchInstaller";
            // Ensures the trailing separator, because file names are appended directly below.
            mergedPatchInstallerTargetLocation = Filesystem.EndWithPathSeperator(mergedPatchInstallerTargetLocation);

            Log.Logger.Trace("Copying torneTec Setup from the temporary directory \"{0}\" to \"{1}\".", mergedPatchInstallerActualLocation, mergedPatchInstallerTargetLocation);

            // The copy in this folder is what the ARP entry launches for uninstall.
            DirectoryInfo patchInstallerTargetDir = new DirectoryInfo(mergedPatchInstallerTargetLocation);

            // Only patches visible in ARP get an installed copy of the setup; hidden ones keep
            // using the temp folder.
            if (patchDescription.Arp.Visible)
            {
                try
                {
                    // An existing folder from an earlier install of this patch is removed first.
                    if (patchInstallerTargetDir.Exists)
                    {
                        // Only files at the top level are touched here; subfolders go with
                        // Delete(true).
                        foreach (FileInfo fi in patchInstallerTargetDir.GetFiles("*.*", SearchOption.TopDirectoryOnly))
                        {
                            // FileInfo.Delete fails on read-only files, so the attribute is
                            // cleared first.
                            fi.IsReadOnly = false;
                            fi.Delete();
                        }

                        // Recursive delete removes the folder and anything left in it.
                        patchInstallerTargetDir.Delete(true);
                        System.Threading.Thread.Sleep(1000);
                    }
                    // DirectoryInfo caches Exists, so it is refreshed before the folder is created
                    // again.
                    patchInstallerTargetDir.Refresh();
                    // Creates the empty target folder.
                    patchInstallerTargetDir.Create();
                    System.Threading.Thread.Sleep(1000);
                    // Refreshes again so later Exists checks see the new folder.
                    patchInstallerTargetDir.Refresh();
                }
                catch (Exception ex)
                {
                    Log.Logger.Error("Failed to clear up installation directory of PatchInstaller.");
                    Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                    // Failing to prepare the folder stops the install before any MSI change.
                    return false;
                }
            }

            // Copies every top-level file of the temp folder, overwriting existing ones.
            if (patchDescription.Arp.Visible)
            {
                try
                {
                    // Subfolders of the extracted patch are not copied.
                    foreach (FileInfo sourceFile in patchTempDir.GetFiles("*.*", SearchOption.TopDirectoryOnly))
                    {
                        Log.Logger.Trace("Copy: \"{0}\" to \"{1}\".", sourceFile.FullName, mergedPatchInstallerTargetLocation);
                        // Overwrite is allowed, so repeating an install replaces the files.
                        sourceFile.CopyTo(mergedPatchInstallerTargetLocation + sourceFile.Name, true);
                    }

                    // From here on the copied executable is the one registered in ARP.
                    mergedPatchInstallerToUse = new FileInfo(mergedPatchInstallerTargetLocation + "MergedPatchInstaller.exe");

                    // Get an info of existence of an post-msi-action
                    string postMspActionLocation = Filesystem.EndWithPathSeperator(patchDescription.TemporaryDirectory.ToString()) + "CustomInstall.bat";
                    // The batch file is looked for in the temp folder, but the copy in the target
                    // folder is the one that runs later.
                    if (!(string.IsNullOrEmpty(postMspActionLocation)) && File.Exists(postMspActionLocation))
                    {
                        // The batch file runs from the installed folder, the same place Uninstall
                        // looks for it.
                        fileNameOfPostMSIAction = (mergedPatchInstallerTargetLocation + "CustomInstall.bat");
                    }


                }
                catch (Exception ex)
                {
                    Log.Logger.Error("Cannot copy PatchInstaller files.");
                    Log.Logger.Error(ex.Message);
                    Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                    // A copy failure also stops before any MSI change.
                    return false;
                }
            }

            // These checks apply only to the installed copy of a visible patch.
            if (patchDescription.Arp.Visible)
            {
                // The variable is assigned on every path above, so this check guards against later
                // changes.
                if (mergedPatchInstallerToUse == null)
                {
                    Log.Logger.Error("Cannot copy the torneTec Setup \"{0}\" to \"{1}\". Will not install the patch",
                        mergedPatchInstallerActualLocation, mergedPatchInstallerTargetLocation);
                    return false;
                }

                // The copied executable must exist before any patch is applied.
                if (!mergedPatchInstallerToUse.Exists)
                {
                    Log.Logger.Error("Cannot find \"{0}\" in target directory. Will not install the patch",
                        mergedPatchInstallerToUse.FullName);
                    return false;
                }
            }

            // now install the MSPs
            Log.Logger.Trace("Installing \"{0}\" MSI patches.", patchToUse.Files.MsiPatchFile.Length);

            // Waits for other MSI activity before starting the transaction.
            UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_WaitMSI);
            Helpers.Logging.Log.Logger.Trace(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_WaitMSI);
            // The poll result is not checked; patching starts afterwards in either case.
            MsiInProgress.PollIsNoMsiInProgress(1, 60);

            UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_InstallingPatch);

            // Pairs of MSI product code and patch GUID that were applied, or null on failure.
            List<MsiProductCodePatchGuidPair> productCodes;
            try
            {
                Console.WriteLine("Installing update...");
                // InstallPatch applies all MSPs of the sub-patch in one MSI transaction and
                // returns the applied pairs.
                productCodes = InstallPatch(patchToUse, patchDescription.MsiPatchFilesOnDisk, mainProductToPatch);
            }
            catch (Exception ex)
            {
                Log.Logger.Error("Error installing MSI patches from patch \"{0}\" for product \"{1}\". Exception: \"{2}\".",
                    patchDescription.PatchVersion.MainPatchGuid.ToUpper(), mainProductToPatch.ArpRegistryKeyName, ex.Message);
                Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                return false;
            }

            // Null means the transaction was rolled back or did not commit, so no ARP entry is
            // written.
            if (productCodes == null)
            {
                Log.Logger.Error("Installing the MSI patches failed. Will not create an ARP entry.");
                return false;
            }

            // A failed ARP entry does not undo the installed MSI patches; it is reported and the
            // install goes on.
            bool arpEntryCreated = true;

            try
            {
                Console.WriteLine("\"{0}\" MSI patches installed successfully. Create ARP patch entry", productCodes.Count);
                Log.Logger.Trace("\"{0}\" MSI patches installed successfully. Create ARP patch entry", productCodes.Count);

                // The ARP entry stores the product/patch pairs, which Uninstall reads back later.
                if (!CreateArpPatchEntry(patchDescription, mainProductToPatch, mergedPatchInstallerToUse, productCodes))
                {
                    Log.Logger.Error("Could not create the ARP patch entry for patch \"{0}\", product \"{1}\".",
                        patchDescription.PatchVersion.MainPatchGuid.ToUpper(), mainProductToPatch.ArpRegistryKeyName);
                    // A false result and an exception both only mark the entry as missing.
                    arpEntryCreated = false;
                }
            }
            catch (Exception ex)
            {
                arpEntryCreated = false;
                Log.Logger.Error("Cannot create the ARP patch entry for patch \"{0}\", product \"{1}\". Exception: \"{2}\".",
                    patchDescription.PatchVersion.MainPatchGuid.ToUpper(), mainProductToPatch.ArpRegistryKeyName, ex.Message);
                Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
            }

            // A missing ARP entry is reported as a warning, and in GUI mode in a message box.
            if (!arpEntryCreated)
            {
                // The message box is shown only when a GUI is allowed.
                if (!Options.ClOptions.NoGui)
                {
                    MessageBox.Show(UserInterface.BackgroundWindow.backgroundForm, string.Format("Cannot create the ARP patch entry for patch \"{0}\", product \"{1}\".",
                            patchDescription.PatchVersion.MainPatchGuid.ToUpper(), mainProductToPatch.ArpRegistryKeyName),
                            UserInterface.Forms.Properties.Resources.Title_TornetecPatch, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                // The install result does not depend on the ARP entry.
                Log.Logger.Warn("Cannot create the ARP patch entry for patch \"{0}\", product \"{1}\".",
                        patchDescription.PatchVersion.MainPatchGuid.ToUpper(), mainProductToPatch.ArpRegistryKeyName);
            }

            // True when no post action exists, so an install without CustomInstall.bat succeeds
            // after the MSI step.
            bool postMspActionResult = true;
            // Check and Start Post-MSI Action
            if (!string.IsNullOrEmpty(fileNameOfPostMSIAction) && File.Exists(fileNameOfPostMSIAction))
            {
                // Extra progress step, only when a post action runs.
                UserInterface.BackgroundWindow.ProgressBarIncrement(1);
                UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_PostMsiActions);
                // The post action gets the product's install properties as DS_ environment
                // variables.
                postMspActionResult = ExcecutePostMspAction(fileNameOfPostMSIAction);
            }

            // After the MSI step, only the post action decides the result.
            return postMspActionResult;
        }

        /// <summary>
        /// Finds a patch to install for the specified patch description Guid.
        /// This particular patch will be the first one which has a matching MSI product code and an applicable product version set.
        /// </summary>
        /// <param name="patchDescription"></param>
        /// <param name="mainProductToPatch">The product for which to search a compatible patch.</param>
        /// <returns>The matching set of Guids or null if no matching set was found.</returns>
        private static PatchDescriptionPatch FindPatchToInstall(PatchDescription patchDescription, ArpMainEntry mainProductToPatch)
        {
            // Null arguments are programming errors and throw.
            if (patchDescription == null)
            {
                Log.Logger.Fatal("Parameter patchDescription must not be null.");
                throw new ArgumentNullException("patchDescription", "Parameter patchDescription must not be null.");
            }
            if (mainProductToPatch == null)
            {
                Log.Logger.Fatal("Parameter mainProductToPatch must not be null.");
                throw new ArgumentNullException("mainProductToPatch", "Parameter mainProductToPatch must not be null.");
            }

            // Unlike FindAllCompatibleInstallations, the active flag is not checked here; the
            // --install branch checks it earlier.
            Log.Logger.Trace("Find a sub-patch which has matching min and max version info for the installed product \"{0}\".", mainProductToPatch.ArpRegistryKeyName);

            try
            {
                // The first sub-patch in document order that lists this product and covers its
                // version is returned.
                foreach (PatchDescriptionPatch patch in patchDescription.Patch)
                {
                    // The product codes of each sub-patch are compared with the product's ARP key
                    // name.
                    foreach (PatchDescriptionPatchMainProductCode productCode in patch.MainProductCode)
                    {
                        // Handle only first suitable entry
                        // There will be further checking in an other method: FindAllCompatibleInstallations
                        string mainProductPatchCode = productCode.MainProductCode.ToUpper();
                        // The upper-cased code must equal the ARP key name exactly, so the key
                        // name must use the same upper-case brace form.
                        if (mainProductPatchCode == mainProductToPatch.ArpRegistryKeyName)
                        {
                            MsiVersion minVersion;
                            MsiVersion maxVersion;
                            // Invalid version strings skip this sub-patch.
                            try
                            {
                                minVersion = new MsiVersion(patch.MainProductVersion.MinVersion);
                                maxVersion = new MsiVersion(patch.MainProductVersion.MaxVersion);
                            }
                            catch (Exception ex)
                            {
                                Log.Logger.Error("No valid min \"{0}\" or max \"{1}\" version info found in sub-patch of patch \"{2}\".", patch.MainProductVersion.MinVersion, patch.MainProductVersion.MaxVersion, patchDescription.PatchVersion.MainPatchGuid);
                                Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                                // Continues with the next product code.
                                continue;
                            }

                            Log.Logger.Trace("Comparing found version \"{0}\" with minimum required version \"{1}\" and maximum allowed version \"{2}\".", mainProductToPatch.Version.ToString(), minVersion.ToString(), maxVersion.ToString());
                            // Same inclusive minimum and exclusive maximum as in
                            // FindAllCompatibleInstallations.
                            if (VersionIsInRange(mainProductToPatch.Version, minVersion, maxVersion))
                            {
                                Log.Logger.Trace("Found matching sub-patch.");
                                // Later sub-patches that would also match are not considered.
                                return patch;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions while searching give null, like no match.
                Log.Logger.Error("Got exception \"{0}\" while searching for applicable sub-patch for product \"{1}\".", ex.Message, mainProductToPatch.ArpRegistryKeyName);
                Log.Logger.Trace(Log.FullStackTrace(ex));
                return null;
            }

            // No sub-patch lists this product with a fitting version range.
            Log.Logger.Error("No applicable sub-patch found for product \"{0}\".", mainProductToPatch.ArpRegistryKeyName);
            return null;
        }

        /// <summary>
        /// Determines whether the specified version is in the range of min (including) and max version (excluding).
        /// </summary>
        /// <param name="mainProductVersion">The version to check.</param>
        /// <param name="minVersion">The min version to check against.</param>
        /// <param name="maxVersion">The max version to check against.</param>
        /// <returns>True if the version is in the range false otherwise.</returns>
        private static bool VersionIsInRange(MsiVersion mainProductVersion, MsiVersion minVersion, MsiVersion maxVersion)
        {
            // All three versions must be given; a null throws.
            if (null == mainProductVersion)
            {
                Log.Logger.Fatal("Parameter mainProductVersion must not be null.");
                throw new ArgumentNullException("mainProductVersion", "Parameter mainProductVersion must not be null.");
            }
            if (null == minVersion)
            {
                Log.Logger.Fatal("Parameter minVersion must not be null.");
                throw new ArgumentNullException("minVersion", "Parameter minVersion must not be null.");
            }
            if (null == maxVersion)
            {
                Log.Logger.Fatal("Parameter maxVersion must not be null.");
                throw new ArgumentNullException("maxVersion", "Parameter maxVersion must not be null.");
            }

            // Checks the lower bound first, then the upper bound.
            Log.Logger.Trace("Checking version \"{0}\" against min version \"{1}\" and max version \"{2}\".", mainProductVersion.ToString(), minVersion.ToString(), maxVersion.ToString());

            // The minimum is inclusive: a version equal to minVersion passes this test.
            if (mainProductVersion < minVersion)
            {
                Log.Logger.Trace("Version \"{0}\" is to small.");
                return false;
            }
            // The maximum is exclusive: a version equal to maxVersion is rejected; for example,
            // with max 3.0, version 3.0 is too big.
            if (mainProductVersion >= maxVersion)
            {
                Log.Logger.Trace("Version \"{0}\" is to big.");
                return false;
            }
            Log.Logger.Trace("Version \"{0}\" is in range.");
            // True only for minVersion <= version < maxVersion.
            return true;
        }

        /// <summary>
        /// Installs the MSI patches for a product.
        /// </summary>
        /// <param name="patchToUse">The patch to install for the product.</param>
        /// <param name="msiPatchFilesOnDisk">Map of physical MSI Patch files found in the patch directory.</param>
        /// <param name="mainProductToPatch">The product to patch.</param>
        /// <returns>A KeyValuePairs of the installed product MSI product codes and guid of their patches or null on error.</returns>
        private static List<MsiProductCodePatchGuidPair> InstallPatch(PatchDescriptionPatch patchToUse, PatchInfoMsiPatchFileList msiPatchFilesOnDisk, ArpMainEntry mainProductToPatch)
        {
            // Null or empty arguments are programming errors and throw before any MSI call.
            if (null == patchToUse)
            {
                Log.Logger.Fatal("Parameter patchDescriptionPatch must not be null.");
                throw new ArgumentNullException("patchDescriptionPatch", "Parameter patchDescriptionPatch must not be null.");
            }
            // An empty file map also throws, because no MSP could be applied.
            if (null == msiPatchFilesOnDisk || msiPatchFilesOnDisk.Count == 0)
            {
                Log.Logger.Fatal("Parameter msiPatchFilesOnDisk must not be empty.");
                throw new ArgumentNullException("msiPatchFilesOnDisk", "Parameter msiPatchFilesOnDisk must not be empty.");
            }
            if (null == mainProductToPatch)
            {
                Log.Logger.Fatal("Parameter mainProductToPatch must not be null.");
                throw new ArgumentNullException("mainProductToPatch", "Parameter mainProductToPatch must not be null.");
            }

            // The count is the number of MSP entries in the sub-patch.
            Log.Logger.Trace("Installing \"{0}\" MSI patches for product \"{1}\".", patchToUse.Files.MsiPatchFile.Length, mainProductToPatch.ArpRegistryKeyName);

            // UI level and logging are set before the transaction starts, so every MSP in it uses
            // the same settings.
            Log.Logger.Trace("Setting the MSI logmode to verbose.");
            IntPtr sessionHandleNotUsed = IntPtr.Zero;
            // The combined UI level flags are passed to the Windows Installer's internal UI
            // setting.
            Msi.MsiSetInternalUI(Msi.INSTALLUILEVEL.INSTALLUILEVEL_DEFAULT |
                                        Msi.INSTALLUILEVEL.INSTALLUILEVEL_NONE |
                                        Msi.INSTALLUILEVEL.INSTALLUILEVEL_HIDECANCEL,
                                        ref sessionHandleNotUsed);
            // Set logging enabled for install
            Msi.SetLogModePatch();

            // All MSPs of the sub-patch go into one transaction, so they are committed or rolled
            // back together.
            Log.Logger.Trace("Starting transaction.");

            UInt32 status;
            uint hTransaction;
            // Multi-package transactions need Windows Installer 4.5, the version
            // CheckPreconditions requires.
            status = Msi.BeginTransaction("torneTec Setup install patch", out hTransaction);
            // Without a transaction nothing is applied and null is returned.
            if (status != 0)
            {
                Console.WriteLine("Can't begin MSI transaction sequence. BeginTransaction returned the following error: {0} (0x{0:x8}).", status);
                Log.Logger.Fatal("Can't begin MSI transaction sequence. BeginTransaction returned the following error: {0} (0x{0:x8}).", status);
                return null;
            }

            // Add all MSI Patches => stored for UNINSTALL
            bool isCommitMode = true;
            // Filled only with pairs whose MSP applied successfully; returned only on commit.
            List<MsiProductCodePatchGuidPair> mainProductAndPatchCodes = new List<MsiProductCodePatchGuidPair>();
            FileInfo msiFileOnDisk;
            string matchingProductCode;
            string patchProductCode;
            // Set by the MSI calls below before they are read.
            bool needsRebootPatch,transactionNeedsReboot,commitOk;

            // BeginTransaction
            try
            {
                // MSPs are applied in the order of the sub-patch; the first failure stops the loop
                // and rolls everything back.
                foreach (PatchDescriptionPatchFilesMsiPatchFile msiPatch in patchToUse.Files.MsiPatchFile)
                {
                    // Every MSP listed in the description must have a file on disk, or the
                    // transaction is rolled back.
                    if (!msiPatchFilesOnDisk.TryGetValue(msiPatch, out msiFileOnDisk))
                    {
                        Log.Logger.Error("The physical MSI patch file for patch \"{0}\" (\"{1}\") is missing.", msiPatch.PatchGuid, msiPatch.FileName);
                        isCommitMode = false;
                        break;
                    }

                    Log.Logger.Trace("Check if MSI patch \"{0}\" (\"{1}\") must be installed.", msiPatch.PatchGuid, msiFileOnDisk.FullName);

                    // Reset for each MSP, so a match from the previous MSP is not reused.
                    matchingProductCode = null;
                    // Finds the first installed MSI product of the main product that this MSP
                    // targets.
                    foreach (string productCode in mainProductToPatch.InstalledMsiProductCodes)
                    {
                        foreach (PatchDescriptionPatchFilesMsiPatchFileProductCode msiPatchProductCode in msiPatch.ProductCode)
                        {
                            // Only the patch's code is upper-cased here, so the installed codes
                            // must already be upper case to match.
                            patchProductCode = msiPatchProductCode.ProductCode.ToUpper();
                            // Exact, case-sensitive comparison.
                            if (productCode.Equals(patchProductCode))
                            {
                                Log.Logger.Trace("The MSI product \"{0}\" is installed for main product \"{1}\".", productCode, mainProductToPatch.ArpRegistryKeyName);
                                matchingProductCode = patchProductCode;
                                break;
                            }
                        }
                        // Stops at the first match.
                        if (matchingProductCode != null)
                            break;
                    }
                    // An MSP without an installed target product rolls back the whole transaction.
                    if (matchingProductCode == null)
                    {
                        Log.Logger.Error("Patch for main product \"{0}\": could not find matching installed MSI product code for the product codes of the patch.", mainProductToPatch.ArpRegistryKeyName);
                        isCommitMode = false;
                        break;
                    }

                    Log.Logger.Trace("Installing MSI patch \"{0}\" for MSI product \"{1}\".", msiFileOnDisk.FullName, matchingProductCode);

                    // The install properties are read again for each MSP and passed to MSI with
                    // it.
                    PropertiesFromRegistry = GetValueDataFromProductArp(mainProductToPatch, "InstallProperties");
                    // Patching without these properties is refused and rolls back the transaction.
                    if (string.IsNullOrEmpty(PropertiesFromRegistry))
                    {
                        Log.Logger.Error("The value \"{0}\" in the main ARP entry does not exist or is invalid. Can't install this patch.", "InstallProperties");
                        isCommitMode = false;
                        break;
                    }

                    // Applies the MSP to the matching product inside the open transaction.
                    status = Msi.InstallPatch(msiFileOnDisk, matchingProductCode, PropertiesFromRegistry, out needsRebootPatch);
                    if (needsRebootPatch)
                    {
                        Log.Logger.Trace("MSI returns: reboot needed.");
                    }
                    // |= keeps a reboot request from any earlier MSP.
                    PatchInstaller.MainResultRebootNeeded |= needsRebootPatch;

                    // Any non-zero status counts as failure and triggers a rollback.
                    if (status != 0)
                    {
                        Log.Logger.Error("Error applying MSI update \"{0}\". The returned error was: {1} (0x{1:x8})", msiFileOnDisk.FullName, status);
                        isCommitMode = false;
                        break;
                    }
                    // Records the applied pair for the ARP entry and later uninstall.
                    mainProductAndPatchCodes.Add(new MsiProductCodePatchGuidPair(matchingProductCode, msiPatch.PatchGuid));
                }//end for loop
            }
            catch (Exception ex)
            {
                // Exceptions also roll back the transaction.
                Log.Logger.Error("Exception occurred applying the MSI patches: {0}", ex.Message);
                Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                isCommitMode = false;
            }
            finally
            {
                // The finally block ends the transaction on every path, including after
                // exceptions.
                Log.Logger.Trace("Ending transaction: \"{0}\".", isCommitMode ? "commit" : "rollback");
                // Commits only when every MSP applied; otherwise rolls back.
                status = Msi.EndTransaction(isCommitMode, out transactionNeedsReboot);
                if (transactionNeedsReboot)
                {
                    Log.Logger.Trace("MSI returns: reboot needed.");
                }
                // Ending the transaction can itself request a reboot.
                PatchInstaller.MainResultRebootNeeded |= transactionNeedsReboot;
                // A status of 0 means the commit or rollback itself succeeded.
                if (status == 0)
                {
                    commitOk = true;
                }
                else
                {
                    commitOk = false;
                    Log.Logger.Error("Error executing MsiEndTransaction(\"{0}\"). The returned error was: {1} (0x{1:x8})", isCommitMode ? "commit" : "rollback", status);
                }
            }
            // The list is returned only when commit was requested and succeeded; for example, with
            // three MSPs where the second fails, the transaction is rolled back and null is
            // returned.
            if (isCommitMode)
            {
                if (commitOk)
                {
                    Log.Logger.Trace("MSI patch installed successfully.");
                    return mainProductAndPatchCodes;
                }
            }

            // Covers rollbacks and failed commits.
            Log.Logger.Trace("MSI patch install failed.");
            return null;
        }

        /// <summary>
        /// Creates an ARP (= Add/Remove Programs) registry entry for the patch. Importent is,
        /// that there are only so many ArpEntries for patches to a product, like MSI patches
        /// applied.
        /// </summary>
        /// <param name="patchDescription">The patch to create the entry for.</param>
        /// <param name="mainProductToPatch">The product the patch is for.</param>
        /// <param name="patchInstallerToUse">The patch installer executable to use.</param>
        /// <param name="msiProductCodes">The set of MSI product codes and patches to use.</param>
        /// <returns>True in case of success otherwise false.</returns>
        private static bool CreateArpPatchEntry(PatchDescription patchDescription, ArpMainEntry mainProductToPatch, FileInfo patchInstallerToUse, List<MsiProductCodePatchGuidPair> msiProductCodes)
        {
            // Invalid arguments throw; callers catch these and treat them as a missing ARP entry.
            if (patchDescription == null)
            {
                Log.Logger.Fatal("Parameter patchDescription must not be null.");
                throw new ArgumentNullException("patchDescription", "Parameter patchDescription must not be null.");
            }
            if (mainProductToPatch == null)
            {
                Log.Logger.Fatal("Parameter mainProductToPatch must not be null.");
                throw new ArgumentNullException("mainProductToPatch", "Parameter mainProductToPatch must not be null.");
            }
            // A null installer is only logged here.
            if (patchInstallerToUse == null)
            {
                Log.Logger.Info("Parameter patchInstallerToUse is null. Can't create an uninstall entry.");
            }
            else if (!patchInstallerToUse.Exists)
            {
                Log.Logger.Fatal("Parameter patchInstallerToUse: file must exist. \"{0}\".", patchInstallerToUse);
                throw new ArgumentException(string.Format("Parameter patchInstallerToUse: file must exist. \"{0}\".", patchInstallerToUse), "patchInstallerToUse");
            }
            // At least one applied MSI patch is required for an entry.
            if (msiProductCodes == null)
            {
                Log.Logger.Fatal("Parameter msiProductCodes must not be null.");
                throw new ArgumentNullException("msiProductCodes", "Parameter msiProductCodes must not be null.");
            }
            // An empty list throws as well.
            if (msiProductCodes.Count == 0)
            {
                Log.Logger.Fatal("Parameter msiProductCodes must not be empty.");
                throw new ArgumentException("Parameter msiProductCodes must not be empty.", "msiProductCodes");
            }
            // The installer's full path is part of the log line.
            Log.Logger.Trace("Creating ARP patch entry for patch \"{0}\", main product \"{1}\", torneTec Setup \"{2}\", \"{3}\" installed MSI patches.",
                new object[]{patchDescription.PatchVersion.MainPatchGuid, mainProductToPatch.ArpRegistryKeyName,
                patchInstallerToUse.FullName, msiProductCodes.Count});

            // Registry values for the patch entry. Dictionary.Add throws on a duplicate name;
            // reading the parent's DisplayName throws if that value is missing, and Install
            // catches both.
            Dictionary<string, string> miscDataForPatch = new Dictionary<string, string>();

            // Set essential Product derived info

            miscDataForPatch.Add("ParentDisplayName", (string)(mainProductToPatch.Values["DisplayName"].data));
            // Links the patch entry to its main product.
            miscDataForPatch.Add("ParentKeyName", mainProductToPatch.ArpRegistryKeyName);

            // Special treatment of hot fixes for preventing give them distrubing
            // uninstall labels
            if (!patchDescription.Arp.Visible)
            {
                // Windows does not list ARP entries with SystemComponent set to 1 in its program
                // list, so hidden patches get no visible uninstall entry.
                miscDataForPatch.Add("SystemComponent", "1");
            }

            // Icons point to the installed setup copy, which exists only for visible patches.
            if (null != patchInstallerToUse && patchDescription.Arp.Visible)
            {
                // DisplayIcon:
                // An icon to use for this product (or component program) in the Add/Remove Programs Control Panel.
                // If not fully qualified, it is assumed that it is located in the Windows\Installer\{GUID} folder (where {GUID} is the product code of the product being installed).

                // IconFileName
                // The icon associated with this patch. The value should be the fully-qualified path to the file containing the icon.
                miscDataForPatch.Add("IconFileName", patchInstallerToUse.FullName);
                // Both icon values use the same executable.
                miscDataForPatch.Add("DisplayIcon", patchInstallerToUse.FullName);
            }
            // Each optional value from the description is written only when it is non-empty.
            if (null != patchDescription.Arp.Comments && patchDescription.Arp.Comments.Length != 0)
            {
                miscDataForPatch.Add("Comments", patchDescription.Arp.Comments);
            }
            if (null != patchDescription.Arp.Contact && patchDescription.Arp.Contact.Length != 0)
            {
                miscDataForPatch.Add("Contact", patchDescription.Arp.Contact);
            }
            if (null != patchDescription.Arp.DisplayName && patchDescription.Arp.DisplayName.Length != 0)
            {
                miscDataForPatch.Add("DisplayName", patchDescription.Arp.DisplayName);
            }
            if (null != patchDescription.Arp.DisplayVersion && patchDescription.Arp.DisplayVersion.Length != 0)
            {
                miscDataForPatch.Add("DisplayVersion", patchDescription.Arp.DisplayVersion);
            }
            if (null != patchDescription.Arp.HelpLink && patchDescription.Arp.HelpLink.Length != 0)
            {
                miscDataForPatch.Add("HelpLink", patchDescription.Arp.HelpLink);
            }
            if (null != patchDescription.Arp.HelpTelephone && patchDescription.Arp.HelpTelephone.Length != 0)
            {
                miscDataForPatch.Add("HelpTelephone", patchDescription.Arp.HelpTelephone);
            }
            if (null != patchDescription.Arp.Publisher && patchDescription.Arp.Publisher.Length != 0)
            {
                miscDataForPatch.Add("Publisher", patchDescription.Arp.Publisher);
            }
            if (null != patchDescription.Arp.Readme && patchDescription.Arp.Readme.Length != 0)
            {
                miscDataForPatch.Add("Readme", patchDescription.Arp.Readme);
            }
            if (null != patchDescription.Arp.URLInfoAbout && patchDescription.Arp.URLInfoAbout.Length != 0)
            {
                // The registry value names use "Url" where the description uses "URL".
                miscDataForPatch.Add("UrlInfoAbout", patchDescription.Arp.URLInfoAbout);
            }
            if (null != patchDescription.Arp.URLUpdateInfo && patchDescription.Arp.URLUpdateInfo.Length != 0)
            {
                miscDataForPatch.Add("UrlUpdateInfo", patchDescription.Arp.URLUpdateInfo);
            }

            // This parameters must not be overwritten elsewhere
            miscDataForPatch.Add("NoModify", "1");
            // Modify and repair are always disabled; only uninstall is offered.
            miscDataForPatch.Add("NoRepair", "1");

            // Writing the entry is the only step here that can fail without throwing out of the
            // method.
            try
            {
                // Here we set the immutable version for given ArpPath
                ArpPatchEntry addPatchEntry = new ArpPatchEntry(mainProductToPatch.ArpRegistryKeyName, patchDescription.PatchVersion.MainPatchVersion, miscDataForPatch, msiProductCodes);
                // The installer path is passed to the entry writer when it stores the entry.
                addPatchEntry.WriteArpEntryToRegistry(patchInstallerToUse.FullName);
            }
            catch (Exception ex)
            {
                Log.Logger.Fatal("Can't create the ARP patch entry for patch \"{0}\", product \"{1}\". Exception: \"{2}\".",
                    patchDescription.PatchVersion.MainPatchGuid, mainProductToPatch.ArpRegistryKeyName, ex.Message);
                // A write failure gives false; Install then reports the missing entry.
                return false;
            }
            // True once the entry was written.
            return true;
        }

        // Uninstall phase
        /// <summary>
        /// Removes the patch from the system. This is done by removing
        /// all the MSI patches for the specified products and
        /// the update products registry entries.
        /// </summary>
        /// <param name="patchToDelete">The specified ARP entry.</param>
        /// <param name="mainProduct">The specified main product to remove the patch from.</param>
        /// <returns></returns>
        private static bool Uninstall(ArpPatchEntry patchToDelete, ArpMainEntry mainProduct)
        {
            // Null arguments are programming errors and throw.
            if (null == patchToDelete)
            {
                Log.Logger.Fatal("Parameter patchToDelete must not be null.");
                throw new ArgumentNullException("patchToDelete", "Parameter patchToDelete must not be null.");
            }
            if (null == mainProduct)
            {
                Log.Logger.Fatal("Parameter mainProduct must not be null.");
                throw new ArgumentNullException("mainProduct", "Parameter mainProduct must not be null.");
            }
            // Here do the actual uninstall work
            UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_Uninstalling);
            
            // TornetecCreated holds the list of product/patch pairs written at install time;
            // without it nothing can be removed.
            if (patchToDelete.TornetecCreated != null)
            {   
                // Decides whether the ARP patch entry is removed.
                bool patchesRemoved = false;

                UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_WaitMSI);
                Helpers.Logging.Log.Logger.Trace(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_WaitMSI);
                // Waits for other MSI activity before starting the transaction.
                MsiInProgress.PollIsNoMsiInProgress(1, 60);

                UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_Uninstalling);

                // Parsing or removal failures make the uninstall fail and keep the ARP entry.
                try
                {
                    // Extract the guids from the entry
                    IList<MsiProductCodePatchGuidPair> codeGuidPairs = MsiProductCodePatchGuidPair.GetListFromString(patchToDelete.TornetecCreated);

                    // UninstallPatches removes all listed MSPs in one transaction.
                    patchesRemoved = UninstallPatches(codeGuidPairs);
                }
                catch (Exception)
                {
                    // An exception is treated like a failed removal.
                    Console.WriteLine("UninstallPatches failed.");
                    Log.Logger.Fatal("UninstallPatches failed. Will not remove the ARP patch entry \"{0}\".",
                        patchToDelete.ArpRegistryKeyName);
                    patchesRemoved = false;
                }

                // The ARP entry is removed only after all MSPs were removed.
                if (patchesRemoved)
                {
                    try
                    {
                        // Removing the entry hides the patch in ARP.
                        patchToDelete.RemoveArpEntryFromRegistry();
                    }
                    catch (Exception ex)
                    {
                        // A failure to remove the entry is only logged and does not change the
                        // result.
                        Log.Logger.Error("Removing the ARP patch entry \"{0}\" failed. Exception: \"{1}\".",
                            patchToDelete.ArpRegistryKeyName, ex.Message);
                    }
                }
                else
                {
                    // The entry stays, so the user can try the uninstall again.
                    Log.Logger.Error("UninstallPatches failed. Will not remove the ARP patch entry \"{0}\".",
                        patchToDelete.ArpRegistryKeyName);
                        return false;
                }
            }
            else
            {
                // An entry without the pair list cannot be uninstalled.
                Log.Logger.Error("The list of installed patch guids is missing from the ARP patch entry \"{0}\". Cant uninstall.",
                    patchToDelete.ArpRegistryKeyName);
                return false;
            }

            // True when no post action exists.
            bool postMspActionResult = true;

            // Get an info of existence of an post-msi-action
            string postMspActionLocation = Filesystem.EndWithPathSeperator(Application.StartupPath) + "CustomInstall.bat";
            // The batch file is looked for in this program's own folder, where Install copied it.
            if (File.Exists(postMspActionLocation))
            {
                UserInterface.BackgroundWindow.ProgressBarIncrement(1);
                UserInterface.BackgroundWindow.SetProgressBarActivity(UserInterface.Forms.Properties.Resources.BackgroundWindow_Activity_PostMsiActions);

                // Runs with DS_Uninstall=1 in the environment.
                postMspActionResult = ExcecutePostMspAction(postMspActionLocation);
            }

            // After the MSI step, only the post action decides the result.
            return postMspActionResult;
        }

        /// <summary>
        /// Removes all the patches specified by the MSI product and patch codes.
        /// </summary>
        /// <param name="msiPatchCodes"></param>
        /// <returns></returns>
        private static bool UninstallPatches(IList<MsiProductCodePatchGuidPair> msiPatchCodes)
        {
            // A null list throws.
            if (null == msiPatchCodes)
            {
                Log.Logger.Fatal("Parameter msiPatchCodes must not be null.");
                throw new ArgumentNullException("msiPatchCodes", "Parameter msiPatchCodes must not be null.");
            }
            // An empty list succeeds without opening a transaction.
            if (msiPatchCodes.Count == 0)
            {
                Log.Logger.Warn("Parameter msiPatchCodes is empty. Nothing to do");
                // Nothing to remove counts as success.
                return true;
            }

            // Same UI and logging settings as for install.
            IntPtr sessionHandleNotUsed = IntPtr.Zero;
            // Set before the transaction starts.
            Msi.MsiSetInternalUI(Msi.INSTALLUILEVEL.INSTALLUILEVEL_DEFAULT |
                                        Msi.INSTALLUILEVEL.INSTALLUILEVEL_NONE |
                                        Msi.INSTALLUILEVEL.INSTALLUILEVEL_HIDECANCEL,
                                        ref sessionHandleNotUsed);
            // Set logging enabled for uninstall
            Msi.SetLogModePatch();

            uint hTransaction;
            // All removals share one transaction.
            uint status = Msi.BeginTransaction("torneTec Setup uninstall patch", out hTransaction);
            // Without a transaction nothing is removed.
            if (status != 0)
            {
                Log.Logger.Fatal("Can't begin MSI remove patch sequence. BeginTransaction returned the following error: " +
                                         "{0} (0x{0:x8}).", status);
                return false;
            }

            // Becomes false at the first failure, which turns commit into rollback.
            bool isCommitMode = true;
            // Set in the finally block from the status of ending the transaction.
            bool endTransactionOk = false;

            try
            {
                // Pairs are removed in list order; the first failure stops the loop.
                foreach (MsiProductCodePatchGuidPair productCodePatchGuidPair in msiPatchCodes)
                {
                    // Finally remove the msp patch
                    bool patchNeedsReboot;
                    // Removes the MSP with this GUID from the listed MSI product.
                    status = Msi.UninstallPatch(productCodePatchGuidPair.PatchGuid, productCodePatchGuidPair.ProductCode, out patchNeedsReboot);
                    // |= keeps a reboot request from any earlier removal.
                    PatchInstaller.MainResultRebootNeeded |= patchNeedsReboot;
                    // Any non-zero status rolls back all removals.
                    if (status != 0)
                    {
                        Log.Logger.Error("Error removing MSI patch \"{0}\" from product \"{1}\". The returned error was: {2} (0x{2:x8})",
                            productCodePatchGuidPair.PatchGuid, productCodePatchGuidPair.ProductCode, status);
                        isCommitMode = false;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error("Exception occurred uninstalling the MSI patches: {0}", ex.Message);
                Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                isCommitMode = false;
            }
            finally
            {
                bool transactionNeedsReboot;
                // Ends the transaction on every path, committing only if every removal succeeded.
                uint endTransactionStatus = Msi.EndTransaction(isCommitMode, out transactionNeedsReboot);
                // Ending the transaction can request a reboot too.
                PatchInstaller.MainResultRebootNeeded |= transactionNeedsReboot;
                // A failure to end the transaction makes the method fail even after successful
                // removals.
                if (endTransactionStatus != 0)
                {
                    endTransactionOk = false;
                    Log.Logger.Error("Error executing MsiEndTransaction({0}). The returned error was: {1} (0x{1:x8})", isCommitMode, endTransactionStatus);
                }
                else
                {
                    endTransactionOk = true;
                }
            }
            // True only when all removals succeeded and the commit went through.
            return isCommitMode && endTransactionOk;
        }

        /// <summary>
        /// OS Check and special precondition
        /// Administatorpermission
        /// MSI 4.5 verifay
        /// </summary>
        /// <returns></returns>
        private static bool CheckPreconditions()
        {
            // Checks run in order: rights first, then the MSI version.
            Log.Logger.Trace("Checking preconditions.");

            // The identity of the current process token; without UAC elevation the Administrator
            // role test fails even for administrator accounts.
            WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent();
            // Role checks are made on this principal.
            WindowsPrincipal principal = new WindowsPrincipal(windowsIdentity);

            // Either the Administrator or the SystemOperator role is enough.
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator) && !principal.IsInRole(WindowsBuiltInRole.SystemOperator))
            {
                // In --nogui mode missing rights are not logged here; Main logs the failed
                // preconditions.
                if (!Options.ClOptions.NoGui)
                {
                    Log.Logger.Warn("No Admin rights.");
                    UserInterface.MessageBoxes.CheckPreconditions_NotAdminError();
                }
                // Missing rights fail before the MSI version is read.
                return false;
            }

            // MSI 4.5 is needed for the multi-package transactions used by InstallPatch and
            // UninstallPatches.
            MsiVersion msiVersionFound = Msi.GetMsiVersion();
            // For example, 4.5 and 5.0 pass, while 4.0 and 3.1 fail.
            if (msiVersionFound.MajorVersion < 4 || (msiVersionFound.MajorVersion == 4 && msiVersionFound.MinorVersion < 5))
            {
                Log.Logger.Error("Found MSI version \"{0}\". At least version 4.5 is required.", msiVersionFound.ToString());
                if (!Options.ClOptions.NoGui)
                {
                    UserInterface.MessageBoxes.CheckPreconditions_NotMsi45Error();
                }
                // A too-old MSI fails the preconditions.
                return false;
            }
            // Both conditions hold.
            return true;
        }

        /// <summary>
        /// Computes the main() result code depending on some values.
        /// </summary>
        /// <returns>The result code.</returns>
        private static int ComputeMainResultCode()
        {
            // Only the error flag goes into the code; reboot and reported-error flags do not.
            Log.Logger.Trace("Computing the main() result code.");

            // Starts from the no-error value; flags are combined with |.
            Constants.MainResultCodes mainResultCode = Constants.MainResultCodes.ResultNoErrorCode;

            // MainResultError is set by failure paths and by the unhandled exception handlers.
            if (PatchInstaller.MainResultError)
            {
                Log.Logger.Trace("The error flag is set. Adding \"{0}\" to the result.", Constants.MainResultCodes.ResultErrorCode);
                // Adds the error bit.
                mainResultCode |= Constants.MainResultCodes.ResultErrorCode;
            }

            Log.Logger.Trace("Returning result code \"{0}\" (\"{1}\").", (int)mainResultCode, mainResultCode);

            // Main prints this value as PATCHINSTALLER_GLOBALRETURN and returns it as exit code.
            return (int)mainResultCode;
        }

        /// <summary>
        /// Informs the user about a pending reboot and initiates the Windows Vista / Windows 2008 server logout ui or
        /// the Windows XP shutdown dialog.
        /// </summary>
        /// <returns>True in case of success. False in case of not rebooting because the user declined the action.</returns>
        private static bool AskForAndInitiateSystemRebootNow()
        {
            // The reboot state is stored before any prompt, so it is recorded even when the user
            // declines.
            Log.Logger.Info("Reboot required.");
            // Save state for rebooting
            RebootRequired.SetIsPrevRebootRequired();

            // OK means reboot; the options below can change it to Cancel.
            DialogResult rebootDialogResult = DialogResult.OK;

            // Without --noreboot the user is asked, unless --ignorependingreboot is set.
            if (!Options.ClOptions.NoReboot)
            {
                // --ignorependingreboot cancels the reboot without asking.
                if (Options.ClOptions.IgnorePendingReboot)
                {
                    Log.Logger.Info("Reboot cancelled by commandline option --ignorependingreboot.");
                    Log.Logger.Warn("------------------!!! Important message begin: !!!------------------");
                    Log.Logger.Warn("torneTec Setup will ignore required reboots before or after installing torneTec products.");
                    Log.Logger.Warn("------------------!!! Important message end. !!!--------------------");
                    Console.WriteLine("WARN: Reboot cancelled by commandline option --ignorependingreboot.");
                    Console.WriteLine("------------------!!! Important message begin: !!!------------------");
                    Console.WriteLine("WARN: torneTec Setup will ignore required reboots before or after installing torneTec products.");
                    Console.WriteLine("------------------!!! Important message end. !!!--------------------");
                    // Cancel means no reboot.
                    rebootDialogResult = DialogResult.Cancel;
                }
                else
                {
                    // The user decides in the prompt.
                    Log.Logger.Trace("Asking user for reboot the system.");
                    // DoInstall selects the prompt's install or uninstall wording.
                    rebootDialogResult = UserInterface.MessageBoxes.AskForReboot(DoInstall);
                }
            }
            // --noreboot always declines, with or without a GUI, whatever was decided above.
            if (Options.ClOptions.NoReboot)
            {
                // With both options set, the --ignorependingreboot warning is shown instead of the
                // --noreboot one.
                if (Options.ClOptions.IgnorePendingReboot)
                {
                    Log.Logger.Info("Reboot cancelled by commandline option --ignorependingreboot.");
                    Log.Logger.Warn("------------------!!! Important message begin: !!!------------------");
                    Log.Logger.Warn("torneTec Setup will ignore required reboots before or after installing torneTec products.");
                    Log.Logger.Warn("------------------!!! Important message end. !!!--------------------");
                    Console.WriteLine("WARN: Reboot cancelled by commandline option --ignorependingreboot.");
                    Console.WriteLine("------------------!!! Important message begin: !!!------------------");
                    Console.WriteLine("WARN: torneTec Setup will ignore required reboots before or after installing torneTec products.");
                    Console.WriteLine("------------------!!! Important message end. !!!--------------------");
                    rebootDialogResult = DialogResult.Cancel;
                }
                else
                {
                    // --noreboot alone tells the user to restart manually.
                    Log.Logger.Info("Reboot cancelled by commandline option --noreboot.");
                    Log.Logger.Warn("---------------!!! Important message begin: !!!------------------");
                    Log.Logger.Warn("Your computer needs to be restarted. Reboot your sysem before continuing.");
                    Log.Logger.Warn("---------------!!! Important message end. !!!--------------------");
                    Console.WriteLine("");
                    Console.WriteLine("---------------!!! Important message begin: !!!------------------");
                    Console.WriteLine("Your computer needs to be restarted. Reboot your sysem before continuing.");
                    Console.WriteLine("---------------!!! Important message end. !!!--------------------");
                }
                // Overrides any earlier result, so --noreboot never reboots.
                rebootDialogResult = DialogResult.Cancel;
            }


            // Only an OK result triggers the reboot.
            if (DialogResult.OK == rebootDialogResult)
            {
                try
                {
                    // Starts the system restart without forcing programs to close.
                    WindowsController.ExitWindows(WindowsController.RestartOptions.Reboot, false);
                }
                catch (Exception)
                {
                    // A failure to start the reboot gives false.
                    return false;
                }
                return true;
            }
            else
            {
                // The reboot was declined, either by the user or by an option.
                Log.Logger.Trace("User declined the system reboot.");
                return false;
            }
        }

        /// <summary>
        /// Show Dialog to select instances
        /// </summary>
        /// <param name="patchDescription"></param>
        /// <param name="mainProductsToPatch"></param>
        /// <returns></returns>
        internal static Dictionary<ArpMainEntry, PatchDescriptionPatch> ShowSelectProductInstancesToPatchDialog(PatchDescription patchDescription, Dictionary<ArpMainEntry, PatchDescriptionPatch> mainProductsToPatch)
        {
            // The dialog is disposed when the method returns; showing it again keeps the user's
            // check marks.
            using (SelectProductInstancesToPatchDialog dlg = new SelectProductInstancesToPatchDialog(patchDescription, mainProductsToPatch))
            {
                // The dialog is shown again after a withdrawn cancel or an empty selection that
                // the user wants to correct.
                bool showAgain = true;
                while (showAgain)
                {
                    // Modal, owned by the background window.
                    DialogResult dialogResult = dlg.ShowDialog(UserInterface.BackgroundWindow.backgroundForm);
                    showAgain = false;
                    // OK returns the checked products.
                    if (DialogResult.OK == dialogResult)
                    {
                        // The user made a selection.
                        Dictionary<ArpMainEntry, PatchDescriptionPatch> selectedProductsToUpdate = new Dictionary<ArpMainEntry, PatchDescriptionPatch>();
                        // Each checked item's value must be a product/sub-patch pair.
                        foreach (DevExpress.XtraEditors.Controls.CheckedListBoxItem item in dlg.dxtclbInstanceList.Items)
                        {
                            // Unchecked items are left out.
                            if (CheckState.Checked == item.CheckState)
                            {
                                object val = item.Value;
                                // Any other value type throws, which the all-products branch logs
                                // and rethrows to Main.
                                if (!(val is KeyValuePair<ArpMainEntry, PatchDescriptionPatch>))
                                {
                                    Log.Logger.Fatal("Expected a KeyValuePair<ArpMainEntry, PatchDescriptionPatch> value, but got a \"{0}\" value.", val.GetType());
                                    throw new InvalidOperationException("Wrong type");
                                }
                                // The pair is copied into the result dictionary.
                                KeyValuePair<ArpMainEntry, PatchDescriptionPatch> kvp = (KeyValuePair<ArpMainEntry, PatchDescriptionPatch>)item.Value;
                                // Dictionary.Add would throw on a repeated product key.
                                selectedProductsToUpdate.Add(kvp.Key, kvp.Value);
                            }
                        }
                        // The dictionary is never null here, so only the count matters.
                        if (null == selectedProductsToUpdate || selectedProductsToUpdate.Count == 0)
                        {
                            // The users seleceted OK but no product or patch.
                            if (Options.ClOptions.NoGui)
                            {
                                // Without a GUI, the continue ends the loop because showAgain is false,
                                // and the method returns null, which the caller treats like
                                // cancel.
                                continue;
                            }
                            else if (DialogResult.No == UserInterface.MessageBoxes.NoProductSelected())
                            {
                                // No in the NoProductSelected prompt shows the selection dialog
                                // again.
                                showAgain = true;
                                continue;
                            }
                            else
                            {
                                showAgain = false;
                                // Otherwise an empty dictionary is returned, which the caller
                                // treats as no instance selected.
                                return selectedProductsToUpdate;
                            }
                        }
                        // A non-empty selection is returned directly.
                        return selectedProductsToUpdate;
                    }
                    else if (DialogResult.Cancel == dialogResult)
                    {

                        // A cancel must be confirmed; the default button is No.
                        if (DialogResult.No == MessageBox.Show(UserInterface.BackgroundWindow.backgroundForm, UserInterface.Forms.Properties.Resources.UIAction_ShowUIDialogWithStdSize_ConfirmInstallCancel_Text, UserInterface.Forms.Properties.Resources.UIAction_ShowUIDialogWithStdSize_ConfirmInstallCancel_Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2))
                        {
                            showAgain = true;
                            continue;
                        }
                        else
                        {
                            // A confirmed cancel returns null.
                            return null;
                        }
                    }
                    else
                    {
                        // Any other dialog result is treated like cancel.
                        return null;
                    }
                }
                // Reached when the loop ends without a return, as in the --nogui case.
                return null;
            }
        }

        /// <summary>
        /// This method shows the patch installer welcome dialog
        /// There are buttons for options to continue or cancel setup action
        /// </summary>
        /// <returns></returns>
        internal static DialogResult ShowPatchInstallerWelcomeDialog()
        {
            // A new dialog instance is created for each call.
            TornetecWelcomeDialog dialog = new TornetecWelcomeDialog();
            DialogResult dialogResult = DialogResult.Cancel;

            // The back button is disabled because this is the first dialog.
            dialog.btnBack.Enabled = false;
            // The welcome text comes from the resources.
            dialog.lblWelcomeText.Text = UserInterface.Forms.Properties.Resources.ShowTornetecWelcomeDialog_lblWelcomeText;

            bool showAgain = true;
            // Loops until the user continues or confirms a cancel.
            while (showAgain)
            {
                showAgain = false;
                // Modal, owned by the background window.
                dialogResult = dialog.ShowDialog(UserInterface.BackgroundWindow.backgroundForm);

                // A cancel must be confirmed before it is returned.
                if (DialogResult.Cancel == dialogResult)
                {
                    // No in the confirmation shows the welcome dialog again.
                    if (DialogResult.No == MessageBox.Show(UserInterface.BackgroundWindow.backgroundForm, UserInterface.Forms.Properties.Resources.UIAction_ShowUIDialogWithStdSize_ConfirmInstallCancel_Text, UserInterface.Forms.Properties.Resources.UIAction_ShowUIDialogWithStdSize_ConfirmInstallCancel_Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2))
                    {
                        showAgain = true;
                    }
                }
            }
            // Cancel is returned only after a confirmed cancel.
            return dialogResult;
        }

        /// <summary>
        /// Searches for forbidden updates (="mutual exclusive updates") in current Installtion
        /// </summary>
        /// <param name="patchDescr">The patch to read forbidden patches.</param>
        /// <param name="path">current installation directory</param>
        /// <returns>true when forbidden update is found</returns>
        internal static bool FindForbiddenPatches(PatchDescription patchDescr, string path) {
        
            // Becomes true as soon as any excluded update is found installed.
            bool retStatus = false;

            // fill error dialog
            StringBuilder errMsg = new StringBuilder();
            // The message starts with a fixed English text, not with a resource string.
            errMsg.Append("Forbidden update found in current Installation:");
            errMsg.Append(Environment.NewLine);
            errMsg.Append(Environment.NewLine);

            // A null path becomes empty so that the message can still be formatted.
            if (string.IsNullOrEmpty(path))
                path = string.Empty;

            int countNumberOfForbiddens = 0;
            
            // Each excluded update in the description is checked.
            foreach (PatchDescriptionForbiddenExclusive forbiddenPatch in patchDescr.Forbidden)
            {
                try
                {
                    // The product code is upper-cased to match the ARP key form.
                    string MainProductCodeFromFile = forbiddenPatch.MainProductCode.ToUpper();
                    string MainPatchVersionFromFile = forbiddenPatch.MainPatchVersion;
                    string DisplayNameFromFile = forbiddenPatch.DisplayName;

                    countNumberOfForbiddens++;

                    // Test if there is an existing forbidden patch
                    string forbiddenPatchArpKeyName = MainProductCodeFromFile + MainPatchVersionFromFile;
                    // The ARP key name is the product code followed by the patch version, the same
                    // form FindInstalledPatchInstances uses.
                    Log.Logger.Trace("Check if forbidden update with current version \"{0}\" is installed.", forbiddenPatchArpKeyName);

                    // The excluded update's entry is opened through ArpMainEntry.
                    ArpMainEntry forbiddenPatchEntry = new ArpMainEntry(forbiddenPatchArpKeyName);

                    // A missing key means this excluded update is not installed.
                    if (!forbiddenPatchEntry.RegKeyExists)
                    {
                        Log.Logger.Trace("OK - no forbidden update with current version found: \"{0}\".", forbiddenPatchArpKeyName);
                        continue;
                    }
                    else
                    {
                        Log.Logger.Warn("Found forbidden update with current version: \"{0}\".", MainPatchVersionFromFile);
                        // All installed excluded updates are collected before the message is
                        // shown.
                        retStatus = true;
                        // Assert the found patch installation
                        errMsg.Append(string.Format("{0} {1}{2}at: \"{3}\".", DisplayNameFromFile, MainPatchVersionFromFile, Environment.NewLine, path));

                    }

                }
                catch (Exception ex)
                {
                    // An exception skips only this entry.
                    Log.Logger.Trace("Got exception while trying to get an ArpMainEntry object for product. Exception: {0}", ex.Message);
                    Log.Logger.Trace("Stack trace: {0}", Log.FullStackTrace(ex));
                    Log.Logger.Trace("Continuing with next product.");
                    continue;
                }
            }

            // A single message lists every installed excluded update.
            if (retStatus)
            {
                errMsg.Append(Environment.NewLine);
                errMsg.Append(Environment.NewLine);
                // The message ends with the instruction to uninstall first.
                errMsg.Append("You must unistall this update before.");

                string msg = errMsg.ToString();

                // The message is shown before the caller logs the abort.
                UserInterface.MessageBoxes.MainErrorMessageBox(msg, UserInterface.Forms.Properties.Resources.Title_TornetecPatch,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Exclamation);
            }

            // True stops the install for the current product.
            return retStatus;
        }

        /// <summary>
        /// Replaces the first [Name] in configPath by that property's value, with a path separator
        /// at its end, and returns an empty string when configPath has no '['. For example,
        /// "[INSTALLDIR]bin" with INSTALLDIR "C:\App" gives "C:\App\bin".
        /// </summary>
        private static string ReplaceKeywordInPath(string configPath, string strWithProperties)
        {
            // strWithProperties must not be null, because Trim is called on it first.
            strWithProperties = strWithProperties.Trim();

            Log.Logger.Trace("Input path string   : \"{0}\"", configPath);
            string retPath = string.Empty;

            string keyword = String.Empty;
            // Property names are written in square brackets.
            char startPropertyChar = '[';
            char endPropertyChar = ']';

            // If no keyword inserted, ignore this
            if (configPath.Contains(startPropertyChar.ToString()))
            {

                // get property as substring
                int firstPos = configPath.IndexOf(startPropertyChar);
                // The first ']' is taken; a missing ']' gives -1, and Substring below throws.
                int lastPos = configPath.IndexOf(endPropertyChar);
                // Length including both brackets; for "[INSTALLDIR]bin", the positions are 0 and
                // 11, so the length is 12.
                int keywordLength = lastPos - firstPos + (startPropertyChar.ToString().Length);
                // For the example, this is "[INSTALLDIR]".
                string fullPropStr = configPath.Substring(firstPos, keywordLength);
                Log.Logger.Trace("Found Property Keword to replace: \"{0}\"", fullPropStr);
                // get substring of property trim brackets
                char[] startAndEnd = { startPropertyChar, endPropertyChar };
                // Trims the brackets, giving "INSTALLDIR" for the example.
                string cleanPropertyName = fullPropStr.Trim(startAndEnd);
                Log.Logger.Trace("cleanPropertyName is: \"{0}\"", cleanPropertyName);
                // get property string
                string propertyValue = Parser.GetPropertyFromString(cleanPropertyName, strWithProperties);

                // Get pattern with brackets
                keyword = startPropertyChar.ToString() + cleanPropertyName + endPropertyChar.ToString();

                // ensure slash at the end
                propertyValue = Filesystem.EndWithPathSeperator(propertyValue);

                // ReplacePropertyVariables
                retPath = configPath.Replace(keyword, propertyValue);
            }
            // The log shows an empty result when no keyword was found.
            Log.Logger.Trace("Modified path string: \"{0}\"", retPath);
            // Only the first bracket pair is processed, but Replace changes every occurrence of
            // that keyword.
            return retPath;
        }

        /// <summary>
        /// Copy all log files from torneTec Setup to dedicated folder in
        /// ProgramData
        /// </summary>
        /// <param name="mainProdCode"></param>
        /// <param name="mainPatchGuid"></param>
        internal static void CopyLogfiles(string mainProdCode, string mainPatchGuid)
        {
            // prepare target dir
            string targetLogDir = GetLoggingDir(mainPatchGuid);

            // The folder name is derived from the patch GUID; the first parameter is not used.
            if (!string.IsNullOrEmpty(targetLogDir))
            {
                DirectoryInfo targetDir;
                // A failure to create the folder is ignored here; copying then fails and is
                // ignored as well.
                try
                {
                    // Created only when missing.
                    targetDir = new DirectoryInfo(targetLogDir);
                    // Refresh after Create updates the cached state of the DirectoryInfo.
                    if (!Directory.Exists(targetLogDir))
                    {
                        targetDir.Create();
                        targetDir.Refresh();
                    }
                }
                catch (Exception)
                {
                    // not an Error prone issue, because torneTec programs have to create dir if not existing
                }

                // search existing logs
                string source = Filesystem.EndWithPathSeperator(Path.GetTempPath()) + @"torneTecInstallerUpdate";
                // Any exception stops the copying of the remaining files.
                try
                {
                    // The temp log folder that Main set for logging.
                    DirectoryInfo tempLogdir = new DirectoryInfo(source);
                    // Only *.log files at the top level are moved, including the current log.
                    foreach (FileInfo file in tempLogdir.GetFiles("*.log"))
                    {
                        // Ensures the separator before the file name is appended.
                        targetLogDir = Filesystem.EndWithPathSeperator(targetLogDir);
                        FileInfo destFile = new FileInfo(targetLogDir + file.Name);
                        // A new file is copied; an existing one is appended to.
                        if (!destFile.Exists)
                        {
                            // Copies when no file of that name exists in the target folder.
                            file.CopyTo(targetLogDir + file.Name, true);
                        }
                        else
                        {
                            // Reads the whole source log to append it after a separator banner.
                            StreamReader sr = new StreamReader(File.OpenRead(file.FullName));
                            string logContent = sr.ReadToEnd();
                            using (StreamWriter w = destFile.AppendText())
                            {
                                w.WriteLine("=============================================================");
                                w.WriteLine("========================== new log ==========================");
                                w.WriteLine("=============================================================");
                                w.WriteLine(logContent);
                                w.Close();
                                w.Dispose();
                            }
                            sr.Close();
                            sr.Dispose();
                        }

                        // Pumps window messages and waits 2000 ms for each file before deleting
                        // it.
                        Application.DoEvents();
                        Thread.Sleep(2000);


                        // The source is deleted after copying, so a later call in the same run
                        // copies only what was logged since.
                        file.Delete();
                    }
                }
                catch (Exception)
                {
                    // not an Error prone issue, because torneTec programs have to create dir if not existing
                }
            }
        }

        /// <summary>
        /// Gets the dir were logfiles should be copied to
        /// </summary>
        /// <param name="mainPatchGuid"></param>
        /// <returns>logging dir</returns>
        internal static string GetLoggingDir(string mainPatchGuid)
        {
            // get clean guid
            char[] startAndEnd = { '{', '}' };
            // For example, "{ABC}" gives ProgramData\torneTec\ABC\torneTecInstaller. The default
            // "torneTecInstaller" gives ...\TORNETECINSTALLER\torneTecInstaller.
            string cleanMainPatchGuid = mainPatchGuid.Trim(startAndEnd);

            // Built in one step below.
            string targetLogDir = String.Empty;

            // find logdir
            string commonAppDataDir = Filesystem.EndWithPathSeperator(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            // CommonApplicationData is the all-users ProgramData folder.
            targetLogDir = Filesystem.EndWithPathSeperator(commonAppDataDir) + "torneTec\\" + cleanMainPatchGuid.ToUpper() + @"\torneTecInstaller";

            return (targetLogDir);
        }

        /// <summary>
        /// Checks for running setup with running Executables present in Windows Taskmanager
        /// </summary>
        /// <param name="listGuiProcesses">list containing running Guifull GUI Processes</param>
        /// <param name="listGuiLessProcesses">list containing GUIless GUI Processes</param>
        /// <returns></returns>
        private static bool CheckRunningProgramsFromResourceXml(out IList<string> listGuiProcesses, out IList<string> listGuiLessProcesses)
        {
            // False only when reading the executable list fails.
            bool returnStatus = true;

            // The out lists are always new, so callers never see their old contents.
            listGuiProcesses = new List<string>();
            listGuiLessProcesses = new List<string>();

            listGuiProcesses.Clear();
            listGuiLessProcesses.Clear();

            try
            {
                // handling GUI-yfull Processes

                Log.Logger.Trace("Reading GUI list.");

                // The list of executables is XML from the resources; each Executable element has
                // Kind and Name attributes.
                XmlReader readerGui = XmlReader.Create(new System.IO.StringReader(UserInterface.Forms.Properties.Resources.ExecutableList));
                // XElement.Load runs when the query is built, so closing the reader on the next
                // line is fine; only the Kind filter runs later.
                var guiExeList = from c in
                                  XElement.Load(readerGui).Elements("Executable")
                              where (c.Attribute("Kind").Value == "GUI")
                              select c;
                // The reader is closed here only if no exception was thrown.
                readerGui.Close();
                // An element without a Kind or Name attribute throws here, and the method returns
                // false.
                foreach (var entry in guiExeList)
                {
                    listGuiProcesses.Add(entry.Attribute("Name").Value);
                }

                // search for running processes
                foreach (string processName in new List<string>(listGuiProcesses))
                {
                    // The loop runs over a copy of the list so that names can be removed inside
                    // it; GetProcessesByName expects names without ".exe".
                    Process[] candidates = Process.GetProcessesByName(processName);
                    if (candidates.Length == 0)
                    {
                        // Names of programs that are not running are removed.
                        listGuiProcesses.Remove(processName);
                    }
                    else
                    {
                        // The remaining names are running and must be closed by the user.
                        Log.Logger.Info("   GUI process: \"{0}\" is still running - must be closed.", processName);
                    }
                }

                // handling GUI-less Processes and all GUI Processes
                Log.Logger.Trace("Reading GUIless list.");

                // The same resource is parsed again for the GUI-less entries.
                XmlReader readerGuiless = XmlReader.Create(new System.IO.StringReader(UserInterface.Forms.Properties.Resources.ExecutableList));
                var guilessExeList = from c in XElement.Load(readerGuiless).Elements("Executable")
                                 where (c.Attribute("Kind").Value == "GUIless")
                                 select c;

                // Closed after loading, as for the GUI list.
                readerGuiless.Close();

                // When any GUI name is running, the GUI-less list is returned unfiltered with
                // every listed name; only otherwise are names of programs not running removed.
                foreach (var entry in guilessExeList)
                {
                    listGuiLessProcesses.Add(entry.Attribute("Name").Value);
                }

                // Only if no GUI-full processes are running we want to collect GUI-less processes
                // Why? Generally you can terminate GUI-less procees, but it is not a good idea, because
                // then cleanup code must be written in patchinstaller
                if (listGuiProcesses.Count == 0)
                {
                    // search for running processes
                    foreach (string processName in new List<string>(listGuiLessProcesses))
                    {
                        // Checks each GUI-less name on a copy of the list, as above.
                        Process[] candidates = Process.GetProcessesByName(processName);
                        if (candidates.Length == 0)
                        {
                            // Names of GUI-less programs that are not running are removed.
                            listGuiLessProcesses.Remove(processName);
                        }
                        else
                        {
                            Log.Logger.Info("   GUI less process: \"{0}\" is still running - must be terminated.", processName);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The lists keep whatever was filled before the failure.
                Log.Logger.Error("Reading the list of executables failed: {0}", ex.Message);
                returnStatus = false;
            }

            // Callers only use the lists when this is true.
            return returnStatus;
        }

        /// <summary>
        /// Deletes the patch files next to this program and starts a batch file that removes this
        /// program's whole patch folder once the program has exited, then deletes itself. With the
        /// layout Install creates, the startup folder is ...\{GUID}\PatchInstaller, its parent is
        /// the {GUID} folder, and the batch file goes one level above that.
        /// </summary>
        private static void ClearUpPatchInstaller()
        {

            // delete xml,bat,msi files due to setup is based on running msp file
            string startupPath = Application.StartupPath;

            // The .xml, .msp and .bat files are removed first, while this program still runs.
            Filesystem.DeleteFilesByExtensionName(startupPath, "*.xml");
            Filesystem.DeleteFilesByExtensionName(startupPath, "*.msp");
            Filesystem.DeleteFilesByExtensionName(startupPath, "*.bat");

            // The folder of the running executable.
            DirectoryInfo installerDirectory = new DirectoryInfo(startupPath);
            // The folder that the batch file removes as a whole.
            DirectoryInfo patchDirectory = installerDirectory.Parent;
            // The batch file is written here, outside the folder it removes.
            DirectoryInfo setupDirectory = patchDirectory.Parent;

            // A batch file left by an earlier run is replaced.
            string batFilePath = setupDirectory.FullName + "\\MergedPatchInstaller.bat";

            // An existing file is deleted before the new one is written.
            if (File.Exists(batFilePath))
            {
                File.Delete(batFilePath);
            }

            // The batch text is written and closed before the process is started.
            using (StreamWriter sw = File.CreateText(batFilePath))
            {
                // The batch first changes two levels up from its working directory.
                sw.WriteLine(@"cd..\..");
                // Pinging the local machine 6 times is a common way to wait about five seconds,
                // giving this program time to exit.
                sw.WriteLine(@"ping -n 6 127.0.0.1 > nul");
                // Removes the patch folder with all its content, including this program's
                // executable.
                sw.WriteLine(@"rd /S /Q """ + patchDirectory.FullName + @"""");
                // The batch file then deletes itself.
                sw.WriteLine(@"del /F """ + batFilePath + @"""");
                sw.Close();
                sw.Dispose();
            }

            // The process is started and not waited for; Main returns right after.
            Process startBat = new Process();
            startBat.StartInfo.FileName = batFilePath;
            startBat.StartInfo.CreateNoWindow = true;
            // UseShellExecute false together with CreateNoWindow runs the batch file without a
            // window.
            startBat.StartInfo.UseShellExecute = false;
            // Start returns right away, so the batch runs while and after this program exits.
            startBat.Start();
        }

        #endregion
    } // END OF CLASS
} // END OF NAMESPACE
