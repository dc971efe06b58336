using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Special.Configuration
{
    /// <summary>
    /// Файл настроек .NET (.config): секции из элементов &lt;add key="" value=""/&gt;, в том числе appSettings.
    /// Отсутствующий файл читается как пустой и создаётся при сохранении.
    /// </summary>
    public class ConfigurationFile
    {
        private readonly string fileName;
        private readonly XmlDocument document = new XmlDocument();

        public ConfigurationFile(string fileName)
        {
            this.fileName = fileName;
            Sections = new Dictionary<string, ConfigurationSettingsSection>();
            if (File.Exists(fileName))
                document.Load(fileName);
            else
                document.AppendChild(document.CreateElement("configuration"));
            foreach (XmlElement element in document.DocumentElement.ChildNodes.OfType<XmlElement>().Where(e => e.Name != "configSections"))
            {
                var section = element.Name == "appSettings" ? new AppSettingsSection() : new ConfigurationSettingsSection(element.Name);
                foreach (XmlElement add in element.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "add"))
                    section[add.GetAttribute("key")] = add.GetAttribute("value");
                Sections[section.Name] = section;
            }
            if (!Sections.ContainsKey("appSettings"))
                Sections.Add("appSettings", new AppSettingsSection());
        }

        public IDictionary<string, ConfigurationSettingsSection> Sections { get; private set; }

        public AppSettingsSection AppSettings
        {
            get { return (AppSettingsSection)Sections["appSettings"]; }
        }

        /// <summary>Добавляет в файл секцию или ключи секции, которых в нём нет; значения, уже заданные в файле, остаются.</summary>
        public void Join(ConfigurationSettingsSection section)
        {
            ConfigurationSettingsSection own;
            if (!Sections.TryGetValue(section.Name, out own))
                Sections[section.Name] = own = new ConfigurationSettingsSection(section.Name);
            foreach (string key in section.Keys.Where(k => own[k] == null))
                own[key] = section[key];
        }

        public void SaveDocument()
        {
            XmlElement root = document.DocumentElement;
            foreach (ConfigurationSettingsSection section in Sections.Values)
            {
                XmlElement element = root[section.Name];
                if (element == null)
                    element = (XmlElement)root.AppendChild(document.CreateElement(section.Name));
                foreach (XmlElement add in element.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "add").ToList())
                    element.RemoveChild(add);
                foreach (string key in section.Keys)
                {
                    XmlElement add = document.CreateElement("add");
                    add.SetAttribute("key", key);
                    add.SetAttribute("value", section[key]);
                    element.AppendChild(add);
                }
            }
            document.Save(fileName);
        }

        /// <summary>
        /// Секция настроек: пары ключ-значение.
        /// </summary>
        public class ConfigurationSettingsSection
        {
            private readonly Dictionary<string, string> values = new Dictionary<string, string>();

            public ConfigurationSettingsSection(string name)
            {
                Name = name;
            }

            public string Name { get; private set; }

            public string this[string key]
            {
                get
                {
                    string value;
                    return values.TryGetValue(key, out value) ? value : null;
                }
                set { values[key] = value; }
            }

            public Dictionary<string, string>.KeyCollection Keys
            {
                get { return values.Keys; }
            }

            public void Remove(string key)
            {
                values.Remove(key);
            }
        }
    }

    /// <summary>
    /// Секция appSettings.
    /// </summary>
    public class AppSettingsSection : ConfigurationFile.ConfigurationSettingsSection
    {
        public AppSettingsSection()
            : base("appSettings")
        {
        }

        /// <summary>Логическое значение ключа; значение по умолчанию, если ключа нет или он не читается.</summary>
        public bool GetBoolean(string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(this[key], out value) ? value : defaultValue;
        }
    }
}
