/*
 * Main window of the base manager: a tree of registered bases grouped by server mode, commands
 * that act on the selected base, and update notices. The constructor first carries out any startup
 * request from the command line (new base from a template, attach a folder, update a base), then
 * sets up bindings. The tree is built lazily by TreeContent through FillTree, and rebuilt by
 * nulling treeContent and raising TreeContent. Once loaded, a background thread checks support
 * dates and polls for platform and per-base updates, posting results back through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Alnotor;
using System.ServiceProcess;
using Alnotor.Licensing;

using Microsoft.Win32;
using System.Reflection;
using Alnotor.Collections;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        public MainWindow()
        {
            manager = new AppsManager();

            // Each startup action has its own try, so a failure is logged and shown without
            // stopping the others or the window's construction. Only the action that matches the
            // startup type does any work.
            try
            {
                AddTemplateFromCommandLine();
            }
            catch (Exception ex)
            {
                Log.Write("Ошибка при добавлении шаблона Mobile SMARTS", ex, Log.LogType.Error);
                MessageBox.Show("Произошла ошибка при добавлении шаблона: " + ex.Message, "Добавление шаблона Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            try
            {
                AttachExistingFolder();
            }
            catch (Exception ex)
            {
                Log.Write("Ошибка при добавлении существующей базы Mobile SMARTS", ex, Log.LogType.Error);
                MessageBox.Show("Произошла ошибка при добавлении существующей базы: " + ex.Message, "Добавление существующей базы Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            try
            {
                UpdateDBByTemplate();
            }
            catch (Exception ex)
            {
                Log.Write("Ошибка при обновлении базы Mobile SMARTS", ex, Log.LogType.Error);
                MessageBox.Show("Произошла ошибка при обновлении базы: " + ex.Message, "Обновление базы Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            if (App.StartupInfo.AfterInstall == App.AfterInstallAction.Exit)
            {
                // Queued through the dispatcher because the window cannot close while it is still
                // being constructed; it closes once the message loop reaches this call.
                Dispatcher.BeginInvoke(new Action(Close));
            }

            // The commands are plain properties with no change notification, so they are set
            // before DataContext and InitializeComponent to be in place when the bindings first
            // read them.
            DescriptionCommand = new Infrastructure.Forms.WPFControls.UserCommand(ShowDescription);
            InstallInstanceUpdateCommand = new Infrastructure.Forms.WPFControls.UserCommand(InstallInstanceUpdate);
            DisableInstanceUpdateCommand = new Infrastructure.Forms.WPFControls.UserCommand(DisableInstanceUpdate);

            DataContext = this;

            InitializeComponent();

            // Rebuilding the tree regenerates the containers and drops the TreeView selection;
            // this handler selects the remembered instance again.
            appsView.ItemContainerGenerator.ItemsChanged += new ItemsChangedEventHandler(ItemContainerGenerator_ItemsChanged);
        }

        private bool newVersionAvaible = false;
        public bool NewVersionAvaible
        {
            get { return newVersionAvaible; }
            set
            {
                newVersionAvaible = value;
                OnPropertyChanged("NewVersionAvaible");
            }
        }

        private bool upgradeVersionAvaible = false;
        public bool UpgradeVersionAvaible
        { 
            get { return upgradeVersionAvaible; }
            set
            {
                upgradeVersionAvaible = value;
                OnPropertyChanged("UpgradeVersionAvaible");
            }
        }

        private bool updateExpired = false;
        public bool UpdateExpired
        {
            get
            {
                return updateExpired;
            }
            set
            {
                // Raises PropertyChanged only on an actual change, unlike the other update flags
                // here.
                if (updateExpired != value)
                {
                    updateExpired = value;
                    OnPropertyChanged("UpdateExpired");
                }
            }
        }

        private void ShowDescription(object parameter)
        {
            var inst = parameter as InstanceDisplay;
            // Parameters that are not an InstanceDisplay are ignored. The window shows the base's
            // current version next to the offered update.
            if (inst != null)
            {
                var descriptionWind = new ShowDescriptionWindow();
                descriptionWind.Title = "Обновление " + inst.NewVersionInfo.ProductName;
                descriptionWind.CurrentVersionInstance = inst.Instance.GetAppDescription().AppVersion.ToString();
                descriptionWind.VersionInfo = inst.NewVersionInfo;
                descriptionWind.Show();
            }
        }

        public ICommand DescriptionCommand { get; set; }
        public ICommand InstallInstanceUpdateCommand { get; set; }
        public ICommand DisableInstanceUpdateCommand { get; set; }

        private CheckUpdate.SoftwareVersionDescription newVersionInfo;
        public CheckUpdate.SoftwareVersionDescription NewVersionInfo
        {
            get { return newVersionInfo; }
            set
            {
                newVersionInfo = value;
                OnPropertyChanged("NewVersionInfo");
            }
        }

        private CheckUpdate.SoftwareVersionDescription upgradeVersionInfo;
        public CheckUpdate.SoftwareVersionDescription UpgradeVersionInfo
        {
            get { return upgradeVersionInfo; }
            set
            {
                upgradeVersionInfo = value;
                OnPropertyChanged("UpgradeVersionInfo");
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
          base.OnSourceInitialized(e);
          // The window handle exists only after source initialization, so the hook is added here
          // rather than in the constructor.
          HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
          source.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
              // Another process can post this custom message to bring the window forward: the
              // window is restored if minimized and then activated. handled stays false and zero
              // is returned, so default processing of every message goes on as usual. Exceptions
              // are swallowed so the hook never breaks the message loop.
              if (msg == App.NativeMethods.WM_SHOWME)
              {
                if (WindowState == WindowState.Minimized)
                {
                  WindowState = WindowState.Normal;
                }
                Activate();
              }
            }
            catch
            {
            }
            return IntPtr.Zero;
        }

        private AppsManager manager;

        public string[] OpenButtons
        {
            get { return new[] { "One", "Two", "Three" }; }
        }

        private bool IsLocalMSServerInstalled()
        {
            // Scans all installed Windows services for one fixed service name; the comparison is
            // case-sensitive.
            foreach (ServiceController sc in ServiceController.GetServices())
                if (sc.ServiceName == "Mobilesmartsserver")
                    return true;
            return false;
        }

        private void CreateNewDatabaseByTemplate(AppDescriptionTemplateReference adtrNew)
        {
            AppInstanceSettings settings;
            // Settings come from the template and are then adjusted by startup options before the
            // user sees them.
            AppInstance instNew = AppInstance.CreateFromTemplate(manager, adtrNew, out settings);

            if (settings?.ServerSettings != null)
            {
                settings.ServerSettings.ValidateServersPorts();
            }

            SettingsWindow  wSet = new SettingsWindow();
            wSet.NewDBMode = true;
            wSet.AppDescr = adtrNew.AppDescription;
            wSet.Title = "Создание базы данных";

            // A remote-server startup creates a client connection without server settings;
            // otherwise the mode passed on the command line is used.
            if (App.StartupInfo.HasNewAppMode)
            {
                if (App.StartupInfo.NewAppIsRemoteServer)
                {
                    wSet.Title = "Добавление подключения к базе данных";
                    settings.Mode = AppInstanceMode.Client; //remote
                    settings.ServerSettings = null;
                }
                else
                {
                    settings.Mode = App.StartupInfo.NewAppMode;
                }
            }

            // When a configuration id was passed on the command line, it is stored in the settings
            // together with its name and version.
            if (!string.IsNullOrEmpty(App.StartupInfo.OneCconfigId))
            {
                settings.SetValue("OneCconfigId", App.StartupInfo.OneCconfigId);
                settings.SetValue("OneCconfigName", App.StartupInfo.OneCconfigName);
                settings.SetValue("OneCconfigVersion", App.StartupInfo.OneCconfigVersion);
            }

            // A local-server mode is downgraded to Default when the server service is not
            // installed on this computer.
            if (settings.LocalServerMode && IsLocalMSServerInstalled() == false)
                settings.Mode = AppInstanceMode.Default;

            wSet.AllowEditFolder();

            wSet.DataContext = instNew;
            wSet.Settings = settings;

            // With a connection type given, the settings dialog is shown only for WireRemote,
            // where the server mode is fixed and cannot be changed in the dialog. Wire and both
            // NoWire values set the mode and install without asking. An unrecognised value
            // installs with the settings unchanged. Without a connection type the dialog always
            // shows, and cancelling it stops the install.
            if (!string.IsNullOrEmpty(App.StartupInfo.TsdConnectionType))
            {
                settings.SetValue("TsdConnectionType", App.StartupInfo.TsdConnectionType);
                switch (App.StartupInfo.TsdConnectionType)
                {
                    case "Wire":
                        settings.Mode = AppInstanceMode.Default; //only wire
                        break;
                    case "WireRemote":
                        settings.Mode = AppInstanceMode.Server;
                        wSet.ModeSelectionAvaible = false;
                        // show server settings window
                        if (wSet.ShowDialog() != true)
                            return;
                        break;
                    case "NoWireOffline":
                        settings.Mode = AppInstanceMode.Client; //no wire offline
                        break;
                    case "NoWireOnline":
                        settings.Mode = AppInstanceMode.Client; //no wire online
                        break;
                }
            }
            else
            {
                if (wSet.ShowDialog() != true)
                    return;
            }

            // The progress window runs on its own thread while the installation blocks this one.
            ProgressForm.OpenInThread(true);

            TemplateInstallCallbacks callback = null;
            bool bOk = adtrNew.InstallByTemplate(instNew, settings, new InstallationProcessCallBack(ProgressForm.InstallationProcessCallBack), out callback);
            // On success, the requirements helper runs first, then the instance is registered and
            // its settings saved. The template's after-install callback runs last, with false as
            // its third argument.
            if(bOk)
            {
                ProcessRequirements(instNew);
                manager.AddInstance(instNew);
                //save all settings
                instNew.SaveSettings(settings);

                if(callback != null)
                    callback.OnAfterInstall(instNew, settings, false);
            }
            else
            {
                ProgressForm.CloseInThread();
                MessageBox.Show("Установка отменена правилами шаблона.\r\nПодробнее см. в логе", "Установка базы MobileSMARTS", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            ProgressForm.CloseInThread();
        }

        private AppDescriptionTemplateReference GetSameInstalledTemplate(AppDescriptionTemplateReference adtrNew)
        {
            // Looks up an installed template with the same AppId, version and name.
            return UpdateHelper.GetSameInstalledTemplate(adtrNew.AppDescription.AppId, adtrNew.AppDescription.AppVersion, manager, adtrNew.AppDescription.AppName);
        }

        private void AttachExistingFolder()
        {
            AppDescription app = null;
            // Runs only when the manager was started to attach a folder.
            if (App.StartupInfo.StartupType != App.ManagerStartupType.AttachExistingFolder)
                return;

            string folderPath = App.StartupInfo.ExistingFolder;
            // Quotes around the command-line path are removed before any comparison.
            folderPath = folderPath.Replace("\"", "");

            AppsManager localManager = new AppsManager();

            // Folders are compared case-insensitively against every registered base in a freshly
            // loaded list; a folder that is already attached is refused.
            AppInstance existing = localManager.GetAppInstances(true).Where(q => q.Folder.ToLower() == folderPath.ToLower()).FirstOrDefault();
            if(existing != null)
            {
                throw new Exception(string.Format("Фолдер {0} уже подключен к базе {1}", folderPath, existing.Name));
            }

            try
            {
                app = AppDescription.LoadFromFolder(folderPath);
            }
            catch(Exception ex)
            {
                throw new Exception(string.Format("Ошибка подключения существующей базы: не могу загрузить описание из {0}", folderPath), ex);
            }

            AppInstance.CheckRequirements(app);

            AppInstance instance = new AppInstance();
            instance.Id = Guid.NewGuid().ToString();
            if (app != null)
            {
                instance.AppId = app.AppId;
                instance.Name = localManager.GenerateUniqueAppInstanceName(app.AppName);
            }
            instance.Folder = folderPath;

            // The folder's own name replaces the generated name when no registered base already
            // uses it. Example: a folder ending in \Shop, with no base named Shop, gives the name
            // Shop. If Shop is taken, the unique name built from the app name stays.
            string folderName = new System.IO.DirectoryInfo(folderPath).Name;
            if(!string.IsNullOrEmpty(folderName) && localManager.GetAppInstances(true).FindByName(folderName).Count == 0)
            {
                instance.Name = folderName;
            }

            string message = "";
            // Settings are loaded from the folder, or defaults are created, without showing a
            // dialog.
            var settings = AddNewWindow.LoadSettingsOrCreateNew(true, folderPath, false, null, false, app, out message);
            if(settings == null)
                return;
            if(settings.ServerSettings != null)
            {
                settings.ServerSettings.ValidateServersPorts();
            }


                // A rejection throws from inside the callback, so nothing is saved or registered.
                AddNewWindow.CheckTemplateRules(instance, settings, app, localManager.GetAppTemplateList(), () =>
                {
                    throw new Exception("Добавление отменено правилами шаблона.\r\nПодробнее см. в логе");
                });

            try
            {
                // Settings are saved before registration, so a failed save leaves the base
                // unregistered.
                instance.SaveSettings(settings);
            }
            catch (Exception ex)
            {
                Log.Write("Ошибка при сохранении настроек!", ex);
                throw;
            }

            // The requirements helper runs only for client-mode settings that carry server
            // settings and also use a local server or the print service.
            if (settings.Mode == AppInstanceMode.Client && settings.HasServerSettings && (settings.LocalServerMode || settings.ServerSettings.PrintService.Enabled))
            {
                ProcessRequirements(instance);
            }

            manager.AddInstance(instance);
        }

        private void AddTemplateFromCommandLine()
        {
            // Runs only when the manager was started with a template path to install.
            if (App.StartupInfo.StartupType != App.ManagerStartupType.NewAppByTemplate)
                return;
            //NewAppByTemplate

            AppDescriptionTemplateReference arInput = new AppDescriptionTemplateReference(App.StartupInfo.TemplatePath);
            AppDescriptionTemplateReference installedTemplate = GetSameInstalledTemplate(arInput);
            // A template not yet installed is copied into the template store, and the copy is used
            // from here on.
            if (installedTemplate == null)
            {
                arInput = new AppDescriptionTemplateReference(UpdateHelper.CopyTemplate(App.StartupInfo.TemplatePath, arInput.AppDescription.AppVersion, manager));
            }

            string typeGuid = arInput.AppDescription.AppId;

            AppInstanceCollection sameAppInstances = manager.GetAppInstances(new string[] { typeGuid });
            int nbUpdates = 0;
            if (sameAppInstances.Count > 0)
            {
                // Each registered base of the same application is offered an update only when its
                // version is lower than the template's; remote-server connections are skipped.
                // Example: with bases at 1.0 and 1.2 and a 1.1 template, only the 1.0 base is
                // offered the update.
                foreach (AppInstance instance in sameAppInstances)
                {
                    if (instance.CacheSettings.RemoteServerMode)
                        continue;
                    Version curVersion = instance.GetAppDescription().AppVersion;
                    Version newVersion = arInput.AppDescription.AppVersion;
                    if (curVersion < newVersion)
                    {
                        MessageBoxResult searchRes = MessageBox.Show(string.Format("Найдена база '{0}, версия {1}'! Обновить её до версии '{2}'?", instance.Name, curVersion, newVersion), "", MessageBoxButton.YesNo, MessageBoxImage.Information);
                        if (searchRes == MessageBoxResult.Yes)
                        {
                            UpdateDBByTemplate(arInput, instance);
                            nbUpdates++;
                        }
                    }
                }
            }

            // A new base is offered only when no base was updated. Silent mode skips the question
            // and creates the base.
            if (nbUpdates == 0)
            {
                if (installedTemplate != null)
                {
                    if (App.StartupInfo.IsSilentInstallTemplate == false)
                    {
                        MessageBoxResult searchRes = MessageBox.Show(string.Format("'{0}, версия {1}' уже был установлен ранее! Создать новую базу на основании шаблона?", arInput.AppDescription.AppName, arInput.AppDescription.AppVersion), "", MessageBoxButton.YesNo, MessageBoxImage.Information);
                        if (searchRes != MessageBoxResult.Yes)
                        {
                            return;
                        }
                    }
                    // The template that was already installed is used in place of the one passed
                    // in.
                    arInput = installedTemplate;
                }
                else
                {
                    if (App.StartupInfo.IsSilentInstallTemplate == false)
                    {
                        MessageBoxResult searchRes = MessageBox.Show(string.Format("'{0}, версия {1}' установлен! Создать новую базу?", arInput.AppDescription.AppName, arInput.AppDescription.AppVersion), "", MessageBoxButton.YesNo, MessageBoxImage.Information);
                        if (searchRes != MessageBoxResult.Yes)
                        {
                            return;
                        }
                    }
                }
                CreateNewDatabaseByTemplate(arInput);
            }
        }

        private void UpdateDBByTemplate(AppDescriptionTemplateReference adtr = null, AppInstance instance = null)
        {
            // With no template argument, this runs only when the manager was started to update a
            // base. AddTemplateFromCommandLine calls it with both arguments.
            if (adtr == null && App.StartupInfo.StartupType != App.ManagerStartupType.UpdateDBByTemplate)
                return;

            if (instance == null)
            {
                // The base id must come from the command line. A missing id or an unknown base
                // ends the update here, with a message unless the run is silent.
                if (string.IsNullOrEmpty(App.StartupInfo.InstanceId))
                {
                    if(App.StartupInfo.IsSilentInstallTemplate == false)
                    {
                        MessageBox.Show("Идентификатор базы для обновления не передан в коммандную строку!", "Обновление базы Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                    return;
                }

                instance = manager.GetAppInstances(true).Where(i => i.Id == App.StartupInfo.InstanceId).FirstOrDefault();
                if (instance == null)
                {
                    if(App.StartupInfo.IsSilentInstallTemplate == false)
                    {
                        MessageBox.Show(string.Format("База с идентификатором '{0}' не найдена для обновления!", App.StartupInfo.InstanceId), "Обновление базы Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                    return;
                }
            }
                

            if (adtr == null)
                adtr = new AppDescriptionTemplateReference(App.StartupInfo.TemplatePath);

            string resMessage = "";
            // A wait cursor is shown while the update runs on this thread.
            Mouse.OverrideCursor = Cursors.Wait;
            bool bOk = adtr.UpdateByTemplate(instance, true, false, null, out resMessage);
            Mouse.OverrideCursor = null;

            // The result message is shown on both success and failure.
            if(bOk)
            {
                MessageBox.Show(string.Format("База данных Mobile SMARTS обновлена!\r\n{0}", resMessage), "Обновление базы данных Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(string.Format("База данных Mobile SMARTS НЕ обновлена!\r\n{0}", resMessage), "Обновление базы данных Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        private void ItemContainerGenerator_ItemsChanged(object sender, ItemsChangedEventArgs e)
        {
            // With nothing selected there is no selection to restore.
            if (selectedInstance == null)
                return;

            var item = FindItem(appsView, selectedInstance);
            if (item != null)
            {
                if ((bool)item.GetValue(TreeViewItem.IsSelectedProperty) == false)
                    item.SetValue(TreeViewItem.IsSelectedProperty, true);
            }
        }

        private ObservableCollection<InstanceGroup> treeContent;
        /// <summary>
        /// The first read builds the tree. Callers refresh it by setting treeContent to null and
        /// raising TreeContent, which makes the binding call this getter again.
        /// </summary>
        public ObservableCollection<InstanceGroup> TreeContent
        {
            get
            {
                if (treeContent == null)
                {
                    FillTree();
                }

                return treeContent;
            }
        }

        public bool IsSelected
        {
            get { return SelectedInstance != null; }
        }

        public bool IsSelectedServer
        {
            // True for both a local server and a remote server connection. An error base gives
            // null for both, so it counts as false.
            get { return SelectedInstance != null && (SelectedInstance.IsServer == true || SelectedInstance.IsRemoteServer == true); }
        }

        private InstanceDisplay selectedInstance;
        public InstanceDisplay SelectedInstance
        {
            get { return selectedInstance; }
            set
            {
                // Setting the selection in code also selects the matching TreeViewItem when its
                // container exists. Every property that depends on the selection is then notified.
                selectedInstance = value;

                if (value != null)
                {
                    var item = FindItem(appsView, value);
                    if (item != null)
                    {
                        if ((bool)item.GetValue(TreeViewItem.IsSelectedProperty) == false)
                            item.SetValue(TreeViewItem.IsSelectedProperty, true);
                    }
                }

                OnPropertyChanged("IsSelected");
                OnPropertyChanged("IsSelectedServer");
                OnPropertyChanged("SelectedInstance");
                OnPropertyChanged("QRConnectionString");
                OnPropertyChanged("AppInstanceSelected");
                OnPropertyChanged("AnyInstanceSelected");
                OnPropertyChanged("IsControlPanelAvaible");
            }
        }

        public string QRConnectionString
        {
            get
            {
                if (SelectedInstance == null || SelectedInstance.Instance == null)
                    return "";
                string result = SelectedInstance.Instance.ConnectionString;
                SelectedInstance.Instance.GetAllConnectionStrings();
                string qrText = result;
                try
                {
                    if (!result.StartsWith("zhttp") && !result.StartsWith("http"))
                    {
                        result = "http://" + result;
                    }
                    var uri = new Uri(result);
                    string altIps = String.Join(",", MainServerSettings.HostIpByName(uri.Host, 10).ToArray());
                    if (!string.IsNullOrEmpty(altIps))
                    {
                        qrText = qrText + "?altip=" + altIps;
                    }
                }
                catch
                {
                }
                return qrText;
            }
        }

        /// <summary>
        /// Resolves name and joins its IPv4 addresses with commas. It skips the name itself and
        /// addresses starting with 127. or 169. The count check comes after the increment, so up to
        /// eleven addresses are kept. Each address is prefixed with a comma and the first comma is
        /// cut off at the end. Resolution errors leave an empty or partial list.
        /// </summary>
        private string HostIpByName(string name)
        {
            int found = 0;
            string result = "";
            try
            {
                var hostEntry = System.Net.Dns.GetHostEntry(name);

                if (hostEntry.AddressList.Length > 0)
                {
                    foreach (var ip in hostEntry.AddressList.Where(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                    {
                        string address = ip.ToString();
                        if (name != address)
                        {
                            if (!string.IsNullOrEmpty(address))
                            {
                                if (!address.StartsWith("127.") && !address.StartsWith("169."))
                                {
                                    result = result + "," + address;
                                    found++;
                                    if (found > 10)
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            
            if (found <= 0)
                return result;
            return result.Substring(1);
        }

        /// <summary>
        /// Matches by Id because a rebuilt tree holds new display objects. An id that is not in the
        /// tree clears the selection.
        /// </summary>
        private void SelectInstance(AppInstance inst)
        {
            if (treeContent == null)
            {
                SelectedInstance = null;
                return;
            }

            foreach (var grp in treeContent)
            {
                foreach (var app in grp.AppInstances)
                {
                    if (app.Instance.Id == inst.Id)
                    {
                        SelectedInstance = app;
                        return;
                    }
                }
            }

            SelectedInstance = null;
        }

        /// <summary>
        /// Containers exist only for generated items, so an item under a collapsed or
        /// not-yet-generated node cannot be found and null is returned. The search goes depth-first
        /// through each child container.
        /// </summary>
        private TreeViewItem FindItem(ItemsControl root, object val)
        {
            DependencyObject item = root.ItemContainerGenerator.ContainerFromItem(val);

            if(item != null)
            {
                return item as TreeViewItem;
            }
            
            for (int current = 0; current < root.Items.Count; ++current)
            {
                var subItemsControl = root.ItemContainerGenerator.ContainerFromItem(root.Items[current]) as ItemsControl;
                if (subItemsControl != null)
                {
                    TreeViewItem selectedItem = FindItem(subItemsControl, val);
                    if (selectedItem != null)
                        return selectedItem;
                }
            }

            return null;
        }

        private delegate bool SelectCustomInstance(AppInstance inst, AppInstanceSettings instSettings);

        /// <summary>
        /// Reads settings for every instance on each call. An instance whose settings throw is
        /// added to errorInstances only once, even though FillTree calls this three times, but it
        /// is logged on every call.
        /// </summary>
        private List<InstanceDisplay> GetCustomInstances(AppInstanceCollection instances, SelectCustomInstance selectRule, List<InstanceDisplay> errorInstances)
        {
            List<InstanceDisplay> retVal = new List<InstanceDisplay>();

            foreach (AppInstance inst in instances)
            {
                try
                {
                    AppInstanceSettings instSettings = inst.GetSettings();
                    if (!selectRule(inst, instSettings))
                        continue;

                    retVal.Add(new InstanceDisplay(inst, null));
                }
                catch (Exception ex)
                {
                    if (errorInstances.Find((err) => err.Instance == inst) == null)
                        errorInstances.Add(new InstanceDisplay(inst, ex.Message));
                    Log.Write($"Ошибка загрузки настроек базы данных '{inst.Name}'.", ex);
                }
            }

            return retVal;
        }

        /// <summary>
        /// refresh true makes the manager reload its instance list. A base whose settings match
        /// more than one rule shows up in each matching group. Empty groups are left out, and bases
        /// that failed to load go into a final group.
        /// </summary>
        private void FillTree(bool refresh = false)
        {
            treeContent = new ObservableCollection<InstanceGroup>();

            AppInstanceCollection instances = manager.GetAppInstances(refresh);
            List<InstanceDisplay> errorInstances = new List<InstanceDisplay>();

            //инстансы без сервера
            List<InstanceDisplay> insts = GetCustomInstances(instances, (inst, instSettings) => instSettings.ServerMode == false, errorInstances);
            if (insts.Count > 0)
            {
                treeContent.Add(new InstanceGroup() { Name = "Без сервера", AppInstances = insts });
            }

            //локальный сервер
            insts = GetCustomInstances(instances, (inst, instSettings) => (instSettings.LocalServerMode == true), errorInstances);
            if (insts.Count > 0)
            {
                treeContent.Add(new InstanceGroup() { Name = "Локальный сервер", AppInstances = insts });
            }

            //удаленное подключение
            insts = GetCustomInstances(instances, (inst, instSettings) => (instSettings.RemoteServerMode == true), errorInstances);
            if (insts.Count > 0)
            {
                treeContent.Add(new InstanceGroup() { Name = "Удаленное подключение", AppInstances = insts });
            }

            if (errorInstances.Count > 0)
            {
                treeContent.Add(new InstanceGroup() { Name = "Загруженные с ошибками", AppInstances = errorInstances });
            }
        }

        public bool AppInstanceSelected
        {
            // Excludes bases that failed to load; AnyInstanceSelected includes them.
            get { return selectedInstance != null && selectedInstance.IsError == false; } 
        }

        public bool AnyInstanceSelected
        {
            get { return selectedInstance != null; }
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedInstance == null)
                    return;

                MessageBoxResult result = MessageBox.Show(string.Format("Отключить базу данных '{0}'?", SelectedInstance.Instance.Name), "Удаление базы данных", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes)
                    return;

                // Only disconnects the base from the manager. Setting treeContent to null and
                // raising TreeContent makes the getter rebuild the tree.
                manager.RemoveInstance(SelectedInstance.Instance);

                treeContent = null;
                OnPropertyChanged("TreeContent");
            }
            catch (Exception ex)
            {
                ConfigFormUtils.ProcessFormException("Ошибка отключения базы данных.", ex);
            }
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedInstance == null || SelectedInstance.IsError)
                return;

            // A description that cannot be read is treated as missing, and the popup menu opens
            // below.
            AppDescription desc = null;
            try
            {
                desc = SelectedInstance.Instance.GetAppDescription();
            }
            catch
            {
            }

            string exePath = "";
            if (desc != null)
            {
                // With no main module, the desktop utility is tried first. If it did not run, the
                // popup menu opens below.
                if (string.IsNullOrEmpty(desc.MainModule))
                {
                    bool wasRun = PlatformComponents.RunDesktopUtility(SelectedInstance.Instance);
                    if (wasRun)
                        return;
                }
                else
                {
                    exePath = System.IO.Path.Combine(SelectedInstance.Instance.Folder, desc.MainModule);
                }
            }

            try
            {
                // A main module that is a folder is opened as a page, and the manager stays open.
                if (System.IO.Directory.Exists(exePath))
                {
                    //WorkSpace
                    App.OpenPage(exePath);
                    return;
                }
            }
            catch
            {
            }

            // When no main module file exists, the open-options popup opens instead.
            if (string.IsNullOrEmpty(exePath) || !System.IO.File.Exists(exePath))
            {
                openPopupBox.OpenContextMenu();
                return;
            }

            // The base's main program starts with the base id as an argument, and the manager
            // closes.
            App.OpenPage(exePath, string.Format("/id {0}", SelectedInstance.Instance.Id));
            Close();
        }

        private void UploadBase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedInstance == null)
                    return;
                Mouse.OverrideCursor = Cursors.Wait;

                // Uploads the selected base straight to a device through the storage connector,
                // chosen by instance id. The finally resets the cursor on every path; the catch
                // also resets it before showing the message box.
                var postUploader = new Alnotor.Warehouse.StorageConnector();
                postUploader.SelectCurrentApp(SelectedInstance.Instance.Id); //отдаем Id utility
                postUploader.UploadBase();

                return;
            }
            catch (Exception ex)
            {
                Log.Write("Не удалась прямая выгрузка базы на ТСД", ex);
                Mouse.OverrideCursor = null;
                MessageBox.Show(string.Format("Не удалась выгрузка базы на устройство!\r\n{0}", ex.Message), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void Instance_Selected(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            SelectedInstance = e.NewValue as InstanceDisplay;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AppInstance editedInstance = SelectedInstance.Instance;

                SettingsWindow wSet = new SettingsWindow();
                // Edits are made on a clone, so a cancelled dialog leaves the registered instance
                // untouched.
                AppInstance tempInst = SelectedInstance.Instance.Clone();
                try
                {
                    wSet.AppDescr = tempInst.GetAppDescription();
                }
                catch
                {
                }

                wSet.DataContext = tempInst;

                if (wSet.ShowDialog() != true)
                {
                    return;
                }
                AppInstanceSettings settings = wSet.Settings;

                AppInstanceSettings currentSettings = SelectedInstance.Instance.CacheSettings;

                if (settings == null)
                    return;

                // The requirements helper must run again when server settings appear or disappear,
                // when the print service's enabled state or port changes, or when the data
                // service's HTTPS use or port changes.
                bool needProcReq = currentSettings.HasServerSettings != settings.HasServerSettings;
                if (settings.HasServerSettings && currentSettings.HasServerSettings && (
                    currentSettings.ServerSettings.PrintService.Enabled != settings.ServerSettings.PrintService.Enabled ||
                    currentSettings.ServerSettings.PrintService.Port != settings.ServerSettings.PrintService.Port ||
                    currentSettings.ServerSettings.DataService.UseHttps != settings.ServerSettings.DataService.UseHttps ||
                    currentSettings.ServerSettings.DataService.Port != settings.ServerSettings.DataService.Port
                    ))
                {
                    needProcReq = true;
                }

                if (settings != null)
                    SelectedInstance.Instance.SaveSettings(settings);

                // Only Id, Name and Comment are copied back from the edited clone.
                SelectedInstance.Instance.Id = tempInst.Id;
                SelectedInstance.Instance.Name = tempInst.Name;
                SelectedInstance.Instance.Comment = tempInst.Comment;

                if (needProcReq)
                {
                    ProcessRequirements(tempInst);
                }

                // The instance list is saved and the tree rebuilt, then the edited base is
                // selected again by its id.
                manager.SaveAppInstances();

                treeContent = null;
                FillTree();
                OnPropertyChanged("TreeContent");

                SelectInstance(editedInstance);
            }
            catch (UnauthorizedAccessException uaex)
            {
                Log.Write("UnauthorizedAccessException", uaex);
                // A rights error offers to run the rights helper.
                OnAuthErrorAskRequirements();
            }
            catch (Exception ex)
            {
                Log.Write("Edit_Click", ex);
                MessageBox.Show("Ошибка редактирования настроек.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // The window is disabled while the add dialog and the work after it run, and
            // re-enabled in finally.
            IsEnabled = false;
            try
            {
                AddNewWindow wAdd = new AddNewWindow();
                wAdd.ShowDialog();

                AppInstance resInstance = wAdd.ResultAppInstance;
                AppInstanceSettings settings = wAdd.ResultSettings;

                // The dialog sets both results only on success, so a cancel ends here.
                if (resInstance == null || settings == null)
                    return;

                try
                {
                    // A rights error offers the helper, a proxy-cache error is only logged, and
                    // any other save error shows a warning; in all three cases the base is not
                    // registered.
                    resInstance.SaveSettings(settings);
                }
                catch (UnauthorizedAccessException uaex)
                {
                    Log.Write("Ошибка при сохранении настроек!", uaex);
                    OnAuthErrorAskRequirements();
                    return;
                }
                catch (SaveSettingsProxyCacheException sspce)
                {
                    Log.Write("Ошибка при сохранении настроек!", sspce);
                    return;
                }
                catch (Exception)
                {
                    MessageBox.Show("Ошибка при сохранении настроек!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // For a remote connection, the base description is fetched from the server into
                // the local folder when it cannot be read locally.
                if (settings.RemoteServerMode)
                {
                    try
                    {
                        resInstance.GetAppDescription();
                    }
                    catch
                    {
                        AppDescription.SaveFromServer(resInstance.Folder, settings.MSServerAddress, settings.ServerAppInstanceId);
                    }
                }

                if (settings.Mode == AppInstanceMode.Client && settings.HasServerSettings && (settings.LocalServerMode || settings.ServerSettings.PrintService.Enabled))
                {
                    ProcessRequirements(resInstance);
                }

                manager.AddInstance(resInstance);

                // Set only for bases installed from a template.
                if (wAdd.InstallCallbacks != null)
                    wAdd.InstallCallbacks.OnAfterInstall(resInstance, settings, false);

                treeContent = null;
                FillTree();
                OnPropertyChanged("TreeContent");

                SelectInstance(resInstance);
            }
            catch (UnauthorizedAccessException uaex)
            {
                Log.Write("UnauthorizedAccessException", uaex);
                OnAuthErrorAskRequirements();
            }
            catch (Exception ex)
            {
                Log.Write("Edit_Click", ex);
                MessageBox.Show("Ошибка добавления базы.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsEnabled = true;
            }
        }

        private void OnAuthErrorAskRequirements()
        {
            MessageBoxResult result = MessageBox.Show("Ошибка записи настроек. Недостаточно прав.\r\nЗапустить утилиту получения прав?", "Нет доступа", MessageBoxButton.YesNo, MessageBoxImage.Error);
            if (result != MessageBoxResult.Yes)
                return;

            // Runs the rights helper to check the common folders, then asks the user to try again.
            ProcessBaseFolderRequirements();

            MessageBox.Show("Работа утилиты завершена. Повторите попытку.\r\nЕсли операция снова завершается с ошибкой, возможно, требуется ручное редактирование прав.");
        }

        private void ProcessBaseFolderRequirements()
        {
            RunRequirementsApp("/s /validate_common_folders");
        }

        private void ProcessRequirements(AppInstance resInstance)
        {
            try
            {
                // The instance is serialized to a fixed temporary file in the platform
                // infrastructure folder and passed to the helper by path. The helper is also told
                // to create a certificate. Any failure is ignored.
                string tmpFile = System.IO.Path.Combine(FolderInfo.GetPlatformInfrastructureDir(), "tempApp.xml");
                System.IO.File.WriteAllText(tmpFile, AppsManager.SaveObjectToString(resInstance));

                RunRequirementsApp("/temp path=\"" + tmpFile + "\" createCert=1");
            }
            catch
            {
            }
        }
        
        const int REQUIRMENTS_WAIT_TIMEOUT = 20000; // [ms]

        private void RunRequirementsApp(string parameters)
        {
            try
            {
                // The helper is looked up next to this assembly. WaitForExit with a timeout
                // returns after 20 seconds even if the helper is still running. Errors from
                // starting it or waiting for it are ignored.
                System.Diagnostics.Process proc = System.Diagnostics.Process.Start(
                    System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), 
                        "Alnotor.Requirements.exe"), 
                    parameters);

                proc.WaitForExit(REQUIRMENTS_WAIT_TIMEOUT);
            }
            catch
            {
            }
        }

        private Thread checkUpdateThread;
        private HollyDays loadedHollyDays;

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public bool IsServerInstalled
        {
            get { return PlatformComponents.IsServerInstalled; }
        }

        private void ServerAdmin_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when the admin program is not installed.
            string pageHost = FolderInfo.GetPlatformServerAdminExe();
            if (System.IO.File.Exists(pageHost) == false)
                return;

            App.OpenPage(pageHost);
        }
        public bool IsControlPanelAvaible
        {
            get
            {
                if (SelectedInstance == null || SelectedInstance.IsError)
                    return false;

                // Available only for a base that loaded without error and has a control panel path
                // set.
                if (!string.IsNullOrEmpty(SelectedInstance.Instance.Folders.FavoriteControlPanelExePath))
                    return true;

                return false;
            }
        }

        private void ControlPanel_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedInstance == null || SelectedInstance.IsError)
                return;

            string cpPath = SelectedInstance.Instance.Folders.FavoriteControlPanelExePath;
            if (!string.IsNullOrEmpty(cpPath))
            {
                App.OpenPage(cpPath, string.Format("/id {0}", SelectedInstance.Instance.Id));
            }
        }

        private void OpenInstall_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedInstance == null || SelectedInstance.IsError)
                return;

            string ciPath = SelectedInstance.Instance.Folders.FavoriteClientInstallExePath;
            // A missing client installer path is reported to the user, and nothing is launched.
            if (string.IsNullOrEmpty(ciPath))
            {
                MessageBox.Show("Программа установки клиента на ТСД не установлена!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            App.OpenPage(ciPath, string.Format("/id {0}", SelectedInstance.Instance.Id));
        }

        private void OpenWinclient_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedInstance == null || SelectedInstance.IsError)
                return;

            bool wasRun = PlatformComponents.RunWinClient(SelectedInstance.Instance);
            if (wasRun == false)
            {
                MessageBox.Show("Клиент Mobile SMARTS для ПК не установлен!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void UpdateDB_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedInstance == null || SelectedInstance.IsError)
                return;

            // Remote connections cannot be updated from this window.
            if(SelectedInstance.Instance.CacheSettings.RemoteServerMode)
            {
                MessageBox.Show("Для удаленного подключения к базе обновление недоступно! Проведите процедуру обновления непосредственно на ПК, где база реально расположена!", "Обновление невозможно", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Outside the allowed days the user gets a warning and must confirm it with OK.
            if(!CanUpdate())
                if (MessageBox.Show(GetWarningUpdate(), "Предупреждение", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                    return;

            UpdateDB(SelectedInstance, null);
        }

        private void UpdateDB(InstanceDisplay instance, AppDescriptionTemplateReference adtr)
        {
            if (instance == null || instance.IsError)
                return;

            UpdateDBWindow wUpd = new UpdateDBWindow();
            wUpd.DataContext = instance.Instance;
            // A given template preselects that update in the dialog.
            if (adtr != null)
            {
                wUpd.SetActiveUpdate(adtr);
            }
            wUpd.ShowDialog();

            // Settings are read again after the dialog, since the dialog may have changed the
            // base.
            instance.Instance.GetSettings();
        }

        private void OpenLicManager_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedInstance == null || SelectedInstance.IsError)
                return;

            bool wasRun = PlatformComponents.RunLicenseManager(SelectedInstance.Instance);
            if (wasRun == false)
            {
                MessageBox.Show("Менеджер лицензий не установлен!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedInstance == null || string.IsNullOrEmpty(SelectedInstance.Instance.Folder))
                return;

            App.OpenPage(SelectedInstance.Instance.Folder);
        }

        private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
        {
            App.OpenPage(FolderInfo.GetPlatformLogsDir());
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BeginCheckUpdates();
        }

        /// <summary>
        /// Loads the holiday calendar embedded for the current year, named from this class's
        /// namespace plus ".calendar", the year and ".xml". A missing resource or a read error is
        /// logged and gives null. The stream is read in one call into a buffer of its full length
        /// and decoded as UTF-8.
        /// </summary>
        private string GetHolyDayResource()
        {
            try
            {
                Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

                int year = DateTime.Today.Year;

                string calFile = this.GetType().Namespace + String.Format(".calendar{0}.xml", year);
                Stream manifestResourceStream = assembly.GetManifestResourceStream(calFile);
                if (manifestResourceStream == null)
                {
                    Log.Write(String.Format("GetHolyDayResource, не найден ресурс '{0}'", calFile));
                    return null;
                }

                manifestResourceStream.Position = 0;
                byte[] buffer = new byte[manifestResourceStream.Length];
                manifestResourceStream.Read(buffer, 0, buffer.Length);
                manifestResourceStream.Close();

                return Encoding.UTF8.GetString(buffer);
            }
            catch (Exception ex)
            {
                Log.Write("GetHolyDayResource", ex);
            }

            return null;
        }

        private HollyDays hollyDays
        {
            get
            {
                // Loaded on first use and cached for the window's lifetime, so the calendar stays
                // the one for the year of first use.
                if (loadedHollyDays == null)
                {
                    string resource = GetHolyDayResource();
                    loadedHollyDays = new HollyDays(resource);
                }
                return loadedHollyDays;
            }
        }

        private bool CanUpdate()
        {
            try
            {
                // Updating is discouraged from the 20th of December to the end of the year, when
                // today or tomorrow is a weekend, or when the day after tomorrow is a holiday, by
                // the calendar's rules. Example: on a day whose next day is a weekend, this
                // returns false. Calendar errors are logged, and the update is then allowed.
                DateTime dt = DateTime.Today;
                if (dt.Month == 12 && dt.Day >= 20)
                {
                    //типа новый год, не тычьтесь
                    return false;
                }

                HollyDays hd = hollyDays;
                if (hd.IsWeekEnd(dt) || hd.IsWeekEnd(dt.AddDays(1)) || hd.IsHollyDay(dt.AddDays(2)))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Write("CanUpdate", ex);
            }

            return true;
        }

        private string GetWarningUpdate(DateTime toDay)
        {
            // Messages are tested in this order: end of year, a holiday tomorrow or the day after,
            // a weekend tomorrow. Any other case, such as today itself being a weekend, gets the
            // general weekend text.
            if (toDay.Month == 12 && toDay.Day >= 20)
            {
                return "Скоро новый год!\r\nТехническая поддержка Клеверенс не работает в новогодние праздники.\r\nВполне вероятно, что и ваши собственные специалисты тоже.\r\nВы точно хотите обновиться перед новогодними праздниками (со всеми вытекающими)?";
            }

            HollyDays hd = hollyDays;
            if (hd.IsHollyDay(toDay.AddDays(1)) || hd.IsHollyDay(toDay.AddDays(2)))
            {
                return "Впереди праздники!\r\nПочти наверняка техническая поддержка Клеверенс не будет работать в праздники.\r\nВполне вероятно, что и ваши собственные специалисты тоже.\r\nВы точно хотите обновиться перед праздниками (со всеми вытекающими)?";
            }

            if (hd.IsWeekEnd(toDay.AddDays(1)))
            {
                return "Впереди выходные!\r\nТехническая поддержка Клеверенс не работает по выходным.\r\nВполне вероятно, что и ваши собственные специалисты тоже.\r\nВы точно хотите обновиться перед выходными (со всеми вытекающими)?";
            }

            return  "Техническая поддержка Клеверенс не работает по выходным.\r\nВполне вероятно, что и ваши собственные специалисты тоже.\r\nВы точно хотите обновиться в выходные (со всеми вытекающими)?";

        }

        private string GetWarningUpdate()
        {
            return GetWarningUpdate(DateTime.Today);
        }

        private void TestGetWarningUpdate()
        {
            // Shows the warnings chosen for three fixed days, one after another.
            MessageBox.Show(GetWarningUpdate(new DateTime(2018, 1, 26)), "Предупреждение", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            MessageBox.Show(GetWarningUpdate(new DateTime(2018, 4, 29)), "Предупреждение", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            MessageBox.Show(GetWarningUpdate(new DateTime(2018, 12, 20)), "Предупреждение", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        }

        #region Update without SSL

        private void BeginCheckUpdates()
        {
            // No checks run on discouraged days, or when the user has hidden all update
            // information (a DWORD flag above zero, written by CloseUpdate_Click).
            if (!CanUpdate())
                return;


            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Alnotor Soft\Mobile SMARTS\");
            if (key != null)
            {
                int hideAll = (int)key.GetValue("HideAllUpdateInformation", 0);
                key.Close();
                if (hideAll > 0)
                {
                    return;
                }
            }


            // Only one checking thread is started per window.
            if (checkUpdateThread == null)
            {
                checkUpdateThread = new Thread(() =>
                {
                    // After a 3-second pause, support dates are checked once; any expired support
                    // sets UpdateExpired.
                    Thread.Sleep(3000);

                    bool wannaUpdate = CheckSupportDate(DateTime.Now);

                    UpdateExpired = !wannaUpdate;

                    // Polls every 2 minutes. A platform update is requested until one is shown. It
                    // is shown when marked for everyone or when no base has expired support;
                    // otherwise the loop ends and the thread stops, per-base checks included.
                    // Errors are logged and the loop continues. Bound properties are set on the UI
                    // thread through the dispatcher.
                    while (true)
                    {
                        try
                        {
                            if (NewVersionAvaible == false)
                            {
                                UpdatePlatformInfo updDescr = UpdateRequestor.Instance.GetPlatformUpdate();
                                if (updDescr != null)
                                {
                                    if (updDescr.UpdDescr.ShowForAll || wannaUpdate)
                                    {
                                        Application.Current.Dispatcher.Invoke(new Action(() =>
                                           {
                                               NewVersionInfo = updDescr.UpdDescr;
                                               if (updDescr.CanUpgrade)
                                               {
                                                   UpgradeVersionInfo = updDescr.UpdDescrUpgr;
                                                   UpgradeVersionAvaible = true;
                                               }
                                               NewVersionAvaible = true;
                                           }));
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }

                            CheckAppsUpdate();
                        }
                        catch (Exception exc)
                        {
                            Log.Write(exc);
                        }

                        Thread.Sleep(120000);
                    }
                });
                // A background thread, so it does not keep the process alive after the window
                // closes.
                checkUpdateThread.IsBackground = true;
                checkUpdateThread.Start();
            }
        }

        private void InstallInstanceUpdate(object parameter)
        {
            string path;

            var inst = parameter as InstanceDisplay;
            if (inst != null && inst.NewVersionInfo != null && !string.IsNullOrEmpty(inst.NewVersionInfo.FilePath))
            {
                // An installed template of the offered version is used directly; otherwise the
                // update file is downloaded first.
                AppDescriptionTemplateReference installedTemplate = UpdateHelper.GetSameInstalledTemplate(inst.Instance.GetAppDescription().AppId, inst.NewVersionInfo.Version, manager, "");
                if (installedTemplate == null)
                {
                    DownloadProgressForm dform = new DownloadProgressForm();
                    if (inst.NewVersionInfo != null)
                    {
                        dform.ServerPath = inst.NewVersionInfo.FilePath;
                    }
                    path = inst.NewVersionInfo.FilePath;
                    // A .zip download is saved under the same name with the .mstmpl extension.
                    // Example: a path ending in app.zip gives app.mstmpl as the local file name.
                    if(System.IO.Path.GetExtension(inst.NewVersionInfo.FilePath) == ".zip")
                    {
                        path = path.Replace(".zip", ".mstmpl");
                    }

                    dform.DownloadedFileName = System.IO.Path.GetFileName(path);
                    dform.SetHeaderText("Загрузка " + inst.Instance.GetAppDescription().AppName);
                    bool? isok = dform.ShowDialog();
                    if (isok == true)
                    {
                        // A template file is copied into the template store and the base is
                        // updated from it. Any other file is run as an installer with parameters
                        // for this base, and the manager closes.
                        if (System.IO.Path.GetExtension(dform.DownloadPath) == ".mstmpl")
                        {                        
                            AppDescriptionTemplateReference downloadedTemplate = new AppDescriptionTemplateReference(dform.DownloadPath);
                            downloadedTemplate = new AppDescriptionTemplateReference(UpdateHelper.CopyTemplate(dform.DownloadPath, downloadedTemplate.AppDescription.AppVersion, manager));
                            UpdateDB(inst, downloadedTemplate);
                            inst.UpdateAvailable = false;
                        }
                        else
                        {
                            App.OpenPage(dform.DownloadPath, UpdateHelper.CreateParams(inst.Instance));
                            Close();
                        }
                    }
                }
                else
                {
                    UpdateDB(inst, installedTemplate);
                    inst.UpdateAvailable = false;
                }
            }
        }

        private void CheckAppsUpdate()
        {
            // The group list is copied on the UI thread because this runs on the checking thread.
            // Bases already flagged are skipped, and an error for one base does not stop the
            // others.
            foreach (InstanceGroup group in Application.Current.Dispatcher.Invoke(() => TreeContent.ToList()))
            {
                foreach (InstanceDisplay instdisp in group.AppInstances)
                {
                    try
                    {
                        if (instdisp != null && instdisp.Instance != null)
                        {
                            if (instdisp.UpdateAvailable)
                                continue;
                            UpdateInfo update = UpdateRequestor.Instance.GetAppInstanceUpdate(instdisp.Instance);
                            if (update != null)
                            {
                                // Bound properties are set on the UI thread.
                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                   {
                                       instdisp.NewVersionInfo = update.UpdDescr;
                                       instdisp.UpdateAvailable = true;
                                   }));
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Marks each base whose support has expired and stores every base's support end date.
        /// Returns false when any base has expired. Errors for a single base are ignored.
        /// </summary>
        private bool CheckSupportDate(DateTime dateForCheck)
        {
            bool canrun = true;

            foreach (InstanceGroup group in treeContent)
            {
                foreach (InstanceDisplay instdisp in group.AppInstances)
                {
                    try
                    {
                        if (instdisp != null && instdisp.Instance != null)
                        {
                            DateTime supp = DateTime.MinValue;
                            bool isexspired = LicenseManager.IsSupportDateExpired(instdisp.Instance, out supp);
                            if (isexspired)
                            {
                                instdisp.SupportExpired = true;
                                canrun = false;
                            }
                            instdisp.SupportUntilDate = supp;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return canrun;
        }

        #endregion

        #region win7

        private void Refresh_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Rebuilds the tree from a reloaded instance list.
            treeContent = null;
            FillTree(true);
            OnPropertyChanged("TreeContent");
        }

        private void Refresh_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        #endregion

        #region DownloadAndUpgrade

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link with the shell's default handler.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            // Downloads the platform update and, once done, runs the downloaded file and closes
            // the manager. Upgrade_Click does the same with the upgrade file.
            DownloadProgressForm dform = new DownloadProgressForm();
            if (NewVersionInfo != null)
            {
                dform.ServerPath = NewVersionInfo.FilePath;
            }
            bool? isok = dform.ShowDialog();
            if (isok == true)
            {
                App.OpenPage(dform.DownloadPath);
                Close();
            }
        }

        private void Upgrade_Click(object sender, RoutedEventArgs e)
        {
            DownloadProgressForm dform = new DownloadProgressForm();
            if (UpgradeVersionInfo != null)
            {
                dform.ServerPath = UpgradeVersionInfo.FilePath;
            }
            bool? isok = dform.ShowDialog();
            if (isok == true)
            {
                App.OpenPage(dform.DownloadPath);
                Close();
            }
        }

        private void ShowDescription_Click(object sender, RoutedEventArgs e)
        {
            var descriptionWind = new ShowDescriptionWindow();
            descriptionWind.VersionInfo = NewVersionInfo;
            descriptionWind.Show();
        }

        #endregion

        private void OpenXlsCsv_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedInstance == null || SelectedInstance.IsError)
                return;

            var wasRun = PlatformComponents.RunXlsCsvUtility(SelectedInstance.Instance);

            if (wasRun == false) MessageBox.Show("Утилита Excel и CSV обмена не установлена!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void UIElement_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (SelectedInstance == null || SelectedInstance.Instance == null)
            {
                return;
            }

            // Encodes the QR text with medium error correction, and stops here if it cannot be
            // encoded. Renders it as a PNG at 96 dpi with 2-pixel modules and a two-module quiet
            // zone, then scales it to 200 by 200 pixels. Saves it to the temp folder under the
            // base's AppId and opens it with the default viewer.
            var encoder = new Gma.QrCodeNet.Encoding.QrEncoder(Gma.QrCodeNet.Encoding.ErrorCorrectionLevel.M);
            Gma.QrCodeNet.Encoding.QrCode qr;
            if (!encoder.TryEncode(QRConnectionString, out qr))
                return;

            var renderer = new Gma.QrCodeNet.Encoding.Windows.Render.DrawingBrushRenderer(
                new Gma.QrCodeNet.Encoding.Windows.Render.FixedModuleSize(
                2, Gma.QrCodeNet.Encoding.Windows.Render.QuietZoneModules.Two), Brushes.Black, Brushes.White);
            var brush = renderer.DrawBrush(qr.Matrix);

            Rectangle rectangle = new Rectangle();
            rectangle.Width = 150;
            rectangle.Height = 150;
            rectangle.Fill = brush;

            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            renderer.WriteToStream(qr.Matrix, Gma.QrCodeNet.Encoding.Windows.Render.ImageFormatEnum.PNG, ms, new Point(96, 96));
            ms.Position = 0;
            
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(System.Drawing.Image.FromStream(ms), new System.Drawing.Size(new System.Drawing.Point(200, 200)));

            string appFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), SelectedInstance.Instance.AppId + ".png");
            
            bmp.Save(appFile, System.Drawing.Imaging.ImageFormat.Png);
            Process.Start(new ProcessStartInfo(appFile));
        }

        private void CloseUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Yes hides the notice and writes the registry flag that stops checks on later starts.
            // No disables only this platform version through the update requestor. Cancel changes
            // nothing.
            switch (MessageBox.Show("Больше никогда не показывать информацию об обновлениях?\r\n\r\nДа - информация об обновлениях платформы и продуктов больше никогда не будет показана\r\nНет - будет скрыта информация только о текущем обновлении", "Обновление", MessageBoxButton.YesNoCancel))
            {
                case MessageBoxResult.Yes:
                    {
                        NewVersionAvaible = false;
                        UpgradeVersionAvaible = false;
                        try
                        {
                            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Alnotor Soft\Mobile SMARTS\");

                            if (key != null)
                            {
                                key.SetValue("HideAllUpdateInformation", 1, RegistryValueKind.DWord);
                                key.Flush();
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write("Не удалось отключить информацию об обновлениях", ex, Log.LogType.Warning);
                        }
                        
                        NewVersionInfo = null;
                    }
                    break;
                case MessageBoxResult.No:
                    {
                        NewVersionAvaible = false;
                        UpgradeVersionAvaible = false;

                        if (NewVersionInfo != null)
                        {
                            UpdateRequestor.Instance.DisablePlatformUpdate(NewVersionInfo.Version.ToString());
                        }

                        NewVersionInfo = null;
                    }
                    break;
            }
        }

        private void DisableInstanceUpdate(object parameter)
        {
            var inst = parameter as InstanceDisplay;
            // Acts only when an update with a file path is on offer for the base.
            if (inst != null && inst.NewVersionInfo != null && !string.IsNullOrEmpty(inst.NewVersionInfo.FilePath))
            {
                var res = MessageBox.Show(string.Format("Больше никогда не показывать информацию об обновлениях для базы \"{0}\"?\r\n\r\nДа - информация об обновлении больше никогда не будет показана\r\nНет - будет скрыта информация только о текущем обновлении", inst.Instance.Name), "Обновление", MessageBoxButton.YesNoCancel);
                string ver = "";
                switch (res)
                {
                    case MessageBoxResult.Yes:
                        {
                            // Yes passes the largest four-part version string, the choice the
                            // dialog describes as hiding this base's updates for good. No passes
                            // only the offered version. Cancel returns without any change.
                            ver = "9999.9999.9999.9999";
                        }
                        break;
                    case MessageBoxResult.Cancel:
                        return;
                    case MessageBoxResult.No:
                        {
                            ver = inst.NewVersionInfo.Version.ToString();
                        }
                        break;
                }

                UpdateRequestor.Instance.DisableAppInstanceUpdate(inst.Instance.Id, ver);
                inst.UpdateAvailable = false;
            }
        }

        private void Info_Click(object sender, RoutedEventArgs e)
        {
            ShowSmartsInfoWindow inwin = new ShowSmartsInfoWindow(this);
            inwin.Show();
        }

        private void ConnectionString_More(object sender, RoutedEventArgs e)
        {
            ShowSmartsInfoWindow inwin = new ShowSmartsInfoWindow(this);
            inwin.Title = "Строки подключения";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Варианты строки подключения:");
            // Lists every connection string of the selected base, one per line.
            foreach (var item in SelectedInstance.Instance.GetAllConnectionStrings())
            {
                sb.AppendLine(item);
            }
            inwin.Info = sb.ToString();
            inwin.Show();
        }

        private void openPopupBox_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
