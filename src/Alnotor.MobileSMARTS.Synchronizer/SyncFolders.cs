/*
 * Builds the exchange utility's folder tree under the all-users application data folder. The base
 * folder holds logs and common licenses. A data folder below it holds the upload and download
 * conversion folders, each with its own archive, and the licenses copied from terminals. Paths are
 * recomputed on every read, and nothing exists on disk until InitFolders runs.
 */
using System.IO;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Папки утилиты обмена в общих данных приложений (%ProgramData%\Alnotor).
    /// </summary>
    public static class SyncFolders
    {
        /// <summary>
        /// Fixed subfolder of the all-users application data folder; every other path here derives
        /// from it, directly or through DataFolder.
        /// </summary>
        private static string BaseFolder
        {
            get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Alnotor"); }
        }

        public static string MainLogFolder
        {
            get { return Path.Combine(BaseFolder, "Logs"); }
        }

        public static string DataFolder
        {
            get { return Path.Combine(BaseFolder, "Synchronizer"); }
        }

        public static string UploadConvertFolder
        {
            get { return Path.Combine(DataFolder, "На терминал"); }
        }

        public static string DownloadConvertFolder
        {
            get { return Path.Combine(DataFolder, "С терминала"); }
        }

        public static string UploadArchiveFolder
        {
            get { return Path.Combine(UploadConvertFolder, "Архив"); }
        }

        public static string DownloadArchiveFolder
        {
            get { return Path.Combine(DownloadConvertFolder, "Архив"); }
        }

        /// <summary>Общая папка лицензий продукта.</summary>
        public static string LicenseFolder
        {
            get { return Path.Combine(BaseFolder, "Licenses"); }
        }

        /// <summary>Лицензии, скопированные с терминалов.</summary>
        public static string LicenseAppFolder
        {
            get { return Path.Combine(DataFolder, "Licenses"); }
        }

        /// <summary>
        /// Directory.CreateDirectory builds every missing level and ignores folders that already
        /// exist. Creating the archive folders therefore also creates their conversion folders and
        /// DataFolder.
        /// </summary>
        public static void InitFolders()
        {
            foreach (string folder in new[] { MainLogFolder, UploadArchiveFolder, DownloadArchiveFolder, LicenseFolder, LicenseAppFolder })
                Directory.CreateDirectory(folder);
        }
    }
}
