using System;
using System.Configuration.Install;
using System.Diagnostics;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using CheckDatabase.Tests;
using System.Security.Principal;
using System.Security.AccessControl;
using Alnotor.Requirements;
using Microsoft.Win32.TaskScheduler;

namespace SetupProject.Addition.Wix
{
    /// <summary>
    /// Deriving from Installer is what places these methods in a class the setup can host; every
    /// entry point is static and takes the installer Session as its only link to the running
    /// installation.
    /// </summary>
    public class CustomActions : Installer
    {
        private const string quote = "\"";

        /// <summary>
        /// Runs regasm with the given arguments for the 32-bit or 64-bit framework and throws
        /// InvalidOperationException on failure. A process that cannot start gives an exception
        /// that wraps the cause, while a non-zero exit gives one with no inner exception; Install
        /// and Uninstall rely on that difference.
        /// </summary>
        private static void RunRegasm(string args, bool is64)
        {
            // The 4.0 framework tool is tried first, then 2.0, both under %windir%; is64 only
            // switches Framework to Framework64.
            string regasmPath = Environment.GetEnvironmentVariable("windir") + @"\Microsoft.NET\Framework" + (is64 ? "64" : "") + @"\v4.0.30319\regasm.exe";
            if (!File.Exists(regasmPath))
            {
                regasmPath = Environment.GetEnvironmentVariable("windir") + @"\Microsoft.NET\Framework" + (is64 ? "64" : "") + @"\v2.0.50727\regasm.exe";
            }

            // When neither tool exists the call returns quietly, so callers treat a missing
            // framework as success.
            if (!File.Exists(regasmPath))
            {
                return;
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = regasmPath;
            startInfo.Arguments = args;
            // Both streams are redirected so the tool's messages can go into the exception text
            // instead of a console window.
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;

            Process proc = new Process();
            proc.StartInfo = startInfo;
            proc.EnableRaisingEvents = true;
            try
            {
                proc.Start();
            }
            catch (Exception ex)
            {
                // The original exception is kept as InnerException, which marks this as a launch
                // failure rather than a tool error.
                throw new InvalidOperationException(regasmPath + " " + args + ": " + ex.Message, ex);
            }
            using (proc)
            {
                // Standard error is read asynchronously while standard output is read to the end;
                // reading both synchronously could block if the tool filled the error pipe first.
                var error = proc.StandardError.ReadToEndAsync();
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                // Output and error text are appended to the message so the installer log shows why
                // regasm refused the file.
                if (proc.ExitCode != 0)
                {
                    throw new InvalidOperationException(regasmPath + " " + args + " exited with " + proc.ExitCode + ": " + output + error.Result);
                }
            }
        }

        /// <summary>
        /// Registers one assembly for COM and then runs a BackupNomTest. Both steps always run, and
        /// a failure in either only clears the result flag, so the second still executes before
        /// Failure is returned.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallCOM(Session session)
        {
            bool result = true;
            try
            {
                String fileName = session.CustomActionData["source"];
                RunRegasm("/codebase \"" + fileName + "\"", false);

                // On a 64-bit OS the 64-bit regasm runs as well, so the assembly is registered in
                // both registry views.
                if (Alnotor.Is64Bit.OperatingSystem)
                {
                    RunRegasm("/codebase \"" + fileName + "\"", true);
                }
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в InstallCOM: " + ex);
                result = false;
            }
            // Exceptions from this step are logged and turn the action into Failure even when
            // registration succeeded.
            try
            {
                var test = new BackupNomTest();
                test.Do(new string[0]);
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в BackupNomTest: " + ex);
                result = false;
            }

            if (!result)
            {
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Unregisters the assembly with regasm /u in the 32-bit view and, on a 64-bit OS, the
        /// 64-bit view; the first failure skips the rest and returns Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult UninstallCOM(Session session)
        {
            try
            {
                String fileName = session.CustomActionData["source"];
                RunRegasm("/u \"" + fileName + "\"", false);

                if (Alnotor.Is64Bit.OperatingSystem)
                {
                    RunRegasm("/u \"" + fileName + "\"", true);
                }
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в UninstallCOM: " + ex);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Creates the shared data folders and grants access to them; since those helpers swallow
        /// their errors, Failure appears only if something outside them throws.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallCommon(Session session)
        {
            try
            {
                VerifyEssentualAllFolders();
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в InstallCommon: " + ex);
                return ActionResult.Failure;
            }
        }

        [CustomAction]
        public static ActionResult UninstallCommon(Session session)
        {
            try
            {
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в UninstallCommon: " + ex);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Registers every DLL under the source folder, subfolders included, with a type library
        /// and codebase. A missing or unreadable folder yields an empty list, so the action then
        /// succeeds without registering anything.
        /// </summary>
        [CustomAction]
        public static ActionResult Install(Session session)
        {
            try
            {
                List<string> files = FindInDir(new DirectoryInfo(session.CustomActionData["source"]), "*.dll", true);
                // A file that regasm rejects is logged and skipped so the rest are still
                // registered, while a regasm that cannot start at all ends the action with Failure
                // through the outer catch.
                foreach (string file in files)
                {
                    try
                    {
                        RunRegasm("/tlb /codebase \"" + file + "\"", false);
                        if (Alnotor.Is64Bit.OperatingSystem)
                        {
                            RunRegasm("/tlb /codebase \"" + file + "\"", true);
                        }
                    }
                    catch (InvalidOperationException ex) when (ex.InnerException == null)
                    {
                        // regasm завершился с ошибкой на этом файле (например, не сборка .NET); незапустившийся regasm завершает действие с ошибкой
                        session.Log("!!! " + ex);
                    }
                }
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в Install: " + ex);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Mirror of Install: unregisters every DLL under the source folder with the same per-file
        /// tolerance for regasm errors.
        /// </summary>
        [CustomAction]
        public static ActionResult Uninstall(Session session)
        {
            try
            {
                List<string> files = FindInDir(new DirectoryInfo(session.CustomActionData["source"]), "*.dll", true);
                foreach (string file in files)
                {
                    try
                    {
                        RunRegasm("/u \"" + file + "\"", false);
                        if (Alnotor.Is64Bit.OperatingSystem)
                        {
                            RunRegasm("/u \"" + file + "\"", true);
                        }
                    }
                    catch (InvalidOperationException ex) when (ex.InnerException == null)
                    {
                        session.Log("!!! " + ex);
                    }
                }
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в Uninstall: " + ex);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Installs the assembly at the source path into the global assembly cache through the
        /// Fusion IAssemblyCache interface.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallGAC(Session session)
        {
            try
            {
                // установка в GAC
                String fileName = session.CustomActionData["source"];
                // A single install reference with the opaque-string scheme is passed; only dwFlags
                // and guidScheme are set, and the other fields keep their default values.
                FUSION_INSTALL_REFERENCE[] refs = new FUSION_INSTALL_REFERENCE[1];
                refs[0].dwFlags = 0;
                refs[0].guidScheme = AssemblyCache.FUSION_REFCOUNT_OPAQUE_STRING_GUID;

                // Get handle to Assembly Cache
                IAssemblyCache ac = AssemblyCache.CreateAssemblyCache();
                ac.InstallAssembly(0, fileName, refs);
                session.Log("### Register in GAC:  " + fileName);
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в InstallGAC: " + ex);
                return ActionResult.Failure;
            }
        }
        /// <summary>
        /// Removes the assembly from the global assembly cache using the same reference values as
        /// InstallGAC.
        /// </summary>
        [CustomAction]
        public static ActionResult UnInstallGAC(Session session)
        {
            try
            {
                // удаление из GAC
                String fileName = session.CustomActionData["source"];
                FUSION_INSTALL_REFERENCE[] refs = new FUSION_INSTALL_REFERENCE[1];
                refs[0].dwFlags = 0;
                refs[0].guidScheme = AssemblyCache.FUSION_REFCOUNT_OPAQUE_STRING_GUID;

                // Get handle to Assembly Cache
                IAssemblyCache ac = AssemblyCache.CreateAssemblyCache();
                uint disp;
                // The disposition returned in disp is not inspected, so the action reports success
                // whenever the call does not throw.
                ac.UninstallAssembly(0, fileName, refs, out disp);
                session.Log("### UnRegister in GAC:  " + fileName);
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в UnInstallGAC: " + ex);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Runs NomTest2 and then launches the service executable with /install. The test's errors
        /// are only logged, and a missing executable counts as success.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallService(Session session)
        {
            try
            {
                try
                {
                    NomTest2.Do();
                }
                catch (Exception ex)
                {
                    session.Log("Ошибка в NomTest2: " + ex);
                }

                session.Log("InstallService enter");
                String fileName = session.CustomActionData["source"];
                if (!File.Exists(fileName))
                {
                    return ActionResult.Success;
                }

                // The leading space in the argument string is passed through unchanged to the
                // executable.
                var process = Process.Start(fileName, " /install");
                // Waits at most 60000 ms; the exit code is not read, and a process still running
                // after the timeout is left running while the action returns Success.
                process.WaitForExit(60000);

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в InstallService: " + ex);
                return ActionResult.Failure;
            }
            finally
            {
                // Runs on every path, including the early return for a missing file, so the log
                // always pairs enter with exit.
                session.Log("InstallService exit");
            }
        }

        /// <summary>
        /// Launches the service executable with /start, with the same missing-file and 60-second
        /// rules as InstallService.
        /// </summary>
        [CustomAction]
        public static ActionResult StartService(Session session)
        {
            try
            {
                session.Log("StartService enter");
                String fileName = session.CustomActionData["source"];
                if (!File.Exists(fileName))
                {
                    return ActionResult.Success;
                }

                var process = Process.Start(fileName, " /start");
                process.WaitForExit(60000);
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в StartService: " + ex);
                return ActionResult.Failure;
            }
            finally
            {
                session.Log("StartService exit");
            }
        }

        /// <summary>
        /// Runs the requirements setup. A false result is only logged and the action still
        /// succeeds; only an exception produces Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult RunRequirements(Session session)
        {
            try
            {
                session.Log("Requirements enter");
                if (!Alnotor.Requirements.Startup.RunInstallerProblems())
                {
                    session.Log("Ошибка в Requirements: Не удалось настроить все необходимые параметры");
                }

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в Requirements: " + ex);
                return ActionResult.Failure;
            }
            finally
            {
                session.Log("Requirements exit");
            }
        }

        /// <summary>
        /// Removes the template file association first, so it is gone even when the service
        /// executable is missing and the method returns early.
        /// </summary>
        [CustomAction]
        public static ActionResult UnInstallService(Session session)
        {
            try
            {
                FileAssociator.RemoveAssociation(".mstmpl", "MobileSMARTSTemplate");

                String fileName = session.CustomActionData["source"];
                if (!File.Exists(fileName))
                {
                    return ActionResult.Success;
                }

                var process = Process.Start(fileName, " /uninstall");
                process.WaitForExit(60000);
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в UnInstallService: " + ex);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Stores the source path in the machine registry as InstallDir for other components to
        /// find.
        /// </summary>
        [CustomAction]
        public static ActionResult SetGlobalPath(Session session)
        {
            try
            {
                String fileName = session.CustomActionData["source"];
                // CreateSubKey opens a key that already exists, so a repeat install just
                // overwrites the InstallDir value.
                RegistryKey companyKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Alnotor Soft");
                RegistryKey productKey = companyKey.CreateSubKey("Mobile SMARTS");
                productKey.SetValue("InstallDir", fileName);
                productKey.Close();
                companyKey.Close();
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в SetGlobalPath: " + ex);
                return ActionResult.Failure;
            }
        }

        [CustomAction]
        public static ActionResult DelGlobalPath(Session session)
        {
            try
            {
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в DelGlobalPath: " + ex);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Shows the update warning for one date in a modal form and logs the date together with
        /// the dialog result.
        /// </summary>
        private static void ShowWarning(Alnotor.Infrastructure.WeekEndChecker wc, Session session, DateTime date)
        {
            var form = new InformationForm(wc.GetWarningUpdate(date), true);
            var dr = form.ShowDialog();
            session.Log(string.Format("TestGetWarningUpdate:{0} результат {1} ", date, dr));
        }

        /// <summary>
        /// Calls ShowWarning for three fixed dates in turn; each modal dialog must be closed before
        /// the next appears.
        /// </summary>
        private static void TestGetWarningUpdate(Alnotor.Infrastructure.WeekEndChecker wc, Session session)
        {
            ShowWarning(wc, session, new DateTime(2018, 2, 9));
            ShowWarning(wc, session, new DateTime(2018, 4, 29));
            ShowWarning(wc, session, new DateTime(2018, 12, 20));
        }

        /// <summary>
        /// Scans the machine's uninstall entries for one whose DisplayName exactly equals the
        /// product's name and returns on the first match. If the Uninstall key itself is missing, k
        /// is null and the exception reaches the caller.
        /// </summary>
        private static bool IsInstalled(Session session)
        {
            var path = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(path))
            {
                foreach (var s in k.GetSubKeyNames())
                {
                    using (RegistryKey subkey = k.OpenSubKey(s))
                    {
                        // Any subkey that cannot be read, or has a DisplayName that is not a
                        // string, fails the cast or the lookup, and the error is swallowed so the
                        // scan moves on to the next subkey.
                        try
                        {
                            object displayName = subkey.GetValue("DisplayName");

                            if ((string)displayName == "Mobile SMARTS")
                            {
                                session.Log("IsInstalled " + subkey.Name);
                                return true;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Before an update, asks WeekEndChecker whether updating is allowed and shows a warning
        /// when it is not. With no existing installation the check is skipped, and only a dismissed
        /// warning or an exception yields Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult CheckWeekEnd(Session session)
        {
            session.Log("Вход CheckingWeekEnd: ");
            try
            {
                session.Log("CheckWeekEnd Assembly.Location " + typeof(CustomActions).Assembly.Location);

                if (!IsInstalled(session))
                {
                    session.Log("CheckWeekEnd not install Alnotor Soft");
                    return ActionResult.Success;
                }

                var pathToResource = Alnotor.Infrastructure.WeekEndChecker.GetHolyDayResource(typeof(CustomActions));
                // A missing calendar resource is only logged; the checker is still built with the
                // null path, so the outcome depends on WeekEndChecker.
                if (pathToResource == null)
                {
                    session.Log(string.Format("GetHolyDayResource, не найден ресурс '{0}'", typeof(CustomActions).Namespace + string.Format(".calendar{0}.xml", DateTime.Today.Year)));
                }

                var wc = new Alnotor.Infrastructure.WeekEndChecker(pathToResource);
                // When updating is not allowed the user sees the warning, and only the OK button
                // lets installation continue.
                if (!wc.CanUpdate())
                {
                    var form = new InformationForm(wc.GetWarningUpdate(), true);
                    var dr = form.ShowDialog();
                    if (dr != DialogResult.OK)
                    {
                        return ActionResult.Failure;
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log("CheckingWeekEnd: " + ex);
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// For each framework folder (32-bit and 64-bit, 2.0 and 4.0) that exists, ensures its
        /// Temporary ASP.NET Files folder is present, deletes the application's cached subfolder
        /// and grants access over the whole tree.
        /// </summary>
        [CustomAction]
        public static ActionResult CheckAspFolder(Session session)
        {
            try
            {
                string aspFolderPath = Environment.GetEnvironmentVariable("windir") + @"\Microsoft.NET\Framework\v2.0.50727\";
                if (Directory.Exists(aspFolderPath))
                {
                    // CreateDirectory does nothing when the folder already exists, so this is safe
                    // to repeat.
                    Directory.CreateDirectory(aspFolderPath + "Temporary ASP.NET Files");
                    string mobileSms = Path.Combine(aspFolderPath, @"Temporary ASP.NET Files\mobilesmarts");
                    if (Directory.Exists(mobileSms))
                    {
                        try
                        {
                            // A cache folder that cannot be deleted, for example because files are
                            // locked, is left in place without failing the action.
                            Directory.Delete(mobileSms, true);
                        }
                        catch
                        {
                        }
                    }
                    // An error while listing subfolders here is not caught by the helper and turns
                    // the whole action into Failure.
                    ChangeAllowFolderAccessRecursive(aspFolderPath + "Temporary ASP.NET Files");
                }
                aspFolderPath = Environment.GetEnvironmentVariable("windir") + @"\Microsoft.NET\Framework64\v2.0.50727\";
                if (Directory.Exists(aspFolderPath))
                {
                    Directory.CreateDirectory(aspFolderPath + "Temporary ASP.NET Files");
                    string mobileSms = Path.Combine(aspFolderPath, @"Temporary ASP.NET Files\mobilesmarts");
                    if (Directory.Exists(mobileSms))
                    {
                        try
                        {
                            Directory.Delete(mobileSms, true);
                        }
                        catch
                        {
                        }
                    }
                    ChangeAllowFolderAccessRecursive(aspFolderPath + "Temporary ASP.NET Files");
                }
                aspFolderPath = Environment.GetEnvironmentVariable("windir") + @"\Microsoft.NET\Framework\v4.0.30319\";
                if (Directory.Exists(aspFolderPath))
                {
                    Directory.CreateDirectory(aspFolderPath + "Temporary ASP.NET Files");
                    string mobileSms = Path.Combine(aspFolderPath, @"Temporary ASP.NET Files\mobilesmarts");
                    if (Directory.Exists(mobileSms))
                    {
                        try
                        {
                            Directory.Delete(mobileSms, true);
                        }
                        catch
                        {
                        }
                    }
                    ChangeAllowFolderAccessRecursive(aspFolderPath + "Temporary ASP.NET Files");
                }
                aspFolderPath = Environment.GetEnvironmentVariable("windir") + @"\Microsoft.NET\Framework64\v4.0.30319\";
                if (Directory.Exists(aspFolderPath))
                {
                    Directory.CreateDirectory(aspFolderPath + "Temporary ASP.NET Files");
                    string mobileSms = Path.Combine(aspFolderPath, @"Temporary ASP.NET Files\mobilesmarts");
                    if (Directory.Exists(mobileSms))
                    {
                        try
                        {
                            Directory.Delete(mobileSms, true);
                        }
                        catch
                        {
                        }
                    }
                    ChangeAllowFolderAccessRecursive(aspFolderPath + "Temporary ASP.NET Files");
                }
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в CheckAspFolder: " + ex);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Associates the template extension with the executable at the source path, with no custom
        /// icon; removing any earlier association is left to AssociateExtension.
        /// </summary>
        [CustomAction]
        public static ActionResult FileReg(Session session)
        {
            try
            {
                String binPath = session.CustomActionData["source"];
                FileAssociator.AssociateExtension(".mstmpl", binPath, "MobileSMARTSTemplate", "Файл шаблона Mobile Smarts");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в FileReg: " + ex);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Creates the vendor data folder under CommonApplicationData and its subfolders, granting
        /// access to each; every failure is swallowed, so this never throws.
        /// </summary>
        private static void VerifyEssentualAllFolders()
        {
            try
            {
                var clevCommonDataFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alnotor");

                VerifyEssentualFolder(clevCommonDataFolder, false);
                VerifyEssentualFolder(System.IO.Path.Combine(clevCommonDataFolder, "Logs"), false);
                VerifyEssentualFolder(System.IO.Path.Combine(clevCommonDataFolder, "Licenses"), false);
                // Logs, Licenses and the root folder get access only on themselves, while Common,
                // WinClient and Backup also cover every existing subfolder.
                VerifyEssentualFolder(System.IO.Path.Combine(clevCommonDataFolder, "Common"), true);
                VerifyEssentualFolder(System.IO.Path.Combine(clevCommonDataFolder, "WinClient"), true);
                VerifyEssentualFolder(System.IO.Path.Combine(clevCommonDataFolder, "Backup"), true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the folder if needed and applies access either to it alone or recursively; any
        /// error is swallowed, so one folder failing does not stop the others.
        /// </summary>
        private static void VerifyEssentualFolder(string path, bool recursiveChangeRights)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                if (recursiveChangeRights)
                {
                    ChangeAllowFolderAccessRecursive(path);
                }
                else
                {
                    ChangeAllowFolderAccess(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Grants access on the folder first and then on each subfolder depth-first. Exceptions
        /// from listing a directory are not caught here and reach the caller.
        /// </summary>
        private static void ChangeAllowFolderAccessRecursive(string folder)
        {
            ChangeAllowFolderAccess(folder);

            foreach (var subfolder in Directory.GetDirectories(folder))
            {
                // GetDirectories given a full path returns full paths; the combine branch covers
                // the case of a relative input.
                if (System.IO.Path.IsPathRooted(subfolder))
                {
                    ChangeAllowFolderAccessRecursive(subfolder);
                }
                else
                {
                    ChangeAllowFolderAccessRecursive(System.IO.Path.Combine(folder, subfolder));
                }
            }
        }

        /// <summary>
        /// Skips folders that do not exist and ignores any error from IOHelper.GrantAccess, so
        /// access changes are best-effort.
        /// </summary>
        private static void ChangeAllowFolderAccess(string folderPath)
        {
            if (!Directory.Exists(folderPath))
                return;

            try
            {
                Alnotor.Core.Helpers.IOHelper.GrantAccess(folderPath);
            }
            catch (Exception)
            {
            }
        }

        #region Поиск файла всей директории

        /// <summary>
        /// Collects full paths of files matching the pattern, with a folder's own files listed
        /// before those of its subfolders. An error in one folder keeps whatever was collected
        /// before it and drops the rest of that folder, while each subfolder's recursive call has
        /// its own catch, so one failing subtree does not empty the whole result.
        /// </summary>
        static List<string> FindInDir(DirectoryInfo dir, string pattern, bool recursive)
        {
            List<string> list = new List<string>();
            try
            {
                foreach (FileInfo fi in dir.GetFiles(pattern))
                {
                    list.Add(fi.FullName);
                }

                if (recursive)
                {
                    foreach (DirectoryInfo di in dir.GetDirectories())
                    {
                        list.AddRange(FindInDir(di, pattern, recursive));
                    }
                }
            }
            catch
            {
            }
            return list;
        }
        #endregion

        #region Регистрация статистики

        /// <summary>
        /// Registers a SYSTEM task that runs the updater with /statistic every few days.
        /// </summary>
        [CustomAction]
        public static ActionResult CreateScheduledTaskStatistic(Session session)
        {
            try
            {
                string platformPath = session.CustomActionData["source"];
                const string taskName = @"Mobile SMARTS\SmartsStatistic";
                using (TaskService taskService = new TaskService())
                {
                    // RandomDelay is set only when the scheduler reports API version 1.2 or
                    // higher.
                    bool apiSupported = (taskService.HighestSupportedVersion >= new Version(1, 2));
                    TaskDefinition taskDefinition = taskService.NewTask();
                    taskDefinition.Principal.UserId = "SYSTEM";
                    taskDefinition.Settings.StartWhenAvailable = true; // Run when the schedule's start-time becomes known, if a start-time was missed
                    // Both the constructor argument and DaysInterval set the interval to 5 days,
                    // so a first run on day 0 is followed by runs on days 5, 10 and so on.
                    var trigger = taskDefinition.Triggers.Add(new DailyTrigger(5));
                    // The first start is at 10:00 on the install day; StartWhenAvailable lets a
                    // run missed because of that time still happen later.
                    trigger.StartBoundary = DateTime.Today + TimeSpan.FromHours(10);
                    // On each triggered day the task repeats every 10 minutes inside a 20-minute
                    // window, and StopAtDurationEnd ends it when the window closes.
                    trigger.Repetition.Interval = TimeSpan.FromMinutes(10);
                    trigger.Repetition.Duration = TimeSpan.FromMinutes(20);
                    trigger.Repetition.StopAtDurationEnd = true;
                    trigger.DaysInterval = 5;
                    if (apiSupported)
                    {
                        // Spreads the start randomly by up to 8 hours, so a 10:00 trigger actually
                        // fires somewhere between 10:00 and 18:00.
                        trigger.RandomDelay = TimeSpan.FromHours(8);
                    }

                    // platformPath must end with a separator because it is concatenated directly:
                    // "C:\App\" gives "C:\App\AppsManager\...", while "C:\App" would give
                    // "C:\AppAppsManager\...".
                    taskDefinition.Actions.Add(new ExecAction(platformPath + "AppsManager\\MobileSMARTSUpdater.exe", "/statistic", null));
                    taskService.RootFolder.RegisterTaskDefinition(taskName, taskDefinition);
                }

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в CreateScheduledTaskStatistic: " + ex);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Deletes the statistics task. Passing true makes a missing task raise an exception, so
        /// the action then reports Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveScheduledTaskStatistic(Session session)
        {
            try
            {
                const string taskName = @"Mobile SMARTS\SmartsStatistic";
                using (TaskService taskService = new TaskService())
                {
                    taskService.RootFolder.DeleteTask(taskName, true);
                }

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в RemoveScheduledTaskStatistic: " + ex);
                return ActionResult.Failure;
            }
        }

        #endregion

        #region Регистрация Проверки обновления

        /// <summary>
        /// Registers a task that runs the updater with /check, starting shortly after install and
        /// repeating every few hours.
        /// </summary>
        [CustomAction]
        public static ActionResult CreateScheduledTaskUpdate(Session session)
        {
            try
            {
                string platformPath = session.CustomActionData["source"];
                const string taskName = @"Mobile SMARTS\SmartsUpdate";
                using (TaskService taskService = new TaskService())
                {
                    // Create a new task definition and assign properties
                    TaskDefinition task = taskService.NewTask();

                    var trigger = task.Triggers.Add(new TimeTrigger());
                    // The first run is one minute after registration; installed at 09:00, it runs
                    // at 09:01, then 13:01 and so on while the 4-hour repetition lasts.
                    trigger.StartBoundary = DateTime.Now + TimeSpan.FromMinutes(1);
                    trigger.Repetition.Interval = TimeSpan.FromHours(4);

                    task.Actions.Add(new ExecAction(platformPath + "AppsManager\\MobileSMARTSUpdater.exe", "/check", null));

                    taskService.RootFolder.RegisterTaskDefinition(taskName, task);
                }

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в CreateScheduledTaskUpdate: " + ex);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Deletes the update-check task; as with the statistics task, a missing task raises and
        /// yields Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveScheduledTaskUpdate(Session session)
        {
            try
            {
                const string taskName = @"Mobile SMARTS\SmartsUpdate";
                using (TaskService taskService = new TaskService())
                {
                    taskService.RootFolder.DeleteTask(taskName, true);
                }

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в RemoveScheduledTaskUpdate: " + ex);
                return ActionResult.Failure;
            }
        }

        #endregion

        /// <summary>
        /// Ends every running updater process by name, so none holds files during installation.
        /// </summary>
        [CustomAction]
        public static ActionResult Updater_TaskKill(Session session)
        {
            try
            {
                // завершаем запущенные процессы Updater'a
                var ups = Process.GetProcessesByName("MobileSMARTSUpdater");
                // Kill does not wait for the process to exit, and the first process that cannot be
                // killed stops the loop with Failure; processes already killed stay ended.
                foreach (Process proc in ups)
                {
                    proc.Kill();
                }
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ошибка в Updater_TaskKill: " + ex);
                return ActionResult.Failure;
            }
        }
    }
}
