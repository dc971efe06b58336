/*
 * The problem lists the fixer builds for a database, the firewall problem, with stubs/netsh on PATH
 * keeping the rules in a temporary file, and the COM registration through the regasm stand-in.
 */
using System;
using System.IO;
using System.Linq;
using Alnotor.Infrastructure;
using Alnotor.Requirements.Problems;
using Microsoft.Win32;
using Xunit;

namespace Alnotor.Requirements.Tests
{
    /// <summary>
    /// Exercises the problem objects the requirements fixer works with: the list built from a
    /// serialized database, a firewall problem checked and fixed through the netsh found first on
    /// PATH, and COM connector registration checked in the registry. xUnit creates a new class
    /// instance per test, so each test gets its own folder under the temp path, made in the
    /// constructor and deleted with its contents in Dispose. The firewall and COM tests also change
    /// process-wide environment variables and put them back in finally blocks.
    /// </summary>
    public class ProblemsTests : IDisposable
    {
        /// <summary>
        /// One fresh GUID-named folder per test instance, so tests never see each other's files.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "req-" + Guid.NewGuid().ToString("N"));

        public ProblemsTests()
        {
            Directory.CreateDirectory(work);
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
        }

        [Fact]
        public void NewAndRemoteDatabasesGoThroughTheFixerWithoutServerPorts()
        {
            // a new database: the manager runs the fixer before its Settings.xml is saved
            var created = new AppInstance { Id = Guid.NewGuid().ToString(), Name = "new", Folder = Path.Combine(work, "new"), AppId = "app" };
            var remote = new AppInstance { Id = Guid.NewGuid().ToString(), Name = "remote", Folder = Path.Combine(work, "remote"), AppId = "app" };
            // Only the remote database gets settings saved to its folder, as a client with a
            // server address; the new one has none.
            AppInstanceSettings.SaveSettings(new AppInstanceSettings { Mode = AppInstanceMode.Client, MSServerAddress = "http://server:10503/" }, remote.Folder);

            foreach (AppInstance app in new[] { created, remote })
            {
                // Each database is passed as its serialized string; both must yield the
                // folder-access problem, matched by its exact name, and no port-check problem.
                var problems = ProblemsFactory.GetAppProblemsFromXmlApp(AppsManager.SaveObjectToString(app));

                Assert.Contains(problems, p => p.Name == "Доступ к рабочей папке базы");
                Assert.DoesNotContain(problems, p => p.Name.StartsWith("Проверка порта"));
            }
        }

        [Fact]
        public void FirewallRuleIsAddedOnceAndThenFound()
        {
            string rules = Path.Combine(work, "rules.txt");
            // PATH is saved so the finally block can restore it exactly.
            string path = Environment.GetEnvironmentVariable("PATH");
            // The stubs folder is expected five levels above the test binaries; putting it first
            // on PATH makes its netsh win over any system one.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            // The netsh from stubs keeps its rules in the file this variable names, so the test
            // can count rules by counting lines.
            Environment.SetEnvironmentVariable("NETSH_RULES_FILE", rules);
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            try
            {
                var problem = new FirewallProblem("Склад_1", 18503, FirewallProblem.PortType.DataServer);
                // Before any fix there is no rule, so Check must report at least one error.
                Assert.NotEmpty(problem.Check(null).Errors);

                // Fix runs twice on purpose: the second run must find the rule and add nothing,
                // which the single-line assert then proves.
                problem.Fix(null);
                problem.Fix(null);

                Assert.Single(File.ReadAllLines(rules));
                Assert.Empty(problem.Check(null).Errors);
            }
            finally
            {
                // Setting a variable to null removes it from the process, so later tests see no
                // rules file.
                Environment.SetEnvironmentVariable("NETSH_RULES_FILE", null);
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void ComConnectorsAreRegisteredWhenTheFixEnds()
        {
            // The connectors are looked for in Connectivity of the install folder; an assembly with one COM class stands in for them.
            string bin = AppDomain.CurrentDomain.BaseDirectory, connectivity = Path.Combine(FolderInfo.GetPlatformInstallDir(), "Connectivity");
            Directory.CreateDirectory(connectivity);
            // Three connector names, one assembly: the same System.Devices.dll is copied under
            // each name, overwriting any earlier copy.
            foreach (string name in new[] { "Alnotor.Infrastructure", "Alnotor.MobileSMARTS.ComConnector", "Alnotor.Warehouse.TerminalConnector" })
                File.Copy(Path.Combine(bin, "System.Devices.dll"), Path.Combine(connectivity, name + ".dll"), true);
            // The regasm stand-in as %windir%\Microsoft.NET\Framework\v4.0.30319\regasm.exe: found by that one file name,
            // and started by Mono with the backslashes read as slashes.
            string regasm = Path.Combine(bin, "../../../../../stubs/RegAsm/bin/Debug/net48/regasm.exe"), windir = Path.Combine(work, "windows");
            Directory.CreateDirectory(Path.Combine(windir, "Microsoft.NET", "Framework", "v4.0.30319"));
            File.Copy(regasm, Path.Combine(windir, "Microsoft.NET", "Framework", "v4.0.30319", "regasm.exe"));
            // Where the backslash is not a path separator, this creates one file in the work
            // folder whose name contains the backslashes.
            File.Copy(regasm, windir + @"\Microsoft.NET\Framework\v4.0.30319\regasm.exe");
            // windir points at the temp folder only for this test and is removed again in finally.
            Environment.SetEnvironmentVariable("windir", windir);
            try
            {
                // After Fix, the COM class's ProgID key must exist under HKEY_CLASSES_ROOT with a
                // CLSID subkey, as COM registration writes it.
                new COMSmartsRegistrationProblem().Fix(null);

                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"System.Devices.RemoteDeviceManager\CLSID"))
                    Assert.NotNull(key);
            }
            finally
            {
                Environment.SetEnvironmentVariable("windir", null);
                Directory.Delete(connectivity, true);
                // The CLSID is read from the ProgID key before that key is deleted, because the
                // GUID it holds is needed to find the CLSID entry; passing false lets both deletes
                // succeed when the keys are missing.
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"System.Devices.RemoteDeviceManager\CLSID"))
                    if (key != null)
                        Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + key.GetValue(""), false);
                Registry.ClassesRoot.DeleteSubKeyTree("System.Devices.RemoteDeviceManager", false);
            }
        }
    }
}
