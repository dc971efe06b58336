using System;
using System.Linq;
using System.Windows;
using Alnotor;
using Alnotor.Infrastructure;

namespace MobileSMARTSUpdater
{
    /// <summary>
    /// Запуск программы обновления: без ключей - окно обновлений; /check (задание планировщика) - окно только
    /// если обновления есть; /statistic - только отправка сведений об установленных базах сервису обновлений.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Log.Initialize(FolderInfo.GetLogFilePath(FolderInfo.LevelType.Client, FolderInfo.LogFunction.Updater));
            try
            {
                if (args.Contains("/statistic", StringComparer.OrdinalIgnoreCase))
                {
                    UpdateRequestor.Instance.SendStatistic();
                    return 0;
                }
                if (args.Contains("/check", StringComparer.OrdinalIgnoreCase))
                {
                    UpdateRequestor.Instance.Refresh();
                    UpdateRequestor.Instance.RefreshApps();
                    if (!UpdateRequestor.Instance.Updates.Any())
                        return 0;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Ошибка запроса к сервису обновлений", ex);
                return 1;
            }
            new App().Run(new GUI.MainWindow());
            return 0;
        }
    }
}
