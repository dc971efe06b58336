/*
 * Parses the command-line arguments and picks one of four paths: help text in a new console, the
 * certificate manager, a console run, or, by default, the window. A console run builds a list of
 * problem wrappers from the factory, gives every command-line parameter to each one and calls Fix
 * on each in order. It opens the window with that same list only when something failed and the run
 * is not silent. s_options is set first in Main and read later by ProcessProblems and both
 * exception handlers.
 */
using Alnotor.Infrastructure;
using Alnotor.Requirements.CommandLine;
using Alnotor.Requirements.GUI;
using Alnotor.Requirements.GUI.Model;
using Alnotor.Requirements.Problems;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Alnotor.Infrastructure.CertManager;
using System.IO;
using System.Linq;

namespace Alnotor.Requirements
{
    public class Startup
    {
        /// <summary>
        /// Parsed options, null until Main runs. ProcessProblems tolerates null here, while
        /// ProcessException reads StartupType and Silent from it directly.
        /// </summary>
        static CommandLineParameters s_options;

        /// <summary>
        /// Gives the process a console so that Console.WriteLine output is visible for help text
        /// and for console-mode errors.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool AllocConsole();
        /// <summary>
        /// WPF windows and MessageBox need a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Exit code: 0 when the run succeeded, 1 when a console run failed or the arguments
            // were wrong.
            int exitCode = 0;
            s_options = CommandLineParser.Parse(args);
            if (s_options.Help)
            {
                AllocConsole();
                // Any parse errors are printed before the usage text.
                foreach (var error in s_options.Errors)
                {
                    Console.WriteLine(error);
                }

                Console.WriteLine(CommandLineParser.GetHelp());
                exitCode = s_options.Errors.Count > 0 ? 1 : 0;
            }
            else
            {
                // Every start type other than Certificate and Console falls through to the window
                // with its default problem list.
                switch (s_options.StartupType)
                {
                    case StartupType.Certificate:
                        RunCertificate();
                        break;
                    case StartupType.Console:
                        exitCode = RunConsole() ? 0 : 1;
                        break;
                    default:
                        applicationStartup();
                        break;
                }
            }
            return exitCode;
        }

        private static void RunCertificate()
        {
            // Only this mode registers the AppDomain handler. The window path uses the dispatcher
            // handler instead.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledException);
            string appGUID = "", appPort = "";

            // The try/catch also covers a null Params, in which case both values stay empty.
            try
            {
                s_options.Params.TryGetValue("app", out appGUID);
                s_options.Params.TryGetValue("port", out appPort);
            }
            catch
            {
            }

            Guid id;
            // The Guid constructor throws on a missing or badly formed "app" value, and the fixed
            // id below is then used instead.
            try
            {
                id = new Guid(appGUID);
            }
            catch
            {
                id = new Guid("5B02142A-A466-41AE-AF16-FBD039BC1AE3");
            }

            // The "port" parameter is required and must be an integer, because int.Parse throws
            // otherwise.
            CertMainModule.ShowCertModule(id, int.Parse(appPort), null);
        }

        private static bool RunConsole()
        {
            // The order of these tests sets their precedence: temp XML first, then the basic
            // folders, then a single folder, then a full check of one application.
            if (s_options.IsFromTemp)
            {
                string path = "";
                s_options.Params.TryGetValue("path", out path);
                // The whole file is read before it is deleted, so its content is already in
                // memory. A failed delete is ignored and the run goes on.
                string appXml = File.ReadAllText(path);

                try
                {
                    File.Delete(path);
                }
                catch
                {

                }

                return ProcessProblems(ProblemsFactory.GetAppProblemsFromXmlApp(appXml), s_options.Silent);
            }
            else if (s_options.ValidateProgramDataBasicFolders)
            {
                return RunBasicFolderProblems(s_options.Silent);
            }
            else if (s_options.FixFolder)
            {
                string path = "";
                s_options.Params.TryGetValue("path", out path);
                // The folder to repair comes from the "path" parameter.
                return ProcessProblems(ProblemsFactory.Get1CFolderProblems(path), s_options.Silent);
            }
            else
            {
                string appId = "";
                s_options.Params.TryGetValue("app", out appId);
                // The application id comes from the "app" parameter and may be empty or null.
                return RunProblems(appId, s_options.Silent);
            }
        }

        public static bool RunProblems(string appId, bool silent)
        {
            return ProcessProblems(ProblemsFactory.GetAllProblemsWrapper(appId), silent);
        }

