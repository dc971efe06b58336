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
        private readonly string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
        private readonly MainForm form;

        public PocketSetupTests()
        {
            Directory.CreateDirectory(Device);
            Directory.CreateDirectory(Database);
            File.WriteAllText(Path.Combine(Database, "Alnotor.Warehouse.Environment.xml"), "<Environment><OwnerUserName>Иванов</OwnerUserName><Comment>Склад 1</Comment></Environment>");
            File.WriteAllText(Path.Combine(Database, "Alnotor.Warehouse.Authorization.xml"), "<Authorization />");
            Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", Device);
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

        private object Call(string method, params object[] args)
        {
            return typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        private T Field<T>(string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static RemoteDevice Terminal()
        {
            return new RemoteDeviceManager().Devices.FirstConnectedDevice;
        }

        [Fact]
        public void FolderConfigurationIsListedWithItsDescription()
        {
            Call("FillConfigs");

            var item = (ConfigItem)Field<ComboBox>("chooseConfigComboBox").SelectedItem;
            Assert.Equal(Database, item.FullDirPath);
            Assert.Equal("Иванов", Field<Label>("configAuthorLabel").Text);
            Assert.Equal("Склад 1", Field<Label>("configDescrLabel").Text);
        }

        [Fact]
        public void LocalServerDatabaseOffersThisComputersAddresses()
        {
            File.WriteAllText(Path.Combine(Database, AppInstanceSettings.FileName), "<AppInstanceSettings><Mode>Host</Mode></AppInstanceSettings>");
            var apps = new AppsManager();
            apps.AddInstance(new AppInstance { Id = "pocket-test", Name = "db", Folder = Database });
            try
            {
                using (var appForm = new MainForm(Mode.AppId, "pocket-test"))
                {
                    var configs = (ComboBox)typeof(MainForm).GetField("chooseConfigComboBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(appForm);
                    configs.Items.Add(new ConfigItem("db", ConfigSource.Folder, Database) { AppInstanceId = "pocket-test" });
                    configs.SelectedIndex = 0;
                    typeof(MainForm).GetMethod("FillAdressBox", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(appForm, new object[] { null });

                    var addresses = ((ComboBox)typeof(MainForm).GetField("msServerIpBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(appForm)).Items.Cast<string>().ToList();
                    Assert.Equal(NetworkAdapter.GetNetworkAdapters(true).Select(a => a.IPAddress).Where(a => !a.StartsWith("127.")).Distinct(), addresses);
                    Assert.DoesNotContain("127.0.0.1", addresses);
                }
            }
            finally
            {
                apps.GetAppInstances(true).RemoveAll(a => a.Id == "pocket-test");
                apps.SaveAppInstances();
            }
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
            Assert.Equal(0, Field<ComboBox>("versionBox").SelectedIndex);
        }

        [Fact]
        public void ActiveSyncInstallsClientWhereTheInstallerFindsIt()
        {
            string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install20.ini");
            var activeSync = Process.Start(new ProcessStartInfo(Path.Combine(stubs, "CEAPPMGR.EXE"), "\"" + ini + "\"") { UseShellExecute = false });
            activeSync.WaitForExit();

            Assert.Equal(1, activeSync.ExitCode);
            using (RemoteDevice rapi = Terminal())
            {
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
                Assert.Equal(2, Call("InstallNetResources", rapi, AppDomain.CurrentDomain.BaseDirectory, Path.Combine(stubs, "CEAPPMGR.EXE")));

                using (var key = rapi.DeviceRegistryLocalMachine.CreateSubKey("Software\\Microsoft\\.NETCompactFramework"))
                    key.SetValue("3.5.7283.0", 1);
                Field<ComboBox>("versionBox").SelectedIndex = 2;
                Assert.Equal(1, Call("InstallNetResources", rapi, AppDomain.CurrentDomain.BaseDirectory, Path.Combine(stubs, "CEAPPMGR.EXE")));
                Assert.True(rapi.DeviceFileExists("\\Application\\MobileSMARTS\\System.SR.dll"));
            }
        }

        [Fact]
        public void AddinConfigCopiesFilesAndRegistryToTerminal()
        {
            Directory.CreateDirectory(Path.Combine(Device, "Application", "MobileSMARTS"));
            string file = Path.Combine(root, "scanner.dll");
            File.WriteAllText(file, "driver");
            string addin = Path.Combine(root, "addin.xml");
            File.WriteAllText(addin, "<config><files><file from=\"" + file + "\" to=\"%install root%\\scanner.dll\" /></files>" +
                "<registry><key key=\"HKEY_LOCAL_MACHINE\\SOFTWARE\\Scanner\"><item name=\"Path\" value=\"{%INSTALL ROOT%}\\scanner.dll\" /></key></registry></config>");

            using (RemoteDevice rapi = Terminal())
            {
                Call("SetupAddinConfigXml", addin, rapi, "\\Application\\MobileSMARTS", Database, "\\Documents", null);

                Assert.True(rapi.DeviceFileExists("\\Application\\MobileSMARTS\\scanner.dll"));
                using (var key = rapi.DeviceRegistryLocalMachine.OpenSubKey("SOFTWARE\\Scanner"))
                    Assert.EndsWith("scanner.dll", (string)key.GetValue("Path", null));
            }
        }

        [Fact]
        public void DeviceCodeComesFromTerminalRegistry()
        {
            using (RemoteDevice rapi = Terminal())
            using (var key = rapi.DeviceRegistryLocalMachine.CreateSubKey("SOFTWARE\\Apps\\Alnotor MobileSMARTS"))
                key.SetValue("DeviceId", "DEV-9");

            Assert.Equal("DEV-9", Call("GetDeviceCode"));
        }

        [Fact]
        public void SettingsEnableTheirDependentFields()
        {
            Field<Panel>("simplePropsPanel").Enabled = Field<Panel>("advPropsPanel").Enabled = true;
            Field<CheckBox>("checkBox1").Checked = true;
            Assert.False(Field<NumericUpDown>("syncOnlineBox").Enabled);
            Field<CheckBox>("vibrateBox").Checked = true;
            Assert.True(Field<NumericUpDown>("vibrateDeviceBox").Enabled);
            Field<ComboBox>("versionBox").SelectedIndex = 2;
            Assert.False(Field<TextBox>("networkNameBox").Enabled);
            Field<ComboBox>("whdocsBox").Items.Add("\\Storage Card\\Documents");
            Field<RadioButton>("modPathButton").Checked = true;
            Assert.True(Field<ComboBox>("whdocsBox").Enabled);
        }

        [Fact]
        public void SetupStaysOffWithoutPresetOrTerminal()
        {
            Call("FillConfigs");
            Call("CheckSetupAvaibility");
            Assert.False(Field<Button>("setupButton").Enabled);

            Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", null);
            Field<ComboBox>("presetsBox").Items.Add("Generic CE");
            Field<ComboBox>("presetsBox").SelectedIndex = 0;
            Call("CheckSetupAvaibility");
            Assert.False(Field<Button>("setupButton").Enabled);
        }
    }
}
