/*
 * Holds the path and class id of the COM driver to wrap, stored as XML at
 * Alnotor\Common\EasySwitchSettings.xml under the common application data folder. The
 * parameterless Load falls back to the field defaults whenever that file is missing or unreadable,
 * because the filename overload logs the failure and returns null instead of throwing.
 */
using System;

namespace Alnotor.Opticon.PassthroughDriver
{
    using System.IO;
    using System.Xml.Serialization;
    using System.Xml;

    public class Settings
    {
        /// <summary>
        /// XmlSerializer writes and reads these public fields. An element missing from the file
        /// leaves its default here in place.
        /// </summary>
        public string FileName="C:\\Program Files (x86)\\ATOL\\Drivers8\\Bin_Free\\Pdx1c.dll";
        public  string Guid="A26A3C20-9DC9-11D3-9DB9-0000E8DBEDCE";
        public  string ClassName="Addon.PDX45";

        public static string AlnotorFolder
        {
            get
            {
                return System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                    "Alnotor");
            }
        }

        public static Settings Load(string filename) 
        {
            try
            {
                XmlSerializer xmlFormat = new XmlSerializer(typeof(Settings));
                using (var reader = XmlReader.Create(filename))
                {


                    return (Settings)xmlFormat.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Ошибка десериализации из файла {0}", filename));
                Log.Write(ex);
                return null;

            }
        }
        /// <summary>
        /// Failures are logged and swallowed, so callers get no signal that the file was not
        /// written.
        /// </summary>
        public void Save(string filename) 
        {
            try
            {
                XmlSerializer xmlFormat = new XmlSerializer(typeof(Settings));
                using (var writer = XmlWriter.Create(filename))
                {
                    xmlFormat.Serialize(writer, this);
                }
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Ошибка сериализации в файл {0}", filename));
                Log.Write(ex);
            } 
        }

        internal static Settings Load()
        {
            var loadedSettings = Load(Path.Combine(Path.Combine(AlnotorFolder, "Common"), "EasySwitchSettings.xml"));
            // comp the defaults
            if (loadedSettings == null)
            {
                loadedSettings = new Settings();
            }
            return loadedSettings;
        }

        internal void Save()
        {
            Save(Path.Combine(Path.Combine( AlnotorFolder,"Common"), "EasySwitchSettings.xml"));
        }
    }
}
