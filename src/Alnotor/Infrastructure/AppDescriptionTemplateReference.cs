/*
 * Installs or updates an application base from a zip template that has the application description
 * at its root. The constructor opens the archive only to read that description, and Extract later
 * reopens it by file name. InstallByTemplate checks the platform and unpacks the files into the
 * base folder. It then returns a TemplateInstallCallbacks, whose OnAfterInstall the caller runs to
 * record the template in the base settings. UpdateByTemplate adds an application id check and an
 * optional zip backup, and turns any exception into a logged message and a false result.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Alnotor.Infrastructure
{
    /// <summary>Ход установки: сообщение и процент выполнения.</summary>
    public delegate void InstallationProcessCallBack(string message, int percent);

    /// <summary>
    /// Шаблон приложения (*.mstmpl): zip-архив папки базы с её описанием AppDescription.xml в корне.
    /// </summary>
    public class AppDescriptionTemplateReference
    {
        public const string BackupFolderName = "Backup";

        public AppDescriptionTemplateReference(string path)
        {
            TemplateFileName = path;
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                ZipArchiveEntry entry = zip.GetEntry(AppDescription.FileName);
                // A zip without the description entry is rejected at construction, so each
                // instance holds a loaded AppDescription.
                if (entry == null)
                    throw new InvalidDataException(string.Format("В шаблоне '{0}' нет описания приложения {1}.", path, AppDescription.FileName));
                using (var reader = new StreamReader(entry.Open()))
                    AppDescription = (AppDescription)AppsManager.LoadObjectFromString(reader.ReadToEnd());
            }
        }

        public string TemplateFileName { get; private set; }

        public AppDescription AppDescription { get; private set; }

        /// <summary>
        /// Разворачивает шаблон в папку новой базы. false (с записью в журнал), если правила шаблона не разрешают установку.
        /// </summary>
        public bool InstallByTemplate(AppInstance instance, AppInstanceSettings settings, InstallationProcessCallBack progress, out TemplateInstallCallbacks callbacks)
        {
            callbacks = null;
            if (!AppDescription.IsPlatformSupported())
            {
                Log.Write(string.Format("Шаблон '{0}' требует платформу версии {1} или выше.", TemplateFileName, AppDescription.MinPlatformVersion), Log.LogType.Warning);
                return false;
            }
            Extract(instance.Folder, progress);
            // Created only after extraction; on the false path callbacks stays null.
            callbacks = new TemplateInstallCallbacks(this);
            return true;
        }

        /// <summary>
        /// Обновляет конфигурацию базы из шаблона (настройки базы Settings.xml сохраняются), перед этим при makeBackup
        /// кладёт zip-копию папки базы в её папку Backup. Шаблон другого приложения применяется только с force.
        /// </summary>
        public bool UpdateByTemplate(AppInstance instance, bool makeBackup, bool force, InstallationProcessCallBack progress, out string message)
        {
            message = "";
            try
            {
                // force skips only the application id check; the platform check below still
                // applies.
                if (!force && AppDescription.AppId != instance.AppId)
                {
                    message = string.Format("Шаблон '{0}' предназначен для другого приложения.", AppDescription.AppName);
                    return false;
                }
                if (!AppDescription.IsPlatformSupported())
                {
                    message = string.Format("Шаблон требует платформу версии {0} или выше.", AppDescription.MinPlatformVersion);
                    return false;
                }
                // The backup is taken before extraction, so it holds the files as they were before
                // the update. On success, message then carries the backup path; without a backup
                // it stays empty.
                if (makeBackup)
                    message = "Резервная копия: " + Backup(instance.Folder);
                Extract(instance.Folder, progress);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("Ошибка обновления базы " + instance.Name + " из шаблона " + TemplateFileName, ex);
                message = ex.Message;
                return false;
            }
        }

        private void Extract(string folder, InstallationProcessCallBack progress)
        {
            using (ZipArchive zip = ZipFile.OpenRead(TemplateFileName))
            {
                // Directory entries have an empty Name and are skipped. The settings file at the
                // archive root is skipped too, so the base keeps its own settings.
                var entries = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name) && e.FullName != AppInstanceSettings.FileName).ToList();
                for (int i = 0; i < entries.Count; i++)
                {
                    // Zip paths use '/' and are converted to the local separator; existing files
                    // are overwritten.
                    string target = Path.Combine(folder, entries[i].FullName.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entries[i].ExtractToFile(target, true);
                    if (progress != null)
                        progress(entries[i].FullName, (i + 1) * 100 / entries.Count);
                }
            }
        }

        private static string Backup(string folder)
        {
            string backupFolder = Path.Combine(folder, BackupFolderName);
            Directory.CreateDirectory(backupFolder);
            // Named by the local date and time, down to the second.
            string backup = Path.Combine(backupFolder, DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
            using (ZipArchive zip = ZipFile.Open(backup, ZipArchiveMode.Create))
            {
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    string name = file.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar);
                    // Files under the Backup folder, including the archive being written, are left
                    // out so that backups do not contain earlier backups.
                    if (!name.StartsWith(BackupFolderName + Path.DirectorySeparatorChar))
                        zip.CreateEntryFromFile(file, name.Replace(Path.DirectorySeparatorChar, '/'));
                }
            }
            return backup;
        }
    }

    /// <summary>
    /// Действия после установки базы по шаблону: в настройках базы запоминается шаблон, из которого она создана.
    /// </summary>
    public class TemplateInstallCallbacks
    {
        private readonly AppDescriptionTemplateReference _template;

        public TemplateInstallCallbacks(AppDescriptionTemplateReference template)
        {
            _template = template;
        }

        public void OnAfterInstall(AppInstance instance, AppInstanceSettings settings, bool silent)
        {
            // Only the file name is stored, without its directory.
            settings.SetValue("TemplateFileName", Path.GetFileName(_template.TemplateFileName));
            instance.SaveSettings(settings);
            if (!silent)
                Log.Write(string.Format("База '{0}' создана по шаблону {1}", instance.Name, _template.AppDescription.GetDisplayString()));
        }
    }
}
