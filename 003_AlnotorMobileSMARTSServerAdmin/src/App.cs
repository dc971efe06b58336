using System;
using System.Diagnostics;
using System.Windows;

namespace Alnotor.MobileSMARTS.ServerAdmin
{
    /// <summary>
    /// Запуск: если программа уже запущена, её окно выводится на передний план, иначе открывается главное окно.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            Process running = Utils.FindRunningProcess();
            if (running != null && Utils.OpenStartedMainWindow(running))
                return;
            new App().Run(new MainWindow());
        }
    }
}
