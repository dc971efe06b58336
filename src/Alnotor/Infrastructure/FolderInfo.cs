/*
 * Builds the paths of platform folders and programs from two roots. The logs and infrastructure
 * work folders sit under AppsManager.CommonDataFolder. The server admin program, the apps manager,
 * and the data and print services sit under the folder chosen by GetPlatformInstallDir. Every path
 * is recomputed on each call; only GetPlatformInstallDir checks that a folder exists, and only
 * GetPlatformInfrastructureDir creates one.
 */
using System;
using System.IO;

namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Папки установленной платформы.
    /// </summary>
    public static class FolderInfo
    {
        public enum LevelType
        {
            Client,
            Server
        }

        public enum LogFunction
        {
            AppManager,
            Updater,
            ServerAdmin
        }

        /// <summary>Журнал программы: %ProgramData%\Alnotor\Logs\&lt;уровень&gt;.&lt;программа&gt;.log.</summary>
        public static string GetLogFilePath(LevelType level, LogFunction function)
        {
            // The enum names go into the file name as written, so Server and Updater give
            // Server.Updater.log inside the logs folder; the logs folder is not created here.
            return Path.Combine(GetPlatformLogsDir(), level + "." + function + ".log");
        }

        public static string GetPlatformLogsDir()
        {
            return Path.Combine(AppsManager.CommonDataFolder, "Logs");
        }

        /// <summary>Рабочая папка менеджера баз (создаётся при обращении).</summary>
        public static string GetPlatformInfrastructureDir()
        {
            string path = Path.Combine(AppsManager.CommonDataFolder, "Infrastructure");
            // CreateDirectory does nothing when the folder already exists, so repeated calls are
            // harmless and callers can write into the returned path at once.
            Directory.CreateDirectory(path);
            return path;
        }

        public static string GetPlatformServerAdminExe()
        {
            return Path.Combine(GetPlatformInstallDir(), "Alnotor.MobileSMARTS.ServerAdmin.exe");
        }

        /// <summary>Папка менеджера баз и программы обновления.</summary>
        public static string GetPlatformAppsManagerPath()
        {
            return Path.Combine(GetPlatformInstallDir(), "AppsManager");
        }

        /// <summary>Папка установки платформы: %ProgramFiles%\Alnotor\Mobile SMARTS, если она есть, иначе папка этой сборки.</summary>
        public static string GetPlatformInstallDir()
        {
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // GetFolderPath returns an empty string when the special folder is not available, and
            // that case goes straight to the assembly folder.
            if (!string.IsNullOrEmpty(programFiles))
            {
                string dir = Path.Combine(Path.Combine(programFiles, "Alnotor"), "Mobile SMARTS");
                if (Directory.Exists(dir))
                    return dir;
            }
            // Fallback is the folder of this assembly's file, so programs placed next to it are
            // found when the standard install folder is absent.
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
