using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Зарегистрированная база Mobile SMARTS: папка базы, приложение (AppId) и её настройки.
    /// </summary>
    public class AppInstance
    {
        private AppInstanceSettings cacheSettings;

        public string Id { get; set; }

        public string Name { get; set; }

        public string Folder { get; set; }

        public string AppId { get; set; }

        [XmlIgnore]
        public AppInstanceFolders Folders
        {
            get { return new AppInstanceFolders(Folder); }
        }

        /// <summary>Настройки базы, прочитанные один раз.</summary>
        [XmlIgnore]
        public AppInstanceSettings CacheSettings
        {
            get { return cacheSettings ?? (cacheSettings = GetSettings()); }
        }

        /// <summary>Настройки базы из файла Settings.xml в её папке (по умолчанию, если файла нет).</summary>
        public AppInstanceSettings GetSettings()
        {
            string path = Path.Combine(Folder, AppInstanceSettings.FileName);
            return File.Exists(path) ? (AppInstanceSettings)AppsManager.LoadObjectFromString(File.ReadAllText(path)) : new AppInstanceSettings();
        }

        /// <summary>Записывает настройки в Settings.xml папки базы; кэш настроек обновляется.</summary>
        public void SaveSettings(AppInstanceSettings settings)
        {
            AppInstanceSettings.SaveSettings(settings, Folder);
            cacheSettings = settings;
        }

        /// <summary>Копирует сервер данных платформы в папку базы: дальше он запускается оттуда.</summary>
        public void BindDataServiceToDBFolder()
        {
            CopyFolder(FolderInfo.GetPlatformDataServiceDir(), Folders.DataServicePath);
        }

        public void UnbindDataServiceFromDBFolder()
        {
            if (Directory.Exists(Folders.DataServicePath))
                Directory.Delete(Folders.DataServicePath, true);
        }

        /// <summary>Копирует сервер печати платформы в папку базы.</summary>
        public void BindPrintServiceToDBFolder()
        {
            CopyFolder(FolderInfo.GetPlatformPrintServiceDir(), Folders.PrintServicePath);
        }

        public void UnbindPrintServiceFromDBFolder()
        {
            if (Directory.Exists(Folders.PrintServicePath))
                Directory.Delete(Folders.PrintServicePath, true);
        }

        private static void CopyFolder(string source, string target)
        {
            if (!Directory.Exists(source))
                throw new DirectoryNotFoundException("Не найдена папка " + source);
            foreach (string dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(target + dir.Substring(source.Length));
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                File.Copy(file, target + file.Substring(source.Length), true);
        }
    }

    /// <summary>
    /// Папки базы.
    /// </summary>
    public class AppInstanceFolders
    {
        private readonly string folder;

        public AppInstanceFolders(string folder)
        {
            this.folder = folder;
        }

        /// <summary>Папка данных базы (сама папка базы).</summary>
        public string MainDataFolder
        {
            get { return folder; }
        }

        /// <summary>Сервер данных, перенесённый в папку базы (BindDataServiceToDBFolder).</summary>
        public string DataServicePath
        {
            get { return Path.Combine(folder, "DataService"); }
        }

        public string PrintServicePath
        {
            get { return Path.Combine(folder, "PrintService"); }
        }

        public bool IsDataServiceInCurrentFolder
        {
            get { return Directory.Exists(DataServicePath); }
        }

        public bool IsPrintServiceInCurrentFolder
        {
            get { return Directory.Exists(PrintServicePath); }
        }

        /// <summary>Папка обмена с Excel и CSV.</summary>
        public string XlsCsvFolder
        {
            get { return Path.Combine(folder, "XlsCsv"); }
        }

        /// <summary>Лицензии базы.</summary>
        public string LicenseFolder
        {
            get { return Path.Combine(folder, "Licenses"); }
        }

        /// <summary>Общие лицензии платформы (%ProgramData%\Alnotor\Licenses).</summary>
        public string PlatformLicenseDir
        {
            get { return Path.Combine(AppsManager.CommonDataFolder, "Licenses"); }
        }
    }

    public enum AppInstanceMode
    {
        Default,
        Client,
        Server,
        Host,
        /// <summary>Серверная база, сервер данных (и печати) которой работает на этом компьютере.</summary>
        Enterprise
    }

    /// <summary>
    /// Настройки базы: режим работы. Серверная база (Server, Host) лицензируется сервером, остальные - по терминалам.
    /// </summary>
    public class AppInstanceSettings
    {
        public const string FileName = "Settings.xml";

        public AppInstanceMode Mode { get; set; }

        [XmlIgnore]
        public bool ServerMode
        {
            get { return Mode == AppInstanceMode.Server || Mode == AppInstanceMode.Host || Mode == AppInstanceMode.Enterprise; }
        }

        /// <summary>Сервер базы работает на этом компьютере.</summary>
        [XmlIgnore]
        public bool LocalServerMode
        {
            get { return Mode == AppInstanceMode.Host || Mode == AppInstanceMode.Enterprise; }
        }

        /// <summary>Идентификатор базы на сервере (для фильтра проверок и привязки сертификата).</summary>
        public string ServerAppInstanceId { get; set; }

        /// <summary>Настройки сервера данных и сервера печати; null, если база их не задаёт.</summary>
        public AppInstanceServerSettings ServerSettings { get; set; }

        [XmlIgnore]
        public bool HasServerSettings
        {
            get { return ServerSettings != null; }
        }

        /// <summary>Записывает настройки в Settings.xml папки базы.</summary>
        public static void SaveSettings(AppInstanceSettings settings, string folder)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, FileName), AppsManager.SaveObjectToString(settings));
        }

        /// <summary>Адрес сервера данных (веб-сервиса DataStorage) серверной базы.</summary>
        public string DataServerAddress { get; set; }

        /// <summary>Заданный адрес, а для сервера на этом компьютере без заданного адреса - http://localhost:порт/.</summary>
        public string GetDataServerAddress()
        {
            if (!string.IsNullOrEmpty(DataServerAddress) || !LocalServerMode || !HasServerSettings)
                return DataServerAddress;
            return string.Format("http://localhost:{0}/", ServerSettings.DataService.Port);
        }

        public string GetPrintServerAddress()
        {
            return Print.PrintServiceAddress.ForLocal(this);
        }

        [XmlIgnore]
        public bool DeviceMode
        {
            get { return !ServerMode; }
        }
    }

    /// <summary>
    /// Порты и режимы сервера данных и сервера печати базы.
    /// </summary>
    public class AppInstanceServerSettings
    {
        public AppInstanceServerSettings()
        {
            DataService = new AppInstanceDataServiceSettings();
            PrintService = new AppInstancePrintServiceSettings();
        }

        public AppInstanceDataServiceSettings DataService { get; set; }

        public AppInstancePrintServiceSettings PrintService { get; set; }
    }

    public class AppInstanceDataServiceSettings
    {
        public ushort Port { get; set; }

        public bool Enabled { get; set; }

        public bool UseHttps { get; set; }
    }

    public class AppInstancePrintServiceSettings
    {
        public ushort Port { get; set; }

        public bool Enabled { get; set; }
    }

    public class AppInstanceCollection : List<AppInstance>
    {
        public AppInstance FindById(string id)
        {
            return this.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <param name="includeSubfolders">папка может лежать внутри папки базы</param>
        public AppInstance FindByFolder(string folder, bool includeSubfolders)
        {
            if (string.IsNullOrEmpty(folder))
                return null;
            string path = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            return this.FirstOrDefault(a =>
            {
                string appFolder = Path.GetFullPath(a.Folder).TrimEnd(Path.DirectorySeparatorChar);
                return string.Equals(path, appFolder, StringComparison.OrdinalIgnoreCase)
                    || (includeSubfolders && path.StartsWith(appFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            });
        }
    }

    /// <summary>
    /// Описание приложения в папке базы (AppDescription.xml).
    /// </summary>
    public class AppDescription
    {
        public const string FileName = "AppDescription.xml";

        public string AppId { get; set; }

        public static AppDescription LoadFromFolder(string folder)
        {
            return (AppDescription)AppsManager.LoadObjectFromString(File.ReadAllText(Path.Combine(folder, FileName)));
        }
    }
}
