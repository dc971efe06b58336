/*
 * These tests drive the client installer's MainForm through reflection on its private fields and
 * methods, against a database folder whose environment file supplies the author and description
 * the labels show. Each test gets a fresh temporary root. The form is built in folder mode only
 * after RAPI_DEVICE_DIR points at the device folder, and Dispose disposes the form, clears the
 * variable and deletes the root. Tests that need a registered database go through WithDatabase,
 * which adds an instance with id pocket-test to the register and removes it in finally. One test
 * also runs the data storage server program on a free loopback port. Settings written by
 * SaveAppSettings are read back from a config copied into the database's Client Installer folder.
 */
using System;
using System.Devices;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Alnotor.Infrastructure;
using Alnotor.PocketSetup;
using Xunit;

namespace Alnotor.PocketSetup.Tests
{
    // The client installer's window and its install steps against a stand-in terminal (a folder named by RAPI_DEVICE_DIR).
    public class PocketSetupTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "pocket-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Five parent steps lead from the test output folder to the repository's stubs folder,
        /// which holds the helper executables these tests run.
        /// </summary>
        private readonly string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
        private readonly MainForm form;

        public PocketSetupTests()
        {
            Directory.CreateDirectory(Device);
            Directory.CreateDirectory(Database);
            File.WriteAllText(Path.Combine(Database, "Alnotor.Warehouse.Environment.xml"), "<Environment><OwnerUserName>Иванов</OwnerUserName><Comment>Склад 1</Comment></Environment>");
            File.WriteAllText(Path.Combine(Database, "Alnotor.Warehouse.Authorization.xml"), "<Authorization />");
            Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", Device);
            // The form opens on the database folder directly and does not need the register.
            form = new MainForm(Mode.Folder, Database);
        }

        private string Device { get { return Path.Combine(root, "device"); } }

        private string Database { get { return Path.Combine(root, "db"); } }

