using System;
using System.Diagnostics;
using System.Windows;
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS.ServerAdmin
{
    /// <summary>
    /// Запуск: журнал программы (Logs\Server.ServerAdmin.log); если программа уже запущена, её окно выводится на передний
    /// план, иначе открывается главное окно.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            Log.Initialize(FolderInfo.GetLogFilePath(FolderInfo.LevelType.Server, FolderInfo.LogFunction.ServerAdmin));
            Process running = Utils.FindRunningProcess();
            if (running != null && Utils.OpenStartedMainWindow(running))
                return;
            new App().Run(new MainWindow());
        }
    }
}