        /// <summary>
        /// Always silent, so a failure never opens the window and only critical messages are shown.
        /// </summary>
        public static bool RunInstallerProblems()
        {
            return ProcessProblems(ProblemsFactory.GetInstallerProblems(), true);
        }
        
        public static bool RunBasicFolderProblems(bool silent)
        {
            return ProcessProblems(ProblemsFactory.GetProgramDataBasicFolderProblems(), silent);
        }

        /// <summary>
        /// Runs Fix, not Check, on every wrapper and returns true only when none reported an error
        /// or threw. For example, with three wrappers where the second returns one error and one
        /// critical message, hasErrors becomes true and criticalError holds that message plus a
        /// newline. With silent false the window opens with those results; with silent true a
        /// message box shows the critical text. Either way the method returns false.
        /// </summary>
        private static bool ProcessProblems(List<ProblemWrapper> problems, bool silent)
        {
            // All wrappers share this one dictionary, copied from the command-line parameters with
            // the values typed as object.
            var parameters = new Dictionary<string, object>();
            var criticalError = "";

            if (s_options != null && s_options.Params != null)
            {
                foreach (var kvp in s_options.Params)
                {
                    parameters.Add(kvp.Key, kvp.Value);
                }
            }
            bool hasErrors = false;

            foreach (ProblemWrapper p in problems)
            {
                try
                {
                    // Parameters must be assigned before Fix, because the wrapper passes them on
                    // to its problem.
                    p.Parameters = parameters;
                    p.Fix();

                    if (p.CheckResult != null && p.CheckResult.Errors.Count() > 0)
                    {
                        hasErrors = true;
                    }

                    // Critical messages are gathered across all wrappers, one per line. They are
                    // only displayed when some wrapper also reported errors.
                    if (p.CheckResult != null && p.CheckResult.Critical.Count() > 0)
                    {
                        foreach (string el in p.CheckResult.Critical)
                        {
                            criticalError += el + Environment.NewLine;
                        }
                    }
                }
                catch
                {
                    hasErrors = true;
                }
            }

            if (hasErrors && !silent)
            {
                // The window receives the same wrapper objects, so the results just produced are
                // already shown. app.Run blocks until the window closes, and only then does this
                // method return.
                applicationStartup(problems);
            }
            else if (hasErrors && !String.IsNullOrEmpty(criticalError))
            {
                ShowCritical(criticalError);
            }

            return !hasErrors;
        }

        /// <summary>
        /// Kept apart from ProcessProblems so that a console run compiles without WPF
        /// (PresentationFramework) where WPF is not installed, such as under Mono.
        /// </summary>
        private static void ShowCritical(string criticalError)
        {
            MessageBox.Show(criticalError);
        }

        /// <summary>
        /// A null list makes the window build its own default problem list.
        /// </summary>
        private static void applicationStartup(List<ProblemWrapper> list = null)
        {
            App app = new App();
            // The handler marks every dispatcher exception as handled, so WPF does not end the
            // process by itself. ProcessException then shuts it down.
            app.DispatcherUnhandledException += new System.Windows.Threading
                    .DispatcherUnhandledExceptionEventHandler(DispatcherUnhandledException);
            MainWindow window = list == null ? new MainWindow() : new MainWindow(list);
            app.Run(window);
        }

        private static void UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            // Exception objects that are not of type Exception are ignored.
            Exception e = args.ExceptionObject as Exception;
            if (e != null)
            {
                ProcessException(e);
            }
        }

        private static void DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs unhandledExceptionEvent)
        {
            ProcessException(unhandledExceptionEvent.Exception);
            unhandledExceptionEvent.Handled = true;
        }

        private static void ProcessException(Exception e)
        {
            // The inner message is appended after " - " and is empty when there is no inner
            // exception. For example, outer "A" with inner "B" shows "A - B", and "A" alone shows
            // "A - ".
            var message = e.InnerException == null ? "" : e.InnerException.Message;

            if (s_options.StartupType == StartupType.GUI || s_options.StartupType == StartupType.Certificate)
            {
                MessageBox.Show(e.Message + " - " + message);
                if (Application.Current != null)
                    Application.Current.Shutdown();
            }
            else
            {
                // Silent console runs print nothing but still shut down.
                if (!s_options.Silent)
                {
                    AllocConsole();
                    Console.WriteLine("Ошибка приложения!");
                    Console.WriteLine(Environment.NewLine);
                    Console.WriteLine(e.Message);
                }
                Application.Current.Shutdown();
            }
        }
    }
}
