/*
 * Fills a combo box with configuration sources chosen by _mode, reads a client config file into
 * the form's controls, writes the controls back into that file, and drives installation onto a
 * connected handheld device. LoadAppSettings stores the parsed file in the config field and keeps
 * every non-appSettings section in differentSections or differentDeviceSections. SaveAppSettings
 * later joins those kept sections back in after writing the control values. Setup runs from
 * setupButton_Click while connectionTimer is disabled. It validates the selections, calls
 * SaveAppSettings, and starts an external installer with an ini file. It then waits for the
 * installed folder to appear on the device, copies configuration and documents, and may install
 * framework files and reboot the device.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Management;
using System.Net.NetworkInformation;
using System.Devices;
using System.Runtime.InteropServices;
using System.Security;
using System.Net;
using Alnotor.Infrastructure;

namespace Alnotor.PocketSetup
{
	public partial class MainForm : System.Windows.Forms.Form
	{
		#region Methods
		#region Fill
		/// <summary>
		/// Index 0 always holds the no-configuration entry added first, so every "SelectedIndex =
		/// 1" below points at the entry added right after it.
		/// </summary>
		private void FillConfigs()
		{
			chooseConfigComboBox.Items.Add(new ConfigItem(_strNoConfiguration, ConfigSource.Folder, null));
			if (_mode == Mode.AppId)
			{
				// Looks up the application instance by the id passed in _strPath and keeps it in
				// selectedInstance.
				var manager = new AppsManager();
				var instance = manager.FindById(_strPath);
				selectedInstance = instance;

				var settings = instance.GetSettings();
				// The instance's ServerMode flag decides whether its entry points at its main data
				// folder or at a server data-storage address.
				if (!settings.ServerMode)
				{
					chooseConfigComboBox.Items.Add(new ConfigItem(instance.Name, ConfigSource.Folder, instance.Folders.MainDataFolder)
						{ AppInstanceId = instance.Id }
					);
				}
				else
				{
					// SetDataStorageAddress also writes the address into webServiceUrlTextBox as a
					// side effect, so this branch changes the visible address field.
					chooseConfigComboBox.Items.Add(new ConfigItem(instance.Name, ConfigSource.Server, SetDataStorageAddress(settings))
						{ AppInstanceId = instance.Id }
					);
				}


				chooseConfigComboBox.SelectedIndex = 1;
			}
			else if (_mode == Mode.Folder)
			{
				chooseConfigComboBox.Items.Add(new ConfigItem(null, ConfigSource.Folder, _strPath));
				chooseConfigComboBox.SelectedIndex = 1;
			}
			else if (_mode == Mode.LocalServer)
			{
				chooseConfigComboBox.Items.Add(new ConfigItem(_strLocalServerConfiguration, ConfigSource.Server, _strPath));
				chooseConfigComboBox.SelectedIndex = 1;
			}
			else if (_mode == Mode.WebServiceUrl)
			{
				if (commonShowServerPath)
				{
					// A new Guid gives each call its own temp folder. If creating it fails, the
					// error is only logged and the entry is still added with that path.
					string cache = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
					try
					{
						if (!Directory.Exists(cache))
						{
							Directory.CreateDirectory(cache);
						}
					}
					catch (Exception ex)
					{
						Log.Write("Не удалось создать временную папку для серверной конфигурации", ex);
					}
					chooseConfigComboBox.Items.Add(new ConfigItem("Загрузка с сервера", ConfigSource.Server, cache));
				}
				// The Russian-named folder is preferred. "Configs" is used only when that folder
				// does not exist, and when neither exists no folder entries are added.
				string path = Path.Combine(Application.StartupPath, "Конфигурации");
				if (!Directory.Exists(path))
				{
					path = Path.Combine(Application.StartupPath, "Configs");
				}
				if (Directory.Exists(path))
				{
					string[] paths = Directory.GetDirectories(path);
					foreach (string strPath in paths)
					{
						// Each subfolder becomes an entry with an empty display name.
						chooseConfigComboBox.Items.Add(new ConfigItem("", ConfigSource.Folder, strPath));
					}

				}

				// Items already contains the entry from the first line, so this check always
				// passes and index 0, the no-configuration entry, is selected.
				if (chooseConfigComboBox.Items.Count > 0)
				{
					chooseConfigComboBox.SelectedIndex = 0;
				}
				// The "select configuration" entry is appended after the selection is made, so it
				// always ends up last.
				chooseConfigComboBox.Items.Add(new ConfigItem(_strSelectConfiguration, ConfigSource.Folder, null));
			}
			else
			{
				// In any other mode the path entry and the "select" entry are added, and no
				// selection is set here.
				chooseConfigComboBox.Items.Add(new ConfigItem(null, ConfigSource.Folder, _strPath));
				chooseConfigComboBox.Items.Add(new ConfigItem(_strSelectConfiguration, ConfigSource.Folder, null));
			}
		}
		#endregion

		#region EventHandlers
		private void exitButton_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// The timer stays off while Setup runs. The finally block turns it back on after a normal
		/// return as well as after an exception.
		/// </summary>
		private void setupButton_Click(object sender, System.EventArgs e)
		{
			try
			{
				connectionTimer.Enabled = false;
				Setup();
				return;
			}
			catch (Exception ex)
			{
				// Exceptions are swallowed here. They are written to the log only if the log has
				// been initialized.
				if (Log.IsInitialized)
				{
					Log.Write(ex);
				}
			}
			finally
			{
				connectionTimer.Enabled = true;
			}
		}
		#endregion
		#region Web service helpers
		private string FormatWebServiceAddress(bool withZ)
		{
			string strAddress = webServiceUrlTextBox.Text;
			if (strAddress.IndexOf('/') < 0)
			{
				if ((strAddress.IndexOf(':') < 0) && (defaultPort != ""))
				{
					strAddress = string.Format("{0}:{1}", strAddress, defaultPort);
				}
				strAddress = string.Format("http://{0}/MobileSMARTS/DataStorage.asmx", strAddress);
			}
			if (withZ && gzipBox.Checked && strAddress.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
			{
				strAddress = "z" + strAddress;
			}
			return strAddress;
		}

		/// <summary>
		/// Адрес DataStorage серверной базы (к адресу её сервера добавляется MobileSMARTS/DataStorage.asmx); он же
		/// ставится в поле адреса, из которого берётся адрес для настроек клиента.
		/// </summary>
		private string SetDataStorageAddress(AppInstanceSettings settings)
		{
			string address = settings.GetDataServerAddress();
			Uri uri;
			if (Uri.TryCreate(address, UriKind.Absolute, out uri) && uri.AbsolutePath == "/")
			{
				address = new Uri(uri, "MobileSMARTS/DataStorage.asmx").ToString();
			}
			// FormatWebServiceAddress reads the text box, so the address must be stored there
			// first. withZ is false, so no compression prefix is added here.
			webServiceUrlTextBox.Text = address;
			return FormatWebServiceAddress(false);
		}
		#endregion
		#region Save configs
		/// <summary>
		/// Returns false when the user declines a documents-path warning or the chosen storage root
		/// is missing on the device. It throws when the connection-check interval is invalid. The
		/// file is read from GetFilesPath() if it exists there, otherwise from next to the
		/// executable.
		/// </summary>
		private bool SaveAppSettings(RemoteDevice rapi)
		{
			string fileName = Path.Combine(GetFilesPath(), "MobileSMARTS.exe.config");
			if (!File.Exists(fileName))
			{
				fileName = Path.Combine(
					Path.GetDirectoryName(Application.ExecutablePath),
					"MobileSMARTS.exe.config");
			}

			var configFile = new Special.Configuration.ConfigurationFile(fileName);

			int timerCheck;
			// A non-integer or a zero value jumps to the catch block, which focuses the box and
			// throws a message that Setup's catch block shows. Negative numbers pass this check.
			try
			{
				timerCheck = Convert.ToInt32(checkConnectionBox.Text);
				if (timerCheck == 0)
				{
					throw new Exception();
				}
			}
			catch
			{
				checkConnectionBox.Focus();
				checkConnectionBox.SelectAll();
				throw new Exception("Неверное число секунд для проверки соединения.");
			}
			// An empty onlineSyncInterval is written when "no online sync" is checked.
			string sync = "";
			if (noOnlineSyncBox.Checked == false)
			{
				sync = syncOnlineBox.Value.ToString();
			}
			// withZ is true, so the stored address can carry the "z" compression prefix.
			string ws = FormatWebServiceAddress(true);

			configFile.AppSettings["webService"] = ws;
			try
			{
				int slashIndex = ws.LastIndexOf("/");
				var updateService = ws.Substring(0, slashIndex) + "/UpdateService.asmx";
				configFile.AppSettings["updateService"] = updateService;
			}
			catch
			{
			}
			// applicationId is written only in AppId mode and only when the instance is found. Any
			// error here is ignored, and the file's existing value is left in place.
			if (_mode == Mode.AppId)
			{
				try
				{
					var selectedItem = (ConfigItem)chooseConfigComboBox.SelectedItem;
					if (!string.IsNullOrEmpty(selectedItem.AppInstanceId))
					{
						var manager = new AppsManager();
						var instance = manager.FindById(selectedItem.AppInstanceId);
						if (instance != null)
						{
							configFile.AppSettings["applicationId"] = instance.Id;
						}
					}
				}
				catch
				{
				}
			}

			Special.Configuration.ConfigurationFile.ConfigurationSettingsSection section;
			// The network section is created when the file lacks it, so its keys can always be
			// assigned.
			if (!configFile.Sections.TryGetValue("network", out section))
			{
				section = new Special.Configuration.ConfigurationFile.ConfigurationSettingsSection("network");
				configFile.Sections.Add(section.Name, section);
			}
			section["domainUser"] = userTextBox.Text;
			section["userPassword"] = pswdTextBox.Text;
			section["domain"] = domainTextBox.Text;
			section["proxy"] = proxyTextBox.Text;
			section["checkConnectionInterval"] = checkConnectionBox.Text;
			section["beginCheckConnectionDelay"] = delayConnectionBox.Value.ToString();
			if (gzipBox.Checked)
			{
				section["useCompression"] = "true";
			}
			else section["useCompression"] = "false";

			// The same out variable is reused for the keys section.
			if (!configFile.Sections.TryGetValue("keys", out section))
			{
				section = new Special.Configuration.ConfigurationFile.ConfigurationSettingsSection("keys");
				configFile.Sections.Add(section.Name, section);
			}
			section["blockWindowHotKey"] = blockWindowBox.Text;
			section["escapeKey"] = escComboBox.Text;
			section["enterKey"] = enterComboBox.Text;
			section["changeUserKey"] = changeUserBox.Text;

			configFile.AppSettings["onlineSyncInterval"] = sync;
			configFile.AppSettings["syncTime"] = syncTimeBox.Checked.ToString();
			configFile.AppSettings["blockMode"] = blockBox.Checked.ToString();
			configFile.AppSettings["wakeuphandling"] = wakeuphandling.ToString();
			// The default option stores an empty documentsPath. When a recommended path exists for
			// the device, the user must confirm first, and answering No aborts the save.
			if (defaultPathButton.Checked)
			{
				if (!string.IsNullOrEmpty(recommendedDocPath))
				{
					string message = "Для Вашей модели терминала рекомендовано хранить документы на SD-карте! Вы выбрали \"Documents\" внутри папки установки программы! Это может привести к некорректной работе программы в случае использования большого справочника номенклатуры или крупных документов. Все равно продолжить установку?";
					Log.Write(message);
					DialogResult result = MessageBox.Show(message, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Hand);
					if (result != DialogResult.Yes)
					{
						return false;
					}
				}
				configFile.AppSettings["documentsPath"] = "";
			}
			else
			{
				string documentsPath = whdocsBox.Text;
				if (!string.IsNullOrEmpty(recommendedDocPath))
				{
					// The comparison trims both strings and ignores letter case, so " \SD\Docs"
					// matches "\sd\docs".
					if (this.whdocsBox.Text.Trim().ToLower() != recommendedDocPath.Trim().ToLower())
					{
						string message = string.Format("Для Вашей модели терминала рекомендовано хранить документы на SD-карте! Вы выбрали другой путь ({0})! Это может привести к некорректной работе программы в случае использования большого справочника номенклатуры или крупных документов. Все равно продолжить установку?", documentsPath);
						Log.Write(message);
						DialogResult result = MessageBox.Show(message, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Hand);
						if (result != DialogResult.Yes)
						{
							return false;
						}
					}
				}
				// The storage root is checked on the device. Example: "\Storage Card\Docs" splits
				// into "", "Storage Card" and "Docs", so "\Storage Card" must exist. A path with
				// no backslash gives one part and skips the check.
				string[] strs = documentsPath.Split('\\');
				if (strs.Length > 1)
				{
					string sDiskName = "\\" + strs[1];
					if (!rapi.DeviceFileExists(sDiskName))
					{
						string message = string.Format("SD-карта памяти не установлена или корневой путь {0} не существует! Вставьте SD-карту или выберите другое место для хранения документов на ТСД.", sDiskName);
						Log.Write(message);
						MessageBox.Show(message, "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
						return false;
					}
				}
				configFile.AppSettings["documentsPath"] = whdocsBox.Text;
			}
			configFile.AppSettings["folderBasedExchange"] = folderBasedExchangeVal;
			configFile.AppSettings["storageMemoryAllocation"] = storageMemoryAllocationVal;
			configFile.AppSettings["memoryWarnings"] = memoryWarnings;
			configFile.AppSettings["screenMode"] = screenMode;

			// Index 0 writes an empty osVersion plus the network name. Index 1 writes the selected
			// text plus the network name. Any higher index writes the selected text and an empty
			// network name. LoadAppSettings maps these back as empty → 0, "ce"/"wince" → 2,
			// anything else → 1.
			if (versionBox.SelectedIndex == 0)
			{
				configFile.AppSettings["osVersion"] = "";
				configFile.AppSettings["networkName"] = this.networkNameBox.Text;
			}
			else
			{
				configFile.AppSettings["osVersion"] = versionBox.SelectedItem.ToString();
				if (versionBox.SelectedIndex == 1)
				{
					configFile.AppSettings["networkName"] = this.networkNameBox.Text;
				}
				else configFile.AppSettings["networkName"] = "";
			}

			configFile.AppSettings["playSounds"] = soundsBox.Checked.ToString();
			// -1 marks vibration as off. LoadAppSettings reads this value back as an unchecked
			// box.
			if (!vibrateBox.Checked)
			{
				configFile.AppSettings["vibrateNumber"] = "-1";
			}
			else
			{
				configFile.AppSettings["vibrateNumber"] = vibrateDeviceBox.Value.ToString();
			}
			configFile.AppSettings["processLog"] = processLogBox.Checked.ToString();

			if (kioskBox.Checked)
			{
				configFile.AppSettings["kiosk"] = "true";
			}
			else configFile.AppSettings["kiosk"] = "false";
			if (nomenuBox.Checked)
			{
				configFile.AppSettings["nomenu"] = "true";
			}
			else configFile.AppSettings["nomenu"] = "false";
			if (autorunBox.Checked)
			{
				configFile.AppSettings["autorun"] = "true";
			}
			else configFile.AppSettings["autorun"] = "false";
			configFile.AppSettings["connectionType"] = connectionType;
			// checkaftersave and askAboutAutorun are written only when non-empty, so an empty
			// field leaves the file's own value untouched.
			if (!string.IsNullOrEmpty(checkAfterSave))
			{
				configFile.AppSettings["checkaftersave"] = checkAfterSave;
			}
			if (!string.IsNullOrEmpty(askAboutAutorun))
			{
				configFile.AppSettings["askAboutAutorun"] = askAboutAutorun;
			}
			// Sections kept by LoadAppSettings are joined after the form's values are set. The
			// configuration-folder sections come first, then the device sections.
			foreach (var otherSection in differentSections)
			{
				configFile.Join(otherSection);
			}
			foreach (var otherSection in differentDeviceSections)
			{
				configFile.Join(otherSection);
			}
			configFile.SaveDocument();
			return true;
		}
		/// <summary>
		/// Reuses the attribute if the node already has one with that name. Otherwise it creates
		/// and appends it, then sets the value.
		/// </summary>
		private void AssignAttributeValue(XmlDocument xmlDoc, XmlNode node, string attrName, string attrValue)
		{
			var aExistedAttr = node.Attributes[attrName];
			if (aExistedAttr == null)
			{
				aExistedAttr = xmlDoc.CreateAttribute(attrName);
				node.Attributes.Append(aExistedAttr);
			}
			aExistedAttr.Value = attrValue;
		}
		#endregion
		#region Load configs
		private void FillAdressBox(Special.Configuration.ConfigurationFile config)
		{
			// The address box is reset and hidden first, so every early return below leaves it
			// hidden and empty.
			msServerIpBox.Visible = false;
			msIpLabel.Visible = false;
			msServerIpBox.Items.Clear();
			msServerIpBox.Text = "";
			var selectedItem = chooseConfigComboBox.SelectedItem as ConfigItem;

			if (selectedItem == null
				|| string.IsNullOrEmpty(selectedItem.AppInstanceId)
				|| _mode != Mode.AppId)
			{
				return;
			}

			var manager = new AppsManager();
			var instance = manager.FindById(selectedItem.AppInstanceId);
			var settings = instance.CacheSettings; // get raw settings to work with ALL addresses straight
			if (!settings.ServerMode)
			{
				return;
			}

			// Only local-server mode offers a choice of this machine's IP addresses. Loopback
			// addresses (localhost, 127.0.0.x) and link-local addresses (169.254.x) are skipped,
			// and duplicates are added once.
			if (settings.LocalServerMode)
			{
				int index = -1;
				foreach (NetworkAdapter adapter in NetworkAdapter.GetNetworkAdapters(true))
				{
					if ((adapter.IPAddress != "localhost") && (!adapter.IPAddress.StartsWith("127.0.0.")) && (!adapter.IPAddress.StartsWith("169.254.")))
					{
						if (!msServerIpBox.Items.Contains(adapter.IPAddress))
						{
							int itemIndex = msServerIpBox.Items.Add(adapter.IPAddress);
							// The first address starting with 192.168., 10. or 172. becomes the
							// selection. Later matches do not replace it.
							if (index < 0)
							{
								if (adapter.IPAddress.StartsWith("192.168.")
									|| adapter.IPAddress.StartsWith("10.")
									|| adapter.IPAddress.StartsWith("172."))
								{
									index = itemIndex;
								}
							}
						}
					}
				}
				// An index of -1 leaves nothing selected when no address matched those prefixes.
				msServerIpBox.SelectedIndex = index;
				// The box is shown unless there is exactly one address, so it is also shown when
				// the list is empty.
				if (msServerIpBox.Items.Count != 1)
				{
					msServerIpBox.Visible = true;
					msIpLabel.Visible = true;
				}
			}
		}
		private void LoadAppSettings(string fileName, bool forDevice)
		{
			// An empty name falls back to the same lookup as SaveAppSettings: the files path
			// first, then next to the executable.
			if (string.IsNullOrEmpty(fileName))
			{
				fileName = Path.Combine(GetFilesPath(), "MobileSMARTS.exe.config");
				if (!File.Exists(fileName))
				{
					fileName = Path.Combine(
						Path.GetDirectoryName(Application.ExecutablePath),
						"MobileSMARTS.exe.config");
				}
			}

			config = new Special.Configuration.ConfigurationFile(fileName);

			// forDevice chooses which list receives the non-appSettings sections. The list is
			// cleared first so repeated loads do not pile up sections.
			if (forDevice)
			{
				differentDeviceSections.Clear();
				foreach (var otherSection in config.Sections.Values)
				{
					if (otherSection != config.AppSettings)
					{
						differentDeviceSections.Add(otherSection);
					}
				}
			}
			else
			{
				differentSections.Clear();
				foreach (var otherSection in config.Sections.Values)
				{
					if (otherSection != config.AppSettings)
					{
						differentSections.Add(otherSection);
					}
				}
			}


			// The address box is refreshed before any control is filled from the file.
			FillAdressBox(config);

			Special.Configuration.ConfigurationFile.ConfigurationSettingsSection section;
			// Network values overwrite controls only when non-empty, so a blank key keeps whatever
			// the control already shows. A delay value that cannot be parsed is ignored.
			if (config.Sections.TryGetValue("network", out section))
			{
				if (!string.IsNullOrEmpty(section["domainUser"]))
				{
					userTextBox.Text = section["domainUser"];
				}
				if (!string.IsNullOrEmpty(section["userPassword"]))
				{
					pswdTextBox.Text = section["userPassword"];
				}
				if (!string.IsNullOrEmpty(section["domain"]))
				{
					domainTextBox.Text = section["domain"];
				}
				if (!string.IsNullOrEmpty(section["proxy"]))
				{
					proxyTextBox.Text = section["proxy"];
				}
				if (!string.IsNullOrEmpty(section["checkConnectionInterval"]))
				{
					checkConnectionBox.Text = section["checkConnectionInterval"];
				}
				if (!string.IsNullOrEmpty(section["beginCheckConnectionDelay"]))
				{
					try
					{
						delayConnectionBox.Value = Convert.ToDecimal(section["beginCheckConnectionDelay"]);
					}
					catch { }
				}
			}

			if (config.Sections.TryGetValue("keys", out section))
			{
				if (!string.IsNullOrEmpty(section["blockWindowHotKey"]))
				{
					blockWindowBox.Text = section["blockWindowHotKey"];
				}
				// Unlike the other keys, the escape and enter keys are cleared when missing, so a
				// value from an earlier load does not carry over.
				if (!string.IsNullOrEmpty(section["escapeKey"]))
				{
					escComboBox.Text = section["escapeKey"];
				}
				else
				{
					escComboBox.Text = "";
				}
				if (!string.IsNullOrEmpty(section["enterKey"]))
				{
					enterComboBox.Text = section["enterKey"];
				}
				else
				{
					enterComboBox.Text = "";
				}
				if (!string.IsNullOrEmpty(section["changeUserKey"]))
				{
					changeUserBox.Text = section["changeUserKey"];
				}
			}

			if (!string.IsNullOrEmpty(config.AppSettings["networkName"]))
			{
				networkNameBox.Text = config.AppSettings["networkName"];
			}
			if (!string.IsNullOrEmpty(config.AppSettings["folderBasedExchange"]))
			{
				folderBasedExchangeVal = config.AppSettings["folderBasedExchange"];
			}
			// storageMemoryAllocationVal is reset to "" when missing. folderBasedExchange,
			// memoryWarnings and screenMode keep their previous values.
			if (!string.IsNullOrEmpty(config.AppSettings["storageMemoryAllocation"]))
			{
				storageMemoryAllocationVal = config.AppSettings["storageMemoryAllocation"];
			}
			else
			{
				storageMemoryAllocationVal = "";
			}
			if (!string.IsNullOrEmpty(config.AppSettings["memoryWarnings"]))
			{
				memoryWarnings = config.AppSettings["memoryWarnings"];
			}
			if (!string.IsNullOrEmpty(config.AppSettings["screenMode"]))
			{
				screenMode = config.AppSettings["screenMode"];
			}
			// A value that cannot be parsed checks "no online sync". An empty value leaves both
			// controls as they were.
			if (!string.IsNullOrEmpty(config.AppSettings["onlineSyncInterval"]))
			{
				string sOnlineSync = config.AppSettings["onlineSyncInterval"];
				try
				{
					syncOnlineBox.Value = Convert.ToDecimal(sOnlineSync);
					noOnlineSyncBox.Checked = false;
				}
				catch
				{
					noOnlineSyncBox.Checked = true;
				}
			}
			if (!string.IsNullOrEmpty(config.AppSettings["blockMode"]))
			{
				try
				{
					blockBox.Checked = Convert.ToBoolean(config.AppSettings["blockMode"]);
				}
				catch
				{
				}
			}
			// wakeuphandling defaults to true and stays true if the value is missing or is not a
			// boolean.
			wakeuphandling = true;
			if (!string.IsNullOrEmpty(config.AppSettings["wakeuphandling"]))
			{
				try
				{
					wakeuphandling = Convert.ToBoolean(config.AppSettings["wakeuphandling"]);
				}
				catch
				{
				}
			}
			if (!string.IsNullOrEmpty(config.AppSettings["syncTime"]))
			{
				try
				{
					syncTimeBox.Checked = Convert.ToBoolean(config.AppSettings["syncTime"]);
				}
				catch
				{
				}
			}
			// An empty documentsPath selects the default-path option, mirroring how
			// SaveAppSettings writes it.
			whdocsBox.Text = config.AppSettings["documentsPath"];
			if (string.IsNullOrEmpty(whdocsBox.Text))
			{
				defaultPathButton.Checked = true;
			}
			else
			{
				modPathButton.Checked = true;
			}
			string osVersion = config.AppSettings["osVersion"];
			if (string.IsNullOrEmpty(osVersion))
			{
				versionBox.SelectedIndex = 0;
			}
			else if ((string.Compare(osVersion, "ce", true) == 0) || (string.Compare(osVersion, "wince", true) == 0))
			{
				versionBox.SelectedIndex = 2;
			}
			else
			{
				versionBox.SelectedIndex = 1;
			}
			if (!string.IsNullOrEmpty(config.AppSettings["playSounds"]))
			{
				try
				{
					soundsBox.Checked = Convert.ToBoolean(config.AppSettings["playSounds"]);
				}
				catch
				{
				}
			}
			// -1 unchecks vibration. Any other number sets the count and checks the box. A value
			// that cannot be parsed, or one outside the control's range, throws and unchecks it. A
			// missing key unchecks the box and resets the count to the control's minimum.
			if (!string.IsNullOrEmpty(config.AppSettings["vibrateNumber"]))
			{
				try
				{
					decimal number = Convert.ToDecimal(config.AppSettings["vibrateNumber"]);
					if (number == decimal.MinusOne)
					{
						vibrateBox.Checked = false;
					}
					else
					{
						vibrateDeviceBox.Value = number;
						vibrateBox.Checked = true;
					}
				}
				catch
				{
					vibrateBox.Checked = false;
				}
			}
			else
			{
				vibrateBox.Checked = false;
				vibrateDeviceBox.Value = vibrateDeviceBox.Minimum;
			}
			if (!string.IsNullOrEmpty(config.AppSettings["processLog"]))
			{
				try
				{
					processLogBox.Checked = Convert.ToBoolean(config.AppSettings["processLog"]);
				}
				catch
				{
				}
			}

			// kiosk, nomenu and autorun are checked only for "true" in any letter case. Any other
			// non-empty text unchecks them, and a missing key leaves them unchanged.
			if (!string.IsNullOrEmpty(config.AppSettings["kiosk"]))
			{
				if (config.AppSettings["kiosk"].ToLower() == "true")
				{
					kioskBox.Checked = true;
				}
				else
				{
					kioskBox.Checked = false;
				}
			}
			if (!string.IsNullOrEmpty(config.AppSettings["nomenu"]))
			{
				if (config.AppSettings["nomenu"].ToLower() == "true")
				{
					nomenuBox.Checked = true;
				}
				else
				{
					nomenuBox.Checked = false;
				}
			}
			if (!string.IsNullOrEmpty(config.AppSettings["autorun"]))
			{
				if (config.AppSettings["autorun"].ToLower() == "true")
				{
					autorunBox.Checked = true;
				}
				else
				{
					autorunBox.Checked = false;
				}
			}
			// connectionType is reset to "" when missing, so SaveAppSettings then writes an empty
			// value.
			if (!string.IsNullOrEmpty(config.AppSettings["connectionType"]))
			{
				connectionType = config.AppSettings["connectionType"];
			}
			else connectionType = "";
			if (!string.IsNullOrEmpty(config.AppSettings["checkaftersave"]))
			{
				checkAfterSave = config.AppSettings["checkaftersave"];
			}
			if (!string.IsNullOrEmpty(config.AppSettings["askAboutAutorun"]))
			{
				askAboutAutorun = config.AppSettings["askAboutAutorun"];
			}
		}
		#endregion
		/// <summary>
		/// Both buttons stay disabled for the whole run. The finally block re-enables them and
		/// disposes the device manager and device, ignoring any error from disposal.
		/// </summary>
		private void Setup()
		{
			RemoteDeviceManager rdm = null;
			RemoteDevice rapi = null;
			this.setupButton.Enabled = false;
			this.exitButton.Enabled = false;
			try
			{
				// Anything that is not a ConfigItem, including no selection, triggers a warning
				// whose default button is No.
				if (!(chooseConfigComboBox.SelectedItem is ConfigItem))
				{
					DialogResult result = MessageBox.Show(
						"Не выбрана конфигурация клиента ТСД. Это может привести к некорректной работе ТСД. Продолжить установку?",
						"Предупреждение", MessageBoxButtons.YesNo, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button2);
					if (result != DialogResult.Yes)
					{
						return;
					}
				}
				if (presetsBox.SelectedItem == null || string.IsNullOrEmpty(presetsBox.Text))
				{
					MessageBox.Show("Не выбран мобильный терминал.");
					return;
				}
				string activeSync = FindActiveSync();
				
				if (string.IsNullOrEmpty(activeSync))
				{
					MessageBox.Show(
						"Ошибка инициализации. Попробуйте переустановить Active Sync или Mobile Device Center.",
						Text);
					return;
				}
				if (!CheckAdminRights())
				{
					return;
				}
				// Only the first connected device is used.
				rdm = new RemoteDeviceManager();
				rapi = rdm.Devices.FirstConnectedDevice;
				if (rapi == null)
				{
					MessageBox.Show(
						"Терминал не подключен. Подключите терминал и установите соединение при помощи ActiveSync.",
						Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
				// Settings are validated and saved before anything is installed. A declined
				// warning or a missing storage root stops here, and a thrown validation message
				// reaches the catch below.
				if (!SaveAppSettings(rapi))
				{
					return;
				}
				// The preset's framework attribute defaults to "2.0" when it is absent.
				string presetPath = GetCorrectActualPath(string.Format(@"Presets\{0}.xml",
					presetsBox.Text));
				string frmwrk = GetConfigAttr(presetPath, "framework");
				if (string.IsNullOrEmpty(frmwrk))
					frmwrk = "2.0";
				string presetIni = GetConfigAttr(presetPath, "ini");
				string curDir = Path.GetDirectoryName(Application.ExecutablePath);
				string iniName;
				string root = "";
				// An explicit ini attribute wins. Otherwise a root attribute gives
				// "install20.<root>.ini" with spaces replaced by underscores, so "Model X" gives
				// "install20.Model_X.ini". Without a root, framework "3.5" gives install35.ini,
				// "2.0" gives install20.ini and any other value gives install.ini.
				if (string.IsNullOrEmpty(presetIni))
				{
					root = GetConfigAttr(presetPath, "root");
					if (!string.IsNullOrEmpty(root))
					{
						iniName = "install20." + root.Replace(" ", "_") + ".ini";
					}
					else if (frmwrk == "3.5")
					{
						iniName = "install35.ini";
					}
					else if (frmwrk == "2.0")
					{
						iniName = "install20.ini";
					}
					else
					{
						iniName = "install.ini";
					}
				}
				else
				{
					iniName = presetIni;
				}
				// root is non-empty only when it came from the preset with no ini attribute, so
				// only that case builds a new cab first.
				if (!string.IsNullOrEmpty(root))
				{
					if (!CreateNewCab("Other", root))
					{
						MessageBox.Show("Не удалось создать cab или ini файл " + iniName + " для установки. Установка невозможна!",
							this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
						return;
					}
				}
				// The ini path is quoted so a directory with spaces stays one argument.
				string cmdName = "\"" + Path.Combine(curDir, iniName) + "\"";
				var psi = new ProcessStartInfo(activeSync, cmdName);
				EmptyRemoteAppPath(rapi);
				psi.WorkingDirectory = curDir;
				psi.UseShellExecute = false;
				Process process = Process.Start(psi);

				// This call blocks the form until the installer exits, and only exit code 1 counts
				// as success.
				process.WaitForExit();
				int exitCode = process.ExitCode;

				if (exitCode != 1)
				{
					MessageBox.Show("Установка невозможна. Проверьте установлен ли ActiveSync, и вставлено ли устройство в док.",
						this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				string remPath = null;
				// The loop runs until the device reports an existing install path. Each failed
				// check asks the user, where OK checks again and Cancel abandons setup.
				while (string.IsNullOrEmpty(remPath) || !rapi.DeviceFileExists(remPath))
				{
					remPath = GetRemoteAppPath(rapi);
					if (string.IsNullOrEmpty(remPath) || !rapi.DeviceFileExists(remPath))
					{
						DialogResult res = MessageBox.Show("Установка на ТСД еще не выполнена. Проверьте экран терминала и нажмите ОК после полного завершения установки.",
							this.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
						if (res == DialogResult.Cancel) return;
					}
				}
				// Each copy step can abort setup by returning false. The remaining steps then do
				// not run.
				RemoveUnnecessaryFiles(rapi, remPath);
				if (!CopyMobileSMARTSConfig(curDir, remPath, rapi)) return;
				if (!CopyMobileSMARTSPreset(remPath, rapi)) return;
				ProcessMobileSMARTSLink(remPath, rapi);
				string configPath;
				string documents;
				if (!CopyConfigurationAndDocuments(remPath, rapi, out documents, out configPath))
				{
					return;
				}
				// The progress form stays open across the three configuration steps and is closed
				// once all three finish.
				ProcessForm processForm = new ProcessForm();
				processForm.Show();
				SetupCommonConfigXml(rapi, remPath, documents, configPath, processForm);
				LoadConfigXml(presetPath, rapi, remPath, documents, configPath, processForm);
				SetupCommonAddins(rapi, remPath, documents, configPath, processForm);
				processForm.Close();
				UpdateDeviceCode(false);
				//copy done
				exitCode = 2;
				bool installFramework = GetConfigBoolAttr(presetPath, "installFramework", false);
				if (installFramework)
				{
					DialogResult dr = DialogResult.Yes;
					// For 2.0 and 2.0 SP2, the user is asked only when cgacutil.exe exists on the
					// device. Otherwise dr stays Yes and the install runs without a prompt. Other
					// versions get only a warning and are never installed here.
					if ((frmwrk == "2.0") || (frmwrk == "2.0 SP2"))
					{
						if (rapi.DeviceFileExists(@"\Windows\cgacutil.exe"))
						{
							dr = MessageBox.Show("Установить .NET Compact Framework 2.0 SP2 и файлы ресурсов?", "Установка Compact Framework",
							MessageBoxButtons.YesNo, MessageBoxIcon.Question);
						}
					}
					else
					{
						MessageBox.Show(string.Format("На ТСД должен быть установлен .NET Compact Framework {0}. Не забудьте установить это приложение.", frmwrk),
							"Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
						dr = DialogResult.No;
					}
					if (dr == DialogResult.Yes)
					{
						exitCode = InstallFrameworkFromActiveSync(curDir, activeSync);
					}
				}
				else
				{
					// When the framework is not installed, resource files are installed by default
					// unless the preset sets installNETResources to false.
					bool installNetResources = GetConfigBoolAttr(presetPath, "installNETResources", true);
					if (installNetResources)
					{
						exitCode = InstallNetResources(rapi, curDir, activeSync);
					}
				}
				// The reboot branch always returns, so neither the success message nor the start
				// prompt is shown.
				if (NeedReboot(presetPath))
				{
					DialogResult reboot = MessageBox.Show("Для завершения установки необходимо перезагрузить терминал.",
						this.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
					if (reboot == DialogResult.OK)
					{
						setupButton.Enabled = false;
						string itsUtils = CopyItsUtils(rapi);
						try
						{
							rapi.Invoke(itsUtils, "ITReboot");
						}
						catch (Exception ex)
						{
							// A COM error carrying this one specific code is not reported to the
							// user. Any other failure shows the manual-reboot message.
							Type exceptionType = ex.GetBaseException().GetType();
							if (exceptionType == typeof(System.Runtime.InteropServices.COMException))
							{
								System.Runtime.InteropServices.ExternalException cex = (System.Runtime.InteropServices.ExternalException)ex.GetBaseException();
								if (cex.ErrorCode != unchecked((int)0x80072745))
								{
									MessageBox.Show("Не удалось автоматически перегрузить терминал. Сделайте это вручную.",
										this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
								}
							}
							else
							{
								MessageBox.Show("Не удалось автоматически перегрузить терминал. Сделайте это вручную.",
									  this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
							}
						}
					}
					return;
				}

				// Any exit code other than 1 or 2 from the install calls skips the success
				// message, but the user is still offered to start the application.
				if (exitCode == 1 || exitCode == 2)
				{
					MessageBox.Show("Установка успешно завершена.", Text);
				}
				DialogResult startAnswer = MessageBox.Show("Запустить приложение?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
				if (startAnswer != DialogResult.Yes)
				{
					return;
				}
				string targetFile = Path.Combine(remPath, "MobileSMARTS.exe");
				// The application is started only if its executable exists in the install folder
				// on the device.
				if (!rapi.DeviceFileExists(targetFile))
				{
					return;
				}
				rapi.CreateProcess(targetFile, "", ProcessCreationFlags.None, false, null);
			}
			catch (Exception ex)
			{
				Log.Write("Неизвестная ошибка установки", ex);
				MessageBox.Show("Ошибка установки. " + ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			finally
			{
				setupButton.Enabled = true;
				exitButton.Enabled = true;
				try
				{
					if (rdm != null)
					{
						rdm.Dispose();
						rdm = null;
					}
				}
				catch { }
				try
				{
					if (rapi != null)
					{
						rapi.Dispose();
						rapi = null;
					}
				}
				catch { }
			}
		}
		#endregion
	}
}
