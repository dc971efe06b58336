/*
 * The installer's custom actions, called with a Session built from "source=…" as the msiexec example builds it:
 * in this process, or, for the actions that build Windows paths from %windir%, by running the example with
 * windir pointing at a Windows folder (the regasm stand-in's) and MONO_IOMAP=all. Stand-ins: stubs/netsh on PATH,
 * the task folder TASK_SCHEDULER_DIR, the GAC folder FUSION_GAC_DIR.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Alnotor.Infrastructure;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using SetupProject.Addition.Wix;
using Xunit;

namespace Alnotor.Setup.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own work folder. The
    /// constructor points the task and GAC folders into it, and Dispose removes it along with
    /// everything the actions wrote there.
    /// </summary>
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// Resolved five folder levels above the test output folder. Both the regasm windir and the
        /// netsh put on PATH are taken from here.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
        /// <summary>
        /// A GUID in "N" format (32 hex digits, no hyphens) keeps the folders of separate tests
        /// apart inside the shared temp folder.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));

        public SetupTests()
        {
            Directory.CreateDirectory(work);
            // These variables are process-wide. Actions called in this process read them, and
            // child processes started by Run inherit them, because a ProcessStartInfo environment
            // starts as a copy of this one.
            Environment.SetEnvironmentVariable("TASK_SCHEDULER_DIR", Path.Combine(work, "tasks"));
            Environment.SetEnvironmentVariable("FUSION_GAC_DIR", Path.Combine(work, "gac"));
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
        }

        /// <summary>
        /// Runs an action in this process. The Session is built from the single property string
        /// "source=&lt;value&gt;", so an empty source gives "source=".
        /// </summary>
        private static ActionResult Call(Func<Session, ActionResult> action, string source)
        {
            return action(new Session("source=" + source));
        }

        /// <summary>
        /// Runs an action in a child Mono process through MsiexecExample.exe, passing the action
        /// name and the quoted source. It returns the child's standard output, which the tests
        /// search for "&lt;Action&gt;: Success" or "&lt;Action&gt;: Failure".
        /// </summary>
        private static string Run(string action, string source, string windir)
        {
            var start = new ProcessStartInfo("mono", "MsiexecExample.exe " + action + " \"" + source + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            // The actions build their Windows paths from windir, so this value decides which
            // framework folder, and so which regasm, the action finds.
            start.EnvironmentVariables["windir"] = windir;
            // MONO_IOMAP=all lets Mono resolve Windows-style paths, with backslashes and differing
            // letter case, on this file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                // All output is read before WaitForExit. Waiting first could block for good once
                // the child fills the redirected pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static bool ClassRegistered(string progId)
        {
            // A ProgId counts as registered when HKCR\<ProgId>\CLSID exists; none of its values
            // are read.
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(progId + "\\CLSID"))
                return key != null;
        }

        // The class a ProgId's CLSID is registered for.
        private static string RegisteredClass(string progId)
        {
            // Takes two lookups: the CLSID key's default value gives the CLSID, then
            // CLSID\<clsid>\InprocServer32 gives the Class value. If the key is missing at either
            // step, the method returns null without reading further.
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(progId + "\\CLSID"))
            using (RegistryKey server = key == null ? null : Registry.ClassesRoot.OpenSubKey("CLSID\\" + key.GetValue("") + "\\InprocServer32"))
                return server == null ? null : (string)server.GetValue("Class");
        }

        /// <summary>
        /// Registers and unregisters the proxy assembly, then a whole folder, then makes both
        /// folder actions fail with a regasm that cannot start. InstallCOM also backs up the app
        /// instance's products book, leaving exactly one file in Backup/&lt;app.Id&gt;.
        /// </summary>
        [Fact]
        public void ComRegistrationOfAnAssemblyAndOfAFolderIsDoneWhenTheActionReturnsAndTheProductsAreBackedUp()
        {
            string windir = Path.Combine(Stubs, "RegAsm/bin/Debug/net48/windir");
            string folder = Path.Combine(work, "com");
            Directory.CreateDirectory(folder);
            // A real managed assembly placed in the folder; its CustomActionAttribute class is
            // what the ProgId check finds after Install.
            string dll = Path.Combine(folder, "Microsoft.Deployment.WindowsInstaller.dll");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Microsoft.Deployment.WindowsInstaller.dll"), dll);
            string native = Path.Combine(folder, "native.dll"); // no assembly: regasm fails on it
            File.WriteAllText(native, "MZ");
            string db = Path.Combine(work, "db");
            Directory.CreateDirectory(db);
            // The only file in the instance folder, so the backup check can expect exactly one
            // file.
            File.WriteAllText(Path.Combine(db, "Alnotor.Warehouse.ProductsBook.xml"), "<ProductsBook/>");
            var apps = new AppsManager();
            // The Id is unique per run, so the Backup subfolder that is checked and later deleted
            // belongs to this test alone.
            var app = new AppInstance { Id = "setup-" + Guid.NewGuid().ToString("N"), Name = "setup", Folder = db, AppId = "a" };
            apps.AddInstance(app);
            const string progId = "Microsoft.Deployment.WindowsInstaller.CustomActionAttribute";
            // Two classes of the scanner-driver proxy without [Guid]: each gets a CLSID of its own.
            string proxy = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Alnotor.Opticon.PassthroughDriver.dll");
            const string thief = "Alnotor.Opticon.PassthroughDriver.ConfigThief", settings = "Alnotor.Opticon.PassthroughDriver.Settings";
            try
            {
                // InstallCOM and the other COM actions run out of process, because they locate
                // regasm under %windir%.
                Assert.Contains("InstallCOM: Success", Run("InstallCOM", proxy, windir));
                // Each class's InprocServer32 Class value must equal its own type name. That only
                // holds if the two classes did not end up sharing one CLSID.
                Assert.True(RegisteredClass(thief) == thief && RegisteredClass(settings) == settings);
                Assert.Single(Directory.GetFiles(Path.Combine(AppsManager.CommonDataFolder, "Backup", app.Id)));

                // Unregistering is checked on one of the two classes only.
                Assert.Contains("UninstallCOM: Success", Run("UninstallCOM", proxy, windir));
                Assert.False(ClassRegistered(thief));
                // Given a folder, the action handles the assemblies in it. native.dll beside the
                // real assembly does not turn Install or Uninstall into Failure, even though the
                // same file alone makes UninstallCOM fail.
                Assert.Contains("Install: Success", Run("Install", folder, windir));
                Assert.True(ClassRegistered(progId));
                Assert.Contains("Uninstall: Success", Run("Uninstall", folder, windir));
                Assert.False(ClassRegistered(progId));
                Assert.Contains("UninstallCOM: Failure", Run("UninstallCOM", native, windir));
                // A fresh windir whose regasm.exe is an empty file. That process cannot start, so
                // both folder actions report Failure.
                string broken = Path.Combine(work, "windir", "Microsoft.NET", "Framework", "v4.0.30319"); // a regasm that cannot start
                Directory.CreateDirectory(broken);
                File.WriteAllText(Path.Combine(broken, "regasm.exe"), "");
                Assert.Contains("Install: Failure", Run("Install", folder, Path.Combine(work, "windir")));
                Assert.Contains("Uninstall: Failure", Run("Uninstall", folder, Path.Combine(work, "windir")));
            }
            finally
            {
                // Runs even when an assertion failed: removes the instance from AppsManager and
                // deletes its backup folder.
                apps.RemoveInstance(app);
                Directory.Delete(Path.Combine(AppsManager.CommonDataFolder, "Backup", app.Id), true);
            }
        }

        /// <summary>
        /// CheckAspFolder empties "Temporary ASP.NET Files" under the Framework64 folder of windir.
        /// The folder itself stays, while the mobilesmarts subfolder and its cache are removed.
        /// </summary>
        [Fact]
        public void AspNetTemporaryFolderIsReset()
        {
            string framework = Path.Combine(work, "windows", "Microsoft.NET", "Framework64", "v4.0.30319");
            Directory.CreateDirectory(Path.Combine(framework, "Temporary ASP.NET Files", "mobilesmarts", "cache"));

            Assert.Contains("CheckAspFolder: Success", Run("CheckAspFolder", "", Path.Combine(work, "windows")));
            Assert.True(Directory.Exists(Path.Combine(framework, "Temporary ASP.NET Files")));
            Assert.False(Directory.Exists(Path.Combine(framework, "Temporary ASP.NET Files", "mobilesmarts")));
        }

        /// <summary>
        /// The assembly lands in the FUSION_GAC_DIR folder as &lt;name&gt;.dll. Removal takes a
        /// display name with a version, not a file path.
        /// </summary>
        [Fact]
        public void AssemblyGoesIntoTheGacAndOut()
        {
            string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SetupProject.Addition.Wix.dll");

            Assert.Equal(ActionResult.Success, Call(CustomActions.InstallGAC, dll));
            Assert.True(File.Exists(Path.Combine(work, "gac", "SetupProject.Addition.Wix.dll")));
            Assert.Equal(ActionResult.Success, Call(CustomActions.UnInstallGAC, "SetupProject.Addition.Wix, Version=1.0.0.0"));
            Assert.False(File.Exists(Path.Combine(work, "gac", "SetupProject.Addition.Wix.dll")));
        }

        [Fact]
        public void ServiceExeGetsItsSwitchesAndAMissingOneIsSkipped()
        {
            string service = Path.Combine(work, "service.exe");
            string log = Path.Combine(work, "service.log");
            // A shell script under an .exe name that appends its arguments to service.log, one
            // call per line. chmod makes it runnable.
            File.WriteAllText(service, "#!/bin/sh\necho \"$@\" >> '" + log + "'\n");
            Process.Start("chmod", "+x '" + service + "'").WaitForExit();

            Assert.Equal(ActionResult.Success, Call(CustomActions.InstallService, service));
            Assert.Equal(ActionResult.Success, Call(CustomActions.StartService, service));
            Assert.Equal(ActionResult.Success, Call(CustomActions.UnInstallService, service));
            // One switch per action, logged in call order.
            Assert.Equal(new[] { "/install", "/start", "/uninstall" }, File.ReadAllLines(log));
            // A missing executable is skipped, and the action still returns Success.
            Assert.Equal(ActionResult.Success, Call(CustomActions.InstallService, Path.Combine(work, "missing.exe")));
        }

        [Fact]
        public void CommonDataFoldersAreCreated()
        {
            // The folders are made under AppsManager.CommonDataFolder, which lies outside the work
            // folder, so they remain after the test.
            Assert.Equal(ActionResult.Success, Call(CustomActions.InstallCommon, ""));
            foreach (string folder in new[] { "Logs", "Licenses", "Common", "WinClient", "Backup" })
                Assert.True(Directory.Exists(Path.Combine(AppsManager.CommonDataFolder, folder)));
        }

        [Fact]
        public void RequirementsFixerRunsTheFirewallFix()
        {
            string rules = Path.Combine(work, "rules.txt");
            // The netsh found first on PATH writes each rule it receives into the file named by
            // NETSH_RULES_FILE.
            Environment.SetEnvironmentVariable("NETSH_RULES_FILE", rules);
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + path);
            try
            {
                Assert.Equal(ActionResult.Success, Call(CustomActions.RunRequirements, ""));
            }
            finally
            {
                // Only PATH is restored; NETSH_RULES_FILE stays set for the rest of the process.
                Environment.SetEnvironmentVariable("PATH", path);
            }
            // The tab after the name makes the match exact, so a rule whose name merely begins
            // with this one would not pass.
            Assert.Contains("name=MobileSMARTS_Main\t", File.ReadAllText(rules));
        }

        [Fact]
        public void InstallFolderIsRecordedAndTemplatesAreAssociated()
        {
            // The source is stored exactly as given, trailing slash and space included.
            Assert.Equal(ActionResult.Success, Call(CustomActions.SetGlobalPath, "/opt/mobile smarts/"));
            Assert.Equal("/opt/mobile smarts/", Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Alnotor Soft\Mobile SMARTS", "InstallDir", null));

            Assert.Equal(ActionResult.Success, Call(CustomActions.FileReg, "/opt/ms/AppsManager.exe"));
            Assert.Equal("MobileSMARTSTemplate", Registry.GetValue(@"HKEY_CLASSES_ROOT\.mstmpl", "", null));
            // The command starts with the quoted program path, followed by the quoted %1
            // placeholder for the opened file.
            Assert.StartsWith("\"/opt/ms/AppsManager.exe\" \"%1\"", (string)Registry.GetValue(@"HKEY_CLASSES_ROOT\MobileSMARTSTemplate\shell\open\command", "", null));
            // UnInstallService with a missing executable still returns Success, and it also
            // removes the .mstmpl association that FileReg wrote.
            Assert.Equal(ActionResult.Success, Call(CustomActions.UnInstallService, Path.Combine(work, "missing.exe")));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(".mstmpl"));
        }

        [Fact]
        public void WeekendCheckPassesWithoutAnInstalledProductAndShipsTheCalendar()
        {
            // Creates the Uninstall key empty, so CheckWeekEnd finds the key but no installed
            // product in it.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall").Close();

            Assert.Equal(ActionResult.Success, Call(CustomActions.CheckWeekEnd, ""));
            // The holiday resource is read from the CustomActions assembly for a given day, and a
            // day listed in it must count as a holiday.
            var days = new HollyDays(WeekEndChecker.GetHolyDayResource(typeof(CustomActions), new DateTime(2026, 6, 1)));
            Assert.True(days.IsHollyDay(new DateTime(2026, 6, 12)));
        }

        [Fact]
        public void UpdaterTasksAreScheduledAndRemoved()
        {
            // The actions write task definitions as XML files into TASK_SCHEDULER_DIR, inside a
            // Mobile SMARTS subfolder.
            string tasks = Path.Combine(work, "tasks", "Mobile SMARTS");

            Assert.Equal(ActionResult.Success, Call(CustomActions.CreateScheduledTaskStatistic, "/opt/ms/"));
            Assert.Equal(ActionResult.Success, Call(CustomActions.CreateScheduledTaskUpdate, "/opt/ms/"));
            string statistic = File.ReadAllText(Path.Combine(tasks, "SmartsStatistic.xml"));
            // The updater path is the source followed by AppsManager\MobileSMARTSUpdater.exe,
            // joined with a backslash even after a source that ends in a forward slash.
            Assert.Contains("Path=\"/opt/ms/AppsManager\\MobileSMARTSUpdater.exe\" Arguments=\"/statistic\"", statistic);
            Assert.Contains("<UserId>SYSTEM</UserId>", statistic);
            Assert.Contains("Arguments=\"/check\"", File.ReadAllText(Path.Combine(tasks, "SmartsUpdate.xml")));

            Assert.Equal(ActionResult.Success, Call(CustomActions.RemoveScheduledTaskStatistic, ""));
            Assert.Equal(ActionResult.Success, Call(CustomActions.RemoveScheduledTaskUpdate, ""));
            Assert.Empty(Directory.GetFiles(tasks));
            // Removing a task that is already gone returns Failure.
            Assert.Equal(ActionResult.Failure, Call(CustomActions.RemoveScheduledTaskUpdate, ""));
        }

        [Fact]
        public void RunningUpdatersAreEnded()
        {
            string updater = Path.Combine(work, "MobileSMARTSUpdater");
            // A copy of sleep named MobileSMARTSUpdater gives a process with that name. The
            // argument keeps it alive for 60 seconds.
            File.Copy("/bin/sleep", updater);
            Process.Start("chmod", "+x '" + updater + "'").WaitForExit();
            Process running = Process.Start(updater, "60");

            Assert.Equal(ActionResult.Success, Call(CustomActions.Updater_TaskKill, ""));
            // WaitForExit(5000) returns false if the process is still running after five seconds.
            Assert.True(running.WaitForExit(5000));
        }
    }
}
