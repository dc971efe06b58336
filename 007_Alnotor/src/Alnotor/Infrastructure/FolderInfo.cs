using System;
using System.IO;

namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Папки установленной платформы.
    /// </summary>
    public static class FolderInfo
    {
        /// <summary>Папка установки платформы: %ProgramFiles%\Alnotor\Mobile SMARTS, если она есть, иначе папка этой сборки.</summary>
        public static string GetPlatformInstallDir()
        {
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (!string.IsNullOrEmpty(programFiles))
            {
                string dir = Path.Combine(Path.Combine(programFiles, "Alnotor"), "Mobile SMARTS");
                if (Directory.Exists(dir))
                    return dir;
            }
            return Path.GetDirectoryName(typeof(FolderInfo).Assembly.Location);
        }

        /// <summary>Сервер данных платформы (веб-приложение, общее для баз).</summary>
        public static string GetPlatformDataServiceDir()
        {
            return Path.Combine(GetPlatformInstallDir(), "DataService");
        }

        public static string GetPlatformPrintServiceDir()
        {
            return Path.Combine(GetPlatformInstallDir(), "PrintService");
        }
    }
}
