/*
 * Keeps an .exchangeinfo XML file beside the exchange files, holding one state string per file
 * name. The state is built from the file's size, its last write time and a version string, and
 * IsNeedConvertXml compares the current state with the stored one. SetConvertInfoXml stores the
 * current state, so a file stays unchanged in this sense until it is rewritten or the version
 * changes.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Alnotor.Common
{
    /// <summary>
    /// Помнит, какие файлы обмена уже перенесены в базу: размер, время записи и версию данных базы на тот момент
    /// (файл .exchangeinfo рядом с ними), чтобы не переносить неизменившийся файл повторно.
    /// </summary>
    public static class ExchangeInfo
    {
        private const string InfoFileName = ".exchangeinfo";

        public static bool IsNeedConvertXml(string file, string version)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return false;
            XElement entry = Find(Load(file), file);
            // True when the file has no entry or any of the three parts differs; a missing file
            // gives false.
            return entry == null || (string)entry.Attribute("state") != State(file, version);
        }

        public static void SetConvertInfoXml(string file, string version)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return;
            XDocument info = Load(file);
            XElement entry = Find(info, file);
            if (entry == null)
                info.Root.Add(entry = new XElement("file", new XAttribute("name", Path.GetFileName(file))));
            entry.SetAttributeValue("state", State(file, version));
            info.Save(InfoPath(file));
        }

        private static string InfoPath(string file)
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), InfoFileName);
        }

        private static XDocument Load(string file)
        {
            string path = InfoPath(file);
            return File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("exchangeinfo"));
        }

        private static XElement Find(XDocument info, string file)
        {
            // Entries match by file name only, because one info file serves a single folder.
            return info.Root.Elements("file").FirstOrDefault(e => (string)e.Attribute("name") == Path.GetFileName(file));
        }

        private static string State(string file, string version)
        {
            var fileInfo = new FileInfo(file);
            // A 1024-byte file with write ticks 5000 and version "7" gives "1024;5000;7".
            return fileInfo.Length + ";" + fileInfo.LastWriteTimeUtc.Ticks + ";" + version;
        }
    }
}
