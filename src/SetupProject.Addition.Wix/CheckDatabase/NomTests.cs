using System;
using System.IO;
using System.Linq;
using Alnotor.Infrastructure;
using Alnotor.Warehouse;

namespace CheckDatabase.Tests
{
    /// <summary>
    /// Before the COM components are replaced: the products (nomenclature) book of each registered database (or of
    /// those whose ids are given) is copied to %ProgramData%\Alnotor\Backup\&lt;database id&gt;\.
    /// </summary>
    public class BackupNomTest
    {
        public void Do(string[] args)
        {
            foreach (AppInstance app in new AppsManager().GetAppInstances(true).Where(a => args.Length == 0 || args.Contains(a.Id)))
            {
                string products = Path.Combine(app.Folder, StorageConnector.ProductsFileName);
                if (!File.Exists(products))
                    continue;
                string backup = Path.Combine(Path.Combine(AppsManager.CommonDataFolder, "Backup"), app.Id);
                Directory.CreateDirectory(backup);
                File.Copy(products, Path.Combine(backup, DateTime.Now.ToString("yyyyMMdd_HHmmss_") + StorageConnector.ProductsFileName), true);
            }
        }
    }

    /// <summary>Before the service is installed: the products book of every registered database must load.</summary>
    public static class NomTest2
    {
        public static void Do()
        {
            foreach (AppInstance app in new AppsManager().GetAppInstances(true))
            {
                var connector = new StorageConnector();
                connector.SelectCurrentApp(app.Id);
                try
                {
                    connector.GetProducts();
                }
                catch (Exception ex)
                {
                    throw new InvalidDataException(string.Format("Справочник товаров базы '{0}' не читается: {1}", app.Name, ex.Message), ex);
                }
            }
        }
    }
}
