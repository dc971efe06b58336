/*
 * Hosts the server-settings editor panel and passes most of its UI events on to the owning
 * MainWindow, which holds the settings and the service-control logic. Only the source-updated
 * handler checks the owner for null, so the owner must be set before any button, checkbox or
 * preset handler runs. This panel itself filters port input, pushes text on Enter, opens links and
 * dialogs, and refreshes the thread fields after a preset change.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using Alnotor.Infrastructure;
using Alnotor.Common;
using System.Text.RegularExpressions;
using Alnotor.Requirements.GUI;
using Alnotor.Requirements;
using Alnotor.Infrastructure.CertManager;

namespace Alnotor.MobileSMARTS.ServerAdmin
{
    /// <summary>
    /// Модуль редактирования параметров сервера сервисов
    /// </summary>
    public partial class MainServerEditor : UserControl {
        /// <summary>
        /// Owner window. All button, checkbox and preset handlers pass their events to it or mark
        /// its settings as changed.
        /// </summary>
        private MainWindow _mainWnd;


        public MainServerEditor(MainWindow wnd) {
            _mainWnd = wnd;

            InitializeComponent();
        }

        public MainWindow MainWnd { get { return _mainWnd; } set { _mainWnd = value; } }


        /// <summary>
        /// Forwards binding source updates to the owner, and does nothing when no owner is set.
        /// </summary>
        private void OnMainServerSourceUpdated(object sender, DataTransferEventArgs args) {
            if (MainWnd != null) {
                MainWnd.OnMainServerSourceUpdated(sender, args);
            }
        }
        

        private void Hyperlink_Click(object sender, RoutedEventArgs e) {
            Hyperlink h = sender as Hyperlink;
            if (h == null)
                return;

            Utils.OpenPage(h.NavigateUri.ToString());
        }


        private void TextBoxPort_PreviewTextInput(object sender, TextCompositionEventArgs e) {
            try {
                // Marks the input as handled, which rejects it, when it contains any character
                // other than 0-9. Typing '8' goes through, but 'a' or '-' is dropped.
                e.Handled = Regex.IsMatch(e.Text, @"[^0-9]+");
            } catch {
                e.Handled = true;
            }
        }

        private void TextBox_KeyEnterUpdate(object sender, KeyEventArgs e) {
            if (e.Key != Key.Return)
                return;

            var tBox = (TextBox)sender;
            var prop = System.Windows.Controls.TextBox.TextProperty;

            // Pushes the current text to the bound source when Enter is pressed, without waiting
            // for the binding's own trigger. Text boxes without a Text binding are ignored.
            var binding = BindingOperations.GetBindingExpression(tBox, prop);
            if (binding != null) {
                binding.UpdateSource();
            }
        }

        private void ButtonStartWinService_Click(object sender, RoutedEventArgs e)
        {
            MainWnd.ButtonStartWinService_Click(sender, e);
        }

        private void ButtonRestartWinService_Click(object sender, RoutedEventArgs e)
        {
            MainWnd.ButtonRestartWinService_Click(sender, e);
        }

        private void ButtonStopWinService_Click(object sender, RoutedEventArgs e)
        {
            MainWnd.ButtonStopWinService_Click(sender, e);
        }

        private void ButtonApplyMainServerSettings_Click(object sender, RoutedEventArgs e)
        {
            MainWnd.ButtonApplyMainServerSettings_Click(sender, e);
        }

        private void ButtonRequirements_Click(object sender, RoutedEventArgs e) {
            Window wnd = new Alnotor.Requirements.GUI.MainWindow();
            wnd.Icon = MainWnd.Icon;

            // The requirements window is owned and modal, so it stays above the admin window and
            // blocks it until closed.
            wnd.Owner = MainWnd;
            wnd.ShowDialog();
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Both check states only mark the owner's parameters as changed; nothing is written
            // here.
            MainWnd.MainServerParametersUpdated = true;
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            MainWnd.MainServerParametersUpdated = true;
        }

        private void certButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var certAppId = Guid.Parse("{5B02142A-A466-41AE-AF16-FBD039BC1AE3}");

                // Opens the certificate module with a fixed application id and the configured
                // HTTPS port. Any exception is swallowed without a message.
                CertMainModule.ShowCertModule(certAppId, _mainWnd.ServerSettings.HttpsPort, _mainWnd);
            }
            catch (Exception)
            {
            }
        }

        private void cmbMainServerLoadParameters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MainWnd.MainServerParametersUpdated = true;

            //refresh fields on change preset
            TextBox[] boxes = { tbMaxIOThreads, tbMaxWorkerThreads, tbMinFreeThreads, tbMinLocalRequestFreeThreads };
            foreach (TextBox box in boxes)
            {
                // Re-reads each thread field's IsEnabled binding from its source, so the enabled
                // state follows the newly chosen preset. Fields without such a binding are left as
                // they are.
                BindingExpression binding = BindingOperations.GetBindingExpression(box, UIElement.IsEnabledProperty);
                if (binding != null)
                {
                    binding.UpdateTarget();
                }
            }
        }
    }
}
