/*
 * Downloads one file into the user's temp folder and shows its progress in a window that reports
 * the outcome through DialogResult. Loading the window starts the download and stores the
 * destination in DownloadPath at once, before any bytes arrive. WebClient events then move the
 * progress bar and close the window when the download ends. The complited flag is set only after a
 * download that was neither cancelled nor failed, and OnClosing copies it into DialogResult, so a
 * ShowDialog caller gets true only for a finished file. ServerPath and DownloadedFileName must be
 * set before the window loads to change the source or the file name.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;

namespace Alnotor.Infrastructure.Forms {
    /// <summary>
    /// Логика взаимодействия для DownloadProgressForm.xaml
    /// </summary>
    public partial class DownloadProgressForm : Window {
        /// <summary>
        /// Default name, joined to the temp path to form the destination, so setting
        /// DownloadedFileName changes where the file is saved.
        /// </summary>
        private string _downloadedFileName = "MobileSMARTS.msi";

        //webClient - для получения файлов из нета
        private WebClient _wc = new WebClient();

        /// <summary>
        /// Becomes true only inside the completion handler, and OnClosing reads it.
        /// </summary>
        bool complited = false;

        public DownloadProgressForm()
        {
            InitializeComponent();
            this.Loaded += DownloadProgressForm_Loaded;
        }

        private void DownloadProgressForm_Loaded(object sender, RoutedEventArgs e)
        {
            // The download runs asynchronously, so DownloadPath can name a file that is still
            // incomplete or absent until the window closes with a true result.
            DownloadPath = StartDownloadMSPlatform();
        }

        public string DownloadPath { get; set; }

        //отмена - закрываем окно
        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            // After cancellation the completion event reports Cancelled, which leaves complited
            // false, so the dialog result is false.
            _wc.CancelAsync();
            _wc = null;
            this.Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // This assignment is how a ShowDialog caller learns the result; WPF throws if
            // DialogResult is set on a window that was not shown as a dialog.
            this.DialogResult = complited;
            base.OnClosing(e);
        }

        public string ServerPath { get; set; }

        public string DownloadedFileName
        {
            get { return _downloadedFileName; }
            set { _downloadedFileName = value; }
        }

        /// <summary>
        ///     Установка текста в заголовке
        /// </summary>
        /// <param name="header">заголовок</param>
        public void SetHeaderText(string header)
        {
            headerTb.Text = header;
        }

        /// <summary>
        /// Метод закачки файла в темп. расположение. Для платформы используется мсi-шник
        /// </summary>
        /// <returns>Путь к скачанному файлу</returns>
        protected virtual string StartDownloadMSPlatform()
        {
            string destFile = Path.Combine(Path.GetTempPath(), DownloadedFileName);

            // A null or empty ServerPath falls back to the fixed address below, which is written
            // back so the error handler can open it.
            if (string.IsNullOrEmpty(ServerPath))
            {
                ServerPath = "https://vendor.example/downloads/MobileSMARTS.msi";
            }

            _downloadFile(ServerPath, destFile, DownloadFileType.MobileSmartsPlatform);

            return destFile;
        }

        /// <summary>
        ///     Закачка файла из сети
        /// </summary>
        /// <param name="url">URL откуда брать</param>
        /// <param name="destFile">Полный путь, куда сохранить</param>
        protected virtual void _downloadFile(string url, string destFile, DownloadFileType fileType)
        {
            // The OR adds TLS 1.0 to 1.2 to the process-wide protocol set and keeps any protocols
            // already enabled, so every later request in the process is affected.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;

            // Each download gets its own client, and the handlers below are attached to it.
            _wc = new WebClient();
            _wc.Headers.Add("user-agent",
                            "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 5.1; Trident/4.0; .NET CLR 1.1.4322; .NET CLR 2.0.50727; .NET CLR 3.0.4506.2152; .NET CLR 3.5.30729)");
            _wc.DownloadFileCompleted += wc_DownloadFileCompleted;
            _wc.DownloadProgressChanged += wc_DownloadProgressChanged;

            // The value passed as user state comes back in both event argument types, and each
            // handler checks it before acting.
            _wc.DownloadFileAsync(new Uri(url), destFile, DownloadFileType.MobileSmartsPlatform);
        }

        /// <summary>
        ///     завершение закачки
        /// </summary>
        private void wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Only a real failure enters this branch; a cancelled download skips both this branch
            // and the success branch below.
            if (!e.Cancelled && e.Error != null)
            {
                MessageBox.Show("Ошибка при закачке файла - " + e.Error?.Message + "! Необходимо скачать вручную с сайта!");
                // Passing the URL to Process.Start hands it to the shell, which normally opens it
                // in the default browser so the user can fetch the file by hand.
                Process.Start(ServerPath);
                Close();
                return;
            }

            var userState = (DownloadFileType)e.UserState;

            if (!e.Cancelled && userState == DownloadFileType.MobileSmartsPlatform)
            {
                // The UI work is routed through the Dispatcher so the window is touched on its own
                // thread, whichever thread raised the event.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    complited = true;
                    Close();
                }));
            }
        }

        private void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            var userState = (DownloadFileType)e.UserState;

            if (userState == DownloadFileType.MobileSmartsPlatform)
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // ProgressPercentage runs from 0 to 100; for example, 5 MB received out of 20
                    // MB gives 25.
                    progressBar.Value = e.ProgressPercentage;
                }));
            }
        }

        /// <summary>
        ///     Типы закачиваемых файлов
        /// </summary>
        public enum DownloadFileType
        {
            MobileSmartsPlatform,
        }
    }
}
