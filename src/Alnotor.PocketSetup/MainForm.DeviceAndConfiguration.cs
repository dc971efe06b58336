/*
 * MainForm, device and configuration part: add-in and preset XML applied to the device (files, registry), copying
 * to the device, .NET CF and its resources installed through ActiveSync, the server connection, the handlers of the
 * client settings and terminal models, and loading the chosen configuration.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Devices;
using System.Drawing.Imaging;
using System.Threading;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Security.Cryptography;
using System.IO.Compression;

using Alnotor.Collections;
using Alnotor.Infrastructure;
using Alnotor.Warehouse;


namespace Alnotor.PocketSetup
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Applies one add-in or preset XML to the connected device in two stages: the children of
        /// config/files go to CopyConfigFiles, then each child of config/registry becomes a device
        /// registry key with its values. A missing file, or a document whose root element is not
        /// named config, returns without any message. A failure while copying is shown to the user
        /// but does not stop the registry stage. Each registry entry has its own try, so one bad
        /// entry is reported and the remaining entries are still written.
        /// </summary>
        private void SetupAddinConfigXml(string configPath, RemoteDevice rapi, string remoteAppPath, string localDbPath, string remoteDbPath, ProcessForm form)
        {
            try
            {
                if (!File.Exists(configPath))
                    return;

                XmlDocument doc = new XmlDocument();
                doc.Load(configPath);
                XmlElement root = doc["config"];
                if (root == null)
                    return;

                // This inner try keeps a copy failure from reaching the outer catch, so the
                // registry section below is still processed after a file error.
                try
                {
                    //files to copy
                    XmlElement filesNode = root["files"];
                    if (filesNode != null)
                        CopyConfigFiles(filesNode, rapi, remoteAppPath, localDbPath, remoteDbPath, form);
                }
                catch (Exception ex)
                {
                    Log.Write($"Ошибка копирования дополнительных файлов из {configPath}", ex);
                    MessageBox.Show($"Ошибка копирования дополнительных файлов из {configPath}: {ex.Message}", this.Text);
                }

                //Добавляем настройки регистра
                XmlElement regUpdates = root["registry"];
                // With no registry section the method ends once the files are copied.
                if (regUpdates == null)
                    return;

                // Read once before the loop and reused for every entry. It replaces {%INSTALL
                // ROOT%} in string values; when it is null or empty, the placeholder is written to
                // the registry unchanged.
                string deviceHomePath = GetRemoteAppPath(rapi);
                foreach (XmlElement update in regUpdates.SelectNodes("*"))
                {
                    // Set before the try so the catch can read it. An entry that fails before its
                    // important attribute is parsed, such as one with an unknown root name, is
                    // always shown in a message box.
                    bool important = true;

                    try
                    {
                        XmlAttribute att_key = update.Attributes["key"];
                        if (att_key == null)
                            continue;

                        //Имя ветки реестра
                        string registryBranch = att_key.Value;

                        // The branch is split at the first backslash, e.g.
                        // "HKEY_LOCAL_MACHINE\Software\A\B" gives root "HKEY_LOCAL_MACHINE" and
                        // sub key "Software\A\B". With no backslash, the whole text is taken as
                        // the root and the sub key name is empty.
                        int separatorIndex = registryBranch.IndexOf(@"\");
                        string rootKeyName;
                        string localKeyName;
                        if (separatorIndex == -1)
                        {
                            rootKeyName = registryBranch;
                            localKeyName = "";
                        }
                        else
                        {
                            rootKeyName = registryBranch.Substring(0, separatorIndex);
                            localKeyName = registryBranch.Substring(separatorIndex + 1);
                        }

                        //Атрибут важности команды
                        XmlAttribute importantAttr = update.Attributes["important"];
                        // Only the text "false", in any letter case, turns the message box off. A
                        // missing attribute or any other value keeps errors for this entry
                        // visible.
                        if (importantAttr != null && importantAttr.Value != null && importantAttr.Value.ToLower() == "false")
                            important = false;

                        //Находим предка
                        RemoteDevice.DeviceRegistryKey root_key = null;
                        // Root names must be spelled in full and with exact case. Short forms such
                        // as HKLM throw, which the per-entry catch reports.
                        if (rootKeyName == "HKEY_CLASSES_ROOT")
                            root_key = rapi.DeviceRegistryClassesRoot;
                        else if (rootKeyName == "HKEY_CURRENT_USER")
                            root_key = rapi.DeviceRegistryCurrentUser;
                        else if (rootKeyName == "HKEY_LOCAL_MACHINE")
                            root_key = rapi.DeviceRegistryLocalMachine;
                        else if (rootKeyName == "HKEY_USERS")
                            root_key = rapi.DeviceRegistryUsers;
                        else
                            throw new ApplicationException($"Неизвестная ветка реестра: '{rootKeyName}'.");

                        //Создаем требуемый ключ
                        RemoteDevice.DeviceRegistryKey newKey = root_key.CreateSubKey(localKeyName);
                        if (newKey == null)
                        {
                            throw new ApplicationException($"Не удалось создать ключ реестра: '{registryBranch}'.");
                        }

                        //Добавляем его содержимое
                        foreach (XmlElement itemNode in update.SelectNodes("*"))
                        {
                            //имя параметра
                            XmlAttribute itemName = itemNode.Attributes["name"];
                            //значение параметра
                            XmlAttribute itemValue = itemNode.Attributes["value"];

                            // A missing name or value throws and ends this entry. Values already
                            // written to the same key stay written, and the rest of that entry's
                            // items are skipped.
                            if (itemName == null)
                                throw new ApplicationException("Нет атрибута 'name'.");

                            if (itemValue == null)
                                throw new ApplicationException("Нет атрибута 'value'.");

                            string item_name = itemName.Value;
                            string item_text_value = itemValue.Value;
                            Type item_type = null;
                            XmlAttribute itemType = itemNode.Attributes["type"];
                            object item_value = null;

                            // The type "hexstring" is matched ignoring case and bypasses
                            // Convert.ChangeType. Its converted value is written by the final
                            // object overload of SetValue unless it turns out to be a string or an
                            // int.
                            if (itemType != null && string.Compare(itemType.Value, "hexstring", true) == 0)
                            {
                                item_value = ConvertHexString(item_text_value);
                            }
                            else
                            {
                                // GetType with throwOnError false and ignoreCase true returns null
                                // for an unknown name, so an unknown or missing type falls back to
                                // string. For example, type="System.Int32" value="5" yields the
                                // int 5. A value that cannot be converted, such as "abc" as Int32,
                                // throws into the per-entry catch.
                                if (itemType != null)
                                    item_type = Type.GetType(itemType.Value, false, true);

                                if (item_type == null)
                                    item_type = typeof(string);

                                item_value = Convert.ChangeType(item_text_value, item_type);
                            }

                            if (item_value is string)
                            {
                                string item_text = item_value as string;

                                // This placeholder match is case-sensitive, unlike the paths in
                                // CopyConfigFiles, which are lowercased before substitution.
                                if (deviceHomePath != null && deviceHomePath != string.Empty)
                                    item_text = item_text.Replace("{%INSTALL ROOT%}", deviceHomePath);

                                // A backtick turns the text into a string array for the
                                // multi-string overload. For example, "a`b`c" gives {"a","b","c"},
                                // and "a`" gives {"a",""}.
                                if (item_text.IndexOf("`") > -1) // value is array of strings
                                {
                                    string[] values = item_text.Split('`');
                                    newKey.SetValue(item_name, values);
                                }
                                else
                                {
                                    newKey.SetValue(item_name, item_text);
                                }
                            }
                            else if (item_value is int)
                                newKey.SetValue(item_name, (int)item_value);
                            else
                                newKey.SetValue(item_name, item_value);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every failure is logged. A message box appears only when the entry was
                        // not marked important="false".
                        Log.Write($"Ошибка при записи данных в реестр терминала из {configPath}: {ex.Message}", ex);
                        if (important)
                            MessageBox.Show($"Ошибка при записи данных в реестр терминала из {configPath}: {ex.Message}", this.Text);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches what the inner handlers do not cover, such as malformed XML in doc.Load
                // or a failure in GetRemoteAppPath. This catch only shows a message and does not
                // log.
                MessageBox.Show($"Ошибка обработки дополнительного конфигурационного файла {configPath}: {ex.Message}", this.Text);
            }
        }

        
        /// <summary>
        /// Both server panels always share one visibility. In this document they are only called
        /// with false, from presetsBox_SelectedIndexChanged.
        /// </summary>
        private void ShowHideServerPath(bool show)
        {
        	if(!show)
        	{
        		advServerPropsPanel.Visible = false;
                serverConfigBox.Visible = false;
                return;
        	}
        	
            advServerPropsPanel.Visible = true;
            serverConfigBox.Visible = true;
        }
        
        /// <summary>
        /// Copies each child of the files element from its from attribute to its to attribute. An
        /// entry missing either attribute is skipped without notice. A source has one of three
        /// forms: a "device:" path copied within the device, a local directory copied recursively,
        /// or a single local file. The optional progress form is reset here; each entry then sets
        /// its own Maximum, so the bar shows progress for the current entry only.
        /// </summary>
        private void CopyConfigFiles(XmlElement filesNode, RemoteDevice rapi, string remoteAppPath, string localDBPath, string remoteDbPath, ProcessForm form)
        {
            if (form != null)
            {
                form.Label.Text = "";
                form.ProgressBar.Minimum = 0;
                form.ProgressBar.Value = 0;
                Application.DoEvents();
            }
            
            foreach (XmlElement fileNode in filesNode.SelectNodes("*"))
            {
                //from
                XmlAttribute attr_from = fileNode.Attributes["from"];
                if (attr_from == null ||
                    attr_from.Value == null ||
                    attr_from.Value == "")
                {
                    continue;
                }
                string fileFrom = attr_from.Value;
                // Lowercasing first makes every placeholder match case-insensitive, while the
                // substituted values keep their own case. For example, "%DB Root%\Data.sdf" with
                // localDBPath "C:\Db" becomes "C:\Db\data.sdf".
                fileFrom = fileFrom.ToLower();
                // When a source needs the database root and none was given, the entry is skipped
                // rather than copied from a path with an empty prefix.
                if (fileFrom.Contains("%db root%") && string.IsNullOrEmpty(localDBPath))
                    continue;
                fileFrom = fileFrom.Replace("%db root%", localDBPath);
                //to
                XmlAttribute attr_to = fileNode.Attributes["to"];
                if (attr_to == null ||
                    attr_to.Value == null ||
                    attr_to.Value == "")
                {
                    continue;
                }
                string fileTo = attr_to.Value;
                // The target accepts %targetdir%, {%install root%} and %install root%. The braced
                // form is replaced before the plain one; in the reverse order, the braces would be
                // left around the inserted path.
                fileTo = fileTo
                    .ToLower()
                    .Replace("%targetdir%", remoteAppPath);
                fileTo = fileTo.Replace("{%install root%}", remoteAppPath).Replace("%install root%", remoteAppPath);

                // Same skip rule as for the source: a destination that needs the device database
                // root is dropped when remoteDbPath is empty.
                if (fileTo.Contains("%db root%") && string.IsNullOrEmpty(remoteDbPath))
                    continue;
                fileTo = fileTo.Replace("%db root%", remoteDbPath);

                // The "device:" prefix stays on fileFrom because Copy tests for it and strips it
                // itself. remoteFile here only feeds the progress label.
                if (fileFrom.StartsWith("device:"))
                {
                    fileFrom = fileFrom
                        .ToLower()
                        .Replace("%targetdir%", remoteAppPath);
                    fileFrom = fileFrom.Replace("{%install root%}", remoteAppPath);
                    string remoteFile = fileFrom.Replace("device:", "");
                    if (form != null)
                    {
                        form.ProgressBar.Value = 0;
                        form.ProgressBar.Maximum = 100;
                        form.Label.Text = Path.GetFileName(remoteFile);
                        Application.DoEvents();
                    }

                    // For a single file, the bar jumps from 0 straight to its maximum on success.
                    // A failed copy leaves it at 0.
                    bool res = Copy(fileFrom, fileTo, rapi, false);
                    if (form != null)
                    {                        
                        if (res)
                        {
                            form.ProgressBar.Value = form.ProgressBar.Maximum;
                            Application.DoEvents();
                        }
                    }
                }
                else
                {
                    // Environment variables are expanded only for local sources. A relative path
                    // is resolved against the application's startup folder, not the current
                    // directory.
                    fileFrom = System.Environment.ExpandEnvironmentVariables(fileFrom);
                    //Если это директория, то рекурсивно копируем ее
                    if (!Path.IsPathRooted(fileFrom))
                        fileFrom = Path.Combine(Application.StartupPath, fileFrom);

                    // A directory is copied with all its subfolders. The bar's maximum is the file
                    // count, so each successful file advances it by one.
                    if (Directory.Exists(fileFrom))
                    {
                        //Рекурсивно копируем
                        string[] allfiles = Directory.GetFiles(fileFrom, "*", SearchOption.AllDirectories);
                        if (form != null)
                        {
                            form.ProgressBar.Value = 0;
                            form.ProgressBar.Maximum = allfiles.Length;
                            Application.DoEvents();
                        }

                        foreach (string fileItem in allfiles)
                        {
                            // The source prefix is cut off and separators become backslashes for
                            // the device. For example, source "c:\addins\data" with item
                            // "c:\addins\data\sub\a.txt" gives "sub\a.txt". Combined with target
                            // "\program files\app", this yields "\program files\app\sub\a.txt".
                            string relativePath = fileItem.Substring(fileFrom.Length).Replace(Path.DirectorySeparatorChar, '\\');
                            if (relativePath.StartsWith(@"\"))
                                relativePath = relativePath.Substring(1);
                            string destPath = Path.Combine(fileTo, relativePath);
                            if (form != null)
                            {
                                form.Label.Text = Path.GetFileName(fileItem);
                                Application.DoEvents();
                            }
                            
                            bool res = Copy(fileItem, destPath, rapi, false);
                            // The Maximum > Value guard keeps the bar within its range, and a
                            // failed file does not advance it.
                            if (form != null && form.ProgressBar.Maximum > form.ProgressBar.Value && res)
                            {
                                form.ProgressBar.Value++;
                                Application.DoEvents();
                            }
                        }
                    }
                    else
                    {
                        if (form != null)
                        {
                            form.ProgressBar.Value = 0;
                            form.ProgressBar.Maximum = 100;
                            form.Label.Text = Path.GetFileName(fileFrom);
                            Application.DoEvents();
                        }

                        bool res = Copy(fileFrom, fileTo, rapi, false);
                        if (form != null)
                        {                            
                            if (res)
                            {
                                form.ProgressBar.Value = form.ProgressBar.Maximum;
                                Application.DoEvents();
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Runs the program at activeSyncPath with two quoted .ini paths from appPath:
        /// installframework.ini, then the CE or mobile resource ini depending on whether versionBox
        /// shows "WinCE". A selected item in versionBox is required. The call blocks the UI thread
        /// until the process exits and returns its exit code unchanged; this method gives that code
        /// no meaning of its own.
        /// </summary>
        private int InstallFrameworkFromActiveSync(string appPath, String activeSyncPath)
        {
            string arguments = "";
            arguments += "\"" + Path.Combine(appPath, "installframework.ini") + "\"";
            if (versionBox.SelectedItem.ToString() == "WinCE")
                arguments += " \"" + Path.Combine(appPath, "installresourcesce.ini") + "\"";
            else
                arguments += " \"" + Path.Combine(appPath, "installresourcesmobile.ini") + "\"";

            var startInfo = new ProcessStartInfo(activeSyncPath, arguments);
            startInfo.WorkingDirectory = appPath;
            var rapiProc = Process.Start(startInfo);
           
            rapiProc.WaitForExit();
            return rapiProc.ExitCode;
        }
        
        /// <summary>
        /// Installs the .NET CF string resources matching the framework version found in the device
        /// registry. It returns 2 whenever nothing is started: no framework key, no values, an
        /// unknown version, resources already marked installed, or any exception. Otherwise it
        /// returns the installer's exit code.
        /// </summary>
        private int InstallNetResources(RemoteDevice rapi, string appPath, String activeSyncPath)
        {
            try
            {
                RemoteDevice.DeviceRegistryKey key = rapi.DeviceRegistryLocalMachine;
                RemoteDevice.DeviceRegistryKey netFramework = key.OpenSubKey(@"Software\Microsoft\.NETCompactFramework");
                if (netFramework == null)
                    return 2; // нет ключа

                string[] names = netFramework.GetValueNames();
                if (names == null || names.Length == 0)
                    return 2; // нет значений

                string NETCFVersion = "";
                // A value name starting with "2.0" that has a positive value sets 2.0 but keeps
                // scanning, while "3.5" wins at once. For names "2.0.7045.00"=1 and
                // "3.5.7283.00"=1, the result is "3.5" in either order, because 2.0 is never
                // written after the loop breaks.
                foreach (string name in names)
                {
                    int val = 0;
                    try
                    {
                        // Any value whose cast to int fails is left at 0 by the empty catch, so
                        // that name plays no part in choosing the version.
                        val = (int)netFramework.GetValue(name, 0L);
                    }
                    catch { }
                    if (val > 0)
                    {
                        if (name.StartsWith("2.0"))
                            NETCFVersion = "2.0";
                        else if (name.StartsWith("3.5"))
                        {
                            NETCFVersion = "3.5";
                            break;
                        }
                    }
                }

                string netRegKey = "";
                if (NETCFVersion == "2.0")
                    netRegKey = @"Software\Apps\Microsoft .NET CF 2.0 ENU-String Resource";
                else if (NETCFVersion == "3.5")
                    netRegKey = @"Software\Apps\Microsoft .NET CF 3.5 EN-String Resource";
                else
                    return 2; // неопределено, какая версия

                // An "Instl" value of 1 under the resource key counts as already installed. A
                // missing resource key lets installation go ahead.
                RemoteDevice.DeviceRegistryKey resKey = key.OpenSubKey(netRegKey);
                if (resKey != null)
                {
                    int res = (int)resKey.GetValue("Instl", 0);
                    if (res == 1)
                        return 2;
                }

                string arguments = "";

                // Four ini files cover the combinations of framework version (2.0 or 3.5) and
                // platform (WinCE or mobile).
                if (NETCFVersion == "2.0")
                {
                    if (versionBox.SelectedItem.ToString() == "WinCE")
                        arguments += "\"" + Path.Combine(appPath, "installresourcesce.ini") + "\"";
                    else
                        arguments += "\"" + Path.Combine(appPath, "installresourcesmobile.ini") + "\"";
                }
                else if (NETCFVersion == "3.5")
                {
                    if (versionBox.SelectedItem.ToString() == "WinCE")
                        arguments += "\"" + Path.Combine(appPath, "installresourcesce35.ini") + "\"";
                    else
                        arguments += "\"" + Path.Combine(appPath, "installresourcesmobile35.ini") + "\"";
                }
                else
                    return 2;

                var startInfo = new ProcessStartInfo(activeSyncPath, arguments);
                startInfo.WorkingDirectory = appPath;
                var proc = Process.Start(startInfo);

                proc.WaitForExit();
                return proc.ExitCode;
            }
            catch (System.Exception ex)
            {
                Log.Write("Не удалось проверить и установить файлы .NET ресурсов.", ex);
                return 2;
            }
        }
        
        /// <summary>
        /// Copies one file to the device and reports success. A "device:" source is copied within
        /// the device; when that source file does not exist, nothing is copied and true is still
        /// returned. A local source that does not exist returns false at once. Otherwise the copy
        /// is retried until it succeeds, the user answers No, or silent is set. Every call in this
        /// document passes silent as false, so each failure prompts the user.
        /// </summary>
        private bool Copy(string from, string to, RemoteDevice rapi, bool silent = false)
        {
            // Если внутри устройство, то используем системное копирование
            if (from.StartsWith("device:"))
            {
                string remoteFile = from.Replace("device:", "");
                try
                {
                    if (rapi.DeviceFileExists(remoteFile))
                        rapi.CopyFile(remoteFile, to, true);

                    return true;
                }
                catch (Exception ex)
                {
                    Log.Write($"Не удалось скопировать файл устройства {remoteFile} в {to}", ex);
                    return false;
                }
            }
            else
            {
                // Иначе предварительно проверим файл, и когда готовы, запишем на устройство. Естественно если все удачно.

                if (!File.Exists(from))
                {
                    Log.Write($"Файл для копирования {from} не существует.");
                    return false;
                }

                while (true)
                {
                    try
                    {
                        // The target's parent folder is everything before the last backslash or
                        // slash. A target with neither makes Substring throw, and that attempt
                        // counts as a failed copy.
                        string dir = to.Substring(0, to.LastIndexOfAny(new[] { '\\', '/' }));
                        CreateAllDirectories(dir, rapi);
                        // Only the CopyFileToDevice call is timed. The clamp to 1 ms below
                        // prevents division by zero for very fast copies.
                        DateTime startTime = DateTime.Now;
                        rapi.CopyFileToDevice(from, to, true);
                        DateTime stopTime = DateTime.Now;
                        double mSeconds = Math.Max((stopTime - startTime).TotalMilliseconds, 1);
                        // This keeps a running throughput estimate in the bytesInSec field. For
                        // the first file, e.g. 500000 bytes in 250 ms, it stores 2,000,000. Later
                        // files are averaged with the previous estimate, e.g. 300000 bytes in 100
                        // ms gives (int)3000*1000 = 3,000,000, which averages to 2,500,000.
                        if (bytesInSec == 0)
                            bytesInSec = (int)(new FileInfo(from).Length / mSeconds * 1000);
                        else
                            bytesInSec = (bytesInSec + (int)(new FileInfo(from).Length / mSeconds) * 1000) / 2;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log.Write(string.Format("Не удалось скопировать файл {0} в {1}", from, to), ex);
                    }

                    //Если происходила ошибка, который связанная с пропаданием устройства,
                    //то необходимо выходить из цикла постоянных попыток повторного
                    //копирования.
                    if (silent)
                    {
                        break;
                    }

                    // Answering Yes repeats the whole attempt, including creating the parent
                    // folders again.
                    DialogResult rslt = MessageBox.Show(string.Format("Не удалось скопировать файл {0} в {1}. Возможно недостаточно места. Попробовать еще раз?", from, to), "Ошибка копирования", MessageBoxButtons.YesNo, MessageBoxIcon.Stop);
                    if (rslt == DialogResult.No)
                        break;
                }

                return false;
            }
        }

        /// <summary>
        /// Creates a device folder and any missing ancestors, parent first, by recursing up to an
        /// existing path, an empty path or "\". For "\Program Files\App\Sub", it descends through
        /// "\Program Files\App" and "\Program Files" to "\", then creates the missing folders on
        /// the way back down. A failure is logged and returns false up the chain; ancestors already
        /// created are left in place.
        /// </summary>
        private bool CreateAllDirectories(string dir, RemoteDevice rapi)
        {
            if (rapi.DeviceFileExists(dir))
                return true;
            //for safe
            if (String.IsNullOrEmpty(dir) || dir == "\\")
                return true;

            string parentDir = Path.GetDirectoryName(dir);
            bool res = CreateAllDirectories(parentDir, rapi);
            if (!res)
                return false;

            try
            {
                rapi.CreateDirectory(dir);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write($"Не удалось создать директорию {dir}", ex);
            }

            return false;
        }

        /// <summary>
        /// Builds a DataStorage client for strUrl. If assigning Url throws, the address box is
        /// refilled from the config field and FormatWebServiceAddress(false) supplies a second
        /// address; a second failure is only logged, and the client is still returned. A domain
        /// takes precedence for credentials: domain, user and password; then user and password;
        /// otherwise the process's default credentials. The proxy always receives the same
        /// credentials as the service.
        /// </summary>
        private DataStorage CreateServerConnection(string strUrl)
        {
            DataStorage service = new DataStorage();
            try
            {
                service.Url = strUrl;
            }
            catch (Exception e)
            {
                Log.Write(strUrl, e);
                FillAdressBox(config);
                strUrl = FormatWebServiceAddress(false);
                try
                {
                    service.Url = strUrl;
                }
                catch (Exception e2)
                {
                    Log.Write(strUrl, e2);
                }
            }
            
            #region auth
            
            if (!string.IsNullOrEmpty(domainTextBox.Text))
            {
                service.Credentials = new NetworkCredential(userTextBox.Text, pswdTextBox.Text, domainTextBox.Text);
            }
            else if (!string.IsNullOrEmpty(userTextBox.Text))
            {
                service.Credentials = new NetworkCredential(userTextBox.Text, pswdTextBox.Text);
            }
            else
                service.Credentials = CredentialCache.DefaultCredentials;
            
            #endregion
            
            #region proxy
            
            if (!string.IsNullOrEmpty(proxyTextBox.Text))
            {
                service.Proxy = new WebProxy(proxyTextBox.Text);
            }
            else
            {
                // With no proxy text, a WebProxy with no address is set instead of leaving the
                // default system proxy in place.
                service.Proxy = new WebProxy();
            }
            
            service.Proxy.Credentials = service.Credentials;
            
            #endregion
            
            return service;
        }

        void noOnlineSyncBox_CheckedChanged(object sender, EventArgs e)
        {
            // syncOnlineBox can be used only while noOnlineSyncBox is unchecked.
            if (noOnlineSyncBox.Checked)
            {
                syncOnlineBox.Enabled = false;
            }
            else
            {
                syncOnlineBox.Enabled = true;
            }
        }

        void vibrateBox_CheckedChanged(object sender, EventArgs e)
        {
            if (vibrateBox.Checked)
            {
                vibrateDeviceBox.Enabled = true;
            }
            else
            {
                vibrateDeviceBox.Enabled = false;
            }
        }

        void versionBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only the item at index 2 of versionBox disables the network name box.
            if (versionBox.SelectedIndex == 2)
            {
                networkNameBox.Enabled = false;
            }
            else
            {
                networkNameBox.Enabled = true;
            }
        }

        void loadPresetButton_Click(object sender, EventArgs e)
        {
            // An empty preset name does nothing. Otherwise Presets\<name>.config is loaded, and a
            // copy in the selected instance's Client Installer folder is preferred when it exists.
            if (presetsBox.Text == null || presetsBox.Text == "")
                return;

            string filename = GetCorrectActualPath($"Presets\\{presetsBox.Text}.config");

            LoadAppSettings(filename, true);
        }

        /// <summary>
        /// Applies a newly chosen preset. Its .config settings are loaded first, then its companion
        /// .xml, if present, sets installResources, the visibility of the configuration chooser and
        /// the list of document folders. The picture, the setup check and the panel states follow.
        /// When there is no .xml file, the folder list and chooser visibility keep their values
        /// from the previous preset.
        /// </summary>
        void presetsBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Cleared first so a preset without a recommended path does not keep the previous
            // preset's path.
            recommendedDocPath = "";

            string filename = GetCorrectActualPath($"Presets\\{presetsBox.Text}.config");

            LoadAppSettings(filename, true);

            filename = GetCorrectActualPath($"Presets\\{presetsBox.Text}.xml");
            // Never set to true in this method, so each preset change hides the server panels.
            bool serverMode = false;

            if (File.Exists(filename))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(filename);

                XmlAttribute att_resources = doc.DocumentElement.Attributes["installResources"];
                // Reset for each preset and set only by the exact text "true". The OR with
                // commonInstallResources means a preset can turn resource installation on but
                // never off.
                installResources = false;
                if (att_resources != null && att_resources.Value == "true")
                    installResources = true;

                installResources |= commonInstallResources;

                // Visibility changes only when the attribute is present; an absent attribute keeps
                // the current state.
                XmlAttribute att_config = doc.DocumentElement.Attributes["chooseConfigFolder"];
                if (att_config != null)
                {
                    if (att_config.Value == "true")
                        chooseConfigComboBox.Visible = true;
                    else
                        chooseConfigComboBox.Visible = false;
                }
                XmlElement documentStorageNode = doc.DocumentElement["documentStorage"];

                // Defaults to true. Boolean.Parse accepts "true" or "false" in any case; any other
                // text is swallowed and leaves selection enabled.
                bool selectPathEnabled = true;
                whdocsBox.Items.Clear();

                if (documentStorageNode != null)
                {
                    XmlAttribute att_ena = documentStorageNode.Attributes["enableSelection"];
                    if (att_ena != null)
                    {
                        try
                        {
                            selectPathEnabled = Boolean.Parse(att_ena.Value);
                        }
                        catch { }
                    }

                    // Only path children are read. When several are marked selected or
                    // recommended, the last one wins.
                    foreach (XmlElement pathItem in documentStorageNode.SelectNodes("*"))
                    {
                        if (pathItem.Name == "path")
                        {
                            int itemIndex = whdocsBox.Items.Add(pathItem.InnerText);
                            XmlAttribute att_sel = pathItem.Attributes["selected"];
                            if (att_sel != null && att_sel.Value.ToLower() == "true")
                            {
                                whdocsBox.SelectedIndex = itemIndex;
                                modPathButton.Checked = true;
                            }

                            // Выделяем путь как рекомендованный для размещения документов.
                            XmlAttribute att_rec = pathItem.Attributes["recommended"];
                            if (att_rec != null && att_rec.Value.ToLower() == "true")
                                recommendedDocPath = pathItem.InnerText;
                        }
                    }
                }

                // When the preset lists no paths, four common storage-card document folders are
                // offered. This also guarantees that defaultPathButton_CheckedChanged has an item
                // 0 to fall back on.
                if (whdocsBox.Items.Count == 0)
                {
                    whdocsBox.Items.Add(@"\SD Card\Documents");
                    whdocsBox.Items.Add(@"\Storage Card\Documents");
                    whdocsBox.Items.Add(@"\SD\Documents");
                    whdocsBox.Items.Add(@"\Flash File Store\Documents");
                }

                documentsFolderBox.Enabled = selectPathEnabled;
            }

            ShowHideServerPath(serverMode);
        	LoadTsdImage();
        	
            CheckSetupAvaibility();

            // Without a selected preset, the property panels and the advanced button are disabled.
            // The not-found label is hidden only when a preset is selected.
            if (presetsBox.SelectedItem != null)
            {
                notFoundDeviceLabel.Visible = false;

                advPropsPanel.Enabled = true;
                simplePropsPanel.Enabled = true;
                advOpsButton.Enabled = true;
            }
            else
            {
                advPropsPanel.Enabled = false;
                simplePropsPanel.Enabled = false;
                advOpsButton.Enabled = false;
            }
        }

        /// <summary>
        /// This method processes the actual file path of the given file, relative to different install modes. Currently only Client Installer's are supported.
        /// </summary>
        private string GetCorrectActualPath(string relativeFilePath)
        {
            // For example, with instance folder "D:\Inst" and "Presets\A.config", "D:\Inst\Client
            // Installer\Presets\A.config" is used if it exists. Otherwise the startup-folder path
            // is returned, whether or not that file exists.
            string clientInstallerFilePath = "";
            if (selectedInstance != null)
            {
                clientInstallerFilePath = Path.Combine(Path.Combine(selectedInstance.Folder, "Client Installer"), relativeFilePath);
                if (System.IO.File.Exists(clientInstallerFilePath))
                    return clientInstallerFilePath;
            }

            return Path.Combine(Application.StartupPath, relativeFilePath);
        }

        private void LoadTsdImage()
        {
        	// The picture is always read from Images\<preset>.jpg under the startup folder, never
        	// from an instance folder. A missing or unreadable file clears the picture instead of
        	// throwing.
        	if (string.IsNullOrEmpty(presetsBox.Text))
        	{
        		tsdPictureBox.Image = null;
        		return;
        	}
        	
        	string filename = Path.Combine(Application.StartupPath, "Images\\" + presetsBox.Text + ".jpg");
            if (File.Exists(filename))
            {
            	try
            	{
            		tsdPictureBox.Load(filename);
            	}
            	catch
            	{
            		tsdPictureBox.Image = null;
            	}
            }
            else
            {
            	tsdPictureBox.Image = null;
            }
        }

        private void chooseConfigComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The selected item is assumed to be a ConfigItem. Two sentinel texts are matched
            // first: _strNoConfiguration clears the labels, and _strSelectConfiguration opens the
            // application picker. Any other item loads by its Source. FillAdressBox(null) runs
            // after every branch.
            ConfigItem item = chooseConfigComboBox.SelectedItem as ConfigItem;

            if (item.Text == _strNoConfiguration)
            {
                configAuthorLabel.Text = null;
                configDateLabel.Text = null;
                configDescrLabel.Text = null;

                CheckSetupAvaibility();
            }
            else if (item.Text == _strSelectConfiguration)
            {
                SelectBaseFromList();
            }
            else
            {
                switch (item.Source)
                {
                    case ConfigSource.Folder:
                        {
                            LoadCurrentEnvironment(item.FullDirPath);
                            CheckSetupAvaibility();
                        }
                        break;
                    // Server loading is asynchronous, so this CheckSetupAvaibility sees the
                    // cleared environment. service_GetEnvironmentCompleted runs the check again
                    // once the data arrives.
                    case ConfigSource.Server:
                        {
                            LoadServerEnvironment(item.FullDirPath);
                            CheckSetupAvaibility();
                        }
                        break;
                    // For an application instance, server mode loads from the address returned by
                    // SetDataStorageAddress; otherwise the instance's main data folder is loaded.
                    case ConfigSource.AppId:
                        {
                            AppsManager manager = new AppsManager();
                            AppInstance instance = manager.FindById(item.AppInstanceId);
                            var settings = instance.GetSettings();
                            if (settings.ServerMode)
                            {
                                LoadServerEnvironment(SetDataStorageAddress(settings));
                            }
                            else
                            {
                                LoadCurrentEnvironment(instance.Folders.MainDataFolder);
                            }
                        }
                        break;
                    default:
                        break;
                }

            }

            FillAdressBox(null);
        }

        private void SelectBaseFromList()
        {
            // Once a configuration has been chosen by application, later calls do nothing.
            if (_mode == Mode.AppId)
                return;

            AppsManager manager = new AppsManager();
            var instances = manager.GetAppInstances(true);
            if (instances.Count == 0)
                return;

            AppInstance selected = null;

            // A single instance is taken without a dialog. Cancelling the dialog returns before
            // _mode or selectedInstance change.
            if (instances.Count == 1)
                selected = instances[0];
            else
            {
                AppSelectForm form = new AppSelectForm();
                if (form.ShowDialog() == DialogResult.OK && form.SelectedAppInstance != null)
                    selected = form.SelectedAppInstance;
                else
                    return;
            }

            // Set before the item is added, because selecting it re-enters
            // chooseConfigComboBox_SelectedIndexChanged, and GetCorrectActualPath then looks in
            // this instance's folder.
            selectedInstance = selected;
            _mode = Mode.AppId;

            ConfigItem item = new ConfigItem(selected.Name, ConfigSource.AppId, selected.Id);
            item.AppInstanceId = selected.Id;

            // Duplicates are detected by FullDirPath, so choosing an instance that is already
            // listed neither adds nor selects anything.
            bool present = false;
            foreach (var ditem in chooseConfigComboBox.Items)
            {
                if (ditem is ConfigItem)
                {
                    ConfigItem current = (ConfigItem)ditem;
                    if (current.FullDirPath == item.FullDirPath)
                    {
                        present = true;
                        break;
                    }
                }
            }

            if (!present)
            {
                // Inserted before the last entry, so whatever item is last stays at the end. The
                // list holds at least the item whose selection led here, so the index is never
                // negative.
                chooseConfigComboBox.Items.Insert(chooseConfigComboBox.Items.Count - 1, item);
                if (chooseConfigComboBox.SelectedItem == item) // Mono: the selection stays on the index, now the new item, with no event
                    chooseConfigComboBox_SelectedIndexChanged(chooseConfigComboBox, EventArgs.Empty);
                else
                    chooseConfigComboBox.SelectedItem = item;
            }
        }

        /// <summary>
        /// Starts an asynchronous load from the server. The spinner is shown and the chooser is
        /// disabled until the completion handler restores them, which prevents a second request
        /// while one is running. A new client is created on every call, and the -= before += leaves
        /// exactly one subscription on it.
        /// </summary>
        private void LoadServerEnvironment(string strUrl)
        {
            currentEnvironment = null;
            loadConfigCircle.BringToFront();
            loadConfigCircle.Visible = true;
            chooseConfigComboBox.Enabled = false;
            service = CreateServerConnection(strUrl);
            service.GetEnvironmentCompleted -= new GetEnvironmentCompletedEventHandler(service_GetEnvironmentCompleted);
            service.GetEnvironmentCompleted += new GetEnvironmentCompletedEventHandler(service_GetEnvironmentCompleted);
            service.GetEnvironmentAsync(null, null);
        }

        /// <summary>
        /// The completion may arrive on a worker thread, so the body runs on the UI thread through
        /// Invoke. A cancelled or failed request is only logged, with no message box. On success,
        /// GetAuthorization is called synchronously on the UI thread. Any exception clears both
        /// fields, so the environment and the authorization are either both set or both null. The
        /// finally block always re-runs the setup check and re-enables the chooser.
        /// </summary>
        void service_GetEnvironmentCompleted(object sender, GetEnvironmentCompletedEventArgs e)
        {
            this.Invoke(new ThreadStart(() =>
            {
                try
                {
                    if (e.Cancelled || e.Error != null)
                    {
                        currentAutorization = null;
                        currentEnvironment = null;
                        Log.Write("Не удалось загрузить конфигурацию с сервера " + service.Url);
                    }
                    else
                    {
                        string xmlEnvironment = e.Result;
                        currentEnvironment = (Alnotor.Warehouse.Environment)Serializer.Deserialize(xmlEnvironment);
                        currentAutorization = (Alnotor.Warehouse.Authorization)Serializer.Deserialize(service.GetAuthorization(null));
                        if (currentAutorization == null)
                        {
                            throw new Exception("Не удалось загрузить информацию о пользователях.");
                        }

                        configAuthorLabel.Text = currentEnvironment.OwnerUserName;
                        configDateLabel.Text = currentEnvironment.LastUpdate.ToLongDateString();
                        configDescrLabel.Text = "нет описания";
                        if (!string.IsNullOrEmpty(currentEnvironment.Comment))
                        {
                            configDescrLabel.Text = currentEnvironment.Comment;
                        }
                    }
                }
                catch (Exception exp)
                {
                    currentAutorization = null;
                    currentEnvironment = null;
                    Log.Write("Не удалось загрузить конфигурацию с сервера", exp);
                    MessageBox.Show(this, exp.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
                finally
                {
                    CheckSetupAvaibility();
                    loadConfigCircle.SendToBack();
                    loadConfigCircle.Visible = false;
                    chooseConfigComboBox.Enabled = true;
                }
            }));
        }

        /// <summary>
        /// Loads the environment and the authorization from two XML files in a local folder; both
        /// files must exist. An empty path shows "не выбрана", while missing files or a failed load
        /// show "не удалось загрузить". Each failure clears both fields and shows
        /// configSelectPanel. A successful load does not hide that panel.
        /// </summary>
        void LoadCurrentEnvironment(string path)
        {
            if (path == "")
            {
                currentEnvironment = null;
                currentAutorization = null;
                configAuthorLabel.Text = "не выбрана";
                configDateLabel.Text = "не выбрана";
                configDescrLabel.Text = "не выбрана";

                configSelectPanel.Visible = true;
                return;
            }

            string envFile = Path.Combine(path, "Alnotor.Warehouse.Environment.xml");
            string authFile = Path.Combine(path, "Alnotor.Warehouse.Authorization.xml");

            if (!File.Exists(envFile) || !File.Exists(authFile))
            {
                currentEnvironment = null;
                currentAutorization = null;
                configAuthorLabel.Text = "не удалось загрузить";
                configDateLabel.Text = "не удалось загрузить";
                configDescrLabel.Text = "не удалось загрузить";

                configSelectPanel.Visible = true;
                Log.Write("Не найден файл конфигурации по пути " + path);
                return;
            }

            try
            {
                // A file holding another type gives null through the as cast, and the label line
                // then throws. A wrong authorization type fails its cast. Both reach the same
                // catch.
                currentEnvironment = Serializer.DeserializeFile(envFile) as Alnotor.Warehouse.Environment;
                currentAutorization = (Alnotor.Warehouse.Authorization)Serializer.DeserializeFile(authFile);
                configAuthorLabel.Text = currentEnvironment.OwnerUserName;
                configDateLabel.Text = currentEnvironment.LastUpdate.ToLongDateString();
                configDescrLabel.Text = "нет описания";
                if (!string.IsNullOrEmpty(currentEnvironment.Comment))
                {
                    configDescrLabel.Text = currentEnvironment.Comment;
                }
            }
            catch (Exception e)
            {
                Log.Write("Ошибка загрузки конфигурации " + path, e);
                currentEnvironment = null;
                currentAutorization = null;
                configAuthorLabel.Text = "не удалось загрузить";
                configDateLabel.Text = "не удалось загрузить";
                configDescrLabel.Text = "не удалось загрузить";
                configSelectPanel.Visible = true;
            }
        }

        /// <summary>
        /// True only when the Addins folder under the startup folder directly contains at least one
        /// *.xml file; subfolders are not searched. Any I/O error counts as no add-ins.
        /// </summary>
        private bool AddinsAvaible()
        {
            try
            {
                string addinsPath = Path.Combine(Application.StartupPath, "Addins");
                if (!Directory.Exists(addinsPath))
                    return false;

                string[] files = Directory.GetFiles(addinsPath, "*.xml");
                if (files.Length > 0)
                    return true;
            }
            catch { }

            return false;
        }

        private void defaultPathButton_CheckedChanged(object sender, EventArgs e)
        {
            if (defaultPathButton.Checked)
            {
                whdocsBox.Enabled = false;
            }
            else
            {
                whdocsBox.Enabled = true;
                // When switching to a custom path with an empty box, the first listed folder is
                // filled in. This needs whdocsBox to hold at least one item.
                if (whdocsBox.Text.Trim() == "")
                {
                    whdocsBox.Text = whdocsBox.Items[0].ToString();
                }
            }
            CheckSetupAvaibility();
        }

        /// <summary>
        /// Reads the DeviceId value from the first connected device's registry. When no device is
        /// connected, the exception reaches the caller after cleanup. A missing key gives "", and a
        /// non-string value gives null through the as cast. The manager and the device are disposed
        /// in separate try blocks, so a failure disposing one does not skip the other.
        /// </summary>
        private string GetDeviceCode()
        {
            RemoteDeviceManager manager = null;
            RemoteDevice device = null;
            try
            {
                manager = new RemoteDeviceManager();
                device = manager.Devices.FirstConnectedDevice;
                if (device == null)
                    throw new Exception("Терминал не подключен. Подключите терминал и установите соединение при помощи ActiveSync.");

                RemoteDevice.DeviceRegistryKey key = device.DeviceRegistryLocalMachine.OpenSubKey(@"SOFTWARE\Apps\Alnotor MobileSMARTS");
                if (key == null)
                    return "";

                return key.GetValue("DeviceId", "") as string;
            }
            finally
            {
                try
                {
                    if (manager != null)
                        manager.Dispose();
                }
                catch { }
                
                try
                {
                    if (device != null)
                        device.Dispose();
                }
                catch { }
            }
        }
    }
}
