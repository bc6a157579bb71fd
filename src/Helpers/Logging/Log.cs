using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace torneTec.SetupGen.Helpers.Logging
{
    /// <summary>
    /// Provide the logger singleton
    /// </summary>
    public static class Log
    {
        #region Fields
        /// <summary>
        /// Provide the global logger which writes messages into the m_LogFileName.
        /// </summary>
        public static readonly Logger Logger;

        /// <summary>
        /// File name of the logging target.
        /// </summary>
        private static string m_LogFileName;

        #endregion

        #region Properties
        /// <summary>
        /// Gets the log file name from NLog target configuration.
        /// </summary>
        public static string LogFileName
        {
            get { return m_LogFileName; }
            private set { m_LogFileName = value; }
        }
        #endregion;

        #region Constructors
        /// <summary>
        /// Static constructor to initialize the logging context.
        /// </summary>
        static Log()
        {
            Logger = NLog.LogManager.GetLogger("torneTec");

            m_LogFileName = String.Empty;

            LoggingConfiguration config = NLog.LogManager.Configuration;

            // If the configuration was not loaded from the config file
            //  the fallback values should be created here
            if (null == config)
            {
                config = new LoggingConfiguration();

                // Step 2. Create targets and add them to the configuration
                FileTarget loggingTarget = new FileTarget();
                config.AddTarget(Constants.LogToFileConfigTargetName, loggingTarget);

                // Configure log file events

                loggingTarget.Name = Constants.LogToFileConfigTargetName;
                loggingTarget.Layout = "${counter:sequence=LogToFile:padding=5:fixedLength=true} " +
                                       "${longdate} " +
                                       "${level:uppercase=true:padding=-5:fixedLength=true} " +
                                       "${callsite}:${literal:text=\t;} ${message}";

                loggingTarget.FileName = Constants.LogToFileConfigFileName;
                loggingTarget.Encoding = Encoding.GetEncoding(Constants.LogToFileConfigEncoding);

                // Configuration of the rules on where to log

                LoggingRule rule = new LoggingRule("*", Constants.LogToFileConfigMinLevel, loggingTarget);
                config.LoggingRules.Add(rule);

                // Ensure the logging to file name
                LogFileName = loggingTarget.FileName.Render(LogEventInfo.CreateNullEvent());

                // Console logging
                ConsoleTarget consoleTarget = new ConsoleTarget();
                config.AddTarget(Constants.LogToConsoleConfigTargetName, consoleTarget);

                consoleTarget.Name = Constants.LogToConsoleConfigTargetName;
                consoleTarget.Layout = Constants.LogToConsoleConfigLayout;
                consoleTarget.Error = true;

                rule = new LoggingRule("*", Constants.LogToConsoleConfigMinLevel, consoleTarget);
                config.LoggingRules.Add(rule);

                // Store configuration
                NLog.LogManager.Configuration = config;
            }
            else
            {
                var fileTarget = config.FindTargetByName(Constants.LogToFileConfigTargetName) as FileTarget;

                if (null != fileTarget)   // Ensure the logging to file name
                {
                    LogFileName = fileTarget.FileName.Render(LogEventInfo.CreateNullEvent());
                }
            }

            LogExecutableVersionAndPath();
        }
        #endregion
        #region Utilities
        /// <summary>
        /// Print all inner exceptions with stacktrace
        /// </summary>
        public static string FullStackTrace(Exception ex)
        {
            if (null == ex)
            {
                return @"Error calling FullStackTrace: parameter must not be null.";
            }

            int innerExceptionsCount = 0;
            Exception innerException = ex.InnerException;

            // outer exception 
            StringBuilder message = new StringBuilder(ex.StackTrace);

            while ((null != innerException)
                && (50 > innerExceptionsCount))
            {
                message.Insert(0, innerException.StackTrace);
                message.Insert(0, Environment.NewLine);
                message.Insert(0, @"]");
                message.Insert(0, innerException.Message);
                message.Insert(0, @" [");
                message.Insert(0, Environment.NewLine);

                innerException = innerException.InnerException;
                innerExceptionsCount++;
            }

            return message.ToString();
        }
        #endregion

        #region Utility
        /// <summary>
        /// Write executable running path and file version into log file
        /// </summary>
        public static void LogExecutableVersionAndPath()
        {
            // Log executable path
            Logger.Trace("----------------------------- Begin: -----------------------------");
            Logger.Trace(@"Executable: ""{0}""", Application.ExecutablePath);

            // Print the file version
            Logger.Trace(@"Executable version: {0} {1}",
                         Application.ProductVersion,
#if DEBUG
                         "(debug)");
#else
                         "(retail)");
#endif

            Logger.Trace(@"Current directory: {0}", Directory.GetCurrentDirectory());

            Logger.Trace("Collected file information:");

            try
            {
                DirectoryInfo appDir = new DirectoryInfo(Application.StartupPath);

                // Process exe files.
                FileInfo[] dllFileInfos = appDir.GetFiles("*.exe");
                for (int i = 0; i < dllFileInfos.Length; i++)
                {
                    FileInfo dllFileInfo = dllFileInfos[i];
                    string fileVersion = String.Empty;

                    var versionInfo = FileVersionInfo.GetVersionInfo(dllFileInfo.FullName);
                    if (!String.IsNullOrEmpty(versionInfo.FileVersion))
                    {
                        fileVersion = versionInfo.FileVersion;
                    }

                    Logger.Trace(@"File: ""{0}"" version: ""{1}""", dllFileInfo.FullName, fileVersion);
                }

                // Process all dll files.
                dllFileInfos = appDir.GetFiles("*.dll");
                for (int i = 0; i < dllFileInfos.Length; i++)
                {
                    FileInfo dllFileInfo = dllFileInfos[i];
                    string fileVersion = String.Empty;

                    var versionInfo = FileVersionInfo.GetVersionInfo(dllFileInfo.FullName);
                    if (!String.IsNullOrEmpty(versionInfo.FileVersion))
                    {
                        fileVersion = versionInfo.FileVersion;
                    }

                    Logger.Trace(@"File: ""{0}"" version: ""{1}""", dllFileInfo.FullName, fileVersion);
                }
            }
            catch (Exception)
            {
                // N/A
            }

            Logger.Trace("------------------------------------------------------------------");
        }

        /// <summary>
        /// Redirect logging to an dedicate file.
        /// </summary>
        public static void SetNewLoggingFile(string fileName)
        {
            LoggingConfiguration logConfig = NLog.LogManager.Configuration;

            Target existingLogFileTarget = logConfig.FindTargetByName(Constants.LogToFileConfigTargetName);
            bool redirectingWasSuccessful = false;
            string oldFileName = null;

            if ((null != existingLogFileTarget)
                && (existingLogFileTarget is FileTarget))
            {
                try
                {
                    oldFileName = ((FileTarget)existingLogFileTarget).FileName.Render(LogEventInfo.CreateNullEvent());
                    ((FileTarget)existingLogFileTarget).FileName = fileName;
                    LogFileName = fileName;

                    redirectingWasSuccessful = true;
                }
                catch (Exception ex)
                {
                    Logger.Error("Redirecting the log file location to \"{0}\" failed. Exception: {1}.",
                        fileName, ex.Message);
                    Logger.Error(FullStackTrace(ex));

                    redirectingWasSuccessful = false;
                }
            }

            if (true == redirectingWasSuccessful)
            {
                // Disable all previous definitions and then renable them
                foreach (LoggingRule cur in logConfig.LoggingRules)
                {
                    if (cur.Targets.Contains(existingLogFileTarget))
                    {
                        cur.EnableLoggingForLevel(LogLevel.Fatal);
                        cur.EnableLoggingForLevel(LogLevel.Error);
                        cur.EnableLoggingForLevel(LogLevel.Warn);
                        cur.EnableLoggingForLevel(LogLevel.Info);
                        cur.EnableLoggingForLevel(LogLevel.Debug);
                        cur.EnableLoggingForLevel(LogLevel.Trace);
                    }
                }

                // Redirect all prepared messages into the logging target
                Logger.Trace(@"Logging was redirected from file ""{0}"" to ""{1}"".", oldFileName, fileName);
                LogExecutableVersionAndPath();
            }
        }
        #endregion
    }
}
