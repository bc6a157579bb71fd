/*
 * Turns the installer's command-line arguments into one static Options object and rejects invalid
 * option combinations. ParseCommandLine runs once per process. It creates the Options instance and
 * a CommandLineParser bound to it, wraps unquoted arguments that contain spaces or tabs in double
 * quotes, parses, traces the resulting values, and then applies its checks in a fixed order. A
 * parser error, a help request, an unpaired --uninstall/--version, or --noreboot or --nogui
 * without a command each print usage through WriteUsageInfoToConsole and return false. Other code
 * reads the outcome afterwards through ClOptions and ClParser.
 */
using System;
using System.IO;
using System.Linq;
using Plossum.CommandLine;
using torneTec.SetupGen.Helpers.Logging;
using torneTec.SetupGen.PatchInstaller.UserInterface.Forms.Properties;
using System.Text.RegularExpressions;
using torneTec.SetupGen.Helpers;
using Console = System.Console;

namespace torneTec.SetupGen.PatchInstaller.CommandLine
{
    /// <summary>
    /// Option names are matched case-sensitively, so only the exact declared spelling sets a
    /// property. RequireExplicitAssignment=false lets a value follow its option as the next
    /// argument instead of requiring an assignment sign.
    /// </summary>
    [CommandLineManager(ApplicationName = "torneTec Setup",
                        Copyright = "Copyright (C) 2011, torneTec GmbH. All rights reserved.",
                        Description = "",
                        EnabledOptionStyles = OptionStyles.Windows|OptionStyles.LongUnix|
                                              OptionStyles.File|OptionStyles.Group,
                        IsCaseSensitive = true,
                        RequireExplicitAssignment=false,
                        Version = "1.1")]
    [CommandLineOptionGroup("commands", Name = "Commands")]
    [CommandLineOptionGroup("options", Name = "Options")]
    public class Options
    {
        /// <summary>
        /// The first ParseCommandLine call sets this and nothing clears it, which is what makes a
        /// second call throw.
        /// </summary>
        private static bool m_IsInitialized = false;

        #region -- CommandLine.Options declaration --

        #region Group: commands
        /// <summary>
        /// Null while --install is absent. The --noreboot and --nogui checks test for null, not for
        /// an empty string.
        /// </summary>
        private string m_Install;
        /// <summary>
        /// Prohibits has the parser record an error when --install and --uninstall both appear,
        /// which ParseCommandLine then reports through HasErrors.
        /// </summary>
        [CommandLineOption(Name = "install", 
                           Description  = "<Dir|MAINPRODUCTCODE>\r\n"+
                                          "Installs this update. Requires one Parameter: The installation directory or the MAINPRODUCTCODE of the torneTec installation to update.",
                                          GroupId="commands",
                                          Prohibits="uninstall")]
        public string Install
        {
            get { return m_Install; }
            set { m_Install = value; }
        }

        /// <summary>
        /// Null while --uninstall is absent. The pairing check with --version treats null and empty
        /// alike.
        /// </summary>
        private string m_Uninstall;
        [CommandLineOption(Name = "uninstall",  
                           Description  = "<Dir|MAINPRODUCTCODE> --version <VERSION>\r\n"+
                                          "Uninstalls this update. Requires one of this Parameter:\r\n"+
                                          "1) The installation directory. Make sure that the directory string is surrounded by quotes!\r\n" +
                                          "2) The MAINPRODUCTCODE of the torneTec installation from which the update should be removed. Requires the \"--version\" option.",
                                          GroupId="commands",
                                          Prohibits="install")]
        public string Uninstall
        {
            get { return m_Uninstall; }
            set { m_Uninstall = value; }
        }

        /// <summary>
        /// Also reachable through the aliases ? and help. When set, ParseCommandLine prints usage
        /// and returns false even for an otherwise valid command line, but only after the
        /// parser-error check.
        /// </summary>
        private bool m_Help;
		[CommandLineOption(Name = "h",
                           Aliases = "?,help",
                           Description = "Shows this help text.",
                           GroupId="commands",
                           Prohibits="")]
        public bool Help
		{
			get { return m_Help; }
			set { m_Help = value; }
		}

        #endregion

        #region Group: options
        /// <summary>
        /// Needed exactly when --uninstall has a non-empty value. Its Prohibits entry makes it
        /// conflict with --install at parse time.
        /// </summary>
        private string m_Version;
        [CommandLineOption(Name = "version", 
                           Description  = "The version of the update to remove. Must be used together with the \"--uninstall\" option.",
                           GroupId="options",
                           Prohibits="install")]
        public string Version
        {
            get { return m_Version; }
            set { m_Version = value; }
        }

