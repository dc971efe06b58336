/*
 * Keeps the main server's settings as one object serialized to an XML file, with a lazily loaded
 * shared copy in Current. Load falls back to the constructor defaults when the file is missing,
 * cannot be read or deserializes to null. Save writes the whole object back, creating the folder
 * first. HostIpByName resolves a host name to IPv4 addresses, filtering out loopback and 169.*
 * ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Настройки главного сервера (менеджера баз): порты HTTP и HTTPS.
    /// Хранятся в %ProgramData%\Alnotor\Common\MainServerSettings.xml.
    /// </summary>
    public class MainServerSettings
    {
        public const int DefaultPort = 10501;
        public const int DefaultHttpsPort = 10502;

        /// <summary>
        /// Cached result of Load, set on the first read of Current and never reset here, so later
        /// changes to the file are not seen through Current.
        /// </summary>
        private static MainServerSettings current;

        public MainServerSettings()
        {
            // These values are what Load returns when nothing can be read; IsHttps and
            // LoadParameters keep their type defaults, false and Auto.
            Port = DefaultPort;
            HttpsPort = DefaultHttpsPort;
            HostName = "localhost";
            MaxWorkerThreads = 100;
            MaxIoThreads = 100;
            MinFreeThreads = 88;
            MinLocalRequestFreeThreads = 76;
        }

        public int Port { get; set; }

        public int HttpsPort { get; set; }

        public bool IsHttps { get; set; }

        /// <summary>Имя компьютера главного сервера, по которому к нему обращаются.</summary>
        public string HostName { get; set; }

        /// <summary>Параметры нагрузки (потоки ASP.NET): автоматические или заданные ниже.</summary>
        public MainServerLoadParameters LoadParameters { get; set; }

        /// <summary>
        /// Computed from LoadParameters and has no setter, so it is kept out of the XML.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool IsCustomLoadParameters
        {
            get { return LoadParameters == MainServerLoadParameters.Custom; }
        }

        public int MaxWorkerThreads { get; set; }

        public int MaxIoThreads { get; set; }

        public int MinFreeThreads { get; set; }

        public int MinLocalRequestFreeThreads { get; set; }

        public static string FilePath
        {
            get { return Path.Combine(Path.Combine(AppsManager.CommonDataFolder, "Common"), "MainServerSettings.xml"); }
        }

        /// <summary>Общий объект настроек, прочитанный из файла при первом обращении (по умолчанию, если файла нет или он не читается).</summary>
        public static MainServerSettings Current
        {
            // The first access reads the disk; afterwards the same instance is returned, so
            // changes made through it are seen by every caller until Save writes them.
            get { return current ?? (current = Load()); }
        }

        private static MainServerSettings Load()
        {
            try
            {
                // A file that deserializes to null still yields defaults, and any exception while
                // reading is logged and yields defaults, so Current does not fail on a bad file.
                if (File.Exists(FilePath))
                    return (MainServerSettings)AppsManager.LoadObjectFromString(File.ReadAllText(FilePath)) ?? new MainServerSettings();
            }
            catch (Exception ex)
            {
                Log.Write("Не удалось прочитать настройки главного сервера", ex);
            }
            return new MainServerSettings();
        }

        public void Save()
        {
            // The Common subfolder may not exist yet; CreateDirectory makes it and does nothing
            // otherwise.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, AppsManager.SaveObjectToString(this));
        }

        /// <summary>IPv4-адреса узла (не больше count, без 127.* и 169.*); для IP-адреса - он сам; для неизвестного имени - ни одного.</summary>
        public static IEnumerable<string> HostIpByName(string host, int count)
        {
            IPAddress ip;
            if (IPAddress.TryParse(host, out ip))
                return new[] { ip.ToString() };
            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(host);
            }
            catch (SocketException)
            {
                // A name DNS cannot resolve gives an empty list instead of an exception; other
                // exception types propagate.
                return new string[0];
            }
            // Keeps only IPv4, drops any address whose text starts with 127. or 169., then takes
            // at most count in the order DNS returned them; ToList fixes the result at call time.
            return addresses
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.ToString())
                .Where(a => !a.StartsWith("127.") && !a.StartsWith("169."))
                .Take(count)
                .ToList();
        }
    }

    public enum MainServerLoadParameters
    {
        Auto,
        Custom
    }
}
