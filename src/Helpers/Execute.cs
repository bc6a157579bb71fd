/*
 * Runs external programs and controls Windows services, logging failures rather than throwing
 * them. ExecuteCommandEx starts a program in its own directory with standard output and error
 * redirected, and collects both streams asynchronously through event handlers. It waits for exit
 * and returns the exit code, or -1 when anything throws, together with the collected text.
 * StopServices stops the running services among the names given and returns those it stopped, a
 * list that StartServices can take to start them again. Both wait up to five seconds per service.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System;
using System.IO;
using System.Text;
using torneTec.SetupGen.Helpers.Logging;

namespace torneTec.SetupGen.Helpers
{
    public static class Execute
    {
        /// <summary>
        /// Same as ExecuteCommandEx, with the window left visible.
        /// </summary>
        public static int ExecuteCommand(FileInfo execFile, string cmdlineParameters, out string output)
        {
            return ExecuteCommandEx(execFile, cmdlineParameters, false, out output);
        }

        public static int ExecuteCommandEx(FileInfo execFile, string cmdlineParameters, bool hidden, out string output)
        {
            Log.Logger.Trace("Running executable \"{0}\" with parameters \"{1}\".", execFile.FullName, cmdlineParameters);
            StringBuilder collectedOutput = new StringBuilder();
            StringBuilder collectedErrorOutput = new StringBuilder();
            Process cmdProcess = null;
            int exitCode;
            try
            {
                cmdProcess = new Process();
                cmdProcess.StartInfo.FileName = execFile.FullName;
                cmdProcess.StartInfo.Arguments = cmdlineParameters;
                // The working directory is the program's own folder, so relative paths in the
                // arguments resolve against it.
                cmdProcess.StartInfo.WorkingDirectory = execFile.DirectoryName;
                // Redirecting the streams requires UseShellExecute to be false.
                cmdProcess.StartInfo.UseShellExecute = false;
                cmdProcess.StartInfo.RedirectStandardOutput = true;
                cmdProcess.StartInfo.RedirectStandardError = true;
                cmdProcess.EnableRaisingEvents = true;
                if (hidden)
                {
                    cmdProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    cmdProcess.StartInfo.CreateNoWindow = true;
                }
                // Null marks the end of a stream, and empty lines from the program are dropped
                // along with it. Each kept line gets Environment.NewLine appended; the error
                // handler on the next line works the same way.
                cmdProcess.OutputDataReceived += (ob, args) => { if (!string.IsNullOrEmpty(args.Data)) { collectedOutput.Append(args.Data + Environment.NewLine); } };
                cmdProcess.ErrorDataReceived += (ob, args) => { if (!string.IsNullOrEmpty(args.Data)) { collectedErrorOutput.Append(args.Data + Environment.NewLine); } };
                cmdProcess.Start();
                // Asynchronous reading can only begin after Start. Both streams are drained at the
                // same time, so neither pipe fills up and blocks the child.
                cmdProcess.BeginOutputReadLine();
                cmdProcess.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for the asynchronous output handlers to
                // finish, so both builders are complete once it returns.
                cmdProcess.WaitForExit();
                exitCode = cmdProcess.ExitCode;
                // The code is logged in decimal and as eight hex digits, e.g. -1 appears as "-1
                // (0xffffffff)".
                Log.Logger.Trace("Command returned the error code {0} (0x{0:x8})", exitCode);
                if (0 < collectedOutput.Length)
                {
                    Log.Logger.Trace("The command returned the following standard output:");
                    Log.Logger.Trace("--------------------------------------");
                    Log.Logger.Trace(collectedOutput);
                    Log.Logger.Trace("--------------------------------------");
                }
                if (0 < collectedErrorOutput.Length)
                {
                    Log.Logger.Trace("The command returned the following error output:");
                    Log.Logger.Trace("--------------------------------------");
                    Log.Logger.Trace(collectedErrorOutput);
                    Log.Logger.Trace("--------------------------------------");
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error("Error executing command \"{0}\" with parameters \"{1}\", exception: \"{2}\"", execFile, cmdlineParameters, ex.Message);
                if ((0 < collectedOutput.Length) || (0 < collectedErrorOutput.Length))
                {
                    Log.Logger.Error("The console output of the command until the error was:");
                    if (0 < collectedOutput.Length)
                    {
                        Log.Logger.Error("Standard output:");
                        Log.Logger.Error("--------------------------------------");
                        Log.Logger.Error(collectedOutput);
                        Log.Logger.Error("--------------------------------------");
                    }
                    if (0 < collectedErrorOutput.Length)
                    {
                        Log.Logger.Error("Error output:");
                        Log.Logger.Error("--------------------------------------");
                        Log.Logger.Error(collectedErrorOutput);
                        Log.Logger.Error("--------------------------------------");
                    }
                }
                Log.Logger.Error("Stack trace: {0}", Log.FullStackTrace(ex));
                // -1 stands for a failure to start or wait; any output gathered up to that point
                // is still returned.
                exitCode = -1;
            }
            finally
            {
                if (null != cmdProcess)
                {
                    cmdProcess.Close();
                }
            }
            // Standard output comes first, and error text, if any, follows a marker line. For
            // example, on Windows "ok" on stdout and "fail" on stderr give "ok\r\n---- error
            // output ----\nfail\r\n".
            output = collectedOutput.ToString();
            if (0 < collectedErrorOutput.Length)
            {
                output += "---- error output ----\n" + collectedErrorOutput;
            }
            return exitCode;
        }

        /// <summary>
        /// Only services found running are stopped. A service that cannot be opened, or that misses
        /// the five-second wait (WaitForStatus then throws), is logged and left out of the result.
        /// A null list is not checked, so the foreach throws.
        /// </summary>
        public static List<string> StopServices(List<string> servicesToStop)
        {
            TimeSpan timeOut = TimeSpan.FromMilliseconds(5000);
            List<string> stoppedServices = new List<string>();
            foreach (string serviceName in servicesToStop)
            {
                ServiceController service = null;
                try
                {
                    service = new ServiceController(serviceName);
                    if (ServiceControllerStatus.Running == service.Status)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, timeOut);
                        if (ServiceControllerStatus.Stopped != service.Status)
                        {
                            Log.Logger.Error("Could not stop service \"{0}\".", serviceName);
                        }
                        else
                        {
                            stoppedServices.Add(serviceName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Logger.Error("Got exception stopping the service \"{0}\". Exception: \"{1}\".", serviceName, ex.Message);
                    Log.Logger.Error("Stack trace: {0}", Log.FullStackTrace(ex));
                }
                finally
                {
                    if (null != service)
                    {
                        // Each controller is disposed in finally, whether or not stopping it
                        // succeeded.
                        service.Dispose();
                    }
                }
            }
            return stoppedServices;
        }

        /// <summary>
        /// Null is accepted and does nothing. Only stopped services are started; errors are logged
        /// per service, and nothing reports which starts succeeded.
        /// </summary>
        public static void StartServices(List<string> servicesToStart)
        {
            if (null == servicesToStart)
            {
                return;
            }
            TimeSpan timeOut = TimeSpan.FromMilliseconds(5000);
            foreach (string serviceName in servicesToStart)
            {
                ServiceController service = null;
                try
                {
                    service = new ServiceController(serviceName);
                    if (ServiceControllerStatus.Stopped == service.Status)
                    {
                        service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, timeOut);
                        if (ServiceControllerStatus.Running != service.Status)
                        {
                            Log.Logger.Error("Could not start service \"{0}\".", serviceName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Logger.Error("Got exception starting the service \"{0}\". Exception: \"{1}\".", serviceName, ex.Message);
                    Log.Logger.Error("Stack trace: {0}", Log.FullStackTrace(ex));
                }
                finally
                {
                    if (null != service)
                    {
                        service.Dispose();
                    }
                }
            }
        }
    }
}
