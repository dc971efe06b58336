/*
 * Panel of the admin window that edits the server settings of the application selected in
 * MainWindow. Both password boxes write straight into the selected node's data and print
 * configurations and raise MainWindow.SelectedAppSettingsChanged, while the Init methods fill them
 * without raising it. The start, stop, move and unbind buttons and the source-updated handler only
 * forward their events to MainWindow, which holds that logic and the selection. The log settings
 * button edits an XML file in the selected instance's folder.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml.Serialization;
using Alnotor.MobileSMARTS.ServerAdmin.ServerTree;

namespace Alnotor.MobileSMARTS.ServerAdmin
{
    /// <summary>
    /// Параметры серверов выбранной базы: порты, пароли учётной записи, запуск и размещение серверов.
    /// </summary>
    public partial class AppInstanceEditor : UserControl
    {
        /// <summary>Файл настроек журнала запросов сервера в папке базы.</summary>
        public const string LoggerSettingsFile = "LoggerDebugSettings.xml";

        /// <summary>
        /// Owner of the current selection and of every handler this panel forwards to.
        /// </summary>
        private readonly MainWindow _mainWnd;
        /// <summary>
        /// Set while a password is assigned from code, because that assignment also raises
        /// PasswordChanged. The handlers skip their work while it is true, so loading a node does
        /// not mark its settings as changed.
        /// </summary>
        private bool _initPassword;

        public AppInstanceEditor(MainWindow wnd)
        {
            _mainWnd = wnd;
            InitializeComponent();
        }

        public void InitDataServicePassword(string password)
        {
            _initPassword = true;
            // A null password is shown as an empty box.
            DataServicePassword.Password = password ?? "";
            _initPassword = false;
        }

        public void InitPrintServicePassword(string password)
        {
            _initPassword = true;
            PrintServicePassword.Password = password ?? "";
            _initPassword = false;
        }

        private void DataServicePassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Nothing is written when no application node is selected.
            if (_initPassword || _mainWnd.SelectedAppTreeNode == null)
                return;
            _mainWnd.SelectedAppTreeNode.DataConfig.ImpersonatePassword = DataServicePassword.Password;
            _mainWnd.SelectedAppSettingsChanged = true;
        }

        private void PrintServicePassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_initPassword || _mainWnd.SelectedAppTreeNode == null)
                return;
            _mainWnd.SelectedAppTreeNode.PrintConfig.ImpersonatePassword = PrintServicePassword.Password;
            _mainWnd.SelectedAppSettingsChanged = true;
        }

        private void OnChildServerSourceUpdated(object sender, DataTransferEventArgs args)
        {
            _mainWnd.OnChildServerSourceUpdated(sender, args);
        }

        private void ButtonApllyAppSettings_Click(object sender, RoutedEventArgs e)
        {
            _mainWnd.ButtonApllyAppSettings_Click(sender, e);
        }

        private void ButtonStartDataService_Click(object sender, RoutedEventArgs e)
        {
            _mainWnd.ButtonStartDataService_Click(sender, e);
        }

        private void ButtonStopDataService_Click(object sender, RoutedEventArgs e)
        {
            _mainWnd.ButtonStopDataService_Click(sender, e);
        }

        private void ButtonMoveDataServiceToInstanceFolder_Click(object sender, RoutedEventArgs e)
        {
            _mainWnd.ButtonMoveDataServiceToInstanceFolder_Click(sender, e);
        }

        private void ButtonUnbindDataServiceDBFolder_Click(object sender, RoutedEventArgs e)
        {
            _mainWnd.ButtonUnbindDataServiceDBFolder_Click(sender, e);
        }

        private void ButtonStartPrintService_Click(object sender, RoutedEventArgs e)
        {
            _mainWnd.ButtonStartPrintService_Click(sender, e);
        }

        private void ButtonStopPrintService_Click(object sender, RoutedEventArgs e)
        {
            _mainWnd.ButtonStopPrintService_Click(sender, e);
        }

        private void ButtonMovePrintServiceToInstanceFolder_Click(object sender, RoutedEventArgs e)
        {
            _mainWnd.ButtonMovePrintServiceToInstanceFolder_Click(sender, e);
        }

        private void ButtonUnbindPrintServiceDBFolder_Click(object sender, RoutedEventArgs e)
        {
            _mainWnd.ButtonUnbindPrintServiceDBFolder_Click(sender, e);
        }

        /// <summary>Настройки журнала запросов хранятся в папке базы; сервер базы читает их оттуда.</summary>
        private void ButtonLogSettings_Click(object sender, RoutedEventArgs e)
        {
            ServerAppTreeNode node = _mainWnd.SelectedAppTreeNode;
            if (node == null)
                return;
            // The file sits in the instance folder, so each instance keeps its own request log
            // settings.
            string path = Path.Combine(node.Instance.Folder, LoggerSettingsFile);
            var serializer = new XmlSerializer(typeof(LoggerDebugSettings));
            LogSettingsView view = new LogSettingsView(_mainWnd);
            // Setting Owner keeps the dialog above the main window while it is open.
            view.Owner = _mainWnd;
            // An existing file is deserialized; otherwise the dialog starts from default
            // LoggerDebugSettings.
            if (File.Exists(path))
                using (var reader = File.OpenRead(path))
                    view.Settings = (LoggerDebugSettings)serializer.Deserialize(reader);
            else
                view.Settings = new LoggerDebugSettings();
            // Cancel or close leaves the file untouched. Only after OK does File.Create overwrite
            // the previous content with the edited settings.
            if (view.ShowDialog() != true)
                return;
            using (var writer = File.Create(path))
                serializer.Serialize(writer, view.Settings);
        }
    }
}
