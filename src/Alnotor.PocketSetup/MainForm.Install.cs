/*
 * MainForm, installation part: the helpers of Setup() (finding ActiveSync, admin rights, preset
 * attributes, the client folder on the device, copying the client config, preset files, configuration
 * and add-ins to the device, device code, reboot helper) and the check that enables the Setup button.
 */
using System;
using System.Collections.Generic;
using System.Devices;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

using Alnotor.Infrastructure;

namespace Alnotor.PocketSetup
{
    public partial class MainForm : Form
    {
        /// <summary>Client folder the installation CAB creates on the device when nothing else is known.</summary>
        private const string DefaultRemoteAppPath = @"\Application\MobileSMARTS";

        /// <summary>Folders where the client may be installed on the device, in the order they are looked for.</summary>
        private static readonly string[] KnownRemoteAppPaths =
        {
            @"\Application\MobileSMARTS",
            @"\Application\Alnotor MobileSMARTS",
            @"\FlashDisk\MobileSMARTS",
            @"\FlashDisk\Alnotor MobileSMARTS",
            @"\Flash Disk\MobileSMARTS",
            @"\Flash Disk\Alnotor MobileSMARTS",
            @"\Program Files\MobileSMARTS",
            @"\Program Files\Alnotor MobileSMARTS"
        };

        /// <summary>Files an installation may leave in the client folder and that the client does not need.</summary>
        private static readonly string[] UnnecessaryFileMasks = { "*.cab", "*.tmp", "_setup.xml" };

        private const string ItsUtilsFileName = "itsutils.dll";
        private const string DeviceLinkFolder = @"\Windows\Start Menu\Programs";

        /// <summary>The form title without the device code.</summary>
        private string titleWithoutDeviceCode;

        /// <summary>Whether a terminal was connected at the last CheckSetupAvaibility (null before the first one).</summary>
        private bool? lastDeviceConnected;

        #region Local files
        /// <summary>
        /// Folder holding the client files (MobileSMARTS.exe.config template etc.): the "Client Installer" folder of
        /// the chosen app instance when it exists, else the folder of this program.
        /// </summary>
        private string GetFilesPath()
        {
            if (selectedInstance != null && !string.IsNullOrEmpty(selectedInstance.Folder))
            {
                string clientInstaller = Path.Combine(selectedInstance.Folder, "Client Installer");
                if (Directory.Exists(clientInstaller))
                    return clientInstaller;
            }
            return Application.StartupPath;
        }

        /// <summary>Local path with '\' turned into the separator of this system when the path as written does not exist.</summary>
        private static string LocalPath(string path)
        {
            if (string.IsNullOrEmpty(path) || Path.DirectorySeparatorChar == '\\' || File.Exists(path) || Directory.Exists(path))
                return path;
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>Path of the client config that SaveAppSettings wrote (same choice as there).</summary>
        private string GetLocalClientConfigPath(string curDir)
        {
            string fileName = Path.Combine(GetFilesPath(), "MobileSMARTS.exe.config");
            if (!File.Exists(fileName))
                fileName = Path.Combine(curDir, "MobileSMARTS.exe.config");
            return fileName;
        }
        #endregion

        #region Environment checks
        /// <summary>
        /// Path of the ActiveSync (Windows Mobile Device Center) application manager CEAPPMGR.EXE, or null when it is
        /// not installed. On Windows it is registered under App Paths; elsewhere it is looked for on PATH and next to
        /// this program.
        /// </summary>
        private string FindActiveSync()
        {
            const string appManager = "CEAPPMGR.EXE";
            try
            {
                if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + appManager))
                    {
                        if (key != null)
                        {
                            string path = key.GetValue("") as string;
                            if (!string.IsNullOrEmpty(path))
                            {
                                path = System.Environment.ExpandEnvironmentVariables(path.Trim('"'));
                                if (File.Exists(path))
                                    return path;
                            }
                        }
                    }
                }

                var folders = new List<string>();
                string pathVariable = System.Environment.GetEnvironmentVariable("PATH");
                if (!string.IsNullOrEmpty(pathVariable))
                    folders.AddRange(pathVariable.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries));
                folders.Add(Application.StartupPath);

                foreach (string folder in folders)
                {
                    foreach (string name in new[] { appManager, "CEAPPMGR.exe", "ceappmgr.exe" })
                    {
                        try
                        {
                            string path = Path.Combine(folder.Trim('"'), name);
                            if (File.Exists(path))
                                return path;
                        }
                        catch (ArgumentException)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Не удалось найти ActiveSync (CEAPPMGR.EXE)", ex);
            }
            return null;
        }

