using System;
using System.IO;
using System.Linq;
using System.Text;
using Alnotor.Infrastructure;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Серверная среда базы: Open загружает папку базы в память (конфигурацию, документы, таблицы, товары,
    /// пользователи и группы, устройства, плагины), после чего статические хранилища (Environment.Current,
    /// DocumentStorage.Documents, TableStorage, ProductsBook.Current, Authorization.Current, DeviceStorage,
    /// BaseRuntimeContext.Current) работают с ней и сохраняют изменения в те же файлы.
    /// </summary>
    public class StorageManager
    {
        internal static readonly object WriteSync = new object();

        private StorageManager(string folder)
        {
            Folder = folder;
        }

        /// <summary>Открытая база (null, пока база не открыта).</summary>
        public static StorageManager Instance { get; private set; }

        public DocumentStorage DocumentStorage { get; private set; }

        internal string Folder { get; private set; }

        /// <summary>
        /// Загружает базу из папки databaseFolder; ранее открытая база заменяется.
        /// </summary>
        public static void Open(string databaseFolder)
        {
            if (string.IsNullOrEmpty(databaseFolder) || !Directory.Exists(databaseFolder))
                throw new DirectoryNotFoundException(string.Format("Папка базы '{0}' не найдена.", databaseFolder));
            string folder = Path.GetFullPath(databaseFolder);
            var manager = new StorageManager(folder);
            Instance = manager;

            Environment.Current = Load<Environment>(StorageConnector.EnvironmentFileName) ?? new Environment();
            manager.DocumentStorage = new DocumentStorage(folder);
            TableStorage.Load();
            ProductsBook.Current = Load<ProductsBook>(StorageConnector.ProductsFileName) ?? new ProductsBook();
            Authorization.Current = Load<Authorization>(StorageConnector.AuthorizationFileName) ?? new Authorization();
            DeviceStorage.Load();
            BaseRuntimeContext.Current = new BaseRuntimeContext(folder);
            Main.AppInstance.Open(folder);
        }

        /// <summary>Путь файла в папке открытой базы.</summary>
        internal static string PathOf(string fileName)
        {
            if (Instance == null)
                throw new InvalidOperationException("База не открыта.");
            return Path.Combine(Instance.Folder, fileName);
        }

        /// <summary>
        /// Имя файла по имени объекта: недопустимые в имени файла символы заменяются на '_', имена файлов самой
        /// базы ("Alnotor.*") не допускаются.
        /// </summary>
        internal static string FileNameOf(string name)
        {
            string fileName = new string((name ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            if (fileName.Length == 0 || fileName.StartsWith("Alnotor.", StringComparison.OrdinalIgnoreCase))
                fileName = "_" + fileName;
            return fileName + ".xml";
        }

        /// <summary>Объект из файла базы; null, если файла нет.</summary>
        internal static T Load<T>(string fileName) where T : class
        {
            string path = PathOf(fileName);
            return File.Exists(path) ? AppsManager.Serializer.Deserialize(File.ReadAllText(path)) as T : null;
        }

        /// <summary>Записывает объект в файл базы (папка файла создаётся).</summary>
        internal static void Save(object obj, string fileName)
        {
            string path = PathOf(fileName);
            string xml = AppsManager.Serializer.Serialize(obj);
            lock (WriteSync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, xml, new UTF8Encoding(false));
            }
        }

        /// <summary>Удаляет файл базы, если он есть.</summary>
        internal static void Delete(string fileName)
        {
            string path = PathOf(fileName);
            lock (WriteSync)
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
        }
    }
}
