/*
 * Registers a command under the machine-wide RunOnce registry key so that Windows runs it at a
 * later startup. It returns false for empty arguments or a key that cannot be found. Anything the
 * registry raises is logged and rethrown.
 */
using System;
using Microsoft.Win32;
using torneTec.SetupGen.Helpers.Logging;

namespace torneTec.SetupGen.Helpers.RunOnce
{
    public static class RunOnce
    {
        /// <summary>
        /// Writes a value into the Registry to make a program to execute if windows boots up
        /// Use HKEY_LOCAL_MACHINE Registry
        /// </summary>
        /// <param name="runOnceValueName">Subkey ValueName of Registry: HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce</param>
        /// <param name="runOnceComamnd">Subkey ValueData of Registry: HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce</param>
        /// <returns></returns>
        public static bool MakeOneRunceEntry(string runOnceValueName, string runOnceComamnd)
        {
            bool success = true;   //return value
            bool succRegistryOpenSubKey;
            RegistryKey HKLMKey = null;

            //check input parameters
            if (string.IsNullOrEmpty(runOnceValueName) || string.IsNullOrEmpty(runOnceComamnd))
            {
                Log.Logger.Error("Failed to write RunOnce value to the registry:");
                Log.Logger.Error("The parameters runOnceValueName and runOnceComamnd must not be empty");
                success = false;
            }
            else
                try
                {
                    // The key is opened writable; writing under HKLM needs administrative rights,
                    // and if access is refused the call throws and control goes to the catch.
                    HKLMKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", true);
                    succRegistryOpenSubKey = null != HKLMKey;

                    // An existing value with the same name is overwritten by the new command.
                    if (succRegistryOpenSubKey)
                        HKLMKey.SetValue(runOnceValueName, runOnceComamnd, RegistryValueKind.String);
                    else
                    {
                        Log.Logger.Error("Failed to write RunOnce value to the registry:");
                        success = false;
                    }
                }
                catch (Exception ex)
                {
                    Log.Logger.Fatal("Failed to write RunOnce value to the registry:");
                    Log.Logger.Fatal("{0}", ex.Message);
                    // A bare throw keeps the original stack trace, and the finally block still
                    // closes the key.
                    throw;
                }
                finally
                {
                    if (null != HKLMKey)
                    {
                        HKLMKey.Close();
                    }
                }

            // True only when the value was written.
            return success;
        }
    }
}
