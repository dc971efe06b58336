/*
 * Shows details of an available version next to the installed one, binds its XAML to itself and
 * closes itself when it loses focus. VersionInfo raises a change notification so the binding
 * refreshes. CurrentVersion uses CurrentVersionInstance when it is set and otherwise asks
 * PlatformComponents for the installed version. OnClosing sets the closing flag, which stops the
 * Deactivated handler from calling Close again on a window that is already closing.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace Alnotor.Infrastructure.Forms {
    /// <summary>
    /// Логика взаимодействия для ShowDescriptionWindow.xaml
    /// </summary>
    public partial class ShowDescriptionWindow : Window, INotifyPropertyChanged {
        private bool closing;
        private CheckUpdate.SoftwareVersionDescription versionInfo;

        public ShowDescriptionWindow()
        {
            InitializeComponent();
            DataContext = this;
        }

        public CheckUpdate.SoftwareVersionDescription VersionInfo
        {
            get { return versionInfo; }
            set
            {
                versionInfo = value;
                OnPropertyChanged("VersionInfo");
            }
        }

        /// <summary>
        /// This property raises no change notification, so it must be set before the binding reads
        /// CurrentVersion.
        /// </summary>
        public string CurrentVersionInstance { get; set; }

        public string CurrentVersion
        {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(CurrentVersionInstance))
                    {
                        return CurrentVersionInstance;
                    }

                    return PlatformComponents.GetMsiPlatformVersion().ToString();
                }
                catch
                {
                    // Any exception, including one from the version lookup, yields fixed
                    // placeholder text so the binding still gets a string.
                    return "неопределено";
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            closing = true;
            base.OnClosing(e);
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // A closing window can also be deactivated, so without this check Close would be
            // called again during closing.
            if (!closing)
            {
                Close();
            }
        }
    }
}
