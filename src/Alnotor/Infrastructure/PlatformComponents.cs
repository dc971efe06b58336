/*
 * Finds and launches the platform's programs. Whether the server is installed comes from the
 * presence of the server admin executable, and the version comes from the installer's registry
 * value. Each Run method starts one named executable from the install folder with the database Id
 * as its argument, returning false when that file is absent.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Программы установленной платформы (в папке установки); запуск программы для базы - с ключом "/id &lt;Id базы&gt;".
    /// </summary>
    public static class PlatformComponents
    {
        public const string PlatformRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Alnotor Soft\Mobile SMARTS";

        public static bool IsServerInstalled
        {
            // Checks only that the file exists in the folder chosen by
            // FolderInfo.GetPlatformInstallDir, which may be this assembly's own folder.
            get { return File.Exists(FolderInfo.GetPlatformServerAdminExe()); }
        }

        /// <summary>Версия установленной платформы (записывается установщиком в реестр).</summary>
        public static Version GetMsiPlatformVersion()
        {
            string version = Registry.GetValue(PlatformRegistryKey, "Version", null) as string;
            // A missing key, a missing value and an empty string all count as not installed; a
            // string that is not a valid version makes the Version constructor throw instead.
            if (string.IsNullOrEmpty(version))
                throw new InvalidOperationException("Платформа Mobile SMARTS не установлена.");
            return new Version(version);
        }

        public static bool RunDesktopUtility(AppInstance instance)
        {
            return Run("Alnotor.MobileSMARTS.Desktop.exe", instance);
        }

        public static bool RunWinClient(AppInstance instance)
        {
            return Run("MobileSMARTS.WinClient.exe", instance);
        }

        public static bool RunLicenseManager(AppInstance instance)
        {
            return Run("Alnotor.LicenseManager.exe", instance);
        }

        public static bool RunXlsCsvUtility(AppInstance instance)
        {
            return Run("Alnotor.MobileSMARTS.XlsCsv.exe", instance);
        }

        private static bool Run(string exeName, AppInstance instance)
        {
            string path = Path.Combine(FolderInfo.GetPlatformInstallDir(), exeName);
            // Returns false without starting anything when the executable is missing; the process
            // is started without waiting, so true only means the launch call returned.
            if (!File.Exists(path))
                return false;
            Process.Start(path, "/id " + instance.Id);
            return true;
        }
    }
}
