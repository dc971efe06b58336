/*
 * The database manager's and the updater's jobs below their WPF windows: databases installed and updated from
 * .mstmpl templates and kept in the register, update requests to the stand-in update service
 * (stubs/UpdateService, started on a loopback port), the holiday calendar shipped with the manager, the support
 * check and the upload of a database to the stand-in terminal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alnotor.Infrastructure;
using Alnotor.Infrastructure.Forms;
using Alnotor.Licensing;
using Alnotor.Warehouse;
using Microsoft.Win32;
using Xunit;

namespace Alnotor.AppsManager.Tests
{
    /// <summary>
    /// Each test gets a new instance, so the work folder and the app id are unique to that test.
    /// Dispose undoes what a test leaves in shared places: the instance register, the manager's
    /// templates folder and a machine registry value named Version.
    /// </summary>
    public class AppsManagerTests : IDisposable
    {
        /// <summary>
        /// This folder holds the templates and installed database folders of one test. Dispose
        /// deletes it recursively.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "apps-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A random app id lets the register entries and template files of this test be found by id
        /// or file-name prefix and removed without touching anything else.
        /// </summary>
        private readonly string appId = "app-" + Guid.NewGuid().ToString("N");

        public AppsManagerTests()
        {
            Directory.CreateDirectory(work);
        }

        public void Dispose()
        {
            // A new manager reads the register. The entries carrying this test's app id are
            // dropped from the returned list, and the list is saved back.
            var manager = new Infrastructure.AppsManager();
            manager.GetAppInstances(true).RemoveAll(a => a.AppId == appId);
            manager.SaveAppInstances();
            // This deletes every file in the manager's templates folder whose name starts with
            // this test's app id, such as app-<guid>-1.0.0.0.mstmpl.
            foreach (string template in Directory.GetFiles(manager.GetTemplatesPath(), appId + "*"))
                File.Delete(template);
            Directory.Delete(work, true);
            // The key is opened writable and may be null when absent. DeleteValue with false does
            // not throw when the value is missing.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Alnotor Soft\Mobile SMARTS", true))
                if (key != null)
                    key.DeleteValue("Version", false);
        }

        /// <summary>
        /// This builds a .mstmpl as a zip archive with two entries: an app description and the
        /// environment file holding the given text. The description gets a MinPlatformVersion
        /// element only when minPlatform is not null. ZipFile.Open in Create mode refuses an
        /// existing file, so one test can call this only once per version; that is why the first
        /// test installs the same template path twice instead of building it twice.
        /// </summary>
        private string Template(string version, string environment, string minPlatform = null)
        {
            string path = Path.Combine(work, appId + "-" + version + ".mstmpl");
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // The app name is the fixed prefix "Склад " plus the app id. The first test builds
                // its expected "(2)" name from this.
                Write(zip, "AppDescription.xml", "<AppDescription><AppId>" + appId + "</AppId><AppName>Склад " + appId + "</AppName><AppVersion>" + version + "</AppVersion>"
                    + (minPlatform == null ? "" : "<MinPlatformVersion>" + minPlatform + "</MinPlatformVersion>") + "</AppDescription>");
                Write(zip, "Alnotor.Warehouse.Environment.xml", environment);
            }
            return path;
        }

        /// <summary>
        /// Disposing the writer flushes the text and closes the entry stream. This has to happen
        /// before the next CreateEntry, because an archive in Create mode allows only one open
        /// entry at a time.
        /// </summary>
        private static void Write(ZipArchive zip, string name, string text)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                writer.Write(text);
        }

        /// <summary>
        /// This runs the manager's install sequence: create the instance and settings from the
        /// template, redirect the folder into work, copy the template contents, register the
        /// instance, then run the after-install callbacks. The folder must be set before
        /// InstallByTemplate so the files land under work.
        /// </summary>
        private AppInstance Install(string templatePath)
        {
            var manager = new Infrastructure.AppsManager();
            var template = new AppDescriptionTemplateReference(templatePath);
            AppInstanceSettings settings;
            // The name is derived from the template and the manager's register. The first test
            // expects a second install of the same template to get a " (2)" suffix.
            AppInstance instance = AppInstance.CreateFromTemplate(manager, template, out settings);
            // The folder is named after the instance name, so two installs of one template end up
            // in separate folders.
            instance.Folder = Path.Combine(work, instance.Name);
            TemplateInstallCallbacks callbacks;
            Assert.True(template.InstallByTemplate(instance, settings, null, out callbacks));
            manager.AddInstance(instance);
            callbacks.OnAfterInstall(instance, settings, false);
            return instance;
        }

        [Fact]
        public void DatabaseIsInstalledFromATemplateAndRegistered()
        {
            string template = Template("1.0.0.0", "<Environment/>");
            AppInstance first = Install(template);
            AppInstance second = Install(template);

            // The first install keeps the bare name, and only the second gets the suffix.
            Assert.Equal("Склад " + appId + " (2)", second.Name);
            Assert.True(File.Exists(Path.Combine(first.Folder, "Alnotor.Warehouse.Environment.xml")));
            Assert.Equal(new Version(1, 0, 0, 0), first.GetAppDescription().AppVersion);
            // The settings record only the template's file name, not the full path under work.
            Assert.Equal(appId + "-1.0.0.0.mstmpl", first.GetSettings().GetValue("TemplateFileName"));
            // A fresh manager reads the register again. A count of two therefore shows that both
            // AddInstance calls were persisted, not just held in memory.
            var registered = new Infrastructure.AppsManager().GetAppInstances(new[] { appId });
            Assert.Equal(2, registered.Count);

            new Infrastructure.AppsManager().RemoveInstance(first);
            // The lookup uses yet another manager, so a null result shows the removal was saved.
            Assert.Null(new Infrastructure.AppsManager().GetAppInstances(true).FindById(first.Id));
        }

        [Fact]
        public void UpdateFromATemplateKeepsSettingsAndMakesABackup()
        {
            AppInstance instance = Install(Template("1.0.0.0", "<Environment>old</Environment>"));
            var update = new AppDescriptionTemplateReference(Template("1.1.0.0", "<Environment>new</Environment>"));
            string message;

            // The out message is expected to name the backup file created by the update.
            Assert.True(update.UpdateByTemplate(instance, true, false, null, out message));

            Assert.Equal("<Environment>new</Environment>", File.ReadAllText(Path.Combine(instance.Folder, "Alnotor.Warehouse.Environment.xml")));
            Assert.Equal(new Version(1, 1, 0, 0), instance.GetAppDescription().AppVersion);
            Assert.NotNull(instance.GetSettings().GetValue("TemplateFileName"));
            // Single() fails on zero or several files, so exactly one backup archive must appear
            // in the instance's Backup folder.
            string backup = Directory.GetFiles(Path.Combine(instance.Folder, "Backup")).Single();
            Assert.Contains(backup, message);
            // The backup is a zip that still holds the environment text from before the update.
            using (ZipArchive zip = ZipFile.OpenRead(backup))
            using (var reader = new StreamReader(zip.GetEntry("Alnotor.Warehouse.Environment.xml").Open()))
                Assert.Equal("<Environment>old</Environment>", reader.ReadToEnd());
        }

        [Fact]
        public void TemplateRulesRefuseAnotherAppAndANewerPlatform()
        {
            AppInstance instance = Install(Template("1.0.0.0", "<Environment/>"));
            // This instance shares the real folder but carries another app id. The update must be
            // refused, and the message must speak of another application.
            var other = new AppInstance { AppId = "other", Name = "x", Folder = instance.Folder };
            string message;
            Assert.False(new AppDescriptionTemplateReference(Template("1.1.0.0", "<Environment/>")).UpdateByTemplate(other, false, false, null, out message));
            Assert.Contains("другого приложения", message);

            Registry.SetValue(PlatformComponents.PlatformRegistryKey, "Version", "1.2.0.0");
            var newer = new AppDescriptionTemplateReference(Template("2.0.0.0", "<Environment/>", "9.0"));
            AppInstanceSettings settings;
            TemplateInstallCallbacks callbacks;
            Assert.False(newer.InstallByTemplate(AppInstance.CreateFromTemplate(new Infrastructure.AppsManager(), newer, out settings), settings, null, out callbacks));
            Assert.Throws<InvalidOperationException>(() => AppInstance.CheckRequirements(newer.AppDescription));
        }

        [Fact]
        public void UpdatesComeFromTheUpdateServiceAndHiddenOnesStayHidden()
        {
            Registry.SetValue(PlatformComponents.PlatformRegistryKey, "Version", "1.2.0.0");
            File.WriteAllText(Path.Combine(work, "platform.xml"), "<Updates>"
                + "<SoftwareVersionDescription><ProductName>Платформа</ProductName><Version>1.2.5.0</Version><FilePath>http://x/p.msi</FilePath></SoftwareVersionDescription>"
                + "<SoftwareVersionDescription><ProductName>Платформа</ProductName><Version>2.0.0.0</Version></SoftwareVersionDescription></Updates>");
            File.WriteAllText(Path.Combine(work, appId + ".xml"), "<Updates><SoftwareVersionDescription><Version>1.1.0.0</Version><FilePath>http://x/a.mstmpl</FilePath></SoftwareVersionDescription></Updates>");
            AppInstance instance = Install(Template("1.0.0.0", "<Environment/>"));
            // Binding port 0 lets the system choose a free loopback port. The listener is stopped
            // so the service process can bind that port for the URL.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = "http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/updates/";
            listener.Stop();
            // The service runs under mono from the test output folder, with the work folder and
            // the URL as arguments.
            using (Process service = Process.Start(new ProcessStartInfo("mono", "UpdateService.exe \"" + work + "\" " + url) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory }))
            {
                try
                {
                    // Reading one line of the service's output blocks until it prints, which
                    // serves as the signal that it is listening.
                    service.StandardOutput.ReadLine();
                    // The requestor is a process-wide instance, so ServiceUrl set here stays in
                    // effect. Hidden versions go to HiddenUpdatesFile, which the finally block
                    // deletes.
                    UpdateRequestor requestor = UpdateRequestor.Instance;
                    requestor.ServiceUrl = url;

                    UpdatePlatformInfo platform = requestor.GetPlatformUpdate();
                    Assert.Equal(new Version(1, 2, 5, 0), platform.UpdDescr.Version);
                    // the description window shows the version description as its text
                    Assert.Equal("Новая версия: 1.2.5.0", platform.UpdDescr.ToString());
                    Assert.True(platform.CanUpgrade);
                    Assert.Equal(new Version(1, 1, 0, 0), requestor.GetAppInstanceUpdate(instance).UpdDescr.Version);

                    requestor.DisableAppInstanceUpdate(instance.Id, "1.1.0.0");
                    Assert.Null(requestor.GetAppInstanceUpdate(instance));
                    requestor.DisablePlatformUpdate("1.2.5.0");
                    Assert.Equal(new Version(2, 0, 0, 0), requestor.GetPlatformUpdate().UpdDescr.Version);

                    // The service writes the statistics it receives into statistic.log in the work
                    // folder.
                    requestor.SendStatistic();
                    Assert.Contains(appId, File.ReadAllText(Path.Combine(work, "statistic.log")));
                }
                finally
                {
                    // The hidden-updates file is removed after the service is killed, so later
                    // tests start with nothing hidden.
                    service.Kill();
                    File.Delete(UpdateRequestor.HiddenUpdatesFile);
                }
            }
        }

        [Fact]
        public void MainWindowIsStoredWhereTheStartupUriPointsIt()
        {
            // Five parent steps lead from the test output folder to the repository root, where the
            // manager's App.xaml sits.
            string appXaml = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../src/AppsManager/Forms/App.xaml"));
            string startupUri = System.Text.RegularExpressions.Regex.Match(appXaml, "StartupUri=\"([^\"]+)\"").Groups[1].Value;
            var stored = new System.Collections.Generic.List<string>();
            // WPF compiles XAML pages into the g.resources stream under lower-case relative keys
            // with a .baml extension. A StartupUri such as Forms/Some.xaml must therefore appear
            // as forms/some.baml.
            using (var reader = new System.Resources.ResourceReader(typeof(InstanceDisplay).Assembly.GetManifestResourceStream("AppsManager.g.resources")))
                foreach (System.Collections.DictionaryEntry entry in reader)
                    stored.Add((string)entry.Key);

            Assert.Contains(Path.ChangeExtension(startupUri, ".baml").ToLowerInvariant(), stored);
        }

        [Fact]
        public void ConnectionStringsOfARemoteDatabaseWithAnUnknownServerName()
        {
            string folder = Path.Combine(work, "remote");
            // The .invalid domain never resolves, so the settings point at a server name that has
            // no address.
            AppInstanceSettings.SaveSettings(new AppInstanceSettings { Mode = AppInstanceMode.Client, MSServerAddress = "http://no-such-server.invalid:10503/" }, folder);
            var instance = new AppInstance { Id = Guid.NewGuid().ToString(), AppId = appId, Name = "remote", Folder = folder };

            // When the name cannot be resolved, the address is expected back unchanged as the only
            // connection string.
            Assert.Equal(new[] { "http://no-such-server.invalid:10503/" }, instance.GetAllConnectionStrings());
        }

        [Fact]
        public void HolidayCalendarOfTheCurrentYearShipsWithTheManager()
        {
            // The calendar resource is chosen by the year of the date given, and looked up in the
            // assembly that contains InstanceDisplay.
            string calendar = WeekEndChecker.GetHolyDayResource(typeof(InstanceDisplay), new DateTime(2026, 12, 18));
            var days = new HollyDays(calendar);

            // The checks cover a holiday, a moved day off and a regular weekend day, and confirm
            // that a weekday just before a weekend is not a day off.
            Assert.True(days.IsHollyDay(new DateTime(2026, 1, 7)));
            Assert.True(days.IsWeekEnd(new DateTime(2026, 3, 9)));
            Assert.True(days.IsWeekEnd(new DateTime(2026, 12, 19)));
            Assert.False(days.IsWeekEnd(new DateTime(2026, 12, 18)));
        }

        [Fact]
        public void SupportCountsAsExpiredWithoutAValidLicence()
        {
            AppInstance instance = Install(Template("1.0.0.0", "<Environment/>"));
            Directory.CreateDirectory(instance.Folders.LicenseFolder);
            // This licence file carries a far-off support date but nothing that makes it valid.
            File.WriteAllText(Path.Combine(instance.Folders.LicenseFolder, "lic1.xml"), "<License appId=\"" + appId + "\" supportUntil=\"2099-01-01\"/>");
            DateTime until;

            // The support period counts as expired, and the out date stays DateTime.MinValue
            // rather than taking the date from the invalid file.
            Assert.True(LicenseManager.IsSupportDateExpired(instance, out until));
            Assert.Equal(DateTime.MinValue, until);
        }

        [Fact]
        public void DatabaseIsUploadedToTheConnectedTerminal()
        {
            AppInstance instance = Install(Template("1.0.0.0", "<Environment/>"));
            string device = Path.Combine(work, "device");
            Directory.CreateDirectory(device);
            // RAPI_DEVICE_DIR names the folder that acts as the connected terminal. It is cleared
            // in finally so that later tests see no device.
            System.Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", device);
            try
            {
                var connector = new StorageConnector();
                connector.SelectCurrentApp(instance.Id);
                connector.UploadBase();
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", null);
            }
            // The upload is expected to put the environment file under Application, the app folder
            // and Documents, in a subfolder named by the instance id.
            Assert.True(File.Exists(Path.Combine(device, "Application", "MobileSMARTS", "Documents", instance.Id, "Alnotor.Warehouse.Environment.xml")));
        }
    }
}
