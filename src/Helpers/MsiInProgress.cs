/*
 * Tells whether a Windows Installer operation is running by looking for an InProgress subkey under
 * the Installer registry key in HKLM. It also offers a polling loop that keeps checking until the
 * subkey is gone or the attempts run out, pumping Windows Forms messages between checks.
 */
using System;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Forms;

namespace torneTec.SetupGen.Helpers
{
    public static class MsiInProgress
    {
        private static bool IsMsiInProgress()
        {
            bool ret = false;
            string SearchString = "InProgress";

            // If the Installer key does not exist, OpenSubKey returns null and the method reports
            // false, meaning no installation is running.
            RegistryKey HKLMKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer");

            if (null != HKLMKey)
            {
                string[] Keys = HKLMKey.GetSubKeyNames();
                // Both sides are upper-cased before comparing, so any casing of InProgress counts.
                foreach (string key in Keys)
                    if (key.ToUpper().Equals(SearchString.ToUpper()))
                    {
                        ret = true;
                        break;
                    }
                HKLMKey.Close();
            }

            return ret;
        }

        /// <summary>
        /// Checks whether MSI is in progress.
        /// If the call blocking switch is activated (params checkIntervalInSeconds and iterationCount are set
        /// to values > 0), the method includes a sleeping for the defined time in seconds.
        /// </summary>
        /// <param name="checkIntervalInSeconds">The interval (in seconds) to wait before next check.</param>
        /// <param name="iterationCount">The number to iterate until the method will exit without a TimeOut</param>
        /// <returns>true if the loop exists because of a TimeOut.
        /// false (MSI in process) if the loop exists because of break condition (MSI in progress)</returns>
        public static bool PollIsNoMsiInProgress(int checkIntervalInSeconds, int iterationCount)
        {
            bool TimeOut = true; //return value: There really is a MSI

            // An interval outside 1 to 1000 seconds turns the call into a single check with no
            // waiting, whatever iterationCount was.
            if (checkIntervalInSeconds < 1 || checkIntervalInSeconds > 1000)  //Not a valid checkIntervalInSeconds
            {
                iterationCount = 1;                                           //one check, no blocking
                checkIntervalInSeconds = 0;
            }

            // With a valid interval and an iterationCount of 0 or less the loop never runs, and
            // true is returned. For example, interval 5 and count 3 with an installation running
            // throughout gives three checks with a 5-second sleep after each, about 15 seconds in
            // all, and a result of true.
            for (int Counter = 0; Counter < iterationCount; Counter++)        //loop iterationCount
            {
                bool RetIsMsiInProgress = IsMsiInProgress();

                if (!RetIsMsiInProgress)
                {
                    // Setting the counter to the limit ends the loop after this pass, and the
                    // sleep below is skipped because nothing was found.
                    Counter = iterationCount;       // At least one loop => Force exit of this loop   
                    TimeOut = false;                // no MSI found
                }
                else
                    if (Counter >= iterationCount)  // last time (no more check of MSI is needed)
                    {
                        TimeOut = true;             // there was a TimeOut => TimeOut = true
                        Counter = iterationCount;   // Force exit of loop  
                    }

                // Windows Forms Messagepump
                Application.DoEvents();

                // wait
                if (RetIsMsiInProgress)
                    Thread.Sleep(1000 * checkIntervalInSeconds);
            }

            return TimeOut;
        }
    }
}
