/*
 * Keeps the list of registered bases in apps.xml under the common application data folder.
 * GetAppInstances(false) returns the cached list, loading it once; GetAppInstances(true) rereads
 * the file. AddInstance and RemoveInstance change the cached list and then rewrite the whole file
 * through SaveAppInstances. One lazily built static serializer turns objects of this assembly into
 * XML and back through SaveObjectToString and LoadObjectFromString. The class also derives default
 * folders for bases and templates and picks unused base names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alnotor.DataCollection.DataAccess;

namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Реестр баз Mobile SMARTS на компьютере: %ProgramData%\Alnotor\Common\apps.xml.
    /// </summary>
    public class AppsManager
    {
        /// <summary>
        /// Shared by all managers and by the static load and save helpers; built on the first
        /// Serializer access.
        /// </summary>
        private static Alnotor.DataCollection.Xml.XmlSerializer serializer;
        /// <summary>
        /// Per-manager cache, null until the first GetAppInstances call.
        /// </summary>
        private AppInstanceCollection instances;

        public static string CommonDataFolder
        {
            get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Alnotor"); }
        }

        public static string AppsFile
        {
            get { return Path.Combine(CommonDataFolder, "Common", "apps.xml"); }
        }

        /// <summary>Сериализатор объектов продукта (всех типов этой сборки).</summary>
        internal static Alnotor.DataCollection.Xml.XmlSerializer Serializer
        {
            get
            {
                if (serializer == null)
                {
                    serializer = new Alnotor.DataCollection.Xml.XmlSerializer();
                    // Registers every type of this assembly, so one serializer reads and writes
                    // the registry, settings and descriptions alike.
                    serializer.TypeProvider.AddRange(typeof(AppsManager).Assembly.GetTypes());
                    // The Contains check keeps the namespace from being listed twice.
                    if (!SerializationContext.TryOutNamespaces.Contains("Alnotor.Infrastructure"))
                        SerializationContext.TryOutNamespaces.Add("Alnotor.Infrastructure");
                }
                return serializer;
            }
        }

        /// <param name="reload">перечитать реестр с диска</param>
        public AppInstanceCollection GetAppInstances(bool reload)
        {
            if (instances == null || reload)
                instances = File.Exists(AppsFile) ? (AppInstanceCollection)LoadObjectFromString(File.ReadAllText(AppsFile)) : new AppInstanceCollection();
            return instances;
        }

        public AppInstance FindById(string id)
        {
            return GetAppInstances(false).FindById(id);
        }

        /// <summary>Базы приложений с этими AppId.</summary>
        public AppInstanceCollection GetAppInstances(string[] appIds)
        {
            var result = new AppInstanceCollection();
            // Always rereads the file. Matching uses the array's default string equality, so it is
            // case-sensitive, unlike FindById.
            result.AddRange(GetAppInstances(true).Where(a => appIds.Contains(a.AppId)));
            return result;
        }

        /// <summary>Регистрирует базу и записывает реестр.</summary>
        public void AddInstance(AppInstance instance)
        {
            // Uses the cached list without a reload, so the file written back is that list plus
            // the new base.
            GetAppInstances(false).Add(instance);
            SaveAppInstances();
        }

        /// <summary>Отключает базу (папка остаётся) и записывает реестр.</summary>
        public void RemoveInstance(AppInstance instance)
        {
            // Removes every entry with an equal Id, compared case-sensitively. The base's folder
            // is left on disk.
            GetAppInstances(false).RemoveAll(a => a.Id == instance.Id);
            SaveAppInstances();
        }

        /// <summary>Имя, которого ещё нет среди баз: "имя", "имя (2)", "имя (3)"...</summary>
        public string GenerateUniqueAppInstanceName(string name)
        {
            AppInstanceCollection instances = GetAppInstances(true);
            string result = name;
            // Names are compared case-insensitively through FindByName. For example, if "Shop" and
            // "Shop (2)" exist, "Shop" is taken, i=2 gives "Shop (2)" (taken), and i=3 gives "Shop
            // (3)", which is returned.
            for (int i = 2; instances.FindByName(result).Count > 0; i++)
                result = string.Format("{0} ({1})", name, i);
            return result;
        }

        /// <summary>Папка новой базы с этим именем: %ProgramData%\Alnotor\Bases\&lt;имя&gt;.</summary>
        public static string GetDefaultDatabaseFolder(string name)
        {
            // The name goes into the path as given; nothing checks that the folder is free.
            return Path.Combine(Path.Combine(CommonDataFolder, "Bases"), name);
        }

        /// <summary>Папка установленных шаблонов (*.mstmpl): %ProgramData%\Alnotor\Templates.</summary>
        public string GetTemplatesPath()
        {
            string path = Path.Combine(CommonDataFolder, "Templates");
            // Created on every call, so listing templates works even before any template is
            // installed.
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Установленные шаблоны; шаблон, который не читается, пропускается (с записью в журнал).</summary>
        public List<AppDescriptionTemplateReference> GetAppTemplateList()
        {
            var result = new List<AppDescriptionTemplateReference>();
            foreach (string file in Directory.GetFiles(GetTemplatesPath(), "*.mstmpl"))
            {
                try
                {
                    // A template that fails to load is logged and left out, so one broken file
                    // does not hide the others.
                    result.Add(new AppDescriptionTemplateReference(file));
                }
                catch (Exception ex)
                {
                    Log.Write("Не удалось прочитать шаблон " + file, ex);
                }
            }
            return result;
        }

        public void SaveAppInstances()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppsFile));
            // Writes the whole cached list, loading it from disk first if nothing is cached yet.
            File.WriteAllText(AppsFile, SaveObjectToString(GetAppInstances(false)));
        }

        public static string SaveObjectToString(object obj)
        {
            // Null becomes an empty string, and LoadObjectFromString turns an empty string back
            // into null.
            return obj == null ? "" : Serializer.Serialize(obj);
        }

        public static object LoadObjectFromString(string xml)
        {
            return string.IsNullOrEmpty(xml) ? null : Serializer.Deserialize(xml);
        }
    }
}
