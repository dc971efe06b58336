using System.IO;
using Alnotor.DataCollection.DataAccess;

namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Реестр баз Mobile SMARTS на компьютере: %ProgramData%\Alnotor\Common\apps.xml.
    /// </summary>
    public class AppsManager
    {
        private static Alnotor.DataCollection.Xml.XmlSerializer serializer;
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
                    serializer.TypeProvider.AddRange(typeof(AppsManager).Assembly.GetTypes());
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

        public void AddInstance(AppInstance instance)
        {
            GetAppInstances(false).Add(instance);
        }

        public void SaveAppInstances()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppsFile));
            File.WriteAllText(AppsFile, SaveObjectToString(GetAppInstances(false)));
        }

        public static string SaveObjectToString(object obj)
        {
            return obj == null ? "" : Serializer.Serialize(obj);
        }

        public static object LoadObjectFromString(string xml)
        {
            return string.IsNullOrEmpty(xml) ? null : Serializer.Deserialize(xml);
        }
    }
}
