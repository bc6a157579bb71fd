/*
 * Reads executable names from an INI file and works out which of them currently have running
 * processes. CheckRunningPrograms collects the values of the [GUI] and [GUIless] sections and
 * removes entries with no matching process. It hands the remaining names back through two lists.
 * KillProceses takes such a list and kills every process whose name matches an entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using torneTec.SetupGen.Helpers.Logging;
using torneTec.SetupGen.Helpers.IniFile;

namespace torneTec.SetupGen.Helpers
{
    public static class RunningPrograms
    {
        /// <summary>
        /// Each entry is taken from the setting values, and the keys are ignored. Returns false
        /// only when an exception escapes ReadFile.
        /// </summary>
        public static bool CheckRunningPrograms(string programsFile, out IList<string> listGuiProcesses, out IList<string> listGuiLessProcesses)
        {
            listGuiProcesses = new List<string>();
            listGuiLessProcesses = new List<string>();
            listGuiProcesses.Clear();
            listGuiLessProcesses.Clear();

            bool NoErrorInLogic = true;

            Log.Logger.Info("Loading process list file \"{0}\".", programsFile);
            IniFileHandler iniFile = new IniFileHandler();
            try
            {
                iniFile.ReadFile(programsFile);
            }
            catch (Exception ex)
            {
                Log.Logger.Fatal("Can't read process list file \"{0}\", exception: \"{1}\".", programsFile, ex.Message);
                Log.Logger.Fatal(Log.FullStackTrace(ex));
                NoErrorInLogic = false;
            }
            Section guiSection = iniFile.GetSection("GUI");
            foreach (string sTmp in guiSection.Settings.Keys)
            {
                IList<string> slTmp = guiSection.Settings[sTmp];
                foreach (string item in slTmp)
                {
                    listGuiProcesses.Add(item);
                }
            }
            // Iterating over a copy lets entries be removed from listGuiProcesses without
            // invalidating the enumerator.
            foreach (string guiprogram in new List<string>(listGuiProcesses))
            {
                // The last four characters are dropped, expected to be ".exe", because
                // GetProcessesByName takes names without an extension: "setup.exe" becomes
                // "setup". An entry shorter than four characters makes Substring throw.
                string procname = guiprogram.Substring(0, guiprogram.Length - 4);
                Process[] procs = Process.GetProcessesByName(procname);
                if (0 == procs.Length)
                {
                    listGuiProcesses.Remove(guiprogram);
                }
                else
                {
                    Log.Logger.Info("   GUI process: \"{0}\" is still running - must be closed.", procname);
                }
            }

            Section guiLessSection = iniFile.GetSection("GUIless");
            foreach (string sTmp in guiLessSection.Settings.Keys)
            {
                IList<string> slTmp = guiLessSection.Settings[sTmp];
                foreach (string item in slTmp)
                {
                    listGuiLessProcesses.Add(item);
                }
            }

            // The GUIless list is narrowed to running processes only when no GUI process is
            // running; otherwise it is returned with every configured entry.
            if (0 == listGuiProcesses.Count)
            {
                foreach (string guilessprog in new List<string>(listGuiLessProcesses))
                {
                    string procname = guilessprog.Substring(0, guilessprog.Length - 4);
                    Process[] procs = Process.GetProcessesByName(procname);
                    if (0 == procs.Length)
                    {
                        listGuiLessProcesses.Remove(guilessprog);
                    }
                    else
                    {
                        Log.Logger.Info("   GUI less process: \"{0}\" is still running - must be terminated.", procname);
                    }
                }
            }
            return NoErrorInLogic;
        }

        /// <summary>
        /// Entries need the same four-character extension as in CheckRunningPrograms. Each killed
        /// process gets up to 4000 ms to exit before the loop moves on, and a process still alive
        /// after that is not waited on further.
        /// </summary>
        public static void KillProceses(IList<string> listProcessesToKill)
        {
            foreach (string processWithExe in listProcessesToKill)
            {
                string process = processWithExe.Substring(0, processWithExe.Length - 4);
                // The processes are taken by name for each entry so processes stopped earlier in
                // the loop are not matched again.
                Process[] procs = Process.GetProcessesByName(process);
                for (int i = 0; i < procs.Length; i++)
                {
                    Process proc = procs[i];
                    Log.Logger.Info("Stopping process: {0}", process);
                    proc.Kill();
                    proc.WaitForExit(4000);
                }
            }
        }
    }
}
