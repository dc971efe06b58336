using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Обмен базы с файлами CSV, Excel и XML: выгрузка файлов папки "На терминал" в базу и загрузка завершённых документов
    /// в папку "С терминала". Командная строка: [/id &lt;ид. базы&gt; | &lt;путь в папке базы&gt;] [/terminalid]
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Log.Initialize(Path.Combine(AppsManager.CommonDataFolder, "Logs", "XlsCsv.log"));
            int idIndex = Array.IndexOf(args, "/id");
            string strId = idIndex >= 0 && idIndex + 1 < args.Length ? args[idIndex + 1] : "";
            string path = args.Where((a, i) => a != "/id" && a != "/terminalid" && (idIndex < 0 || i != idIndex + 1)).FirstOrDefault();
            bool failed = false;
            var synchronizer = new Synchronizer();
            var configurer = new SynchronizerConfigurer();
            if (strId == "" && path != null)
            {
                // путь в папке базы: по нему база находится (незарегистрированная регистрируется), дальше - как с /id
                try
                {
                    AppInstance app = configurer.SelectSyncingApplication(synchronizer, "", path);
                    strId = app == null ? null : app.Id;
                }
                catch (Exception ex)
                {
                    Log.Write("Выбор базы по пути " + path, ex);
                    strId = null;
                }
            }
            // настройки - XlsCsv\<программа>.exe.config базы, в первый раз копируются с настроек программы
            if (strId == null || !configurer.InitSynchronizer(synchronizer, strId, Application.ExecutablePath,
                (sender, e) => Console.WriteLine((e.IsError ? "Ошибка: " : "") + e.Message),
                (sender, e) =>
                {
                    if (e.Result is Exception)
                    {
                        failed = true;
                        Console.WriteLine("Ошибка: " + ((Exception)e.Result).Message);
                    }
                }))
            {
                Console.WriteLine("Не удалось подготовить обмен с базой.");
                return 1;
            }
            if (args.Contains("/terminalid"))
            {
                new TerminalIdForm(synchronizer).ShowDialog();
                return 0;
            }
            synchronizer.Upload();
            synchronizer.Download();
            return failed ? 1 : 0;
        }
    }
}