        /// <summary>
        /// Accepted only together with --install or --uninstall, as ParseCommandLine enforces after
        /// parsing. The same holds for NoGui.
        /// </summary>
        private bool m_NoReboot;
        [CommandLineOption(Name = "noreboot",  
                           Description  = "Does not request a reboot and does not reboot. The \"--nogui\" option must also be specified.",
                           GroupId="options",
                           Prohibits="")]
        public bool NoReboot
        {
            get { return m_NoReboot; }
            set { m_NoReboot = value; }
        }

        private bool m_NoGui;
        [CommandLineOption(Name = "nogui",  
                           Description  = "Does not display any user interface. If a reboot is necessary and the \"--noreboot\" option is not supplied, the reboot will be initiated without confirmation. Check Logfile if a reboot is required.",
                           GroupId="options",
                           Prohibits="")]
        public bool NoGui
        {
            get { return m_NoGui; }
            set { m_NoGui = value; }
        }

        private bool m_Test;
        [CommandLineOption(Name = "test", 
                           Description = "For test only.",
                           GroupId="options",
                           Prohibits="")]
        public bool Test
        {
            get { return m_Test; }
            set { m_Test = value; }
        }

        /// <summary>
        /// Filled through SetIgnorePendingReboot, the member that carries the option attribute, and
        /// read back through IgnorePendingReboot.
        /// </summary>
        private bool m_IgnorePendingReboot;
        
        /// IMPORTANT! Don't delete the OptionAttribute from this method.
        [CommandLineOption(Name = "ignorependingreboot",  
                           Description = "Using --ignorependingreboot disables the torneTec Setup check for pending reboot.",
                           GroupId="options",
                           Prohibits="",
                           MaxOccurs = 0)]
        public void SetIgnorePendingReboot(bool value)
        {
            IgnorePendingReboot = value;
        }

        public bool IgnorePendingReboot
        {
            get { return m_IgnorePendingReboot; }
            set { m_IgnorePendingReboot = value; }
        }
        #endregion

        #endregion

        /// <summary>
        /// Null until ParseCommandLine runs; afterwards it is the single instance the parser
        /// filled.
        /// </summary>
        private static Options m_ClOptions;
        public static Options ClOptions 
        {
            get { return m_ClOptions; }
            private set { m_ClOptions = value; }
        }

        /// <summary>
        /// Kept after parsing because WriteUsageInfoToConsole reads its UsageInfo for the header
        /// and option list.
        /// </summary>
        private static CommandLineParser m_ClParser;
        public static CommandLineParser ClParser 
        {
            get { return m_ClParser; }
            private set { m_ClParser = value; }
        }


        public static bool IsInitialized
        {
            get { return m_IsInitialized; }
            private set { m_IsInitialized = value; }
        }

