/*
 * Finds available updates for the platform and for each registered database. It downloads version
 * lists from the update service and drops versions not newer than the installed one or than the
 * version the user hid. The results are kept in one shared list, where Refresh and RefreshApps
 * each replace only their own kind of entry under a lock, and Updates hands out a copy. Hidden
 * versions are read from and written to an XML file with one entry per key, and SendStatistic
 * posts installed versions to the same service.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;
using Alnotor.Infrastructure.CheckUpdate;

namespace Alnotor.Infrastructure.CheckUpdate
{
    /// <summary>Описание версии программы на сервисе обновлений.</summary>
    public class SoftwareVersionDescription
    {
        public string ProductName { get; set; }

        /// <summary>
        /// The Version object itself is not serialized; it is carried as text through VersionText.
        /// </summary>
        [XmlIgnore]
        public Version Version { get; set; }

        [XmlElement("Version")]
        public string VersionText
        {
            get { return Version == null ? null : Version.ToString(); }
            // An empty or missing element gives a null Version, which Newer later skips; text that
            // is not a valid version makes this setter throw, failing deserialization of the whole
            // list.
            set { Version = string.IsNullOrEmpty(value) ? null : new Version(value); }
        }

        /// <summary>Страница с описанием обновления.</summary>
        public string InfoUrl { get; set; }

        /// <summary>Адрес файла обновления (msi, mstmpl или zip).</summary>
        public string FilePath { get; set; }

        /// <summary>Показывать и тем, у кого истёк срок поддержки.</summary>
        public bool ShowForAll { get; set; }

        /// <summary>Описание версии, как его показывает окно ShowDescriptionWindow: новая версия и страница с описанием.</summary>
        public override string ToString()
        {
            string text = "Новая версия: " + VersionText;
            // With no InfoUrl the result is a single line; otherwise a second line with the page
            // address is appended after a newline.
            return string.IsNullOrEmpty(InfoUrl) ? text : text + Environment.NewLine + "Подробнее: " + InfoUrl;
        }
    }
}

namespace Alnotor.Infrastructure
{
    /// <summary>Обновление базы (или платформы - UpdatePlatformInfo).</summary>
    public class UpdateInfo
    {
        public SoftwareVersionDescription UpdDescr { get; set; }

        public AppInstance AppInstance { get; set; }
    }

    public class UpdatePlatformInfo : UpdateInfo
    {
        /// <summary>Есть переход на новую основную версию платформы.</summary>
        public bool CanUpgrade
        {
            // True only when GetPlatformUpdate found a newer major.minor; UpdDescr may then hold
            // that same description when there is no update within the current version.
            get { return UpdDescrUpgr != null; }
        }

        public SoftwareVersionDescription UpdDescrUpgr { get; set; }
    }

    /// <summary>
    /// Запросы к сервису обновлений: по адресу ServiceUrl (настройка updateServiceUrl программы) лежат списки версий
    /// platform.xml и &lt;AppId&gt;.xml (элемент Updates с элементами SoftwareVersionDescription). Скрытые пользователем
    /// версии хранятся в %ProgramData%\Alnotor\Common\HiddenUpdates.xml.
    /// </summary>
    public class UpdateRequestor
    {
        /// <summary>
        /// Single shared instance; the private constructor reads ServiceUrl from the application
        /// config once, when the type is initialized.
        /// </summary>
        private static readonly UpdateRequestor instance = new UpdateRequestor();
        /// <summary>
        /// Built once and reused; the root names must match the service lists (Updates) and the
        /// hidden-versions file (HiddenUpdates).
        /// </summary>
        private static readonly XmlSerializer listSerializer = new XmlSerializer(typeof(List<SoftwareVersionDescription>), new XmlRootAttribute("Updates"));
        private static readonly XmlSerializer hiddenSerializer = new XmlSerializer(typeof(List<SettingsHiddenVersion>), new XmlRootAttribute("HiddenUpdates"));
        /// <summary>
        /// Holds platform and database updates together; every access goes through lock(updates).
        /// </summary>
        private readonly List<UpdateInfo> updates = new List<UpdateInfo>();

        private UpdateRequestor()
        {
            // Null when the setting is absent, in which case ServiceAddress throws on every
            // request and Refresh and RefreshApps log that.
            ServiceUrl = ConfigurationManager.AppSettings["updateServiceUrl"];
        }

        public static UpdateRequestor Instance
        {
            get { return instance; }
        }

        public string ServiceUrl { get; set; }

        public const string PlatformKey = "Platform";

        public static string HiddenUpdatesFile
        {
            get { return Path.Combine(Path.Combine(AppsManager.CommonDataFolder, "Common"), "HiddenUpdates.xml"); }
        }

        /// <summary>
        /// Set after Refresh finishes even if the request failed, so it shows that a check ran, not
        /// that it succeeded.
        /// </summary>
        public bool IsUpdateRequested { get; private set; }

        public bool IsUpdateAppsRequested { get; private set; }

        public IEnumerable<UpdateInfo> Updates
        {
            // A copy taken under the lock, so callers can enumerate it while a refresh replaces
            // entries.
            get { lock (updates) return updates.ToList(); }
        }

        /// <summary>Запрашивает обновление платформы и добавляет его в Updates.</summary>
        public void Refresh()
        {
            // Failures, including a platform that is not installed, are logged and leave update
            // null, which then removes any earlier platform entry.
            UpdatePlatformInfo update = null;
            try
            {
                update = GetPlatformUpdate();
            }
            catch (Exception ex)
            {
                Log.Write("Не удалось запросить обновление платформы", ex);
            }
            lock (updates)
            {
                // Only the platform entry is replaced; database entries from RefreshApps stay.
                updates.RemoveAll(u => u is UpdatePlatformInfo);
                if (update != null)
                    updates.Add(update);
            }
            IsUpdateRequested = true;
        }

        /// <summary>Запрашивает обновления всех зарегистрированных баз и добавляет их в Updates.</summary>
        public void RefreshApps()
        {
            var found = new List<UpdateInfo>();
            // Each database is checked separately, so a failing request or unreadable description
            // is logged and the others still run.
            foreach (AppInstance app in new AppsManager().GetAppInstances(true))
            {
                try
                {
                    UpdateInfo update = GetAppInstanceUpdate(app);
                    if (update != null)
                        found.Add(update);
                }
                catch (Exception ex)
                {
                    Log.Write("Не удалось запросить обновление базы " + app.Name, ex);
                }
            }
            lock (updates)
            {
                // Replaces all database entries at once with this pass's results, leaving the
                // platform entry in place.
                updates.RemoveAll(u => !(u is UpdatePlatformInfo));
                updates.AddRange(found);
            }
            IsUpdateAppsRequested = true;
        }

        /// <summary>
        /// Обновление установленной платформы: новее в её основной версии (Major.Minor) и переход на более новую
        /// основную версию; null, если нет ни того, ни другого (скрытые версии не считаются).
        /// </summary>
        public UpdatePlatformInfo GetPlatformUpdate()
        {
            // Throws when the platform is not installed; Refresh catches that.
            Version current = PlatformComponents.GetMsiPlatformVersion();
            List<SoftwareVersionDescription> versions = Newer(Request("platform.xml"), current, PlatformKey);
            // versions is sorted newest first, so each pick is the newest match. Example:
            // installed 3.2.5 and newer versions 4.0.1, 3.3.0, 3.2.7 give update 3.2.7, the same
            // 3.2, and upgrade 4.0.1.
            SoftwareVersionDescription update = versions.FirstOrDefault(v => v.Version.Major == current.Major && v.Version.Minor == current.Minor);
            SoftwareVersionDescription upgrade = versions.FirstOrDefault(v => v.Version.Major > current.Major || (v.Version.Major == current.Major && v.Version.Minor > current.Minor));
            if (update == null && upgrade == null)
                return null;
            // Without an update inside the current major.minor, the upgrade also fills UpdDescr,
            // so UpdDescr is never null in a returned object.
            return new UpdatePlatformInfo { UpdDescr = update ?? upgrade, UpdDescrUpgr = upgrade };
        }

        /// <summary>Самая новая версия приложения базы, которой у неё ещё нет; null, если её нет.</summary>
        public UpdateInfo GetAppInstanceUpdate(AppInstance appInstance)
        {
            AppDescription description = appInstance.GetAppDescription();
            // The list file is named by the application's AppId, but hidden versions are keyed by
            // the database Id, so two databases of one application can hide different versions. A
            // missing AppVersion counts as 0.0, so every listed version is newer, and
            // FirstOrDefault takes the newest.
            SoftwareVersionDescription update = Newer(Request(description.AppId + ".xml"), description.AppVersion ?? new Version(0, 0), appInstance.Id).FirstOrDefault();
            return update == null ? null : new UpdateInfo { UpdDescr = update, AppInstance = appInstance };
        }

        /// <summary>
        /// Отправляет сервису обновлений (POST statistic) сведения об установке: версию платформы и приложения
        /// зарегистрированных баз с их режимами.
        /// </summary>
        public void SendStatistic()
        {
            // Without the registry version the statistics are still sent, with an empty Platform
            // attribute.
            string platform;
            try
            {
                platform = PlatformComponents.GetMsiPlatformVersion().ToString();
            }
            catch (InvalidOperationException)
            {
                platform = "";
            }
            var statistic = new System.Xml.Linq.XElement("Statistic", new System.Xml.Linq.XAttribute("Platform", platform));
            foreach (AppInstance app in new AppsManager().GetAppInstances(true))
            {
                // A database whose description or settings cannot be read is logged and left out
                // of the report.
                try
                {
                    statistic.Add(new System.Xml.Linq.XElement("App", new System.Xml.Linq.XAttribute("AppId", app.AppId ?? ""),
                        new System.Xml.Linq.XAttribute("Version", app.GetAppDescription().AppVersionText ?? ""), new System.Xml.Linq.XAttribute("Mode", app.GetSettings().Mode)));
                }
                catch (Exception ex)
                {
                    Log.Write("Не удалось прочитать базу " + app.Name, ex);
                }
            }
            // Sends the XML as UTF-8 text; errors of the request itself are not caught here and
            // reach the caller.
            using (var client = new WebClient { Encoding = System.Text.Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                client.UploadString(ServiceAddress("statistic"), statistic.ToString());
            }
        }

        public void DisablePlatformUpdate(string version)
        {
            // Stored as text and parsed by Newer, where it hides this version and every older one;
            // only one hidden version per key is kept.
            Hide(PlatformKey, version);
        }

        public void DisableAppInstanceUpdate(string instanceId, string version)
        {
            Hide(instanceId, version);
        }

        private List<SoftwareVersionDescription> Request(string file)
        {
            using (var client = new WebClient())
            {
                try
                {
                    // ServiceAddress throws InvalidOperationException before any request when
                    // ServiceUrl is not set.
                    byte[] data = client.DownloadData(ServiceAddress(file));
                    return (List<SoftwareVersionDescription>)listSerializer.Deserialize(new MemoryStream(data));
                }
                catch (WebException ex)
                {
                    var response = ex.Response as HttpWebResponse;
                    // A 404 means the service has no list for this product and counts as no
                    // versions; other HTTP, network and XML errors propagate.
                    if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                        return new List<SoftwareVersionDescription>();
                    throw;
                }
            }
        }

        private string ServiceAddress(string name)
        {
            if (string.IsNullOrEmpty(ServiceUrl))
                throw new InvalidOperationException("Адрес сервиса обновлений (updateServiceUrl) не задан.");
            // Trailing slashes on the base are removed, so exactly one slash separates it from the
            // file name.
            return ServiceUrl.TrimEnd('/') + "/" + name;
        }

        /// <summary>Версии новее current и новее скрытой для этого ключа, от новой к старой.</summary>
        private static List<SoftwareVersionDescription> Newer(List<SoftwareVersionDescription> versions, Version current, string key)
        {
            // The hidden version raises the threshold only when it is above the installed one.
            // Example: installed 1.2, hidden 1.4 and list 1.3, 1.5 leave only 1.5, while hidden
            // 1.0 keeps the threshold at 1.2.
            SettingsHiddenVersion hidden = LoadHidden().FirstOrDefault(h => h.Key == key);
            Version limit = hidden != null && new Version(hidden.Version) > current ? new Version(hidden.Version) : current;
            // Entries without a version are dropped; Version ordering compares numerically, so
            // 1.10 is newer than 1.9.
            return versions.Where(v => v.Version != null && v.Version > limit).OrderByDescending(v => v.Version).ToList();
        }

        private static List<SettingsHiddenVersion> LoadHidden()
        {
            // No file means nothing is hidden; a file that exists but does not parse makes the
            // deserializer throw.
            if (!File.Exists(HiddenUpdatesFile))
                return new List<SettingsHiddenVersion>();
            using (var stream = File.OpenRead(HiddenUpdatesFile))
                return (List<SettingsHiddenVersion>)hiddenSerializer.Deserialize(stream);
        }

        private static void Hide(string key, string version)
        {
            List<SettingsHiddenVersion> hidden = LoadHidden();
            // Removes any earlier entry for this key, so after this call the key has exactly one
            // entry.
            hidden.RemoveAll(h => h.Key == key);
            hidden.Add(new SettingsHiddenVersion { Key = key, Version = version });
            Directory.CreateDirectory(Path.GetDirectoryName(HiddenUpdatesFile));
            // File.Create truncates an existing file, so the whole list is rewritten.
            using (var stream = File.Create(HiddenUpdatesFile))
                hiddenSerializer.Serialize(stream, hidden);
        }
    }

    /// <summary>Скрытая версия обновления: для платформы (ключ Platform) или базы (ключ - Id базы).</summary>
    public class SettingsHiddenVersion
    {
        /// <summary>
        /// Either PlatformKey or a database Id, matched by exact, case-sensitive string equality.
        /// </summary>
        public string Key { get; set; }

        public string Version { get; set; }
    }
}
