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

        public string Comment { get; set; }

        /// <summary>Строка подключения терминалов: адрес сервера базы (для базы без сервера - её папка).</summary>
        [XmlIgnore]
        public string ConnectionString
        {
            get
            {
                AppInstanceSettings settings = CacheSettings;
                if (!settings.ServerMode)
                    return Folder;
                if (settings.RemoteServerMode)
                    return settings.MSServerAddress;
                return settings.GetDataServerAddress().Replace("localhost", System.Environment.MachineName);
            }
        }

        /// <summary>Строка подключения и её варианты с IPv4-адресами узла вместо имени.</summary>
        public IEnumerable<string> GetAllConnectionStrings()
        {
            var result = new List<string> { ConnectionString };
            Uri uri;
            if (Uri.TryCreate(ConnectionString, UriKind.Absolute, out uri) && uri.Scheme.StartsWith("http"))
            {
                foreach (string ip in MainServerSettings.HostIpByName(uri.Host, 10))
                    result.Add(new UriBuilder(uri) { Host = ip }.Uri.ToString());
            }
            return result.Distinct();
        }

        public AppDescription GetAppDescription()
        {
            return AppDescription.LoadFromFolder(Folder);
        }

        public AppInstance Clone()
        {
            return new AppInstance { Id = Id, AppId = AppId, Name = Name, Comment = Comment, Folder = Folder };
        }

        /// <summary>
        /// Новая база по шаблону: новый Id, уникальное имя, папка по умолчанию (AppsManager.GetDefaultDatabaseFolder); настройки по умолчанию.
        /// </summary>
        public static AppInstance CreateFromTemplate(AppsManager manager, AppDescriptionTemplateReference template, out AppInstanceSettings settings)
        {
            string name = manager.GenerateUniqueAppInstanceName(template.AppDescription.AppName);
            settings = new AppInstanceSettings { Mode = AppInstanceMode.Default, ServerSettings = new AppInstanceServerSettings() };
            return new AppInstance
            {
                Id = Guid.NewGuid().ToString(),
                AppId = template.AppDescription.AppId,
                Name = name,
                Folder = AppsManager.GetDefaultDatabaseFolder(name)
            };
        }

        /// <summary>Приложение работает на установленной платформе; иначе исключение.</summary>
        public static void CheckRequirements(AppDescription app)
        {
            if (app != null && !app.IsPlatformSupported())
                throw new InvalidOperationException(string.Format("Приложение '{0}' требует платформу версии {1} или выше.", app.AppName, app.MinPlatformVersion));
        }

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

        /// <summary>Панель управления базы (программа в её папке), если она есть.</summary>
        public string FavoriteControlPanelExePath
        {
            get { return ExistingFile(Path.Combine(folder, "ControlPanel.exe")); }
        }

        /// <summary>Установка клиента на ТСД из платформы, если она установлена.</summary>
        public string FavoriteClientInstallExePath
        {
            get { return ExistingFile(Path.Combine(FolderInfo.GetPlatformInstallDir(), "Alnotor.PocketSetup.exe")); }
        }

        private static string ExistingFile(string path)
        {
            return File.Exists(path) ? path : null;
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
    /// Настройки базы: режим работы. Серверная база (Client, Server, Host, Enterprise) лицензируется сервером, остальные - по терминалам.
    /// </summary>
    public class AppInstanceSettings : Alnotor.Common.SettingsValueBase
    {
        public const string FileName = "Settings.xml";

        public AppInstanceMode Mode { get; set; }

        [XmlIgnore]
        public bool ServerMode
        {
            get { return LocalServerMode || RemoteServerMode; }
        }

        /// <summary>Сервер базы работает на другом компьютере (подключение к нему).</summary>
        [XmlIgnore]
        public bool RemoteServerMode
        {
            get { return Mode == AppInstanceMode.Client || Mode == AppInstanceMode.Server; }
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

        /// <summary>Адрес сервера Mobile SMARTS (веб-сервиса DataStorage) базы, подключённой к другому компьютеру.</summary>
        public string MSServerAddress { get; set; }

        /// <summary>Заданный адрес, а для сервера на этом компьютере без заданного адреса - http(s)://localhost:порт/.</summary>
        public string GetDataServerAddress()
        {
            if (!string.IsNullOrEmpty(MSServerAddress) || !LocalServerMode || !HasServerSettings)
                return MSServerAddress;
            return string.Format("{0}://localhost:{1}/", ServerSettings.DataService.UseHttps ? "https" : "http", ServerSettings.DataService.Port);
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

        public const ushort DefaultDataServicePort = 10503;

        /// <summary>
        /// Порты серверов данных и печати не совпадают с портами главного сервера и других баз: занятый порт
        /// (или 0) заменяется следующим свободным.
        /// </summary>
        public void ValidateServersPorts()
        {
            var used = new HashSet<int> { MainServerSettings.Current.Port, MainServerSettings.Current.HttpsPort };
            foreach (AppInstance instance in new AppsManager().GetAppInstances(true))
            {
                try
                {
                    AppInstanceSettings settings = instance.GetSettings();
                    if (settings.HasServerSettings && settings.ServerSettings != this)
                    {
                        used.Add(settings.ServerSettings.DataService.Port);
                        used.Add(settings.ServerSettings.PrintService.Port);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("Не удалось прочитать настройки базы " + instance.Name, ex);
                }
            }
            DataService.Port = FreePort(DataService.Port, used);
            used.Add(DataService.Port);
            PrintService.Port = FreePort(PrintService.Port, used);
        }

        private static ushort FreePort(ushort port, HashSet<int> used)
        {
            if (port == 0)
                port = DefaultDataServicePort;
            while (used.Contains(port))
                port++;
            return port;
        }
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
        public AppInstanceCollection FindByName(string name)
        {
            var result = new AppInstanceCollection();
            result.AddRange(this.Where(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)));
            return result;
        }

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

        public string AppName { get; set; }

        [XmlIgnore]
        public Version AppVersion { get; set; }

        [XmlElement("AppVersion")]
        public string AppVersionText
        {
            get { return AppVersion == null ? null : AppVersion.ToString(); }
            set { AppVersion = string.IsNullOrEmpty(value) ? null : new Version(value); }
        }

        /// <summary>Программа приложения в папке базы (пусто - утилита платформы).</summary>
        public string MainModule { get; set; }

        /// <summary>Правило шаблона: наименьшая версия платформы, на которой приложение работает (пусто - любая).</summary>
        public string MinPlatformVersion { get; set; }

        public bool IsPlatformSupported()
        {
            if (string.IsNullOrEmpty(MinPlatformVersion))
                return true;
            try
            {
                return PlatformComponents.GetMsiPlatformVersion() >= new Version(MinPlatformVersion);
            }
            catch (Exception ex)
            {
                Log.Write("Не удалось определить версию платформы", ex);
                return false;
            }
        }

        public string GetDisplayString()
        {
            return string.Format("{0}, версия {1}", AppName, AppVersion);
        }

        public static AppDescription LoadFromFolder(string folder)
        {
            return (AppDescription)AppsManager.LoadObjectFromString(File.ReadAllText(Path.Combine(folder, FileName)));
        }

        /// <summary>Описание приложения базы на сервере (GET &lt;адрес сервера&gt;/AppDescription.xml?id=...) записывается в папку.</summary>
        public static void SaveFromServer(string folder, string serverAddress, string serverAppInstanceId)
        {
            string url = serverAddress.TrimEnd('/') + "/" + FileName + "?id=" + Uri.EscapeDataString(serverAppInstanceId ?? "");
            using (var client = new System.Net.WebClient { Encoding = System.Text.Encoding.UTF8 })
            {
                string xml = client.DownloadString(url);
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, FileName), xml);
            }
        }
    }
}
