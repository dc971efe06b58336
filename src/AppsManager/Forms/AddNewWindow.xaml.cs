/*
 * Dialog that adds a base in one of three ways, chosen with radio buttons: install from a chosen
 * template, attach an existing folder, or register a client connection to a base on a server. Each
 * path fills ResultAppInstance and ResultSettings only on success, and the dialog closes with true
 * only then. The caller then saves the settings and registers the instance.
 * LoadSettingsOrCreateNew and CheckTemplateRules are static so the main window can reuse them when
 * it attaches a folder from the command line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// Добавление базы: новая по установленному шаблону, существующая папка или подключение к базе на сервере.
    /// Результат - ResultAppInstance и ResultSettings (null при отмене); после установки по шаблону - InstallCallbacks.
    /// </summary>
    public partial class AddNewWindow : Window
    {
        private readonly AppsManager manager = new AppsManager();

        public AddNewWindow()
        {
            InitializeComponent();
            // The template list comes from the same manager that is later used for unique names
            // and template lookups.
            templatesList.ItemsSource = manager.GetAppTemplateList();
        }

        public AppInstance ResultAppInstance { get; private set; }

        public AppInstanceSettings ResultSettings { get; private set; }

        public TemplateInstallCallbacks InstallCallbacks { get; private set; }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (byTemplate.IsChecked == true)
                    AddByTemplate();
                else if (byFolder.IsChecked == true)
                    AddFolder();
                else
                    AddServerConnection();
                // A path that returned early (nothing selected, settings dialog cancelled, install
                // refused by the template) leaves ResultSettings null, so the dialog stays open.
                if (ResultSettings != null)
                    DialogResult = true;
            }
            catch (Exception ex)
            {
                // Any exception keeps the dialog open and is reported through the shared form
                // handler.
                ConfigFormUtils.ProcessFormException("Ошибка добавления базы.", ex);
            }
        }

        private void AddByTemplate()
        {
            var template = templatesList.SelectedItem as AppDescriptionTemplateReference;
            if (template == null)
                return;
            AppInstanceSettings settings;
            AppInstance instance = AppInstance.CreateFromTemplate(manager, template, out settings);
            // The template's server ports are checked before the settings dialog shows them.
            settings.ServerSettings.ValidateServersPorts();
            var settingsWindow = new SettingsWindow { Owner = this, NewDBMode = true, AppDescr = template.AppDescription, Settings = settings, DataContext = instance };
            settingsWindow.AllowEditFolder();
            if (settingsWindow.ShowDialog() != true)
                return;
            // The progress window runs on its own thread so it keeps drawing while the
            // installation blocks this one. The finally closes it even if the installation throws.
            ProgressForm.OpenInThread(true);
            TemplateInstallCallbacks callbacks;
            bool installed;
            try
            {
                installed = template.InstallByTemplate(instance, settings, ProgressForm.InstallationProcessCallBack, out callbacks);
            }
            finally
            {
                ProgressForm.CloseInThread();
            }
            if (!installed)
            {
                MessageBox.Show("Установка отменена правилами шаблона.\r\nПодробнее см. в логе", "Установка базы MobileSMARTS", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Results are set only after a successful install, so an install refused by the
            // template leaves the dialog without a result.
            InstallCallbacks = callbacks;
            ResultAppInstance = instance;
            ResultSettings = settings;
        }

        private void AddFolder()
        {
            string folder = folderBox.Text.Trim();
            // The folder must hold a base description: LoadFromFolder or CheckRequirements throw
            // otherwise, and Ok_Click reports the error.
            AppDescription app = AppDescription.LoadFromFolder(folder);
            AppInstance.CheckRequirements(app);
            var instance = new AppInstance { Id = Guid.NewGuid().ToString(), AppId = app.AppId, Name = manager.GenerateUniqueAppInstanceName(app.AppName), Folder = folder };
            string message;
            // Settings found in the folder, or new defaults, are shown to the user; cancelling
            // returns null and nothing is added.
            AppInstanceSettings settings = LoadSettingsOrCreateNew(true, folder, true, this, false, app, out message);
            if (settings == null)
                return;
            bool rejected = false;
            // The callback only sets a flag; the throw after it is what stops the add.
            CheckTemplateRules(instance, settings, app, manager.GetAppTemplateList(), () => rejected = true);
            if (rejected)
                throw new InvalidOperationException("Добавление отменено правилами шаблона.\r\nПодробнее см. в логе");
            ResultAppInstance = instance;
            ResultSettings = settings;
        }

        private void AddServerConnection()
        {
            // The server-side base id also serves as the local name, made unique among registered
            // bases. The local folder is the default folder for that name.
            string name = manager.GenerateUniqueAppInstanceName(serverIdBox.Text.Trim());
            ResultAppInstance = new AppInstance { Id = Guid.NewGuid().ToString(), Name = name, Folder = AppsManager.GetDefaultDatabaseFolder(name) };
            ResultSettings = new AppInstanceSettings { Mode = AppInstanceMode.Client, MSServerAddress = serverBox.Text.Trim(), ServerAppInstanceId = serverIdBox.Text.Trim() };
        }

        /// <summary>
        /// Настройки базы из её папки; если их нет и createIfMissing - новые (Client для удалённой базы, иначе Default,
        /// с портами серверов). С askUser настройки показываются пользователю (owner - владелец окна); null - отмена
        /// или настроек нет. message - что было сделано.
        /// </summary>
        public static AppInstanceSettings LoadSettingsOrCreateNew(bool createIfMissing, string folder, bool askUser, Window owner, bool remote, AppDescription app, out string message)
        {
            AppInstanceSettings settings;
            // An existing settings file takes precedence over createIfMissing and remote. Example:
            // with no file, createIfMissing true and remote true, the result is Client mode with
            // empty server settings.
            if (File.Exists(Path.Combine(folder, AppInstanceSettings.FileName)))
            {
                settings = new AppInstance { Folder = folder }.GetSettings();
                message = "Настройки загружены из папки базы.";
            }
            else if (createIfMissing)
            {
                settings = new AppInstanceSettings { Mode = remote ? AppInstanceMode.Client : AppInstanceMode.Default, ServerSettings = new AppInstanceServerSettings() };
                message = "Созданы настройки по умолчанию.";
            }
            else
            {
                message = "В папке нет настроек базы.";
                return null;
            }
            if (askUser)
            {
                var window = new SettingsWindow { Owner = owner, AppDescr = app, Settings = settings, DataContext = new AppInstance { Folder = folder } };
                // Cancelling the settings dialog returns null, even when the settings were loaded
                // from the folder.
                if (window.ShowDialog() != true)
                    return null;
            }
            return settings;
        }

        /// <summary>
        /// Правила шаблона приложения (установленного шаблона той же версии, иначе описания самой базы): при нарушении
        /// записывает причину в журнал и вызывает onRejected.
        /// </summary>
        public static void CheckTemplateRules(AppInstance instance, AppInstanceSettings settings, AppDescription app, List<AppDescriptionTemplateReference> templates, Action onRejected)
        {
            // A template matches only when both AppId and AppVersion are the same. With no match,
            // the base's own description supplies the rules.
            AppDescriptionTemplateReference template = templates.FirstOrDefault(t => t.AppDescription.AppId == app.AppId && t.AppDescription.AppVersion == app.AppVersion);
            AppDescription rules = template != null ? template.AppDescription : app;
            // Only the minimum platform version is checked. A supported platform returns without
            // calling onRejected.
            if (rules.IsPlatformSupported())
                return;
            Log.Write(string.Format("База '{0}': приложение требует платформу версии {1} или выше.", instance.Name, rules.MinPlatformVersion), Log.LogType.Warning);
            onRejected();
        }
    }
}
