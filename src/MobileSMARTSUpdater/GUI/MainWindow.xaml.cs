/*
 * Shows the updates available for the platform and for installed application instances, and lets
 * the user install, upgrade or hide them. On load, a thread-pool worker creates the apps manager,
 * checks support dates and refreshes the update lists once. It then hands the first update of each
 * group to the UI thread, which fills the bound collection and swaps the loading indicator for the
 * list. Command handlers run on the UI thread. They download files through a progress dialog, then
 * either open the download and close the window or launch the external apps manager with a
 * template. Hidden or installed entries are removed from the collection through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel; // для ObservableCollection
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls;
using System.ComponentModel;

using Alnotor;
using Alnotor.Infrastructure;
using Alnotor.Infrastructure.Forms;
using Alnotor.Licensing;
using System.Xml.Linq;

namespace MobileSMARTSUpdater.GUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Менеджер приложений
        /// </summary>
        private Alnotor.Infrastructure.AppsManager manager;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // With no subscribers nothing is raised; bindings subscribe once DataContext points at
            // this window.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public MainWindow()
        {
            InitializeComponent();
            // Bindings in the XAML resolve Updates, UpdateExpired and UpdateNotExpired against the
            // window itself.
            this.DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The slow refresh and license checks run off the UI thread; every touch of controls
            // or of the bound collection is sent back through the dispatcher.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                // Must be assigned before CheckSupportDate, which enumerates instances through it.
                manager = new AppsManager();

                // Created before the try block, so the finally callback and the Add callback
                // always find a collection, even when refreshing fails.
                Updates = new System.Collections.ObjectModel.ObservableCollection<UpdateInfo>();

                try
                {
                    // Set on the worker thread without notification; the finally callback raises
                    // the change afterwards.
                    UpdateExpired = CheckSupportDate(DateTime.Now);

                    // The refreshes are skipped when the requestor already holds results, so
                    // reopening the window does not query again.
                    if (!UpdateRequestor.Instance.IsUpdateRequested)
                    {
                        // обновляем обновления для платформы
                        UpdateRequestor.Instance.Refresh();
                    }

                    if(!UpdateRequestor.Instance.IsUpdateAppsRequested)
                    {
                        UpdateRequestor.Instance.RefreshApps();
                    }

                    // Keeps one entry per key: the platform, or one application id. GroupBy keeps
                    // first-appearance order of keys and of items, so Platform v2, Platform v1,
                    // AppA v3, AppA v2, AppB v1 yields Platform v2, AppA v3, AppB v1. The query is
                    // lazy and is enumerated inside the dispatcher callback.
                    var firstUpdates = UpdateRequestor.Instance.Updates
                        .GroupBy((update) => (update is UpdatePlatformInfo) ? "Platform" : update.AppInstance.AppId)
                        .Select(grp => grp.First())
                        ;
                   
                    // Queued at Background priority before the finally callback at the same
                    // priority, so items are added before the list becomes visible.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    (System.Action)(
                        () =>
                        {
                            foreach(var upd in firstUpdates)
                            {
                                Updates.Add(upd);
                            }
                        }
                    ));
                }
                catch (Exception ex)
                {
                    Log.Write("Не удалось получить список обновлений", ex);
                    // Default dispatcher priority is higher than Background, so the error box is
                    // processed before the list is revealed.
                    Application.Current.Dispatcher.BeginInvoke((System.Action)(() => MessageBox.Show("Ошибка получения списка обновлений - " + ex.Message)));
                }
                finally {
                    // Runs whether or not loading failed, so the indicator is always replaced by
                    // the list, possibly empty.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                        (System.Action)(() =>
                        {
                            OnPropertyChanged("Updates");
                            OnPropertyChanged("UpdateExpired");
                            // UpdateNotExpired is derived and has no setter, so its change must be
                            // announced by hand alongside UpdateExpired.
                            OnPropertyChanged("UpdateNotExpired");

                            loading.Visibility = Visibility.Hidden;
                            list.Visibility = Visibility.Visible;
                        }));
                }
            });
        }

        public bool UpdateExpired { get; set; }
        /// <summary>
        /// Inverse of UpdateExpired, for bindings that need the positive condition.
        /// </summary>
        public bool UpdateNotExpired { get { return !UpdateExpired; } }

        public ObservableCollection<Alnotor.Infrastructure.UpdateInfo> Updates { get; set; }

        /// <summary>
        /// Проверят сроки поддержки всех баз и возвращает значения: true - есть базы с истекшим сроку, false все в порядке
        /// </summary>
        /// <param name="dateForCheck"></param>
        private bool CheckSupportDate(DateTime dateForCheck)
        {
            // Starts false, so with no instances, or when the outer enumeration fails before any
            // expired one is found, the result is false.
            bool hasExpired = false;
            try
            {
                // An exception from a single instance is swallowed and that instance counts as not
                // expired; only a failure of the enumeration itself is logged.
                foreach (AppInstance appInst in manager.GetAppInstances(true))
                {
                    try
                    {
                        System.DateTime supportedTo = DateTime.MinValue;
                        if (Alnotor.Licensing.LicenseManager.IsSupportDateExpired(appInst, out supportedTo))
                        {
                            hasExpired = true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Ошибка проверки даты SupportDate!", ex);
            }
            return hasExpired;
        }

        private void ShowDescription_Click(object sender, ExecutedRoutedEventArgs e)
        {
            Alnotor.Infrastructure.Forms.ShowDescriptionWindow window = new Alnotor.Infrastructure.Forms.ShowDescriptionWindow();

            // The description comes from the update's UpdDescr; platform entries keep the window's
            // default title and current version.
            window.VersionInfo = (e.Parameter as Alnotor.Infrastructure.UpdateInfo)?.UpdDescr;

            if (!(e.Parameter is UpdatePlatformInfo))
            {
                window.Title = "Обновление " + window.VersionInfo.ProductName;
                // Shows the version currently installed for this instance next to the offered one.
                window.CurrentVersionInstance = (e.Parameter as Alnotor.Infrastructure.UpdateInfo).AppInstance.GetAppDescription().AppVersion.ToString();
            }

            window.Show();
        }

        private void Upgrade_Click(object sender, ExecutedRoutedEventArgs e)
        {
            // Both install paths refuse to run while any instance has an expired support date.
            if (UpdateExpired) {
                MessageBox.Show("Нельзя установить обновление, так как истек срок подписки на обновления!");
                return;
            }
            try
            {
                DownloadProgressForm frm = new Alnotor.Infrastructure.Forms.DownloadProgressForm();

                UpdatePlatformInfo platformUpdate = e.Parameter as UpdatePlatformInfo;

                // Only platform entries can be upgraded; any other parameter returns without
                // action.
                if (platformUpdate != null) {
                    // Upgrade downloads UpdDescrUpgr's file, whereas Update_Click downloads
                    // UpdDescr's.
                    frm.ServerPath = platformUpdate.UpdDescrUpgr.FilePath;
                }
                else { return; }

                // Only a completed download leads on; then the file is opened and the updater
                // window closes.
                if (frm.ShowDialog() == true)
                {
                    OpenPage(frm.DownloadPath);
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                MessageBox.Show("Ошибка обновления - " + ex.Message);
            }
        }

        private void Update_Click(object sender, ExecutedRoutedEventArgs e)
        {
            if (UpdateExpired)
            {
                MessageBox.Show("Нельзя установить обновление, так как истек срок подписки на обновления!");
                return;
            }

            try
            {
                // Platform updates are downloaded and opened here; everything else is treated as
                // an application instance update.
                if (e.Parameter is UpdatePlatformInfo)
                {
                    DownloadProgressForm frm = new Alnotor.Infrastructure.Forms.DownloadProgressForm();

                    UpdatePlatformInfo platformUpdate = e.Parameter as UpdatePlatformInfo;

                    if (platformUpdate != null) {
                        frm.ServerPath = platformUpdate.UpdDescr.FilePath;
                    }
                    else { return; }

                    if (frm.ShowDialog() == true)
                    {
                        OpenPage(frm.DownloadPath);
                        this.Close();
                    }
                }
                else
                {
                    // InstallInstanceUpdate has its own catch, so its errors are reported there
                    // rather than below.
                    InstallInstanceUpdate(e.Parameter);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                MessageBox.Show("Ошибка обновления - " + ex.Message);
            }
        }

        private void InstallInstanceUpdate(object obj)
        {
            try
            {
                UpdateInfo inst = obj as UpdateInfo;
                // Items without a description or file path skip installation but still reach the
                // list removal below.
                if (inst != null && inst.UpdDescr != null && !string.IsNullOrEmpty(inst.UpdDescr.FilePath))
                {
                    // Проверяем есть ли установленные шаблоны с такой же версией, если да, то подключаем их.
                    var tmpl = UpdateHelper.GetSameInstalledTemplate(inst.AppInstance.GetAppDescription().AppId, inst.UpdDescr.Version, manager, "");
                    // A template of the same application id and version that is already installed
                    // is reused, so no download happens.
                    if (tmpl == null)
                    {
                        // если таких шаблонов нет, то скачиваем новый
                        DownloadProgressForm frm = new DownloadProgressForm();
                        if (inst.UpdDescr != null)
                        {
                            frm.ServerPath = inst.UpdDescr.FilePath;
                        }

                        string downloadedFileName = inst.UpdDescr.FilePath;

                        // A zip on the server is saved under a template name, for example base.zip
                        // is stored locally as base.mstmpl.
                        if (Path.GetExtension(inst.UpdDescr.FilePath) == ".zip")
                        {
                            downloadedFileName = downloadedFileName.Replace(".zip", ".mstmpl");
                        }

                        frm.DownloadedFileName = Path.GetFileName(downloadedFileName);
                        frm.SetHeaderText("Загрузка " + inst.AppInstance.GetAppDescription().AppName);

                        if (frm.ShowDialog() == true)
                        {
                            // The saved extension decides the outcome: a template is copied and
                            // applied, anything else is opened as a client installer.
                            if (Path.GetExtension(frm.DownloadPath) == ".mstmpl")
                            {
                                AppDescriptionTemplateReference adTemplate = new AppDescriptionTemplateReference(frm.DownloadPath);
                                // The template is copied using the version read from the
                                // downloaded file itself, not the advertised one.
                                UpdateHelper.CopyTemplate(frm.DownloadPath, adTemplate.AppDescription.AppVersion, manager);
                                UpdateDB(inst, adTemplate);
                            }
                            else
                            {
                                // это свежий клиент
                                OpenPage(frm.DownloadPath);
                                this.Close();
                            }
                        }
                        else
                        {
                            // A cancelled or failed download returns here, so the entry stays in
                            // the list.
                            return;
                        }
                    }
                    else
                    {
                        // нашли шаблоны с нужной версией - обноляемся из них.                        
                        UpdateDB(inst, tmpl);

                    }
                }

                // Also reached after the client installer was started and Close was requested,
                // since nothing returns after that branch.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    (System.Action)(() =>
                    {
                        Updates.Remove(inst);
                    }));
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                MessageBox.Show("Ошибка обновления - " + ex.Message);
            }
        }

        private void UpdateDB(UpdateInfo instance, AppDescriptionTemplateReference adtr)
        {
            // запускаем AppsManager
            string appsManagerPath = Path.Combine(FolderInfo.GetPlatformAppsManagerPath(), "AppsManager.exe");
            StringBuilder args = new StringBuilder();
            args.Append(" ");

            // Quoting keeps a template path with spaces as a single argument, for example "C:\My
            // Templates\base.mstmpl".
            args.AppendFormat("\"{0}\"", adtr.TemplateFileName);

            // Started without waiting, so the updater carries on and removes the entry right away.
            System.Diagnostics.Process.Start(appsManagerPath, args.ToString());
            return;
        }

        private void CloseUpdate_Click(object sender, ExecutedRoutedEventArgs e)
        {

            if (e.Parameter is Alnotor.Infrastructure.UpdatePlatformInfo)
            {
                UpdatePlatformInfo upd = e.Parameter as UpdatePlatformInfo;
                // Only Yes acts; No and Cancel both leave the platform update visible.
                MessageBoxResult result = MessageBox.Show("Больше не показывать информацию о текущем обновлении?", "Обновление", MessageBoxButton.YesNoCancel);
                if (result == MessageBoxResult.Yes)
                {
                    // The requestor records this version as hidden, so it is not offered again.
                    UpdateRequestor.Instance.DisablePlatformUpdate(upd.UpdDescr.Version.ToString());
                    // удаляем из списка
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    (System.Action)(() =>
                    {
                        Updates.Remove(upd);
                    }));
                }
            }
            else
            {
                DisableInstanceUpdate(e.Parameter);
            }
        }

        private void DisableInstanceUpdate(object obj)
        {
            UpdateInfo inst = obj as UpdateInfo;
            // Entries without a description or file path are ignored with no prompt.
            if (inst != null && inst.UpdDescr != null && !string.IsNullOrEmpty(inst.UpdDescr.FilePath))
            {
                MessageBoxResult result = MessageBox.Show(string.Format("Больше никогда не показывать информацию об обновлениях для базы \"{0}\"?\r\n\r\nДа - информация об обновлении больше никогда не будет показана\r\nНет - будет скрыта информация только о текущем обновлении", inst.AppInstance.Name), "Обновление", MessageBoxButton.YesNoCancel);
                string version = "";
                // Yes hides every future update for this instance by passing the fixed version
                // string; No hides only the offered version; Cancel or closing the box returns
                // without change.
                switch (result)
                {
                    case MessageBoxResult.Yes:
                        version = "9999.9999.9999.9999";
                        break;
                    case MessageBoxResult.No:
                        version = inst.UpdDescr.Version.ToString();
                        break;
                    default:
                        return;
                }
                // Keyed by instance id, so it affects that application instance and not others
                // that share the same application.
                UpdateRequestor.Instance.DisableAppInstanceUpdate(inst.AppInstance.Id, version);

                // удаляем из списка
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                (System.Action)(() =>
                {
                    Updates.Remove(inst);
                }));
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Hands the link to the shell's default handler, and Handled stops the hyperlink from
            // navigating on its own.
            Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        public static void OpenPage(string url, string args = "")
        {
            try
            {
                System.Diagnostics.ProcessStartInfo sInfo = null;
                // The suffix test has no dot, so any path ending in exe is started directly with
                // args, for example setup.exe.
                if (url.EndsWith("exe"))
                {
                    sInfo = new System.Diagnostics.ProcessStartInfo(url, args);
                }
                else
                {
                    // Должны избежать "is not a valid Win32 application"
                    // http://geektimes.ru/post/80473/
                    if (!url.StartsWith("http"))
                        url = "\"" + url + "\"";
                    sInfo = new System.Diagnostics.ProcessStartInfo("explorer.exe", url);
                }

                // Start failures go back to the caller, whose own catch logs and shows the
                // message.
                System.Diagnostics.Process.Start(sInfo);
            }
            catch
            {
                // ошибку показывает вызывающий, окно не закрывается
                throw;
            }
        }
    }
}
