using System.IO;
using System.Xml.Linq;

namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Настройки веб-сервера базы для одного приложения (AppId): файл &lt;AppId&gt;.config в папке сервера -
    /// в папке базы, если сервер перенесён туда, иначе в папке сервера платформы.
    /// </summary>
    public abstract class AppInstanceServiceConfig
    {
        private readonly string _appId;
        private readonly string _servicePath;
        private readonly string _platformServiceDir;

        protected AppInstanceServiceConfig(string appId, string servicePath, string platformServiceDir)
        {
            _appId = appId;
            _servicePath = servicePath;
            _platformServiceDir = platformServiceDir;
            if (File.Exists(ConfigPath))
                ImpersonatePassword = (string)XElement.Load(ConfigPath).Element("ImpersonatePassword");
        }

        /// <summary>Пароль учётной записи, от имени которой работает сервер базы.</summary>
        public string ImpersonatePassword { get; set; }

        public string ConfigPath
        {
            get
            {
                string dir = Directory.Exists(_servicePath) ? _servicePath : _platformServiceDir;
                return Path.Combine(dir, _appId + ".config");
            }
        }

        /// <summary>Приложение установлено в сервер: его настройки есть.</summary>
        public bool HasAnyConfig
        {
            get { return File.Exists(ConfigPath); }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            new XElement(GetType().Name, new XElement("AppId", _appId), new XElement("ImpersonatePassword", ImpersonatePassword ?? "")).Save(ConfigPath);
        }
    }

    public class AppInstanceDataServiceConfig : AppInstanceServiceConfig
    {
        public AppInstanceDataServiceConfig(string appId, string servicePath, string platformServiceDir)
            : base(appId, servicePath, platformServiceDir)
        {
        }
    }

    public class AppInstancePrintServiceConfig : AppInstanceServiceConfig
    {
        public AppInstancePrintServiceConfig(string appId, string servicePath, string platformServiceDir)
            : base(appId, servicePath, platformServiceDir)
        {
        }
    }
}
