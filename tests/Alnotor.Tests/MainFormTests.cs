/*
 * Writes the form's config file with an exchange folder, sustainarchive off and one terminal
 * folder for DEV1, sets /minimized as the startup arguments, then builds a MainForm for each test.
 * Private fields and methods are reached by name through reflection. Click presses a menu item
 * while a timer closes any other window the click opens. Dispose disposes the form and deletes
 * both the config file and the exchange folder, so settings saved by one test do not reach the
 * next.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Alnotor.MobileSMARTS;
using Microsoft.Win32;
using Xunit;

namespace Alnotor.Tests
{
    // The terminal sync utility's main window, its menus clicked as a user clicks them (under Xvfb).
    public class MainFormTests : IDisposable
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The form keeps its settings in a file named after the running executable plus ".config",
        /// inside SyncFolders.DataFolder.
        /// </summary>
        private readonly string configFile = Path.Combine(SyncFolders.DataFolder, Path.GetFileName(Application.ExecutablePath) + ".config");
        private readonly string exchange = Path.Combine(Path.GetTempPath(), "exchange-" + Guid.NewGuid().ToString("N"));
        private MainForm form;

        public MainFormTests()
        {
            Directory.CreateDirectory(exchange);
            Directory.CreateDirectory(SyncFolders.DataFolder);
            File.WriteAllText(configFile, "<configuration><appSettings><add key=\"exchangefolder\" value=\"" + exchange + "\" />" +
                "<add key=\"sustainarchive\" value=\"False\" /><add key=\"pda:DEV1\" value=\"/srv/dev1\" /></appSettings></configuration>");
            // Set before the form is built. The field is static, so it stays set for later tests
            // as well.
            MainForm.StartupArgumens = new[] { "/minimized" };
            form = new MainForm();
        }

        public void Dispose()
        {
            form.Dispose();
            File.Delete(configFile);
            Directory.Delete(exchange, true);
        }

        private T Field<T>(string name)
        {
            // GetField returns null for an unknown name, so a misspelled field name ends in a
            // NullReferenceException.
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private void Click(string menuItem)
        {
            // A message box the click opens would wait for a user: it is closed, so that the test goes on (and fails).
            using (var timer = new System.Windows.Forms.Timer { Interval = 3000 })
            {
                // A Windows Forms timer ticks from the message loop, which a modal box opened by
                // the click keeps running, so the tick can close that box. The using block
                // disposes the timer once the click returns.
                timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(open => open != form).ToList().ForEach(open => open.Close());
                timer.Start();
                Field<MenuItem>(menuItem).PerformClick();
            }
        }

        [Fact]
        public void StartsMinimizedWithSettingsAndSavesThemBack()
        {
            var synchronizer = Field<Synchronizer>("synchronizer");
            Assert.Equal(FormWindowState.Minimized, form.WindowState);
            Assert.Equal(exchange, synchronizer.DefaultFolder);
            Assert.False(synchronizer.SustainArchive);
            Assert.Equal("/srv/dev1", synchronizer.TerminalFolders["DEV1"]);

            synchronizer.DefaultFolder = "/srv/other";
            // SaveOptions is called directly. The file is then read back to show that the
            // unchanged pda:DEV1 entry is written again alongside the new folder.
            typeof(MainForm).GetMethod("SaveOptions", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);

            var saved = new Special.Configuration.ConfigurationFile(configFile).AppSettings;
            Assert.Equal("/srv/other", saved["exchangefolder"]);
            Assert.Equal("/srv/dev1", saved["pda:DEV1"]);
        }

        [Fact]
        public void ExchangeParamsKeepTerminalFolders()
        {
            var synchronizer = Field<Synchronizer>("synchronizer");
            using (var dialog = new ExchangeParamsForm())
            {
                // A round trip through the dialog's TerminalFolders must not drop the DEV1 entry.
                dialog.TerminalFolders = synchronizer.TerminalFolders;
                synchronizer.SetTerminalFolders(dialog.TerminalFolders);
            }
            Assert.Equal("/srv/dev1", synchronizer.TerminalFolders["DEV1"]);
        }

        [Fact]
        public void AutorunTogglesRunValueOnFreshProfile()
        {
            // The false argument keeps the delete quiet when the Run key is already missing.
            Registry.CurrentUser.DeleteSubKeyTree(RunKey, false);
            string name = Path.GetFileNameWithoutExtension(Application.ExecutablePath);

            Click("autorunMenuItem");
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                Assert.Equal("\"" + typeof(MainForm).Assembly.Location + "\" /minimized", (string)key.GetValue(name));
            Assert.True(Field<MenuItem>("autorunMenuItem").Checked);

            Click("autorunMenuItem");
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                Assert.Null(key.GetValue(name));
        }

        [Fact]
        public void SynchronizeErrorIsPrintedOnce()
        {
            var synchronizer = Field<Synchronizer>("synchronizer");
            // With no default folder and no terminal folders, synchronizing has to fail.
            synchronizer.DefaultFolder = null;
            synchronizer.SetTerminalFolders(new Hashtable());
            form.Show();

            // Synchronize returns before the error shows. The loop pumps messages for up to 100 ×
            // 50 ms = 5 s, until the status bar shows the error text.
            typeof(MainForm).GetMethod("Synchronize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
            for (int i = 0; i < 100 && Field<StatusBar>("statusBar").Text != "Ошибка"; i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }

            string text = Field<RichTextBox>("richTextBox").Text, message = "Не задана ни одна папка для обмена.";
            Assert.Equal("Ошибка", Field<StatusBar>("statusBar").Text);
            Assert.Contains(message, text);
            // The first and last positions match only when the message was printed once.
            Assert.Equal(text.IndexOf(message), text.LastIndexOf(message));
        }

        [Fact]
        public void LicensesMenuOpensFolderInExplorer()
        {
            string log = Path.Combine(exchange, "explorer.log");
            Environment.SetEnvironmentVariable("EXPLORER_LOG", log);
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            // The explorer in the stubs folder writes its argument to EXPLORER_LOG. PATH is not
            // restored afterwards.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            Click("menuItem8");

            // Explorer runs as its own process, so the log is polled for up to 50 × 100 ms = 5 s.
            for (int i = 0; i < 50 && !File.Exists(log); i++)
                Thread.Sleep(100);
            Assert.Equal(SyncFolders.LicenseAppFolder, File.ReadAllText(log).Trim());
        }

        [Fact]
        public void MissingClientSetupIsReported()
        {
            Click("menuItem4");

            Assert.StartsWith(Alnotor.LR.Get("Synchronizer\\Alnotor.MobileSMARTS.Synchronizer\\MainForm.cs:820"), Field<RichTextBox>("richTextBox").Text);
        }

        [Fact]
        public void MinimizeHidesToTrayAndDoubleClickRestores()
        {
            // The form is shown first, because minimizing a shown form is what hides it to the
            // tray here.
            form.Show();
            form.WindowState = FormWindowState.Minimized;
            Assert.False(form.Visible);

            // The double-click handler is called directly, with a null sender and empty arguments.
            typeof(MainForm).GetMethod("notifyIcon_DoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
            Assert.True(form.Visible);
            Assert.Equal(FormWindowState.Normal, form.WindowState);
        }
    }
}
