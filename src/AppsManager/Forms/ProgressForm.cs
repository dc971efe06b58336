/*
 * Shows installation progress in a WPF window that runs on its own STA thread and dispatcher loop
 * while the calling thread stays busy. OpenInThread builds the window there and blocks until it is
 * shown. InstallationProcessCallBack and CloseInThread post work to its dispatcher from any thread
 * through the shared static fields, which track one window at a time.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// Окно хода установки в отдельном потоке интерфейса, пока основной поток занят установкой.
    /// </summary>
    public static class ProgressForm
    {
        private static Window window;
        private static TextBlock text;
        private static ProgressBar bar;

        /// <param name="indeterminate">полоса без процентов, пока не пришло первое сообщение</param>
        public static void OpenInThread(bool indeterminate)
        {
            // Closes any earlier window first, so the static fields describe only the new one.
            CloseInThread();
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                text = new TextBlock { Text = "Установка...", TextWrapping = TextWrapping.Wrap };
                bar = new ProgressBar { Height = 18, Margin = new Thickness(0, 8, 0, 0), IsIndeterminate = indeterminate };
                var panel = new StackPanel { Margin = new Thickness(12) };
                panel.Children.Add(text);
                panel.Children.Add(bar);
                window = new Window { Title = "Установка базы Mobile SMARTS", Width = 400, SizeToContent = SizeToContent.Height, Content = panel, WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = true };
                // Stopping the dispatcher once the window closes lets Dispatcher.Run return and
                // the thread end.
                window.Closed += (s, e) => Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                window.Show();
                ready.Set();
                Dispatcher.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // Waits until the window is assigned and shown, so callbacks made right after this
            // call returns are not dropped.
            ready.WaitOne();
        }

        public static void CloseInThread()
        {
            Window current = window;
            // Cleared before closing, so later progress callbacks return early instead of posting
            // to a closing window.
            window = null;
            if (current != null)
                current.Dispatcher.BeginInvoke(new System.Action(current.Close));
        }

        /// <summary>Ход установки по шаблону (InstallationProcessCallBack).</summary>
        public static void InstallationProcessCallBack(string message, int percent)
        {
            Window current = window;
            if (current == null)
                return;
            current.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                text.Text = message;
                // The first message switches an indeterminate bar to showing the percent.
                bar.IsIndeterminate = false;
                bar.Value = percent;
            }));
        }
    }
}
