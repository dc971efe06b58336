using System;
using System.IO;
using System.Linq;
using Alnotor.Collections;
using Alnotor.Infrastructure;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Дополнительные таблицы открытой базы: файлы Tables/&lt;имя&gt;.xml с корнем DocumentTable.
    /// </summary>
    public static class TableStorage
    {
        internal const string TablesFolder = "Tables";

        private static DocumentTableCollection tables = new DocumentTableCollection();

        /// <summary>
        /// Таблица по универсальному имени её описания в конфигурации (без описания - по имени таблицы); null - нет такой.
        /// </summary>
        public static DocumentTable GetTableByUni(string uni)
        {
            DocumentTableInfo info = Environment.Current == null ? null : Environment.Current.Tables.FindByUni(uni);
            return FindByName(info != null ? info.Name : uni);
        }

        /// <summary>Добавляет таблицу (таблица с тем же именем заменяется) и записывает её в файл.</summary>
        public static void SetTable(DocumentTable table)
        {
            Put(table);
            StorageManager.Save(table, FileOf(table.Name));
        }

        /// <summary>Убирает таблицу из базы и удаляет её файл.</summary>
        public static void RemoveTable(DocumentTable table)
        {
            lock (tables)
                tables.Remove(table);
            StorageManager.Delete(FileOf(table.Name));
        }

        internal static DocumentTable FindByName(string name)
        {
            lock (tables)
                return tables.FindByName(name);
        }

        /// <summary>Добавляет таблицу в память (без записи в файл), с описанием из конфигурации.</summary>
        internal static void Put(DocumentTable table)
        {
            table.Attach(Environment.Current == null ? null : Environment.Current.Tables.FindByName(table.Name));
            lock (tables)
                tables.AddOrReplace(table, t => t.Name == table.Name);
        }

        internal static void Load()
        {
            tables = new DocumentTableCollection();
            string folder = StorageManager.PathOf(TablesFolder);
            if (!Directory.Exists(folder))
                return;
            foreach (string file in Directory.GetFiles(folder, "*.xml").Where(f => StorageConnector.RootName(f) == "DocumentTable"))
            {
                try
                {
                    var table = (DocumentTable)AppsManager.Serializer.Deserialize(File.ReadAllText(file));
                    if (string.IsNullOrEmpty(table.Name))
                        table.Name = Path.GetFileNameWithoutExtension(file);
                    Put(table);
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("Ошибка загрузки таблицы '{0}'", file), ex);
                }
            }
        }

        private static string FileOf(string tableName)
        {
            return Path.Combine(TablesFolder, StorageManager.FileNameOf(tableName));
        }
    }
}
