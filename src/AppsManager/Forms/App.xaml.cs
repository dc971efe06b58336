/*
 * Starts the manager application: hooks assembly resolution, keeps one running instance for
 * launches without arguments, sets up logging, parses the command line into the shared startup
 * info and installs TextBox handlers for the whole application. A second argument-less launch
 * broadcasts a registered window message and shuts down. Assemblies the runtime cannot find are
 * looked up first in the executable's folder and then in a Connectivity subfolder of the platform
 * install directory. OpenPage starts executables directly and hands any other target to
 * explorer.exe.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Controls;
using System.Diagnostics;
using Alnotor.Common;
using System.ServiceProcess;
using Microsoft.Windows.Controls;

namespace Alnotor.Infrastructure.Forms
{
    public partial class App : Application
    {
        /// <summary>
        /// Shared parameter store, filled by InitByArguments during OnStartup and exposed through
        /// the StartupInfo property.
        /// </summary>
        private static App.ManagerStartupInfo _startupInfo = new App.ManagerStartupInfo();
        /// <summary>
        /// Kept in a static field so the mutex object stays referenced, and so owned, while this
        /// instance runs.
        /// </summary>
        private static Mutex mutex = null;

        protected override void OnStartup(StartupEventArgs e)
        {
            AssemblyCommonPathResolver.Register();

            // The handler runs only when normal probing fails; returning null lets the runtime
            // raise its usual load error.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            // The single-instance check runs only for argument-less launches, so starting with a
            // template path or parameters opens a new process even if one is already running.
            if ((e.Args == null) || (e.Args.Count() == 0))
            {
                try
                {
                    bool firstAppInstance;
                    // firstAppInstance is true only when this call created the named mutex; if
                    // another process already holds it, the result is false.
                    mutex = new Mutex(true, "{6823BC38-1D0A-4819-B722-B5407EC312AC}", out firstAppInstance);

                    if (!firstAppInstance)
                    {
                        // The running instance can recognise this broadcast because both processes
                        // registered the same message name and so got the same message id.
                        NativeMethods.PostMessage(
                                (IntPtr)NativeMethods.HWND_BROADCAST,
                                NativeMethods.WM_SHOWME,
                                IntPtr.Zero,
                                IntPtr.Zero);

                        // Returning here skips logging, argument parsing and base startup for the
                        // exiting duplicate.
                        Current.Shutdown(0);
                        return;
                    }
                }
                catch
                {
                }
            }

            // инициализаия лога мобильных смартсов
            Alnotor.Log.Initialize(
                logFile: FolderInfo.GetLogFilePath(FolderInfo.LevelType.Client, FolderInfo.LogFunction.AppManager),
                showDetailedLog: false,
                selectedLevels: "All"
            );

            // Parsing comes before base.OnStartup, so Startup event handlers raised there can
            // already read StartupInfo.
            _startupInfo.InitByArguments(e.Args);
            base.OnStartup(e);

            // Class handlers apply to every TextBox in the application, including ones created
            // later.
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.KeyDownEvent, new RoutedEventHandler(TextBox_KeyDown));
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotFocusEvent, new RoutedEventHandler(TextBox_GotFocus));

            if (e.Args.Length == 0)
                return;

            string localPath = "";

            // An unquoted path with spaces arrives as several arguments; joining them with single
            // spaces rebuilds it, e.g. "C:\My" and "file.mstmpl" become "C:\My file.mstmpl".
            if (File.Exists(e.Args[0]))
                localPath = e.Args[0];
            else
                localPath = string.Join(" ", e.Args);

            if (!File.Exists(localPath))
                return;

            if (Path.GetExtension(localPath) != ".mstmpl")
                return;
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            // Selecting all text on focus makes typed input replace the whole value.
            textBox.SelectAll();
        }

        private void TextBox_KeyDown(object sender, RoutedEventArgs e)
        {
            // The handler is registered as a RoutedEventHandler, so the argument type is checked
            // before the key is read.
            if (!(e is KeyEventArgs))
                return;

            var keyArgs = e as KeyEventArgs;

            // In WPF, Key.Enter and Key.Return are the same value, so this tests a single key.
            if (keyArgs.Key == Key.Enter || keyArgs.Key == Key.Return)
            {
                var element = e.OriginalSource as UIElement;
                var textBox = element as TextBox;
                if (textBox == null)
                    return;

                if (element is Microsoft.Windows.Controls.DataGrid)
                    return;

                var fe = element as FrameworkElement;
                if (fe != null)
                {
                    // Enter inside a DataGrid cell editor is left to the grid's own handling.
                    if (fe.FindParent<Microsoft.Windows.Controls.DataGrid>() != null)
                        return;
                }

                // Multi-line boxes keep Enter, whether they accept returns or wrap text with an
                // always-visible vertical scrollbar.
                if (textBox.AcceptsReturn || (textBox.VerticalScrollBarVisibility == ScrollBarVisibility.Visible && textBox.TextWrapping == TextWrapping.Wrap))
                    return;

                var senderBox = sender as TextBox;
                // Moving to the next element in tab order makes Enter act like Tab in single-line
                // boxes.
                senderBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Any failure to start the process is swallowed, so callers get no error when the target
        /// cannot be opened.
        /// </summary>
        public static void OpenPage(string url, string args="")
        {
            try {
                ProcessStartInfo startInfo=null;
                // A plain suffix match: "C:\tools\app.exe" starts directly with args, while any
                // other path or URL goes through explorer.exe and args are not passed.
                if (url.EndsWith("exe"))
                {
                    startInfo = new ProcessStartInfo(url, args);
                }
                else 
                {
                    if (!url.StartsWith("http"))
                    {
                        // Quoting keeps a local path with spaces as a single explorer argument;
                        // targets starting with "http" are passed unquoted.
                        url = "\""+url+"\"";
                    }
                    startInfo = new ProcessStartInfo("explorer.exe", url);
                }
                Process.Start(startInfo);
            }
            catch { };
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // Any exception from parsing the name or loading the file becomes null.
                return ResolveAssembly(new AssemblyName(args.Name));
            }
            catch
            {
                return null;
            }
        }

        private static Assembly ResolveAssembly(AssemblyName assemblyName)
        {
            const string filePrefix = "file:\\";

            var folder = Path.GetDirectoryName(typeof(App).Assembly.CodeBase);
            if (folder.StartsWith(filePrefix))
                folder = folder.Substring(filePrefix.Length);

            // Only the simple name is used, so the version and culture in the request play no part
            // in choosing the file.
            var assemblyPath = Path.Combine(folder, assemblyName.Name + ".dll");
            Assembly assembly = null;

            if (File.Exists(assemblyPath))
            {
                assembly = Assembly.LoadFile(assemblyPath);
            }
            else
            {
                try
                {
                    var connectivityFolder = Path.Combine(FolderInfo.GetPlatformInstallDir(), "Connectivity");
                    var connectivityPath = Path.Combine(connectivityFolder, assemblyName.Name + ".dll");
                    if (File.Exists(connectivityPath))
                        assembly = Assembly.LoadFile(connectivityPath);
                }
                catch (FileNotFoundException)
                {
                    // The message names the file expected in the application folder;
                    // CurrentDomain_AssemblyResolve catches this exception and returns null.
                    throw new Exception(string.Format(
                        "Не найден файл '{0}' в папке '{1}'.  Проверьте состав установки драйвера, возможно его придется переустановить.",
                        Path.GetFileName(assemblyPath),
                        Path.GetDirectoryName(assemblyPath)));
                }
            }

            // Null when neither folder holds the file.
            return assembly;
        }
    }
}
