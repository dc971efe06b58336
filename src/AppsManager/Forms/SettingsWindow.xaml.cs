using System.Windows;

namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// Настройки базы: имя, комментарий и папка (DataContext - AppInstance), режим, сервер и порты (Settings).
    /// Без заданных Settings открываются настройки из папки базы.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            ModeSelectionAvaible = true;
            InitializeComponent();
        }

        public bool NewDBMode { get; set; }

        public AppDescription AppDescr { get; set; }

        public bool ModeSelectionAvaible { get; set; }

        public AppInstanceSettings Settings { get; set; }

        public void AllowEditFolder()
        {
            folderBox.IsReadOnly = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AppInstance instance = DataContext as AppInstance;
            if (Settings == null && instance != null)
                Settings = instance.GetSettings();
            settingsPanel.DataContext = Settings;
            modeBox.IsEnabled = ModeSelectionAvaible;
            if (AppDescr != null)
                appText.Text = (NewDBMode ? "Новая база: " : "") + AppDescr.GetDisplayString();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