        /// <summary>
        /// Returns true only when parsing recorded no errors, help was not requested and every
        /// combination rule holds. It throws InvalidOperationException on a second call and may
        /// rewrite elements of args in place.
        /// </summary>
        public static bool ParseCommandLine(string[] args, bool containsExecutable)
        {
            if (IsInitialized)
            {
                throw new System.InvalidOperationException("The ParseCommandLine method can't be called twice.");
            }
            // Set before parsing, so a call that later fails or throws still blocks any further
            // call.
            IsInitialized = true;

            ClOptions = new Options();
            ClParser = new CommandLineParser(ClOptions);

            string quote = "\"";
            for (int i = 0; i < args.Length; i++)
            {
                // An argument like C:\Program Files\App contains a space and does not start with a
                // quote, so it gets a double quote added at each end before it reaches the parser.
                // Arguments already starting with a quote are left as they are.
                if( args[i].Contains(" ") || args[i].Contains("\t"))
                {
                    // Add quotes at front and end if argument was provided without.
                    if(!args[i].StartsWith("\""))
                    {
                        try
                        {
                            string replaceString = args[i].Insert(0, quote);
                            args[i] = replaceString.Insert(replaceString.Length, quote);
                        }
                        catch (Exception)
                        {}
                    }
                }
            }

            try
            {
                // Exceptions from Parse propagate unchanged. Option errors the parser records are
                // handled further down through HasErrors.
                ClParser.Parse(args, containsExecutable);
            }
            catch (Exception)
            {
                throw;
            }

            // The values are logged before validation, so the trace shows them even when a later
            // check rejects the command line.
            Log.Logger.Trace("ParseCommandLine:");
            Log.Logger.Trace("--install              \"{0}\"", ClOptions.Install);
            Log.Logger.Trace("--uninstall            \"{0}\"", ClOptions.Uninstall);
            Log.Logger.Trace("--version              \"{0}\"", ClOptions.Version);
            Log.Logger.Trace("--nogui                \"{0}\"", ClOptions.NoGui);
            Log.Logger.Trace("--noreboot             \"{0}\"", ClOptions.NoReboot);
            Log.Logger.Trace("--ignorependingreboot  \"{0}\"", ClOptions.IgnorePendingReboot);
            Log.Logger.Trace("--help                 \"{0}\"", ClOptions.Help);

            // Checked first, so a command line with both a parser error and -h takes this error
            // path rather than the plain help path.
            if (ClParser.HasErrors) 
            {
                Options.WriteUsageInfoToConsole();
                Console.WriteLine();
                Console.WriteLine("CommandLine error:");

                Log.Logger.Error("Error parsing command line parameters.");
                Log.Logger.Error("{0}", ClParser.Errors);
                return false;
            }

            if (ClOptions.Help)
            {
                Options.WriteUsageInfoToConsole();
                return false;
            }

            // True when exactly one of --uninstall and --version has a non-empty value. Example:
            // --uninstall C:\App without --version fails, as does --version 2.0 alone; both given,
            // or both absent, pass.
            if ((null == ClOptions.Uninstall || 0 == ClOptions.Uninstall.Length) && (null != ClOptions.Version && 0 != ClOptions.Version.Length) ||
                 (null != ClOptions.Uninstall && 0 != ClOptions.Uninstall.Length) && (null == ClOptions.Version || 0 == ClOptions.Version.Length))
            {
                Options.WriteUsageInfoToConsole();
                Console.WriteLine();
                Console.WriteLine("CommandLine error:");
                Log.Logger.Error("CommandLine error: The --version option must always be used together with the --uninstall option");
                return false;
            }

            // A missing command is detected by null only, so --noreboot passes this check
            // alongside any --install value, even an empty one.
            if( ClOptions.NoReboot && null == ClOptions.Install && null == ClOptions.Uninstall)
            {
                Options.WriteUsageInfoToConsole();
                Console.WriteLine();
                Console.WriteLine("CommandLine error:");
                Log.Logger.Error("CommandLine error: The --noreboot option is not allowed without the --install or --uninstall option");
                return false;
            }

            //
            // Since we show dialogs to select the update, the option --nogui 
            // requires the option --install or --uninstall.
            //
            if (ClOptions.NoGui && null == ClOptions.Install && null == ClOptions.Uninstall)
            {
                Options.WriteUsageInfoToConsole();
                Console.WriteLine();
                Console.WriteLine("CommandLine error:");
                Log.Logger.Error("CommandLine error: The --nogui option is not allowed without the --install or --uninstall option");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Prints the parser header and option list wrapped at 78 columns, the log folders and a
        /// usage line, and sets the console title. It needs ClParser, which is why it is called
        /// only after ParseCommandLine has created it.
        /// </summary>
        private static void WriteUsageInfoToConsole()
        {
            string commonApplicationData = Filesystem.EndWithPathSeperator(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

            string placeholder_mainpatchguid = "<MAINPATCHGUID>";

            // Builds the quoted folder path under the common application data folder, keeping the
            // <MAINPATCHGUID> placeholder as literal text. EndWithPathSeperator above supplies the
            // separator before the appended folder names.
            string logFileDirectory = string.Format("\"{0}torneTec\\{1}\\torneTecInstaller\"", 
                    commonApplicationData, placeholder_mainpatchguid);

            // The default AppDomain's FriendlyName is normally the executable's file name, which
            // the usage line shows.
            string executable = System.AppDomain.CurrentDomain.FriendlyName;
            Console.Title = Resources.Title_TornetecPatch;

            Console.WriteLine("");
            Console.WriteLine(Options.ClParser.UsageInfo.GetHeaderAsString(78));
            Console.WriteLine("");
            Console.WriteLine("At the end of the installation the setup logs are stored in the folder:");
            Console.WriteLine(logFileDirectory);
            Console.WriteLine("");
            Console.WriteLine("Until then the setup logs are written in:");
            Console.WriteLine("\"%TEMP%\\torneTecInstallerUpdate\"");
            Console.WriteLine("");
            Console.WriteLine("Usage: {0} <Command> <Option>", executable);
            Console.WriteLine("");
            Console.WriteLine(Options.ClParser.UsageInfo.GetOptionsAsString(78));
        }
    }
}