        public void Dispose()
        {
            form.Dispose();
            Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", null);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// These reflection helpers find a private instance member by name. GetMethod returns null
        /// for an unknown name, and Invoke wraps any exception thrown inside the method in
        /// TargetInvocationException.
        /// </summary>
        private object Call(string method, params object[] args)
        {
            return Call(form, method, args);
        }

        private T Field<T>(string name)
        {
            return Field<T>(form, name);
        }

        private static void SetField(MainForm target, string name, object value)
        {
            typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        private static T Field<T>(MainForm target, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        private static object Call(MainForm target, string method, params object[] args)
        {
            return typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        /// <summary>Registers the test database (settings written when given) for the action, then removes it.</summary>
        private void WithDatabase(AppInstanceSettings settings, Action<string> action)
        {
            // When settings is null, the database folder's settings are left as they are.
            if (settings != null)
                AppInstanceSettings.SaveSettings(settings, Database);
            var apps = new AppsManager();
            apps.AddInstance(new AppInstance { Id = "pocket-test", Name = "db", Folder = Database });
            try
            {
                action("pocket-test");
            }
            finally
            {
                // Removing the entry in finally keeps a failed assertion from leaving pocket-test
                // in the shared register, which would break the Single check in another test.
                apps.GetAppInstances(true).RemoveAll(a => a.Id == "pocket-test");
                apps.SaveAppInstances();
            }
        }

        /// <summary>The client config template in the database's Client Installer folder, where SaveAppSettings writes.</summary>
        private string ClientConfig()
        {
            string folder = Path.Combine(Database, "Client Installer");
            Directory.CreateDirectory(folder);
            string config = Path.Combine(folder, "MobileSMARTS.exe.config");
            // Overwriting copies the config template from the test output folder each time, so
            // every test starts from the same file.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MobileSMARTS.exe.config"), config, true);
            return config;
        }

        private static RemoteDevice Terminal()
        {
            return new RemoteDeviceManager().Devices.FirstConnectedDevice;
        }

        [Fact]
        public void FolderConfigurationIsListedWithItsDescription()
        {
            // In folder mode, the list gets one entry for the database folder, and choosing it
            // fills the author and description labels.
            Call("FillConfigs");

            var item = (ConfigItem)Field<ComboBox>("chooseConfigComboBox").SelectedItem;
            Assert.Equal(Database, item.FullDirPath);
            Assert.Equal("Иванов", Field<Label>("configAuthorLabel").Text);
            Assert.Equal("Склад 1", Field<Label>("configDescrLabel").Text);
        }

        [Fact]
        public void LocalServerDatabaseOffersThisComputersAddresses()
        {
            WithDatabase(new AppInstanceSettings { Mode = AppInstanceMode.Host }, id =>
            {
                using (var appForm = new MainForm(Mode.AppId, id))
                {
                    var configs = Field<ComboBox>(appForm, "chooseConfigComboBox");
                    configs.Items.Add(new ConfigItem("db", ConfigSource.Folder, Database) { AppInstanceId = id });
                    configs.SelectedIndex = 0;
                    // FillAdressBox is called with a null argument after the item is selected by
                    // hand.
                    Call(appForm, "FillAdressBox", new object[] { null });

                    var addresses = Field<ComboBox>(appForm, "msServerIpBox").Items.Cast<string>().ToList();
                    // The list must equal the distinct adapter addresses in adapter order, with
                    // every 127.x loopback address left out.
                    Assert.Equal(NetworkAdapter.GetNetworkAdapters(true).Select(a => a.IPAddress).Where(a => !a.StartsWith("127.")).Distinct(), addresses);
                    Assert.DoesNotContain("127.0.0.1", addresses);
                }
            });
        }

        [Fact]
        public void ServerDatabaseConfigurationAndClientConfigUseItsDataStorage()
        {
            int port = FreePort();
            var server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(stubs, "DataStorageServer/bin/Debug/net48/DataStorageServer.exe") + "\" \"" + Database + "\" http://127.0.0.1:" + port + "/")
                { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // The first line of the server's output marks it as ready before the form queries
                // it.
                server.StandardOutput.ReadLine();
                var settings = new AppInstanceSettings { Mode = AppInstanceMode.Client, MSServerAddress = "http://127.0.0.1:" + port + "/" };
                WithDatabase(settings, id =>
                {
                    using (var appForm = new MainForm(Mode.AppId, id))
                    {
                        // Reading Handle creates the window handle without showing the form.
                        // Control.Invoke and BeginInvoke need a created handle.
                        IntPtr handle = appForm.Handle;
                        string config = ClientConfig();
                        Call(appForm, "MainForm_Load", null, EventArgs.Empty);
                        // Loading finishes by enabling the config list, so messages are pumped
                        // until that happens or 30 seconds pass. If it times out, the author
                        // assertion below fails.
                        for (var wait = Stopwatch.StartNew(); !Field<ComboBox>(appForm, "chooseConfigComboBox").Enabled && wait.Elapsed.TotalSeconds < 30; )
                            Application.DoEvents();

                        Assert.Equal("Иванов", Field<Label>(appForm, "configAuthorLabel").Text);
                        using (RemoteDevice rapi = Terminal())
                            Assert.True((bool)Call(appForm, "SaveAppSettings", rapi));
                        var written = new Special.Configuration.ConfigurationFile(config);
                        // The web service address is the server's base address with the data
                        // storage service path appended.
                        Assert.Equal("http://127.0.0.1:" + port + "/MobileSMARTS/DataStorage.asmx", written.AppSettings["webService"]);
                        // The application id written to the config is the register id, not the
                        // folder.
                        Assert.Equal("pocket-test", written.AppSettings["applicationId"]);
                    }
                });
            }
            finally
            {
                server.Kill();
                // Waiting for exit ensures the server no longer uses the database folder when
                // Dispose deletes the root.
                server.WaitForExit();
            }
        }

        private static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void DatabaseChosenFromTheListIsLoaded()
        {
            WithDatabase(null, id =>
            {
                // The register must hold only this instance. A leftover entry from another test
                // would fail here.
                Assert.Single(new AppsManager().GetAppInstances(true));
                using (var legacyForm = new MainForm(Mode.Legacy, ""))
                {
                    Call(legacyForm, "MainForm_Load", null, EventArgs.Empty);
                    var configs = Field<ComboBox>(legacyForm, "chooseConfigComboBox");
                    // Legacy mode fills the list itself, and the registered database is expected
                    // to be the last item. Selecting it loads the author from its environment
                    // file.
                    configs.SelectedIndex = configs.Items.Count - 1;

                    Assert.Equal(id, ((ConfigItem)configs.SelectedItem).AppInstanceId);
                    Assert.Equal("Иванов", Field<Label>(legacyForm, "configAuthorLabel").Text);
                }
            });
        }

        [Fact]
        public void FormSettingsReachTheClientConfig()
        {
            string config = ClientConfig();
            // With selectedInstance pointing at the database, SaveAppSettings writes into the
            // config under its Client Installer folder.
            SetField(form, "selectedInstance", new AppInstance { Folder = Database });
            string preset = Path.Combine(root, "preset.config");
            File.WriteAllText(preset, "<configuration><keys><add key=\"escapeKey\" value=\"Escape\" /><add key=\"scanKey\" value=\"F12\" /></keys></configuration>");
            // Defaults are loaded from the empty path first. The preset loaded next supplies
            // escapeKey and scanKey.
            Call("LoadAppSettings", "", false);
            Call("LoadAppSettings", preset, true);

            Field<TextBox>("checkConnectionBox").Text = "45";
            // The edited escape key, F1, overrides the preset's Escape, while scanKey keeps the
            // preset's F12 because the form never touches it.
            Field<ComboBox>("escComboBox").Text = "F1";
            Field<TextBox>("userTextBox").Text = "sklad";
            using (RemoteDevice rapi = Terminal())
                Assert.True((bool)Call("SaveAppSettings", rapi));

            var written = new Special.Configuration.ConfigurationFile(config);
            Assert.Equal("45", written.Sections["network"]["checkConnectionInterval"]);
            Assert.Equal("sklad", written.Sections["network"]["domainUser"]);
            Assert.Equal("F1", written.Sections["keys"]["escapeKey"]);
            Assert.Equal("F12", written.Sections["keys"]["scanKey"]);
        }

        [Fact]
        public void StoredDocumentsPathIsSavedAgain()
        {
            string config = ClientConfig();
            SetField(form, "selectedInstance", new AppInstance { Folder = Database });
            // The template's empty documentsPath entry is replaced with a storage card path.
            File.WriteAllText(config, File.ReadAllText(config).Replace("<add key=\"documentsPath\" value=\"\" />", "<add key=\"documentsPath\" value=\"\\Storage Card\\Documents\" />"));
            // With that folder present on the device, loading is expected to select the
            // custom-path option and keep the stored path for saving.
            Directory.CreateDirectory(Path.Combine(Device, "Storage Card"));
            Call("LoadAppSettings", "", false);

            Assert.True(Field<RadioButton>("modPathButton").Checked);
            using (RemoteDevice rapi = Terminal())
                Assert.True((bool)Call("SaveAppSettings", rapi));
            Assert.Equal("\\Storage Card\\Documents", new Special.Configuration.ConfigurationFile(config).AppSettings["documentsPath"]);
        }

        [Fact]
        public void ClientSettingsAreLoadedFromConfig()
        {
            string config = Path.Combine(root, "MobileSMARTS.exe.config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"osVersion\" value=\"WinCE\" /><add key=\"playSounds\" value=\"False\" /></appSettings></configuration>");

            Call("LoadAppSettings", config, true);

            Assert.Equal("WinCE", Field<ComboBox>("versionBox").Text);
            Assert.False(Field<CheckBox>("soundsBox").Checked);

            File.WriteAllText(config, "<configuration><appSettings /></configuration>");
            Call("LoadAppSettings", config, true);
            // With no osVersion key, the version box falls back to its first entry.
            Assert.Equal(0, Field<ComboBox>("versionBox").SelectedIndex);
        }

        [Fact]
        public void ActiveSyncInstallsClientWhereTheInstallerFindsIt()
        {
            string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install20.ini");
            // The installer program in the stubs folder receives the ini file and is expected to
            // exit with code 1 after placing the client on the device.
            var activeSync = Process.Start(new ProcessStartInfo(Path.Combine(stubs, "CEAPPMGR.EXE"), "\"" + ini + "\"") { UseShellExecute = false });
            activeSync.WaitForExit();

            Assert.Equal(1, activeSync.ExitCode);
            using (RemoteDevice rapi = Terminal())
            {
                // The remote app path is then found on the device, and the client executable
                // exists there.
                string remPath = (string)Call("GetRemoteAppPath", rapi);
                Assert.Equal("\\Application\\MobileSMARTS", remPath);
                Assert.True(rapi.DeviceFileExists(remPath + "\\MobileSMARTS.exe"));
            }
        }

        [Fact]
        public void NetResourcesAreInstalledWhenTerminalLacksThem()
        {
            using (RemoteDevice rapi = Terminal())
            {
                // Without the compact framework registry key on the device, the result is 2.
                Assert.Equal(2, Call("InstallNetResources", rapi, AppDomain.CurrentDomain.BaseDirectory, Path.Combine(stubs, "CEAPPMGR.EXE")));

                using (var key = rapi.DeviceRegistryLocalMachine.CreateSubKey("Software\\Microsoft\\.NETCompactFramework"))
                    key.SetValue("3.5.7283.0", 1);
                Field<ComboBox>("versionBox").SelectedIndex = 2;
                Assert.Equal(1, Call("InstallNetResources", rapi, AppDomain.CurrentDomain.BaseDirectory, Path.Combine(stubs, "CEAPPMGR.EXE")));
                Assert.True(rapi.DeviceFileExists("\\Windows\\System.SR.dll"));
                Assert.Equal("", Call("GetRemoteAppPath", rapi));
                Assert.Equal(2, Call("InstallNetResources", rapi, AppDomain.CurrentDomain.BaseDirectory, Path.Combine(stubs, "CEAPPMGR.EXE")));
            }
        }

        [Fact]
        public void AddinConfigCopiesFilesAndRegistryToTerminal()
        {
            Directory.CreateDirectory(Path.Combine(Device, "Application", "MobileSMARTS"));
            string file = Path.Combine(root, "scanner.dll");
            File.WriteAllText(file, "driver");
            string addin = Path.Combine(root, "addin.xml");
            // Both %install root% in file targets and {%INSTALL ROOT%} in registry values are
            // expected to resolve to the install root passed in. Comment nodes sit among the
            // elements and must be passed over.
            File.WriteAllText(addin, "<config><files><!-- driver --><file from=\"" + file + "\" to=\"%install root%\\scanner.dll\" /></files>" +
                "<registry><!-- scanner --><key key=\"HKEY_LOCAL_MACHINE\\SOFTWARE\\Scanner\"><!-- path --><item name=\"Path\" value=\"{%INSTALL ROOT%}\\scanner.dll\" /></key></registry></config>");

            using (RemoteDevice rapi = Terminal())
            {
                Call("SetupAddinConfigXml", addin, rapi, "\\Application\\MobileSMARTS", Database, "\\Documents", null);

                Assert.True(rapi.DeviceFileExists("\\Application\\MobileSMARTS\\scanner.dll"));
                using (var key = rapi.DeviceRegistryLocalMachine.OpenSubKey("SOFTWARE\\Scanner"))
                    Assert.EndsWith("scanner.dll", (string)key.GetValue("Path", null));
            }
        }

        [Fact]
        public void AddinFolderIsCopiedIntoItsDeviceFolder()
        {
            string folder = Path.Combine(root, "scanner");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "scan.dll"), "driver");
            string addin = Path.Combine(root, "addin.xml");
            // When a file entry's source is a folder, its contents go into the device folder named
            // by "to", not into the device root.
            File.WriteAllText(addin, "<config><files><file from=\"" + folder + "\" to=\"%install root%\\scanner\" /></files></config>");

            using (RemoteDevice rapi = Terminal())
            {
                Call("SetupAddinConfigXml", addin, rapi, "\\Application\\MobileSMARTS", Database, "\\Documents", null);

                Assert.True(rapi.DeviceFileExists("\\Application\\MobileSMARTS\\scanner\\scan.dll"));
                Assert.False(rapi.DeviceFileExists("\\scan.dll"));
            }
        }

        [Fact]
        public void CopyMakesTheDeviceFolder()
        {
            string file = Path.Combine(root, "itsutils.dll");
            File.WriteAllText(file, "reboot");

            using (RemoteDevice rapi = Terminal())
            {
                // \Windows\Tools does not exist on the device yet, and the copy is expected to
                // create it.
                Assert.True((bool)Call("Copy", file, "\\Windows\\Tools\\itsutils.dll", rapi, true));
                Assert.True(rapi.DeviceFileExists("\\Windows\\Tools\\itsutils.dll"));
            }
        }

        [Fact]
        public void DeviceCodeComesFromTerminalRegistry()
        {
            using (RemoteDevice rapi = Terminal())
            using (var key = rapi.DeviceRegistryLocalMachine.CreateSubKey("SOFTWARE\\Apps\\Alnotor MobileSMARTS"))
                key.SetValue("DeviceId", "DEV-9");

            // The device code is read from the DeviceId value written to the device registry
            // above.
            Assert.Equal("DEV-9", Call("GetDeviceCode"));
        }

        [Fact]
        public void SettingsEnableTheirDependentFields()
        {
            // WinForms reports a child control as disabled while its parent is disabled, so both
            // panels are enabled first. Otherwise the Enabled checks below could not tell the
            // dependent settings apart.
            Field<Panel>("simplePropsPanel").Enabled = Field<Panel>("advPropsPanel").Enabled = true;
            Field<CheckBox>("noOnlineSyncBox").Checked = true;
            Assert.False(Field<NumericUpDown>("syncOnlineBox").Enabled);
            Field<CheckBox>("vibrateBox").Checked = true;
            Assert.True(Field<NumericUpDown>("vibrateDeviceBox").Enabled);
            // Version index 2 disables the network name box.
            Field<ComboBox>("versionBox").SelectedIndex = 2;
            Assert.False(Field<TextBox>("networkNameBox").Enabled);
            // The documents box gets one path, so choosing the custom-path option has something to
            // enable.
            Field<ComboBox>("whdocsBox").Items.Add("\\Storage Card\\Documents");
            Field<RadioButton>("modPathButton").Checked = true;
            Assert.True(Field<ComboBox>("whdocsBox").Enabled);
        }

        [Fact]
        public void SetupStaysOffWithoutPresetOrTerminal()
        {
            // The device is present but no preset is chosen, so setup stays off.
            Call("FillConfigs");
            Call("CheckSetupAvaibility");
            Assert.False(Field<Button>("setupButton").Enabled);

            // With the device variable cleared and a preset chosen, setup still stays off. Dispose
            // clears the variable again anyway.
            Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", null);
            Field<ComboBox>("presetsBox").Items.Add("Generic CE");
            Field<ComboBox>("presetsBox").SelectedIndex = 0;
            Call("CheckSetupAvaibility");
            Assert.False(Field<Button>("setupButton").Enabled);
        }
    }
}
