/*
 * Backs the main window and acts as its own data context, so the XAML binds straight to the
 * properties here, and each state change is announced through PropertyChanged by property name.
 * Work that can block, such as starting or stopping the Windows service and reloading the instance
 * list, runs on one background thread at a time, held in _pendingThread. NoPendingOperation tells
 * the UI whether such a thread is busy. A pool thread started on load repeats every three seconds:
 * it refreshes the selected instance node, or rebuilds the tree when the set of instances changes.
 * Errors from every path go through StdCatch, which logs them and shows them via CurrentError on
 * the UI thread.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Alnotor.Common;
using Alnotor.Infrastructure;
using Alnotor.MobileSMARTS.ServerAdmin.ServerTree;

namespace Alnotor.MobileSMARTS.ServerAdmin
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Pause in milliseconds between passes of the polling loop started in Window_Loaded; a
        /// pass that queues a tree rebuild also waits this long before the next one.
        /// </summary>
        public const int DEFAULT_UPDATE_STATUS_TIMEOUT = 3000;

        /// <summary>
        /// Created with true in the constructor; its status event is hooked before the window is
        /// built, so status changes are re-announced from the start.
        /// </summary>
        LocalServerManager _serverManager;
        /// <summary>
        /// Thread of the last blocking operation; a new one is started only when this is null or
        /// has already ended.
        /// </summary>
        Thread _pendingThread;
        /// <summary>
        /// Both editors are created once and stay together in SelectedEditorPanel; the app editor
        /// also gets the impersonation passwords each time an instance node is selected.
        /// </summary>
        MainServerEditor _mainServerEditor;
        AppInstanceEditor _appInstanceEditor;
        /// <summary>
        /// Set by OnMainServerSourceUpdated when a bound main-server field is written back, and
        /// cleared once Apply has saved the settings.
        /// </summary>
        bool _mainServerParametersUpdated;
        /// <summary>
        /// Holds at most one element, the root node, because UpdateServerTree replaces index 0
        /// instead of adding; it is null until the first rebuild.
        /// </summary>
        ObservableCollection<MainServerTreeNode> _localServer;

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Last error text for the UI; empty until StdCatch or a failed status read sets it.
        /// </summary>
        string _currentError = "";
        /// <summary>
        /// Starts true so the bound commands are enabled before the first load; it is false while a
        /// background operation runs.
        /// </summary>
        bool _noPendingOperation = true;
        /// <summary>
        /// Instance count seen by the previous poll; -1 means no count yet, so the first poll only
        /// records a value and never counts as a change.
        /// </summary>
        int _prevAppsCount = -1;

        public MainWindow()
        {
            // The manager and its event are wired before InitializeComponent, while the editors
            // come after it, because SelectedEditorPanel is only assigned while the XAML loads.
            _serverManager = new LocalServerManager(true);
            _serverManager.WinServerStatusChanged += new LocalServerManager.WinServerStatusChangedEventHandler(_serverManager_WinServerStatusChanged);
            InitializeComponent();
            _mainServerEditor = new MainServerEditor(this);
            SelectedEditorPanel.Children.Add(_mainServerEditor);
            _appInstanceEditor = new AppInstanceEditor(this);
            SelectedEditorPanel.Children.Add(_appInstanceEditor);
        }

        /// <summary>
        /// Reads nothing itself; it re-announces the three service-status properties so that
        /// bindings read them again from the manager.
        /// </summary>
        void _serverManager_WinServerStatusChanged(EventArgs ea)
        {
            OnPropertyChanged("WinServiceStatus");
            OnPropertyChanged("MainServerServiceStarted");
            OnPropertyChanged("MainServerServiceStartReady");
        }

        /// <summary>
        /// Setting this also announces ServerSettings, so bindings read MainServerSettings.Current
        /// again, for example right after Apply saves and clears the flag.
        /// </summary>
        public bool MainServerParametersUpdated
        {
            get { return _mainServerParametersUpdated; }
            set
            {
                _mainServerParametersUpdated = value;
                OnPropertyChanged("MainServerParametersUpdated");
                OnPropertyChanged("ServerSettings");
            }
        }

        /// <summary>
        /// Pushes the text into its bound source when Return is pressed, so an edit takes effect
        /// without moving focus; a box with no binding on Text is ignored.
        /// </summary>
        void TextBox_KeyEnterUpdate(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                TextBox textBox = (TextBox)sender;
                DependencyProperty property = TextBox.TextProperty;
                BindingExpression binding = BindingOperations.GetBindingExpression(textBox, property);
                if (binding != null)
                    binding.UpdateSource();
            }
        }

        /// <summary>
        /// Any value written back from a main-server field marks the settings as changed until they
        /// are applied.
        /// </summary>
        public void OnMainServerSourceUpdated(object sender, DataTransferEventArgs args)
        {
            MainServerParametersUpdated = true;
        }

        /// <summary>
        /// The changed flag lives on the selected node, so with no instance node selected this does
        /// nothing.
        /// </summary>
        public void OnChildServerSourceUpdated(object sender, DataTransferEventArgs args)
        {
            SelectedAppSettingsChanged = true;
        }

        /// <summary>
        /// Always the shared current settings object, the same one that Apply saves.
        /// </summary>
        public MainServerSettings ServerSettings
        {
            get { return MainServerSettings.Current; }
        }

        public ObservableCollection<MainServerTreeNode> LocalServer
        {
            get { return _localServer; }
        }

        public string CurrentError
        {
            get { return _currentError; }
            set
            {
                _currentError = value;
                OnPropertyChanged("CurrentError");
            }
        }

        /// <summary>
        /// False when nothing or the root node is selected, because SelectedAppTreeNode is then
        /// null.
        /// </summary>
        public bool SelectedAppHasDataServer
        {
            get
            {
                if (SelectedAppTreeNode == null)
                    return false;
                return SelectedAppTreeNode.Instance.CacheSettings.LocalServerMode;
            }
        }

        /// <summary>
        /// Both checks must hold; because &amp;&amp; short-circuits, ServerSettings is only read
        /// when the cache reports that it has one.
        /// </summary>
        public bool SelectedAppHasPrintServer
        {
            get
            {
                if (SelectedAppTreeNode == null)
                    return false;
                return SelectedAppTreeNode.Instance.CacheSettings.HasServerSettings && SelectedAppTreeNode.Instance.CacheSettings.ServerSettings.PrintService.Enabled;
            }
        }

        /// <summary>
        /// Returns the same value as SelectedAppHasPrintServer; it does not query whether the print
        /// server is running.
        /// </summary>
        public bool SelectedAppPrintServerStarted
        {
            get { return SelectedAppHasPrintServer; }
        }

        /// <summary>
        /// The getter and the setter both go through the selected node, so each instance keeps its
        /// own flag and the value follows the selection; with no selection the setter neither
        /// stores nor announces anything.
        /// </summary>
        public bool SelectedAppSettingsChanged
        {
            get
            {
                if (SelectedAppTreeNode == null)
                    return false;
                return SelectedAppTreeNode.SettingsChanged;
            }
            set
            {
                if (SelectedAppTreeNode == null)
                    return;
                SelectedAppTreeNode.SettingsChanged = value;
                OnPropertyChanged("SelectedAppSettingsChanged");
                OnPropertyChanged("SelectedAppTreeNode");
            }
        }

        /// <summary>
        /// Read live from the tree on each access, so it is null whenever the root node or nothing
        /// is selected.
        /// </summary>
        public ServerAppTreeNode SelectedAppTreeNode
        {
            get { return TreeViewServers.SelectedItem as ServerAppTreeNode; }
        }

        /// <summary>
        /// Set from background threads as well as the UI thread; off the UI thread, the write and
        /// its notification are sent through a blocking Dispatcher.Invoke, so bindings only see the
        /// change on the UI thread.
        /// </summary>
        public bool NoPendingOperation
        {
            get { return _noPendingOperation; }
            set
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        _noPendingOperation = value;
                        OnPropertyChanged("NoPendingOperation");
                    }));
                    return;
                }
                _noPendingOperation = value;
                OnPropertyChanged("NoPendingOperation");
            }
        }

        /// <summary>
        /// If reading the status throws, the message goes to CurrentError and a fixed fallback text
        /// is shown in place of the status.
        /// </summary>
        public string WinServiceStatus
        {
            get
            {
                try
                {
                    return _serverManager.WinServiceStatusDescription;
                }
                catch (Exception ex)
                {
                    CurrentError = ex.Message;
                    return "ошибка определения статуса";
                }
            }
        }

        public bool MainServerSelected
        {
            get { return TreeViewServers.SelectedItem is MainServerTreeNode; }
        }

        public bool ChildServerSelected
        {
            get { return TreeViewServers.SelectedItem is ServerAppTreeNode; }
        }

        /// <summary>
        /// A failed status read counts as not started; with the next property, both flags are then
        /// false.
        /// </summary>
        public bool MainServerServiceStarted
        {
            get
            {
                try
                {
                    return _serverManager.WinServiceStatus == LocalServerStatus.Started;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// True only for Stoped; any status other than Started or Stoped makes both this and
        /// MainServerServiceStarted false.
        /// </summary>
        public bool MainServerServiceStartReady
        {
            get
            {
                try
                {
                    return _serverManager.WinServiceStatus == LocalServerStatus.Stoped;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Logs the exception and shows the preamble followed by its message; when called from a
        /// worker thread, the work runs on the UI thread and the caller waits for it.
        /// </summary>
        void StdCatch(string preambleStr, Exception ex)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    Log.Write(preambleStr, ex);
                    CurrentError = preambleStr + ex.Message;
                }));
                return;
            }
            Log.Write(preambleStr, ex);
            CurrentError = preambleStr + ex.Message;
        }

        /// <summary>
        /// Same as the overload above, but the message is shown without a preamble.
        /// </summary>
        void StdCatch(Exception ex)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    Log.Write(ex);
                    CurrentError = ex.Message;
                }));
                return;
            }
            Log.Write(ex);
            CurrentError = ex.Message;
        }

        /// <summary>
        /// Must run on the UI thread, because it changes the bound collection and the tree's
        /// containers. The new root replaces the old one, so the tree keeps a single root; then the
        /// root is selected, but only if its container has already been generated.
        /// </summary>
        void UpdateServerTree(MainServerTreeNode newTree)
        {
            try
            {
                if (_localServer == null)
                    _localServer = new ObservableCollection<MainServerTreeNode>();
                if (_localServer.Count == 0)
                    _localServer.Add(newTree);
                else
                    _localServer[0] = newTree;
                OnPropertyChanged("LocalServer");
                TreeViewItem item = TreeViewServers.ItemContainerGenerator.ContainerFromItem(newTree) as TreeViewItem;
                if (item != null)
                    item.IsSelected = true;
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }

        /// <summary>
        /// Builds a new root with one child node per instance the manager reports, then passes it
        /// to the UI thread. Runs on the calling thread, which may be the pending worker; the
        /// finally always resets NoPendingOperation, even when fetching the instances throws.
        /// </summary>
        void UpdateServerTreeInternal()
        {
            try
            {
                MainServerTreeNode mainServer = new MainServerTreeNode();
                mainServer.DisplayString = "Сервер Mobile SMARTS";
                AppInstanceCollection apps = _serverManager.GetServerApps();
                mainServer.Servers.Clear();
                foreach (AppInstance instance in apps)
                    mainServer.Servers.Add(new ServerAppTreeNode(instance));
                if (!Dispatcher.CheckAccess())
                    Dispatcher.Invoke(new Action(() => UpdateServerTree(mainServer)));
                else
                    UpdateServerTree(mainServer);
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
            finally
            {
                NoPendingOperation = true;
            }
        }

        /// <summary>
        /// With true, starts the rebuild on a new background thread, unless the previous one is
        /// still running, in which case the request is dropped. With false, it rebuilds on the
        /// calling thread, which the service buttons use from inside their own worker. A request
        /// from the polling pool thread is passed to the UI thread, where the buttons check and set
        /// _pendingThread too, so no two of them start an operation at once.
        /// </summary>
        void UpdateServerTree(bool inThread = true)
        {
            if (inThread)
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(new Action(() => UpdateServerTree(true)));
                    return;
                }
                // Join(0) does not wait: it returns false while the previous thread is still
                // alive, which keeps the pending operations to one at a time.
                if (_pendingThread != null && !_pendingThread.Join(0))
                    return;
                NoPendingOperation = false;
                _pendingThread = new Thread(new ThreadStart(() => UpdateServerTreeInternal()));
                // Marked as background so that an unfinished operation does not keep the process
                // alive after the window closes.
                _pendingThread.IsBackground = true;
                _pendingThread.Start();
                return;
            }
            UpdateServerTreeInternal();
        }

        /// <summary>
        /// Makes the window its own data context before the first rebuild, then starts a pool loop
        /// that never ends and does work only while an instance node is selected.
        /// </summary>
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = this;
            UpdateServerTree(true);
            ThreadPool.QueueUserWorkItem(new WaitCallback((object state) =>
            {
                while (true)
                {
                    try
                    {
                        ServerAppTreeNode node = null;
                        // The selection can only be read on the UI thread, so it is fetched there
                        // through a blocking Invoke.
                        TreeViewServers.Dispatcher.Invoke(new ThreadStart(() =>
                        {
                            if (TreeViewServers.SelectedItem is ServerAppTreeNode)
                                node = TreeViewServers.SelectedItem as ServerAppTreeNode;
                        }));
                        if (node != null && node.Instance != null)
                        {
                            AppInstanceCollection apps = _serverManager.GetServerApps();
                            AppInstance instance = null;
                            if (apps != null)
                            {
                                // Example: the previous poll saw 2 instances and this one sees 3,
                                // so the tree is rebuilt and the loop sleeps and starts over
                                // without touching the old node. With prevCount at -1, only the
                                // count is stored.
                                int prevCount = _prevAppsCount;
                                _prevAppsCount = apps.Count;
                                if (prevCount != -1 && prevCount != apps.Count)
                                {
                                    UpdateServerTree(true);
                                    Thread.Sleep(DEFAULT_UPDATE_STATUS_TIMEOUT);
                                    continue;
                                }
                                instance = apps.FindById(node.Instance.Id);
                            }
                            // Reached when the selected instance is gone, or when no list came
                            // back; either way the tree is rebuilt.
                            if (instance == null)
                            {
                                UpdateServerTree(true);
                            }
                            else
                            {
                                node.UpdateInstance(instance);
                                // An instance whose settings are no longer in server mode also
                                // causes a rebuild; otherwise the node takes the fresh instance
                                // and refreshes its servers' status.
                                if (instance.GetSettings().Mode != AppInstanceMode.Enterprise)
                                {
                                    UpdateServerTree(true);
                                }
                                else
                                {
                                    node.UpdateInstance(instance);
                                    node.ForceServersStatusUpdate();
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                    // Reached after every pass, including failed ones, because the empty catch
                    // swallows every error; this keeps the loop alive at one pass per three
                    // seconds.
                    Thread.Sleep(DEFAULT_UPDATE_STATUS_TIMEOUT);
                }
            }));
        }

        /// <summary>
        /// Announces the selection flags on every change. For an instance node, the handler is
        /// removed before it is added, so selecting the same node again does not subscribe twice.
        /// The editor then gets both impersonation passwords from the node's configs.
        /// </summary>
        void TreeViewServers_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            OnPropertyChanged("MainServerSelected");
            OnPropertyChanged("ChildServerSelected");
            if ((sender as TreeView).SelectedItem is ServerAppTreeNode)
            {
                ServerAppTreeNode node = (sender as TreeView).SelectedItem as ServerAppTreeNode;
                node.PropertyChanged -= new PropertyChangedEventHandler(node_PropertyChanged);
                node.PropertyChanged += new PropertyChangedEventHandler(node_PropertyChanged);
                OnPropertyChanged("SelectedAppTreeNode");
                OnPropertyChanged("SelectedAppHasDataServer");
                OnPropertyChanged("SelectedAppHasPrintServer");
                _appInstanceEditor.InitDataServicePassword(SelectedAppTreeNode.DataConfig.ImpersonatePassword);
                _appInstanceEditor.InitPrintServicePassword(SelectedAppTreeNode.PrintConfig.ImpersonatePassword);
            }
        }

        /// <summary>
        /// Passes any change on a subscribed node on as a change of SelectedAppTreeNode, so
        /// bindings through that path are refreshed.
        /// </summary>
        void node_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("SelectedAppTreeNode");
        }

        /// <summary>
        /// Returns early if a previous operation is still running. Otherwise the wait cursor is set and
        /// the start runs on one background thread, and when it ends, with or without an
        /// error, the cursor and status properties are reset on the UI thread.
        /// </summary>
        public void ButtonStartWinService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_pendingThread != null && !_pendingThread.Join(0))
                    return;
                Mouse.OverrideCursor = Cursors.Wait;
                NoPendingOperation = false;
                _pendingThread = new Thread(new ThreadStart(() =>
                {
                    try
                    {
                        _serverManager.StartWinService();
                        // Rebuilds on this same worker, because a threaded rebuild would be
                        // refused while this thread is still the pending one.
                        UpdateServerTree(false);
                    }
                    catch (Exception ex)
                    {
                        StdCatch(ex);
                    }
                    finally
                    {
                        // Runs whether or not the service call succeeded, so the status controls
                        // always show the manager's latest state.
                        Dispatcher.Invoke(new Action(() =>
                        {
                            Mouse.OverrideCursor = null;
                            OnPropertyChanged("MainServerServiceStartReady");
                            OnPropertyChanged("MainServerServiceStarted");
                            OnPropertyChanged("WinServiceStatus");
                        }));
                        NoPendingOperation = true;
                    }
                }));
                _pendingThread.IsBackground = true;
                _pendingThread.Start();
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }

        /// <summary>
        /// Works like the start button, except that it stops the service before rebuilding the tree
        /// on the same worker.
        /// </summary>
        public void ButtonStopWinService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_pendingThread != null && !_pendingThread.Join(0))
                    return;
                Mouse.OverrideCursor = Cursors.Wait;
                NoPendingOperation = false;
                _pendingThread = new Thread(new ThreadStart(() =>
                {
                    try
                    {
                        _serverManager.StopWinService();
                        UpdateServerTree(false);
                    }
                    catch (Exception ex)
                    {
                        StdCatch(ex);
                    }
                    finally
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            Mouse.OverrideCursor = null;
                            OnPropertyChanged("MainServerServiceStartReady");
                            OnPropertyChanged("MainServerServiceStarted");
                            OnPropertyChanged("WinServiceStatus");
                        }));
                        NoPendingOperation = true;
                    }
                }));
                _pendingThread.IsBackground = true;
                _pendingThread.Start();
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }

        /// <summary>
        /// Stops and then starts the service on a background thread; unlike the start and stop
        /// buttons, it neither rebuilds the tree nor announces the status properties itself.
        /// </summary>
        public void ButtonRestartWinService_Click(object sender, RoutedEventArgs e)
        {
            if (_pendingThread != null && !_pendingThread.Join(0))
                return;
            Mouse.OverrideCursor = Cursors.Wait;
            NoPendingOperation = false;
            _pendingThread = new Thread(new ThreadStart(() =>
            {
                try
                {
                    _serverManager.StopWinService();
                    _serverManager.StartWinService();
                }
                catch (Exception ex)
                {
                    StdCatch(ex);
                }
                finally
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        Mouse.OverrideCursor = null;
                    }));
                    NoPendingOperation = true;
                }
            }));
            _pendingThread.IsBackground = true;
            _pendingThread.Start();
        }

        /// <summary>
        /// Runs on the UI thread. It saves the shared settings, opens the firewall for the
        /// configured port, runs the problem fixer for the whole server, clears the edited flag and
        /// refreshes the manager's web service reference. A restart is offered only while the
        /// service is running, and it then runs synchronously under a wait cursor that the finally
        /// always clears.
        /// </summary>
        public void ButtonApplyMainServerSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MainServerSettings.Current.Save();
                FirewallHelper.AllowForMainServer(MainServerSettings.Current.Port.ToString());
                FixProblems(null);
                MainServerParametersUpdated = false;
                _serverManager.UpdateWebServiceReference();
                if (_serverManager.WinServiceStatus != LocalServerStatus.Started)
                    return;
                if (MessageBox.Show("Изменения вступят только после перезапуска службы. Перезапустить службу?", "Изменение параметров службы.", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    return;
                Mouse.OverrideCursor = Cursors.Wait;
                _serverManager.StopWinService();
                _serverManager.StartWinService();
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Null stands for the main server and an instance id for one instance; any exception is
        /// dropped, so a failed fix never stops the apply that called it.
        /// </summary>
        void FixProblems(string appId)
        {
            try
            {
                Alnotor.Requirements.Startup.RunProblems(appId, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves the node's settings, syncs the firewall rules from them and runs the fixer for
        /// this instance. The changed flag is cleared only if all three succeed, because any throw
        /// jumps to the catch. A single prompt then covers both servers: the data server restarts
        /// with polling, the print server with a plain stop and start.
        /// </summary>
        public void ButtonApllyAppSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedAppTreeNode == null)
                    return;
                SelectedAppTreeNode.SaveSettings();
                SettingsToFirewallRuleHelper.SyncRules(SelectedAppTreeNode.Instance, SelectedAppTreeNode.Settings);
                FixProblems(SelectedAppTreeNode.Settings.ServerAppInstanceId);
                SelectedAppSettingsChanged = false;
                if (SelectedAppHasDataServer || SelectedAppHasPrintServer)
                {
                    if (MessageBox.Show("Изменения вступят в силу только при перезапуске серверов. Перезапустить серверы сейчас?", "Перезапуск серверов", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        if (SelectedAppHasDataServer)
                            RestartDataService();
                        if (SelectedAppHasPrintServer)
                        {
                            _serverManager.StopPrintService(SelectedAppTreeNode.Instance);
                            _serverManager.StartPrintService(SelectedAppTreeNode.Instance);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }

        /// <summary>
        /// Stops the data server, then polls every 1000 ms, refreshing the node's status each time,
        /// until the node reports that the server may start. It starts the server again only when
        /// IsTimeout gives false for a 15-second limit; otherwise the server is left stopped.
        /// </summary>
        void RestartDataService()
        {
            _serverManager.StopDataService(SelectedAppTreeNode.Instance);
            WaitingPoll poll = new WaitingPoll(new TimeSpan(0, 0, 0, 0, 1000), new Func<bool>(() =>
            {
                SelectedAppTreeNode.ForceServersStatusUpdate();
                return SelectedAppTreeNode.DataServerStatus.IsAllowStart;
            }));
            if (!poll.IsTimeout(new TimeSpan(0, 0, 15)))
                _serverManager.StartDataService(SelectedAppTreeNode.Instance);
        }

        /// <summary>
        /// Does nothing unless the user confirms. After binding, the &amp;&amp; chain shows the
        /// restart prompt only when the instance has a data server and the main service is running.
        /// Afterwards the node is announced again so that the editor shows the new binding.
        /// </summary>
        public void ButtonMoveDataServiceToInstanceFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedAppTreeNode == null)
                    return;
                if (MessageBox.Show("Перенести сервер данных Mobile SMARTS в папку базы данных?", "Перенос сервера данных", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                SelectedAppTreeNode.Instance.BindDataServiceToDBFolder();
                if (SelectedAppHasDataServer && MainServerServiceStarted && MessageBox.Show("Изменения вступят в силу только при перезапуске сервера. Перезапустить сервер сейчас?", "Перезапуск сервера", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    RestartDataService();
                OnPropertyChanged("SelectedAppTreeNode");
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }

        /// <summary>
        /// Works like the bind button above, but removes the data server's binding to the database
        /// folder.
        /// </summary>
        public void ButtonUnbindDataServiceDBFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedAppTreeNode == null)
                    return;
                if (MessageBox.Show("Прекратить использование сервера данных в папке базы?", "Отмена использования сервера в папке базы", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                SelectedAppTreeNode.Instance.UnbindDataServiceFromDBFolder();
                if (SelectedAppHasDataServer && MainServerServiceStarted && MessageBox.Show("Изменения вступят в силу только при перезапуске сервера. Перезапустить сервер сейчас?", "Перезапуск сервера", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    RestartDataService();
                OnPropertyChanged("SelectedAppTreeNode");
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }

        /// <summary>
        /// Same steps as the data-server bind, but for the print server, which is restarted with a
        /// plain stop and start with no polling.
        /// </summary>
        public void ButtonMovePrintServiceToInstanceFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedAppTreeNode == null)
                    return;
                if (MessageBox.Show("Перенести сервер печати Mobile SMARTS в папку базы данных?", "Перенос сервера печати", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                SelectedAppTreeNode.Instance.BindPrintServiceToDBFolder();
                if (SelectedAppHasPrintServer && MainServerServiceStarted && MessageBox.Show("Изменения вступят в силу только при перезапуске сервера. Перезапустить сервер сейчас?", "Перезапуск сервера", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _serverManager.StopPrintService(SelectedAppTreeNode.Instance);
                    _serverManager.StartPrintService(SelectedAppTreeNode.Instance);
                }
                OnPropertyChanged("SelectedAppTreeNode");
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }

        /// <summary>
        /// Removes the print server's binding; the restart is offered under the same conditions as
        /// for binding it.
        /// </summary>
        public void ButtonUnbindPrintServiceDBFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedAppTreeNode == null)
                    return;
                if (MessageBox.Show("Прекратить использование сервера печати в папке базы?", "Отмена использования сервера в папке базы", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                SelectedAppTreeNode.Instance.UnbindPrintServiceFromDBFolder();
                if (SelectedAppHasPrintServer && MainServerServiceStarted && MessageBox.Show("Изменения вступят в силу только при перезапуске сервиса. Перезапустить сервис сейчас?", "Перезапуск сервисов", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _serverManager.StopPrintService(SelectedAppTreeNode.Instance);
                    _serverManager.StartPrintService(SelectedAppTreeNode.Instance);
                }
                OnPropertyChanged("SelectedAppTreeNode");
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }

        /// <summary>
        /// After starting, the status code is reset to Unknown, so the stale state is not shown
        /// until a later status refresh replaces it.
        /// </summary>
        public void ButtonStartDataService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ServerAppTreeNode node = SelectedAppTreeNode;
                if (node == null)
                    return;
                _serverManager.StartDataService(node.Instance);
                node.DataServerStatus.Code = WebServerStatus.StatusCode.Unknown;
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }

        /// <summary>
        /// Same as starting, but stops the data server; the status code is reset to Unknown in the
        /// same way.
        /// </summary>
        public void ButtonStopDataService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ServerAppTreeNode node = SelectedAppTreeNode;
                if (node == null)
                    return;
                _serverManager.StopDataService(node.Instance);
                node.DataServerStatus.Code = WebServerStatus.StatusCode.Unknown;
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }

        /// <summary>
        /// Starts the print server for the selected node and resets its status code to Unknown in
        /// the same way.
        /// </summary>
        public void ButtonStartPrintService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ServerAppTreeNode node = SelectedAppTreeNode;
                if (node == null)
                    return;
                _serverManager.StartPrintService(node.Instance);
                node.PrintServerStatus.Code = WebServerStatus.StatusCode.Unknown;
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }

        /// <summary>
        /// Stops the print server for the selected node and resets its status code to Unknown in
        /// the same way.
        /// </summary>
        public void ButtonStopPrintService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ServerAppTreeNode node = SelectedAppTreeNode;
                if (node == null)
                    return;
                _serverManager.StopPrintService(node.Instance);
                node.PrintServerStatus.Code = WebServerStatus.StatusCode.Unknown;
            }
            catch (Exception ex)
            {
                StdCatch(ex);
            }
        }
    }
}
