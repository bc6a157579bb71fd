using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

// The test classes run one after the other: libgsf, under libmsi, registers its GObject types
// without a lock, so two threads opening their first MSI file at once can crash the process.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace torneTec.SetupGen.Tests.PatchInstaller
{
    /// <summary>
    /// Runs code in a new application domain, so the program's static state (parsed options,
    /// result flags) starts fresh for each case.
    /// </summary>
    internal static class Isolated
    {
        public static object Run(CrossAppDomainDelegate action, params object[] args)
        {
            AppDomain domain = AppDomain.CreateDomain("isolated", null, AppDomain.CurrentDomain.SetupInformation);
            domain.SetData("args", args);
            domain.DoCallBack(DropConsoleOutput);
            domain.DoCallBack(action);
            return domain.GetData("result");
        }

        /// <summary>
        /// The arguments given to Run.
        /// </summary>
        public static object[] Args
        {
            get { return (object[])AppDomain.CurrentDomain.GetData("args"); }
        }

        /// <summary>
        /// The program's console output in the new domain is dropped.
        /// </summary>
        private static void DropConsoleOutput()
        {
            Console.SetOut(TextWriter.Null);
            Console.SetError(TextWriter.Null);
        }

        public static void Return(object result)
        {
            AppDomain.CurrentDomain.SetData("result", result);
        }
    }

    /// <summary>
    /// Starts PatchInstaller.exe (or a copy of it) with mono, as a user does.
    /// </summary>
    internal static class ProgramRun
    {
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PatchInstaller.exe");

        public static int Run(string exe, out string output, params string[] args)
        {
            return Run(exe, null, out output, args);
        }

        /// <summary>
        /// As Run, with environment variables set for the child (a null value removes one). A child
        /// that has not ended after five minutes (a dialog nobody answers) is killed.
        /// </summary>
        public static int Run(string exe, IDictionary<string, string> environment, out string output, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.WorkingDirectory = Path.GetDirectoryName(exe);
            foreach (KeyValuePair<string, string> variable in environment ?? new Dictionary<string, string>())
            {
                info.EnvironmentVariables.Remove(variable.Key);
                if (null != variable.Value)
                {
                    info.EnvironmentVariables[variable.Key] = variable.Value;
                }
            }
            using (Process process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                var standard = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(300000))
                {
                    process.Kill();
                }
                process.WaitForExit();
                output = standard.Result + error.Result;
                return process.ExitCode;
            }
        }
    }

    /// <summary>
    /// Answers the program's dialogs and message boxes from a second thread, as a user would.
    /// </summary>
    internal static class UserAnswers
    {
        /// <summary>
        /// Waits for the next open form whose type name is given (e.g. "MessageBoxForm"), calls
        /// answer on its own thread and returns what answer returned.
        /// </summary>
        public static System.Threading.Tasks.Task<string> When(string formTypeName, Func<Form, string> answer)
        {
            return System.Threading.Tasks.Task.Run(() => Answer(formTypeName, answer));
        }

        /// <summary>
        /// Answers forms one after the other: each pair is a form type name and its answer. The
        /// task gives the answers' results joined by "|".
        /// </summary>
        public static System.Threading.Tasks.Task<string> InTurn(params object[] formTypeNamesAndAnswers)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                string[] results = new string[formTypeNamesAndAnswers.Length / 2];
                for (int i = 0; i < results.Length; i++)
                {
                    results[i] = Answer((string)formTypeNamesAndAnswers[2 * i], (Func<Form, string>)formTypeNamesAndAnswers[2 * i + 1]);
                }
                return string.Join("|", results);
            });
        }

        /// <summary>
        /// Closes a message box with the given button and gives its caption.
        /// </summary>
        public static Func<Form, string> Button(DialogResult button)
        {
            return form =>
            {
                form.DialogResult = button;
                return form.Text;
            };
        }

        private static string Answer(string formTypeName, Func<Form, string> answer)
        {
            // A form that never comes fails the test instead of hanging the run. A form whose
            // controls are not ready yet (Mono may throw while they are still being laid out) is
            // answered again.
            Exception notReady = null;
            for (DateTime giveUp = DateTime.Now.AddMinutes(2); DateTime.Now < giveUp; )
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == formTypeName && f.Visible && !f.Disposing);
                if (null != form)
                {
                    try
                    {
                        return (string)form.Invoke(new Func<string>(() => answer(form)));
                    }
                    catch (Exception ex)
                    {
                        notReady = ex;
                    }
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException(formTypeName + " was not shown.", notReady);
        }
    }
}
