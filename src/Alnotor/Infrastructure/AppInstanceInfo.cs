namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Сведения о базе Mobile SMARTS в папке обмена (файл appInfo.xml): Id папки базы на терминале и AppId приложения.
    /// </summary>
    public class AppInstanceInfo
    {
        public string Id { get; set; }

        public string AppId { get; set; }

        public static AppInstanceInfo Deserialize(string xml)
        {
            var serializer = new Alnotor.DataCollection.Xml.XmlSerializer();
            serializer.TypeProvider.Add(typeof(AppInstanceInfo));
            return serializer.Deserialize(xml) as AppInstanceInfo;
        }
    }
}