        /// <summary>True when the program runs with administrator rights (root off Windows); otherwise says so and returns false.</summary>
        private bool CheckAdminRights()
        {
            bool isAdmin = false;
            try
            {
                if (System.Environment.OSVersion.Platform == PlatformID.Unix || System.Environment.OSVersion.Platform == PlatformID.MacOSX)
                {
                    isAdmin = GetUnixEffectiveUserId() == 0;
                }
                else
                {
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    {
                        isAdmin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Не удалось проверить права администратора", ex);
            }

            if (!isAdmin)
            {
                string message = "Для установки клиента на ТСД необходимы права администратора. Запустите программу от имени администратора.";
                Log.Write(message);
                MessageBox.Show(message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return isAdmin;
        }

        /// <summary>Effective user id of this process (from /proc), or -1 when it cannot be read.</summary>
        private static int GetUnixEffectiveUserId()
        {
            const string status = "/proc/self/status";
            if (File.Exists(status))
            {
                foreach (string line in File.ReadAllLines(status))
                {
                    if (!line.StartsWith("Uid:"))
                        continue;
                    string[] ids = line.Substring(4).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    int uid;
                    if (ids.Length > 1 && int.TryParse(ids[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uid))
                        return uid;
                }
            }
            return System.Environment.UserName == "root" ? 0 : -1;
        }
        #endregion

        #region Preset attributes
        /// <summary>Value of an attribute of the root element of a preset XML, or null when the file or attribute is absent.</summary>
        private string GetConfigAttr(string xmlPath, string attr)
        {
            try
            {
                xmlPath = LocalPath(xmlPath);
                if (string.IsNullOrEmpty(xmlPath) || !File.Exists(xmlPath))
                    return null;

                var doc = new XmlDocument();
                doc.Load(xmlPath);
                if (doc.DocumentElement == null)
                    return null;
                XmlAttribute attribute = doc.DocumentElement.Attributes[attr];
                return attribute == null ? null : attribute.Value;
            }
            catch (Exception ex)
            {
                Log.Write($"Не удалось прочитать атрибут {attr} из {xmlPath}", ex);
                return null;
            }
        }

        private bool GetConfigBoolAttr(string xmlPath, string attr, bool def)
        {
            string value = GetConfigAttr(xmlPath, attr);
            bool result;
            if (string.IsNullOrEmpty(value) || !bool.TryParse(value.Trim(), out result))
                return def;
            return result;
        }

        /// <summary>The preset asks for a reboot of the terminal after the installation (root attribute reboot="true").</summary>
        private bool NeedReboot(string xmlPath)
        {
            return GetConfigBoolAttr(xmlPath, "reboot", false);
        }
        #endregion

        #region Installation package
        /// <summary>
        /// Writes the ActiveSync .ini install20.&lt;root&gt;.ini (next to this program) for a terminal whose client
        /// goes to \&lt;root&gt;\MobileSMARTS: it installs the CAB MobileSMARTS.&lt;kind&gt;.cab when it exists, else the
        /// CAB of install20.ini, into that folder.
        /// </summary>
        private bool CreateNewCab(string kind, string root)
        {
            try
            {
                string curDir = Path.GetDirectoryName(Application.ExecutablePath);
                string iniName = "install20." + root.Replace(" ", "_") + ".ini";
                string iniPath = Path.Combine(curDir, iniName);

                string cabName = "MobileSMARTS." + kind + ".cab";
                if (!CabExists(curDir, cabName))
                {
                    cabName = null;
                    string baseIni = Path.Combine(curDir, "install20.ini");
                    if (File.Exists(baseIni))
                    {
                        foreach (string cab in ReadIniCabNames(baseIni))
                        {
                            cabName = cab;
                            break;
                        }
                    }
                }
                if (string.IsNullOrEmpty(cabName))
                {
                    Log.Write($"Не найден cab файл для установки в {root}");
                    return false;
                }

                string installDir = @"\" + root.Trim('\\') + @"\MobileSMARTS";
                var ini = new StringBuilder();
                ini.AppendLine("[CEAppManager]");
                ini.AppendLine("Version=1.0");
                ini.AppendLine("Component=MobileSMARTS");
                ini.AppendLine();
                ini.AppendLine("[CabFiles]");
                ini.AppendLine("Name=" + cabName);
                ini.AppendLine("InstallDir=" + installDir);
                File.WriteAllText(iniPath, ini.ToString());
                return true;
            }
            catch (Exception ex)
            {
                Log.Write($"Не удалось создать ini файл установки для {root}", ex);
                return false;
            }
        }

        private static bool CabExists(string folder, string cabName)
        {
            string[] candidates =
            {
                Path.Combine(folder, cabName),
                Path.Combine(folder, Path.GetFileNameWithoutExtension(cabName)),
                Path.Combine(Path.Combine(folder, "Cabs"), cabName),
                Path.Combine(Path.Combine(folder, "Cabs"), Path.GetFileNameWithoutExtension(cabName))
            };
            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate) || Directory.Exists(candidate))
                    return true;
            }
            return false;
        }

        /// <summary>CAB file names listed in the [CabFiles] section of an ActiveSync .ini.</summary>
        private static IEnumerable<string> ReadIniCabNames(string iniPath)
        {
            bool inCabFiles = false;
            foreach (string raw in File.ReadAllLines(iniPath, Encoding.Default))
            {
                string line = raw.Trim();
                if (line.StartsWith("["))
                {
                    inCabFiles = string.Equals(line, "[CabFiles]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (!inCabFiles || eq < 0)
                    continue;
                string value = line.Substring(eq + 1).Trim().Trim('"');
                if (value.EndsWith(".cab", StringComparison.OrdinalIgnoreCase))
                    yield return value;
            }
        }
        #endregion

        #region Client folder on the device
        /// <summary>
        /// Clears the install folder the device registry remembers, so that GetRemoteAppPath finds the folder the
        /// new installation writes.
        /// </summary>
        private void EmptyRemoteAppPath(RemoteDevice rapi)
        {
            foreach (string keyName in new[] { @"SOFTWARE\Apps\MC Sync", @"SOFTWARE\Apps\Alnotor MobileSMARTS" })
            {
                try
                {
                    RemoteDevice.DeviceRegistryKey key = rapi.DeviceRegistryLocalMachine.OpenSubKey(keyName);
                    if (key == null)
                        continue;
                    foreach (string valueName in new[] { "ProgDir", "InstallDir" })
                    {
                        if (key.GetValue(valueName, null) != null)
                            key.SetValue(valueName, "");
                    }
                }
                catch (Exception ex)
                {
                    Log.Write($"Не удалось очистить путь установки в реестре терминала ({keyName})", ex);
                }
            }
        }

        /// <summary>
        /// Client folder on the device: ProgDir or InstallDir of HKLM\SOFTWARE\Apps\MC Sync, then of
        /// HKLM\SOFTWARE\Apps\Alnotor MobileSMARTS (when that folder exists), then the first existing known folder;
        /// "" when none is found.
        /// </summary>
        private string GetRemoteAppPath(RemoteDevice rapi)
        {
            try
            {
                foreach (string keyName in new[] { @"SOFTWARE\Apps\MC Sync", @"SOFTWARE\Apps\Alnotor MobileSMARTS" })
                {
                    string path = ReadRemoteAppPath(rapi, keyName);
                    if (!string.IsNullOrEmpty(path))
                        return path;
                }

                foreach (string path in KnownRemoteAppPaths)
                {
                    if (rapi.DeviceFileExists(path))
                        return path;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Не удалось определить папку MobileSMARTS на терминале", ex);
            }
            return "";
        }

        private static string ReadRemoteAppPath(RemoteDevice rapi, string keyName)
        {
            try
            {
                RemoteDevice.DeviceRegistryKey key = rapi.DeviceRegistryLocalMachine.OpenSubKey(keyName);
                if (key == null)
                    return "";

                string path = null;
                try
                {
                    path = key.GetValue("ProgDir", "") as string;
                }
                catch
                {
                }
                if (string.IsNullOrEmpty(path))
                {
                    try
                    {
                        path = key.GetValue("InstallDir", "") as string;
                    }
                    catch
                    {
                    }
                }
                if (string.IsNullOrEmpty(path) || !rapi.DeviceFileExists(path))
                    return "";
                return path.TrimEnd('\\');
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Joins device path parts with '\' (device paths are Windows CE paths whatever the desktop is).</summary>
        private static string DevicePath(string folder, string name)
        {
            if (string.IsNullOrEmpty(folder))
                return @"\" + name.TrimStart('\\');
            return folder.TrimEnd('\\') + @"\" + name.TrimStart('\\');
        }

        /// <summary>Removes the leftovers of the installation package (CABs, temporary files) from the client folder.</summary>
        private void RemoveUnnecessaryFiles(RemoteDevice rapi, string remPath)
        {
            foreach (string mask in UnnecessaryFileMasks)
            {
                string[] files;
                try
                {
                    files = rapi.EnumFiles(remPath, mask);
                }
                catch (Exception ex)
                {
                    Log.Write($"Не удалось получить список файлов {mask} в {remPath}", ex);
                    continue;
                }
                foreach (string file in files)
                {
                    string remoteFile = DevicePath(remPath, Path.GetFileName(file.Replace('\\', '/')));
                    try
                    {
                        rapi.DeleteDeviceFile(remoteFile);
                    }
                    catch (Exception ex)
                    {
                        Log.Write($"Не удалось удалить файл {remoteFile} на терминале", ex);
                    }
                }
            }
        }
        #endregion

        #region Copying to the device
        /// <summary>Copies the client config written by SaveAppSettings into the client folder on the device.</summary>
        private bool CopyMobileSMARTSConfig(string curDir, string remPath, RemoteDevice rapi)
        {
            string localConfig = GetLocalClientConfigPath(curDir);
            string remoteConfig = DevicePath(remPath, "MobileSMARTS.exe.config");
            if (Copy(localConfig, remoteConfig, rapi, false))
                return true;

            string message = $"Не удалось скопировать файл настроек {localConfig} на терминал ({remoteConfig}). Установка прервана.";
            Log.Write(message);
            MessageBox.Show(message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        /// <summary>
        /// Copies the files of the chosen terminal model (folder Presets\&lt;model&gt;, if any: drivers, scanner
        /// libraries) into the client folder on the device, keeping subfolders.
        /// </summary>
        private bool CopyMobileSMARTSPreset(string remPath, RemoteDevice rapi)
        {
            if (string.IsNullOrEmpty(presetsBox.Text))
                return true;

            string presetFolder = GetCorrectActualPath(Path.Combine("Presets", presetsBox.Text));
            if (!Directory.Exists(presetFolder))
            {
                string own = Path.Combine(Path.Combine(GetFilesPath(), "Presets"), presetsBox.Text);
                if (!Directory.Exists(own))
                    return true;
                presetFolder = own;
            }

            foreach (string file in Directory.GetFiles(presetFolder, "*", SearchOption.AllDirectories))
            {
                string relative = file.Substring(presetFolder.Length).TrimStart(Path.DirectorySeparatorChar, '/');
                string remoteFile = DevicePath(remPath, relative.Replace(Path.DirectorySeparatorChar, '\\'));
                CreateAllDirectories(remoteFile.Substring(0, remoteFile.LastIndexOf('\\')), rapi);
                if (!Copy(file, remoteFile, rapi, false))
                {
                    string message = $"Не удалось скопировать файл модели терминала {file} на терминал. Установка прервана.";
                    Log.Write(message);
                    MessageBox.Show(message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Points the Start menu shortcut of the client at the folder it was installed to (a Windows CE shortcut is
        /// the text "&lt;length&gt;#&lt;command line&gt;").
        /// </summary>
        private bool ProcessMobileSMARTSLink(string remPath, RemoteDevice rapi)
        {
            string tempFile = null;
            try
            {
                string target = DevicePath(remPath, "MobileSMARTS.exe");
                if (!rapi.DeviceFileExists(target) || !rapi.DeviceFileExists(DeviceLinkFolder))
                    return false;

                string command = "\"" + target + "\"";
                string link = command.Length.ToString(CultureInfo.InvariantCulture) + "#" + command;
                tempFile = Path.GetTempFileName();
                File.WriteAllText(tempFile, link);
                rapi.CopyFileToDevice(tempFile, DevicePath(DeviceLinkFolder, "MobileSMARTS.lnk"), true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("Не удалось создать ярлык MobileSMARTS на терминале", ex);
                return false;
            }
            finally
            {
                if (tempFile != null)
                {
                    try
                    {
                        File.Delete(tempFile);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Works out the documents folder on the device (from the form) and the local folder of the chosen
        /// configuration, and copies the configuration's database files into the documents folder.
        /// documents: device folder; configPath: local folder, null when the configuration is not a folder.
        /// </summary>
        private bool CopyConfigurationAndDocuments(string remPath, RemoteDevice rapi, out string documents, out string configPath)
        {
            configPath = null;
            if (defaultPathButton.Checked || string.IsNullOrEmpty(whdocsBox.Text.Trim()))
                documents = DevicePath(remPath, "Documents");
            else
                documents = whdocsBox.Text.Trim().TrimEnd('\\');

            if (!CreateAllDirectories(documents, rapi))
            {
                string message = $"Не удалось создать папку документов {documents} на терминале.";
                Log.Write(message);
                MessageBox.Show(message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            var item = chooseConfigComboBox.SelectedItem as ConfigItem;
            if (item == null || item.Text == _strNoConfiguration || item.Text == _strSelectConfiguration || string.IsNullOrEmpty(item.FullDirPath))
                return true;

            string folder = null;
            switch (item.Source)
            {
                case ConfigSource.Folder:
                    folder = item.FullDirPath;
                    break;
                case ConfigSource.AppId:
                    {
                        AppInstance instance = new AppsManager().FindById(item.AppInstanceId ?? item.FullDirPath);
                        if (instance != null && !instance.GetSettings().ServerMode)
                            folder = instance.Folders.MainDataFolder;
                    }
                    break;
                default:
                    // The client takes a server configuration from the server itself.
                    return true;
            }
            if (string.IsNullOrEmpty(folder))
                return true;

            if (!Directory.Exists(folder) || currentEnvironment == null)
            {
                string message = $"Конфигурация {folder} не загружена. Продолжить установку без конфигурации?";
                Log.Write(message);
                if (MessageBox.Show(message, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return false;
                return true;
            }

            configPath = folder;
            foreach (string file in Directory.GetFiles(folder))
            {
                string remoteFile = DevicePath(documents, Path.GetFileName(file));
                if (!Copy(file, remoteFile, rapi, false))
                {
                    string message = $"Не удалось скопировать файл конфигурации {file} на терминал. Установка прервана.";
                    Log.Write(message);
                    MessageBox.Show(message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            return true;
        }

        /// <summary>Applies Common.xml (files and registry for every terminal model), if present.</summary>
        private void SetupCommonConfigXml(RemoteDevice rapi, string remPath, string documents, string configPath, ProcessForm form)
        {
            string common = LocalPath(GetCorrectActualPath("Common.xml"));
            if (!File.Exists(common))
                return;
            SetupAddinConfigXml(common, rapi, remPath, configPath, documents, form);
        }

        /// <summary>
        /// Applies the files and registry sections of a preset XML. The worker reads a &lt;config&gt; root; the
        /// &lt;files&gt; and &lt;registry&gt; of a preset with another root are handed over in such a document.
        /// </summary>
        private void LoadConfigXml(string xmlPath, RemoteDevice rapi, string remPath, string documents, string configPath, ProcessForm form)
        {
            xmlPath = LocalPath(xmlPath);
            if (string.IsNullOrEmpty(xmlPath) || !File.Exists(xmlPath))
            {
                Log.Write($"Не найден файл настроек модели терминала {xmlPath}");
                return;
            }

            string tempFile = null;
            try
            {
                var doc = new XmlDocument();
                doc.Load(xmlPath);
                XmlElement root = doc.DocumentElement;
                if (root == null)
                    return;
                if (root.Name == "config")
                {
                    SetupAddinConfigXml(xmlPath, rapi, remPath, configPath, documents, form);
                    return;
                }

                XmlElement files = root["files"];
                XmlElement registry = root["registry"];
                if (files == null && registry == null)
                    return;

                var config = new XmlDocument();
                XmlElement configRoot = config.CreateElement("config");
                config.AppendChild(configRoot);
                if (files != null)
                    configRoot.AppendChild(config.ImportNode(files, true));
                if (registry != null)
                    configRoot.AppendChild(config.ImportNode(registry, true));
                tempFile = Path.GetTempFileName();
                config.Save(tempFile);
                SetupAddinConfigXml(tempFile, rapi, remPath, configPath, documents, form);
            }
            catch (Exception ex)
            {
                Log.Write($"Ошибка обработки файла настроек модели терминала {xmlPath}", ex);
                MessageBox.Show($"Ошибка обработки файла настроек модели терминала {xmlPath}: {ex.Message}", Text);
            }
            finally
            {
                if (tempFile != null)
                {
                    try
                    {
                        File.Delete(tempFile);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>Applies every add-in XML (Addins\*.xml next to this program and in the instance's Client Installer folder).</summary>
        private void SetupCommonAddins(RemoteDevice rapi, string remPath, string documents, string configPath, ProcessForm form)
        {
            var folders = new List<string>();
            if (AddinsAvaible())
                folders.Add(Path.Combine(Application.StartupPath, "Addins"));
            string own = Path.Combine(GetFilesPath(), "Addins");
            if (Directory.Exists(own) && !folders.Contains(own))
                folders.Add(own);

            foreach (string folder in folders)
            {
                string[] files;
                try
                {
                    files = Directory.GetFiles(folder, "*.xml");
                }
                catch (Exception ex)
                {
                    Log.Write($"Не удалось получить список дополнений в {folder}", ex);
                    continue;
                }
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string file in files)
                    SetupAddinConfigXml(file, rapi, remPath, configPath, documents, form);
            }
        }

        /// <summary>Copies itsutils.dll (the device-side helper that reboots the terminal) to \Windows and returns its device path.</summary>
        private string CopyItsUtils(RemoteDevice rapi)
        {
            string remote = DevicePath(@"\Windows", ItsUtilsFileName);
            string local = Path.Combine(GetFilesPath(), ItsUtilsFileName);
            if (!File.Exists(local))
                local = Path.Combine(Application.StartupPath, ItsUtilsFileName);

            if (File.Exists(local))
            {
                CreateAllDirectories(@"\Windows", rapi);
                if (!Copy(local, remote, rapi, true))
                    Log.Write($"Не удалось скопировать {local} на терминал");
            }
            else if (!rapi.DeviceFileExists(remote))
            {
                Log.Write($"Не найден файл {ItsUtilsFileName}");
            }
            return remote;
        }
        #endregion

        #region Form
        /// <summary>Shows the code of the connected terminal in the title; errors are shown when showErrors is set.</summary>
        private void UpdateDeviceCode(bool showErrors)
        {
            if (titleWithoutDeviceCode == null)
                titleWithoutDeviceCode = Text;

            string code = "";
            try
            {
                code = GetDeviceCode();
            }
            catch (Exception ex)
            {
                if (showErrors)
                    MessageBox.Show(ex.Message, titleWithoutDeviceCode, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            Text = string.IsNullOrEmpty(code)
                ? titleWithoutDeviceCode
                : $"{titleWithoutDeviceCode} — код ТСД: {code}";
        }

        /// <summary>Value of a binary registry item written as hex ("0A 1B FF", "0a,1b,ff", "0x0A1BFF").</summary>
        private object ConvertHexString(string hex)
        {
            var digits = new StringBuilder();
            string text = hex ?? "";
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(2);
            foreach (char c in text)
            {
                if (Uri.IsHexDigit(c))
                    digits.Append(c);
                else if (!char.IsWhiteSpace(c) && c != ',' && c != '-' && c != ':')
                    throw new FormatException($"Неверное шестнадцатеричное значение: '{hex}'.");
            }
            if (digits.Length % 2 != 0)
                digits.Insert(0, '0');

            var bytes = new byte[digits.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(digits.ToString(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return bytes;
        }

        /// <summary>Enables Setup when a terminal model and a configuration are chosen and a terminal is connected.</summary>
        private void CheckSetupAvaibility()
        {
            bool presetChosen = presetsBox.SelectedItem != null && !string.IsNullOrEmpty(presetsBox.Text);
            var item = chooseConfigComboBox.SelectedItem as ConfigItem;
            bool configChosen = item != null && item.Text != _strSelectConfiguration;
            bool documentsChosen = defaultPathButton.Checked || !string.IsNullOrEmpty(whdocsBox.Text.Trim());

            bool deviceConnected = false;
            try
            {
                using (var manager = new RemoteDeviceManager())
                {
                    RemoteDevice device = manager.Devices.FirstConnectedDevice;
                    deviceConnected = device != null;
                    if (device != null)
                        device.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Write("Не удалось проверить подключение терминала", ex);
            }

            setupButton.Enabled = presetChosen && configChosen && documentsChosen && deviceConnected;

            // A terminal was connected or disconnected: show the code of the one now connected.
            if (lastDeviceConnected != deviceConnected)
            {
                lastDeviceConnected = deviceConnected;
                UpdateDeviceCode(false);
            }
        }
        #endregion
    }
}
