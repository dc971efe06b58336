/*
 * Moves data between a local exchange folder and a connected handheld terminal, either a Windows
 * Mobile device or an Android device, through one ITerminal connection. Upload sends reference
 * books, products, unfinished documents, tables, licenses and resource files into the terminal's
 * database folder, skipping files whose size and minute-truncated write time show no change.
 * Download pulls finished documents back, trims them in demo mode, archives them and removes them
 * from the device. Download, Upload and Synchronize, or their Begin variants on a new thread,
 * connect first, resolve the exchange folder by device id and read appInfo.xml to find the
 * database folder. They report through ProgressChanged and end with one WorkCompleted call. The
 * terminal, the cached device id and the demo flag are instance state shared by every step, so
 * Connect must run before any device call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Alnotor.DataCollection;
using Alnotor.DataCollection.DataAccess;
namespace Alnotor.MobileSMARTS
{
	public class Synchronizer
	{
		private string _defaultFolder;
		/// <summary>
		/// Maps a terminal device id to that terminal's own exchange folder. ExchangeFolder falls
		/// back to DefaultFolder for ids not found here, and keys must equal the string GetDeviceId
		/// returns.
		/// </summary>
		private IDictionary _terminalFolders = new Hashtable();
		/// <summary>
		/// Starts true and is cleared only when CheckLicense finds a license for the connected
		/// device; while true, downloaded documents are cut to three lines. Runs with the license
		/// check turned off keep whatever value an earlier check left.
		/// </summary>
		private bool demo = true;
		/// <summary>
		/// Joined with semicolons, these names become the file filter when the products book is
		/// packed into ProductsBook.zip. They are the same files that UploadProductFiles sends and
		/// NeedToCopyProductsBookToDevice checks for.
		/// </summary>
		private string[] _productsBookZipFiles = new string[]
		{
			"Alnotor.Warehouse.ProductsBook.xml",
			"productsIndex.txt",
			"products.trie",
			"products.trie.1",
			"products.trie.2",
			"products.trie.3",
			"products.ver"
		};
		/// <summary>
		/// Overwritten by every constructor call, so it points at the newest instance;
		/// ShowOnProgress sends messages from static code to it.
		/// </summary>
		public static Synchronizer curSync;
		private static Alnotor.DataCollection.Xml.XmlSerializer serializer;
		private Alnotor.Warehouse.ITerminal terminal;
		private string _terminalDeviceId;
		/// <summary>
		/// When set, uploaded unfinished documents and downloaded finished documents are copied
		/// into the archive folders under a time-prefixed name.
		/// </summary>
		private bool sustainArchive;
		private string uploadArchiveFolder;
		private string downloadArchiveFolder;
		/// <summary>
		/// When set, downloaded documents and their companion files are left on the terminal
		/// instead of being deleted.
		/// </summary>
		private bool notDeleteDocs;
		public const string AUTH_FILENAME = "Alnotor.Warehouse.Authorization.xml";
		public const string PRODUCT_BOOK_FILENAME = "Alnotor.Warehouse.ProductsBook.xml";
		public const string UNITS_BOOK_FILENAME = "Alnotor.Warehouse.UnitsBook.xml";
		public const string PALLETS_BOOK_FILENAME = "Alnotor.Warehouse.PalletsBook.xml";
		public const string CLASSIFICATORS_BOOK_FILENAME = "Alnotor.Warehouse.ClassificatorsBook.xml";
		public const string ENVIRONMENT_FILENAME = "Alnotor.Warehouse.Environment.xml";
		public const string SQLITE_WAREHOUSE_CELLS_FILENAME = "Alnotor.Warehouse.Cells.sqlite";
		private const string DOCUMENT_PRODUCTS_DIR_PREFIX = "Products_";
		private const string NEW_PRODUCTS_XML_FILE_NAME = "NewProducts.xml";
		/// <summary>
		/// Running progress of the current operation: OnProgress adds to it and OnWorkCompleted
		/// clears it. CheckExchangeFolder and GetAppInfoForConnectedTerminal leave their error text
		/// here, and their callers read it back to build a SyncException.
		/// </summary>
		private ProgressInfo currentProgressInfo;
		private bool isBusy;
		private bool isDownloading;
		private bool isUploading;
		public event ProgressEventHandler ProgressChanged;
		/// <summary>
		/// Windows shell function that tells whether a path refers to a network resource; a true
		/// result makes zip packing and unpacking go through the local temp folder.
		/// </summary>
		[DllImport("shlwapi.dll")]
		private static extern bool PathIsNetworkPath(string pszPath);
		/// <summary>
		/// Lets code without an instance report progress. The message goes to the newest
		/// Synchronizer and is dropped when none has been created.
		/// </summary>
		internal static void ShowOnProgress(int progress, string message, bool iserror)
		{
			if (Synchronizer.curSync != null)
			{
				Synchronizer.curSync.OnProgress(progress, message, iserror);
			}
		}
		/// <summary>
		/// Progress values are increments, not absolute values. The first call after a reset stores
		/// its value and later calls add to the total; for example 0, then 10, then 1 gives totals
		/// 0, 10 and 11. A new ProgressInfo is built each time, so a handler holding an earlier one
		/// does not see it change.
		/// </summary>
		public void OnProgress(int progress, string message, bool iserror)
		{
			if (this.currentProgressInfo == null)
			{
				this.currentProgressInfo = new ProgressInfo(progress, message, iserror);
			}
			else
			{
				this.currentProgressInfo = new ProgressInfo(this.currentProgressInfo.Progress + progress, message, iserror);
			}
			if (this.ProgressChanged != null)
			{
				this.ProgressChanged(this, this.currentProgressInfo);
			}
		}
		public event WorkCompletedEventHandler WorkCompleted;
		/// <summary>
		/// Clears the running progress before raising the event, so the next operation counts from
		/// zero again. The result is the exception on failure and null on success; GetTerminalId
		/// passes the device id string instead.
		/// </summary>
		private void OnWorkCompleted(object result, string description)
		{
			this.currentProgressInfo = null;
			if (this.WorkCompleted != null)
			{
				this.WorkCompleted(this, new WorkCompleteInfo(result, description));
			}
		}
		public Synchronizer()
		{
			Synchronizer.curSync = this;
		}
		public string DefaultFolder
		{
			get
			{
				return this._defaultFolder;
			}
			set
			{
				this._defaultFolder = value;
			}
		}
		public IDictionary TerminalFolders
		{
			get
			{
				return this._terminalFolders;
			}
		}
		/// <summary>
		/// Clears the map before copying, so terminals missing from the new set fall back to
		/// DefaultFolder; if Add throws partway, the map is left partly filled.
		/// </summary>
		public void SetTerminalFolders(IDictionary folders)
		{
			this._terminalFolders.Clear();
			foreach (DictionaryEntry dictionaryEntry in folders)
			{
				this._terminalFolders.Add(dictionaryEntry.Key, dictionaryEntry.Value);
			}
		}
		/// <summary>
		/// Resolves the local folder for the connected terminal: its entry in TerminalFolders if
		/// one exists, otherwise DefaultFolder. A non-string entry yields null. Reading this
		/// property may connect to the terminal through TerminalDeviceId.
		/// </summary>
		private string ExchangeFolder
		{
			get
			{
				if (this._terminalFolders.Contains(this.TerminalDeviceId))
				{
					return this._terminalFolders[this.TerminalDeviceId] as string;
				}
				return this.DefaultFolder;
			}
		}
		/// <summary>
		/// Built once and shared by all instances. Every type in the warehouse model assembly is
		/// registered, and three namespaces are added to the list used to resolve type names. Later
		/// reads return the same serializer without registering again.
		/// </summary>
		internal static Alnotor.DataCollection.Xml.XmlSerializer Serializer
		{
			get
			{
				if (Synchronizer.serializer == null)
				{
					Synchronizer.serializer = new Alnotor.DataCollection.Xml.XmlSerializer();
					Type[] types = typeof(Alnotor.Warehouse.WarehouseModelReference).Assembly.GetTypes();
					for (int i = 0; i < types.Length; i++)
					{
						Type type = types[i];
						Synchronizer.serializer.TypeProvider.Add(type);
					}
					SerializationContext.TryOutNamespaces.Add("Alnotor.Warehouse");
					SerializationContext.TryOutNamespaces.Add("Alnotor.DataCollection");
					SerializationContext.TryOutNamespaces.Add("Alnotor.Infrastructure");
				}
				return Synchronizer.serializer;
			}
		}
		/// <summary>
		/// Null becomes an empty string, and LoadObjectFromString maps an empty string back to
		/// null, so a null object round-trips.
		/// </summary>
		private static string SaveObjectToString(object obj)
		{
			if (obj == null)
			{
				return "";
			}
			return Synchronizer.Serializer.Serialize(obj);
		}
		private static object LoadObjectFromString(string objectXml)
		{
			if (objectXml == null || objectXml == "")
			{
				return null;
			}
			return Synchronizer.Serializer.Deserialize(objectXml);
		}
		private static void SaveXmlContent(string filename, string content)
		{
			using (StreamWriter streamWriter = new StreamWriter(filename, false, Encoding.UTF8))
			{
				streamWriter.Write(content);
			}
		}
		/// <summary>
		/// A missing file yields an empty string instead of an error, so LoadObjectFromFile returns
		/// null for it. The reader takes the encoding from a byte order mark and otherwise reads
		/// UTF-8.
		/// </summary>
		private static string LoadXmlContent(string filename)
		{
			if (!File.Exists(filename))
			{
				return "";
			}
			string result = "";
			using (StreamReader streamReader = new StreamReader(filename))
			{
				result = streamReader.ReadToEnd();
			}
			return result;
		}
		/// <summary>
		/// Reports which file failed through progress, then rethrows the original exception
		/// unchanged so callers keep the real cause.
		/// </summary>
		internal object LoadObjectFromFile(string fileName)
		{
			string content = Synchronizer.LoadXmlContent(fileName);
			object result;
			try
			{
				result = Synchronizer.LoadObjectFromString(content);
			}
			catch (Exception)
			{
				this.OnProgress(0, string.Format(LR.Get("Не удалось загрузить файл {0}"), fileName), true);
				throw;
			}
			return result;
		}
		private static void SaveObjectToFile(object obj, string fileName)
		{
			string content = Synchronizer.SaveObjectToString(obj);
			Synchronizer.SaveXmlContent(fileName, content);
		}
		/// <summary>
		/// SerializeWithIndex writes the products XML and returns an index from objects to unsigned
		/// numbers; the book stores that index in productsIndex.txt in the same folder.
		/// </summary>
		private static void SaveProducts(Alnotor.Warehouse.ProductsBook products, string folder)
		{
			string productsFile = Path.Combine(folder, "Alnotor.Warehouse.ProductsBook.xml");
			IDictionary<object, uint> index = Synchronizer.Serializer.SerializeWithIndex(products, productsFile);
			string filename = Path.Combine(folder, "productsIndex.txt");
			products.SaveProductsIndex(index, filename);
		}
		/// <summary>
		/// Caches the id after the first read, so later calls, including every ExchangeFolder
		/// access, make no device call. Without a terminal object it connects first, and it returns
		/// an empty string if there is still none. Connect clears the cache when it replaces an
		/// open terminal.
		/// </summary>
		private string TerminalDeviceId
		{
			get
			{
				if (string.IsNullOrEmpty(this._terminalDeviceId))
				{
					if (this.terminal == null)
					{
						this.Connect();
					}
					if (this.terminal == null)
					{
						return "";
					}
					this._terminalDeviceId = this.terminal.GetDeviceId();
				}
				return this._terminalDeviceId;
			}
		}
		/// <summary>
		/// Disposes any open terminal and clears the cached id first, so a reconnect never reuses
		/// the previous device's id. A Windows Mobile connection is tried before an Android device.
		/// Every failure, including finding no device, is rethrown under one general message with
		/// the real cause as the inner exception. License files are pulled from the device on each
		/// successful connect.
		/// </summary>
		private void Connect()
		{
			try
			{
				if (this.terminal != null)
				{
					this.terminal.Dispose();
					this.terminal = null;
					this._terminalDeviceId = null;
				}
				if (Alnotor.Warehouse.Terminal.CanConnect())
				{
					this.terminal = new Alnotor.Warehouse.Terminal();
				}
				else
				{
					if (Alnotor.Warehouse.AndroidDevice.DeviceWithMobileSMARTSConnected())
					{
						this.terminal = new Alnotor.Warehouse.AndroidDevice();
					}
				}
				if (this.terminal == null)
				{
					throw new Exception(LR.Get("Не найдно ни одного подключенного через Центр мобильных устройств Windows устройства или портативного Android-устройства c установленным Mobile SMARTS."));
				}
				this.terminal.Connect();
				this.CopyLicensesFromTerminal();
			}
			catch (Exception ex)
			{
				throw new Exception(LR.Get("Не удалось установить соединение с терминалом. Установите терминал в док, выполните соединение при помощи Центра устройств Windows (или ActiveSync) или подключите Android-устройство и повторите попытку."), ex);
			}
		}
		/// <summary>
		/// Pulls lic*.xml files from the terminal's application folder into the local license
		/// folder. A file is skipped when its local copy has the same byte length: 2048 bytes on
		/// both sides means no copy, while 2048 locally and 2050 on the device means overwrite. The
		/// first copy failure aborts the loop and, through Connect, the connection.
		/// </summary>
		private void CopyLicensesFromTerminal()
		{
			string remoteFolder = this.GetRemoteAppPath(this.terminal);
			string licenseAppFolder = SyncFolders.LicenseAppFolder;
			string[] array = this.terminal.EnumFiles(remoteFolder, "lic*.xml");
			for (int i = 0; i < array.Length; i++)
			{
				string remoteFile = array[i];
				string fileName = Path.GetFileName(remoteFile);
				string text = Path.Combine(remoteFolder, fileName);
				string text2 = Path.Combine(licenseAppFolder, fileName);
				if (File.Exists(text2))
				{
					long deviceFileSize = this.terminal.GetDeviceFileSize(text);
					FileInfo fileInfo = new FileInfo(text2);
					if (fileInfo.Length == deviceFileSize)
					{
						continue;
					}
				}
				try
				{
					this.terminal.CopyFileFromDevice(text2, text, true);
				}
				catch (Exception ex)
				{
					throw new Exception(string.Format("Не удалось скопировать файл лицензии {0} в  локальный файл {1}", text, text2), ex);
				}
			}
		}
		/// <summary>
		/// Local copy with at most two attempts. The first failure waits two seconds and retries;
		/// the second is logged and answered with false instead of an exception.
		/// </summary>
		private bool SafeCopy(string from, string to)
		{
			int i = 0;
			while (true)
			{
				try
				{
					File.Copy(from, to, true);
				}
				catch (Exception ex)
				{
					i++;
					if (i == 2)
					{
						Log.Write(string.Format("Ошибка копирования {0} в {1}. Возможно, выполняется чтение из файла или он захвачен другим процессом.", from, to), ex);
						return false;
					}
					System.Threading.Thread.Sleep(2000);
					continue;
				}
				break;
			}
			return true;
		}
		/// <summary>
		/// Disposes and drops the terminal, swallowing any error so it can run inside catch and
		/// finally blocks. The cached device id is kept, so ExchangeFolder still resolves without
		/// reconnecting.
		/// </summary>
		private void CloseTerminalSave()
		{
			try
			{
				if (this.terminal != null)
				{
					this.terminal.Dispose();
					this.terminal = null;
				}
			}
			catch
			{
			}
		}
		private bool CheckLicInfoForCurrentTerminal(Alnotor.Licensing.LicensingInfo licInfo, Alnotor.Infrastructure.AppInstanceInfo appInfo)
		{
			this.IsNeedUploadLicense(licInfo, appInfo);
			return false;
		}
		/// <summary>
		/// Searches license files from the common license folder, the folder of licenses copied
		/// from terminals and the exchange folder. The first file that lists the device id as a
		/// terminal clears the demo flag and ends the search. Unreadable files are logged and
		/// skipped, and if nothing matches it throws; CheckLicenseForConnectedTerminal turns that
		/// into a demo-mode warning.
		/// </summary>
		private void CheckLicense(Alnotor.Infrastructure.AppInstanceInfo appInfo)
		{
			this.demo = true;
			string[] licenseFiles = Alnotor.Licensing.LicenseManager.GetLicenseFiles(new string[]
			{
				SyncFolders.LicenseFolder,
				SyncFolders.LicenseAppFolder,
				this.ExchangeFolder
			});
			for (int i = 0; i < licenseFiles.Length; i++)
			{
				string licenseFileName = licenseFiles[i];
				try
				{
					Alnotor.Licensing.LicensingInfo licensingInfo = Alnotor.Licensing.LicenseManager.GetLicensingInfo(licenseFileName);
					if (licensingInfo.GetDevice(this.TerminalDeviceId, Alnotor.Licensing.LicenseManager.DeviceType.Terminal) != null)
					{
						this.demo = false;
						break;
					}
				}
				catch (Exception ex)
				{
					Log.Write(string.Format("Ошибка загрузки файла лицензии '{0}'", licenseFileName), ex);
				}
			}
			if (this.demo)
			{
				throw new Exception(string.Format("Лицензия для терминала '{0}' не обнаружена.", this.TerminalDeviceId));
			}
		}
		/// <summary>
		/// Writes the current local time as text into update.txt in the temp folder, then copies
		/// that file into the terminal's database folder, so the device holds the time of the last
		/// exchange. A copy failure is reported and rethrown.
		/// </summary>
		private void WriteUpdateFile(string configFolder, string terminalDocsFolder)
		{
			string path = Path.Combine(this.GetTempPath(), "update.txt");
			using (StreamWriter streamWriter = new StreamWriter(path, false))
			{
				streamWriter.Write(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
			}
			try
			{
				this.terminal.CopyFileToDevice(path, Path.Combine(terminalDocsFolder, "update.txt"), true);
			}
			catch
			{
				this.OnProgress(1, string.Format("Ошибка при копировании '{0}' в '{1}'.", path, Path.Combine(terminalDocsFolder, "update.txt")), false);
				throw;
			}
		}
		/// <summary>
		/// Chooses the lookup by the terminal's concrete type and turns an empty result into a
		/// SyncException. For a Windows Mobile terminal the folder must also exist on the device.
		/// Any other terminal type gets an empty string, which UploadInternal and DownloadInternal
		/// reject.
		/// </summary>
		private string GetRemoteAppPath(Alnotor.Warehouse.ITerminal terminal)
		{
			string result = "";
			if (terminal is Alnotor.Warehouse.Terminal)
			{
				result = this.GetRemoteAppPath(terminal as Alnotor.Warehouse.Terminal);
				if (result == null || result == string.Empty)
				{
					throw new SyncException("Не найдена папка MobileSMARTS на терминале. Если терминал не подключен, выполните подключение через ActiveSync (Центр устройств Windows Mobile). Возможно, отсутствует запись пути в реестре терминала, установите и запустите приложение на терминале.");
				}
				if (!this.terminal.DeviceDirectoryExists(result))
				{
					throw new SyncException(string.Format("Папка MobileSMARTS на терминале по пути '{0}' не найдена.", result));
				}
			}
			else
			{
				if (terminal is Alnotor.Warehouse.AndroidDevice)
				{
					result = this.GetRemoteAppPath(terminal as Alnotor.Warehouse.AndroidDevice);
					if (result == null || result == string.Empty)
					{
						throw new SyncException("Не найдена папка MobileSMARTS на Android устройстве. Проверьте, установлено ли приложение MobileSMARTS на него.");
					}
				}
			}
			return result;
		}
		private string GetRemoteAppPath(Alnotor.Warehouse.AndroidDevice device)
		{
			return device.GetMobileSMARTSPath();
		}
		/// <summary>
		/// Reads two registry keys on the device, trying ProgDir and then InstallDir under each,
		/// and keeps a value only if that path exists on the device; each read swallows its own
		/// errors. If both keys give nothing, fixed folders are probed in the listed order. An
		/// unexpected error is logged and whatever was found so far, possibly empty, is returned.
		/// </summary>
		private string GetRemoteAppPath(Alnotor.Warehouse.Terminal rapi)
		{
			string text = "";
			try
			{
				object obj = null;
				try
				{
					obj = rapi.OpenRegistryLMSubKey("SOFTWARE\\Apps\\MC Sync");
					if (obj != null)
					{
						try
						{
							text = (rapi.GetRegistryKeyValue(obj, "ProgDir", "") as string);
						}
						catch
						{
						}
						if (string.IsNullOrEmpty(text))
						{
							try
							{
								text = (rapi.GetRegistryKeyValue(obj, "InstallDir", "") as string);
							}
							catch
							{
							}
						}
						// A value pointing to a folder that no longer exists is dropped, so the
						// second key or the fixed folders get a chance.
						if (text == null || !rapi.DeviceFileExists(text))
						{
							text = "";
						}
					}
				}
				catch
				{
				}
				if (text == "")
				{
					try
					{
						obj = rapi.OpenRegistryLMSubKey("SOFTWARE\\Apps\\Alnotor MobileSMARTS");
						if (obj != null)
						{
							try
							{
								text = (rapi.GetRegistryKeyValue(obj, "ProgDir", "") as string);
							}
							catch
							{
							}
							if (string.IsNullOrEmpty(text))
							{
								try
								{
									text = (rapi.GetRegistryKeyValue(obj, "InstallDir", "") as string);
								}
								catch
								{
								}
							}
							if (text == null || !rapi.DeviceFileExists(text))
							{
								text = "";
							}
						}
					}
					catch
					{
					}
				}
				// When several candidate folders exist on the device, the earliest in this chain
				// wins.
				if (string.IsNullOrEmpty(text))
				{
					if (rapi.DeviceFileExists("\\Application\\MobileSMARTS"))
					{
						text = "\\Application\\MobileSMARTS";
					}
					else
					{
						if (rapi.DeviceFileExists("\\Application\\Alnotor MobileSMARTS"))
						{
							text = "\\Application\\Alnotor MobileSMARTS";
						}
						else
						{
							if (rapi.DeviceFileExists("\\FlashDisk\\MobileSMARTS"))
							{
								text = "\\FlashDisk\\MobileSMARTS";
							}
							else
							{
								if (rapi.DeviceFileExists("\\FlashDisk\\Alnotor MobileSMARTS"))
								{
									text = "\\FlashDisk\\Alnotor MobileSMARTS";
								}
								else
								{
									if (rapi.DeviceFileExists("\\Flash Disk\\MobileSMARTS"))
									{
										text = "\\Flash Disk\\MobileSMARTS";
									}
									else
									{
										if (rapi.DeviceFileExists("\\Flash Disk\\Alnotor MobileSMARTS"))
										{
											text = "\\Flash Disk\\Alnotor MobileSMARTS";
										}
										else
										{
											if (rapi.DeviceFileExists("\\Program Files\\MobileSMARTS"))
											{
												text = "\\Program Files\\MobileSMARTS";
											}
											else
											{
												if (rapi.DeviceFileExists("\\Program Files\\Alnotor MobileSMARTS"))
												{
													text = "\\Program Files\\Alnotor MobileSMARTS";
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write("Ошибка определения пути к MobileSMARTS на ТСД", ex);
			}
			return text;
		}
		/// <summary>
		/// Only a Windows Mobile terminal can start a process here; for any other terminal the
		/// result is false. It also returns false when either client executable is already running
		/// or neither is found in the folder. Otherwise it starts the first match with no arguments
		/// and returns true. Device errors are wrapped with a start-failure message.
		/// </summary>
		private bool RunClient(string clientDir)
		{
			try
			{
				Alnotor.Warehouse.Terminal terminal = this.terminal as Alnotor.Warehouse.Terminal;
				if (terminal == null)
				{
					return false;
				}
				Alnotor.Warehouse.ProcessInfo[] processes = terminal.GetProcessInfo();
				for (int i = 0; i < processes.Length; i++)
				{
					Alnotor.Warehouse.ProcessInfo process = processes[i];
					if (process.ExeFile == "WHClient.exe" || process.ExeFile == "MobileSMARTS.exe")
					{
						return false;
					}
				}
				string clientExe = null;
				string[] files = terminal.EnumFiles(clientDir, "*.exe");
				if (files == null)
				{
					this.OnProgress(0, "Список файлов = null", false);
					return false;
				}
				for (int i = 0; i < files.Length; i++)
				{
					string path = files[i];
					string fileName = Path.GetFileName(path);
					if (fileName == "WHClient.exe" || fileName == "MobileSMARTS.exe")
					{
						clientExe = fileName;
						break;
					}
				}
				if (clientExe == null)
				{
					return false;
				}
				terminal.RunProcess(Path.Combine(clientDir, clientExe), "");
				return true;
			}
			catch (Exception ex)
			{
				throw new Exception("Ошибка при запуске приложения на терминале. ", ex);
			}
		}
		public bool SustainArchive
		{
			get
			{
				return this.sustainArchive;
			}
			set
			{
				this.sustainArchive = value;
			}
		}
		public string UploadArchiveFolder
		{
			get
			{
				return this.uploadArchiveFolder;
			}
			set
			{
				this.uploadArchiveFolder = value;
			}
		}
		public string DownloadArchiveFolder
		{
			get
			{
				return this.downloadArchiveFolder;
			}
			set
			{
				this.downloadArchiveFolder = value;
			}
		}
		public bool NotDeleteDocs
		{
			get
			{
				return this.notDeleteDocs;
			}
			set
			{
				this.notDeleteDocs = value;
			}
		}
		public ProgressInfo CurrentProgressInfo
		{
			get
			{
				return this.currentProgressInfo;
			}
		}
		public bool IsBusy
		{
			get
			{
				return this.isBusy;
			}
		}
		public bool IsDownloading
		{
			get
			{
				return this.isDownloading;
			}
		}
		public bool IsUploading
		{
			get
			{
				return this.isUploading;
			}
		}
		/// <summary>
		/// Uses the same time-prefixed naming as BackupFile, but with the UploadArchiveFolder
		/// property, and lets copy errors escape into the upload.
		/// </summary>
		private void BackupUpload(string file)
		{
			if (string.IsNullOrEmpty(this.UploadArchiveFolder))
			{
				return;
			}
			if (!Directory.Exists(this.UploadArchiveFolder))
			{
				Directory.CreateDirectory(this.UploadArchiveFolder);
			}
			File.Copy(file, Path.Combine(this.UploadArchiveFolder, DateTime.Now.ToString("dd.MM.yy HH.mm") + " " + Path.GetFileName(file)), true);
		}
		/// <summary>
		/// Copies the file into the archive folder under a name prefixed with the day, month,
		/// two-digit year and hours.minutes. An existing backup with that name is overwritten, so
		/// two backups of one file within the same minute keep only the last. An empty folder turns
		/// archiving off, and all errors are swallowed.
		/// </summary>
		public static void BackupFile(string archiveFolder, string file)
		{
			try
			{
				if (archiveFolder == null || archiveFolder == "")
				{
					return;
				}
				if (!Directory.Exists(archiveFolder))
				{
					Directory.CreateDirectory(archiveFolder);
				}
				File.Copy(file, Path.Combine(archiveFolder, DateTime.Now.ToString("dd.MM.yy HH.mm") + " " + Path.GetFileName(file)), true);
			}
			catch
			{
			}
		}
		/// <summary>
		/// Splits names on '|' and compares each part with testName ignoring case; for example
		/// 'a.xml|B.XML' matches 'b.xml'. Parts are not trimmed, so ' b.xml' would not match, and a
		/// null names throws.
		/// </summary>
		public static bool CheckName(string names, string testName)
		{
			string[] nameList = names.Split(new char[]
			{
				'|'
			});
			testName = testName.ToLower();
			for (int i = 0; i < nameList.Length; i++)
			{
				string name = nameList[i];
				if (name.ToLower() == testName)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Runs a full download with the license check and ends with exactly one WorkCompleted call
		/// carrying the exception or null. On failure the event fires in the catch block before
		/// finally runs, so IsBusy is still true inside the handler; on success it is already
		/// false.
		/// </summary>
		public void Download()
		{
			try
			{
				this.isBusy = true;
				this.DownloadInternal(true);
			}
			catch (Exception result)
			{
				this.OnWorkCompleted(result, "Download");
				return;
			}
			finally
			{
				this.isBusy = false;
			}
			this.OnWorkCompleted(null, "Download");
		}
		/// <summary>
		/// Same shape as Download for the upload direction, including when IsBusy is reset relative
		/// to WorkCompleted.
		/// </summary>
		public void Upload()
		{
			try
			{
				this.isBusy = true;
				this.UploadInternal(true);
			}
			catch (Exception result)
			{
				this.OnWorkCompleted(result, "Upload");
				return;
			}
			finally
			{
				this.isBusy = false;
			}
			this.OnWorkCompleted(null, "Upload");
		}
		/// <summary>
		/// Checks the exchange folder, app info, device id and license once, then runs the download
		/// before the upload with their own license checks turned off. The terminal is closed in
		/// finally whatever the outcome.
		/// </summary>
		public void Synchronize()
		{
			try
			{
				if (!this.CheckExchangeFolder())
				{
					throw new SyncException(this.currentProgressInfo.Message);
				}
				this.isBusy = true;
				Alnotor.Infrastructure.AppInstanceInfo appInfoForConnectedTerminal = this.GetAppInfoForConnectedTerminal();
				if (appInfoForConnectedTerminal == null)
				{
					throw new SyncException(this.currentProgressInfo.Message);
				}
				// License matching works by device id, so an empty id stops the run before the
				// check.
				if (this.TerminalDeviceId == "")
				{
					throw new Alnotor.Licensing.MissingDeviceIdException();
				}
				this.CheckLicenseForConnectedTerminal(appInfoForConnectedTerminal);
				// Reading the device id may have opened a connection; it is dropped so the
				// transfers start on a fresh one.
				this.CloseTerminalSave();
				this.Connect();
				this.DownloadInternal(false);
				this.UploadInternal(false);
			}
			catch (Exception result)
			{
				this.OnWorkCompleted(result, "Synchronize");
				return;
			}
			finally
			{
				this.CloseTerminalSave();
				this.isBusy = false;
			}
			this.OnWorkCompleted(null, "Synchronize");
		}
		/// <summary>
		/// Connects anew and reads the id straight from the device, reporting it through
		/// WorkCompleted with the id string as the result. On failure the exception is reported and
		/// an empty string returned. The cached id is not filled.
		/// </summary>
		public string GetTerminalId()
		{
			string terminalDeviceId;
			try
			{
				this.Connect();
				terminalDeviceId = this.terminal.GetDeviceId();
				this.OnWorkCompleted(terminalDeviceId, "GetTerminalId");
			}
			catch (Exception result)
			{
				this.OnWorkCompleted(result, "GetTerminalId");
				return "";
			}
			return terminalDeviceId;
		}
		private void GetTerminalIdInternal()
		{
			this.GetTerminalId();
		}
		/// <summary>
		/// Each Begin method starts a new thread per call, so ProgressChanged and WorkCompleted are
		/// raised on that worker thread, and Windows Forms handlers must marshal to the UI thread
		/// before touching controls. IsBusy is the only indication that an operation is running.
		/// </summary>
		public void BeginSynchronize()
		{
			System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(this.Synchronize));
			thread.Start();
		}
		public void BeginUpload()
		{
			System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(this.Upload));
			thread.Start();
		}
		public void BeginDownload()
		{
			System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(this.Download));
			thread.Start();
		}
		public void BeginGetTerminalId()
		{
			System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(this.GetTerminalIdInternal));
			thread.Start();
		}
		/// <summary>
		/// Copies the device file into a fresh temp file and reads it as text. The temp file is
		/// deleted in finally, and a delete error is swallowed so it cannot replace the result or
		/// the original exception.
		/// </summary>
		private string LoadDeviceTextFile(string deviceFilePath)
		{
			if (!this.terminal.DeviceFileExists(deviceFilePath))
			{
				throw new SyncException(string.Format("Файл '{0}' на терминале не найден.", deviceFilePath));
			}
			string tempFileName = Path.GetTempFileName();
			string result;
		    try
			{
			    this.terminal.CopyFileFromDevice(tempFileName, deviceFilePath, true);
			    result = File.ReadAllText(tempFileName);
			}
			finally
            {
				try
				{
					File.Delete(tempFileName);
				}
				catch
				{
				}
			}
			return result;
		}
		private string[] GetTerminalDatabaseFolderArray(string documentPath)
		{
			return this.terminal.EnumDirectories(documentPath, "*");
		}
		/// <summary>
		/// Reads appInfo.xml from a database folder on the device; LoadDeviceTextFile throws when
		/// the file is missing.
		/// </summary>
		private Alnotor.Infrastructure.AppInstanceInfo GetDatabaseInfo(string databaseFolder)
		{
			string deviceFilePath = Path.Combine(databaseFolder, "appInfo.xml");
			string xml = this.LoadDeviceTextFile(deviceFilePath);
			return Alnotor.Infrastructure.AppInstanceInfo.Deserialize(xml);
		}
		/// <summary>
		/// Finds where databases live on the device by reading documentsPath from the application
		/// config; an empty setting means Documents under the application folder. The config is
		/// copied into the exchange folder, or into a temp subfolder when that folder is unset or
		/// missing, parsed there and deleted in finally. The device folder is created if absent
		/// before the path is returned.
		/// </summary>
		private string GetTerminalDocumentsFolder(string appPath)
		{
			string deviceFilePath = Path.Combine(appPath, "MobileSMARTS.exe.config");
			if (!this.terminal.DeviceFileExists(deviceFilePath))
			{
				throw new Exception("Файл настроек не найден на терминале по пути: " + deviceFilePath);
			}
			string localFolder = this.ExchangeFolder;
			if (string.IsNullOrEmpty(localFolder) || !Directory.Exists(localFolder))
			{
				localFolder = Path.Combine(this.GetTempPath(), "MsDownloadDocuments");
			}
			if (!Directory.Exists(localFolder))
			{
				Directory.CreateDirectory(localFolder);
			}
			string localConfigFile = Path.Combine(localFolder, "MobileSMARTS.exe.config");
			this.terminal.CopyFileFromDevice(localConfigFile, deviceFilePath, true);
			string documentsPath;
			try
			{
				Special.Configuration.ConfigurationFile configurationFile = new Special.Configuration.ConfigurationFile(localConfigFile);
				documentsPath = configurationFile.AppSettings["documentsPath"];
				if (string.IsNullOrEmpty(documentsPath))
				{
					documentsPath = Path.Combine(appPath, "Documents");
				}
			}
			finally
			{
				File.Delete(localConfigFile);
			}
			if (!this.terminal.DeviceFileExists(documentsPath))
			{
				this.terminal.CreateDeviceDirectory(documentsPath);
			}
			return documentsPath;
		}
		/// <summary>
		/// At most two attempts with a two-second pause between them; the second failure throws
		/// with the source path and the device error as the inner exception.
		/// </summary>
		private void TryCopyFileToTerminal(string sourceFileName, string destFileName)
		{
			int i = 0;
			while (true)
			{
				try
				{
					this.terminal.CopyFileToDevice(sourceFileName, destFileName, true);
				}
				catch (Exception ex)
				{
					i++;
					if (i == 2)
					{
						throw new Exception("Ошибка доступа к файлу: " + sourceFileName + " Возможно, выполняется чтение из файла, немного подождите и попробуйте снова.", ex);
					}
					System.Threading.Thread.Sleep(2000);
					continue;
				}
				break;
			}
		}
		/// <summary>
		/// The name is resolved in the exchange folder and reused unchanged on the device. A
		/// missing local file is skipped without a message, and an unchanged one is not copied.
		/// </summary>
		private void UploadFile(string sourceFileName, string destFolder)
		{
			string localFile = Path.Combine(this.ExchangeFolder, sourceFileName);
			string remoteFile = Path.Combine(destFolder, sourceFileName);
			if (!File.Exists(localFile))
			{
				return;
			}
			if (this.IsNeedCopyToTerminal(localFile, remoteFile))
			{
				try
				{
					this.TryCopyFileToTerminal(localFile, remoteFile);
				}
				catch
				{
					this.OnProgress(1, string.Format("Ошибка при копировании '{0}' в '{1}'.", localFile, remoteFile), false);
					throw;
				}
			}
		}
		/// <summary>
		/// Creates missing device folders one at a time in the given order, so a parent must come
		/// before its child. The current folder is held outside the loop so the error message can
		/// name it.
		/// </summary>
		private void VerifyTerminalFolders(string[] folders)
		{
			string folder = "";
			try
			{
				foreach (string nextFolder in folders)
				{
					folder = nextFolder;
					if (!this.terminal.DeviceDirectoryExists(folder))
					{
						this.terminal.CreateDeviceDirectory(folder);
					}
				}
			}
			catch (Exception ex)
			{
				this.OnProgress(1, "Ошибка при создании папки на терминале. Путь: '" + folder + "'. Ошибка: " + ex.Message, true);
				throw;
			}
		}
		/// <summary>
		/// A ProductsBook.zip in the exchange folder takes precedence; while it exists, the plain
		/// products XML there is ignored. In both modes nothing is sent when
		/// NeedToCopyProductsBookToDevice finds the device already has the same version. Zip mode
		/// unpacks first, into temp for a network folder, and uploads from wherever the files
		/// landed.
		/// </summary>
		private void UploadProductsBook(string remoteDatabaseFolder)
		{
			if (File.Exists(Path.Combine(this.ExchangeFolder, "ProductsBook.zip")))
			{
				if (this.NeedToCopyProductsBookToDevice(remoteDatabaseFolder))
				{
					try
					{
						string from = this.UnpackProductsFromZip();
						this.UploadProductFiles(from, remoteDatabaseFolder);
						return;
					}
					catch (Exception ex)
					{
						this.OnProgress(1, string.Format("Ошибка при копировании номенклатуры на терминал (режим с запаковкой). {0}", ex.Message), false);
						throw;
					}
				}
				return;
			}
			if (File.Exists(Path.Combine(this.ExchangeFolder, "Alnotor.Warehouse.ProductsBook.xml")) && this.NeedToCopyProductsBookToDevice(remoteDatabaseFolder))
			{
				try
				{
					this.UploadProductFiles(this.ExchangeFolder, remoteDatabaseFolder);
				}
				catch (Exception ex2)
				{
					this.OnProgress(1, string.Format("Ошибка при копировании номенклатуры на терминал. {0}", ex2.Message), false);
					throw;
				}
			}
		}
		/// <summary>
		/// Returns the name of the first element, the root, and stops reading there; a file with no
		/// element gives an empty string. Malformed XML before the root throws.
		/// </summary>
		private string GetLocalXMLFileRootElementName(string fileName)
		{
			using (System.Xml.XmlTextReader xmlTextReader = new System.Xml.XmlTextReader(fileName))
			{
				while (xmlTextReader.Read())
				{
					if (xmlTextReader.NodeType == System.Xml.XmlNodeType.Element)
					{
						return xmlTextReader.Name;
					}
				}
			}
			return "";
		}
		private bool CheckLocalFileIsDocumentFile(string fileName)
		{
			return string.Compare(this.GetLocalXMLFileRootElementName(fileName), "Document", true) == 0;
		}
		private bool CheckLocalFileIsXMLTableFile(string fileName)
		{
			return string.Compare(Path.GetExtension(fileName), ".xml", true) == 0 && string.Compare(this.GetLocalXMLFileRootElementName(fileName), "DocumentTable", true) == 0;
		}
		/// <summary>
		/// Returns null without deserializing when the root is not Document, and also when
		/// deserialization yields another type.
		/// </summary>
		private Alnotor.Warehouse.Document LoadLocalDocumentSafe(string fileName)
		{
			if (!this.CheckLocalFileIsDocumentFile(fileName))
			{
				return null;
			}
			return this.LoadObjectFromFile(fileName) as Alnotor.Warehouse.Document;
		}
		/// <summary>
		/// Considers every *.xml in the exchange folder except names with the reference-book prefix
		/// and NewProducts.xml, and sends only files that load as unfinished documents. A document
		/// goes to the device only if size or time differ and the device copy passes
		/// IsNeedCopyDocumentToTerminal. If the document's Products_&lt;id&gt; folder exists, its
		/// zip is sent too. With archiving on, every unfinished document is backed up, whether or
		/// not it was copied.
		/// </summary>
		private void UploadDocuments(string remoteDatabasePath)
		{
			string[] files = Directory.GetFiles(this.ExchangeFolder, "*.xml");
			for (int i = 0; i < files.Length; i++)
			{
				string localFile = files[i];
				string fileName = Path.GetFileName(localFile);
				if (!fileName.StartsWith("Alnotor.", StringComparison.InvariantCultureIgnoreCase) && string.Compare(fileName, "NewProducts.xml", true) != 0)
				{
					Alnotor.Warehouse.Document document = this.LoadLocalDocumentSafe(localFile);
					if (document != null && !document.Finished)
					{
						string remoteFile = Path.Combine(remoteDatabasePath, fileName);
						if (this.IsNeedCopyToTerminal(localFile, remoteFile))
						{
							// The second check reads the device copy and refuses the copy when one
							// of its modified states is dated no earlier than the device file.
							if (this.IsNeedCopyDocumentToTerminal(remoteFile))
							{
								try
								{
									this.terminal.CopyFileToDevice(localFile, remoteFile, true);
								}
								catch
								{
									this.OnProgress(1, string.Format("Ошибка при копировании '{0}' в '{1}'.", localFile, remoteFile), false);
									throw;
								}
								this.OnProgress(1, string.Format("Файл '{0}' скопирован на терминал.", fileName), false);
							}
							else
							{
								this.OnProgress(1, string.Format("Файл '{0}' не требует обновления.", fileName), false);
							}
						}
						else
						{
							this.OnProgress(1, string.Format("Файл '{0}' не требует обновления.", fileName), false);
						}
						string documentProductsDir = Synchronizer.GetDocumentProductsDir(document.Id);
						string productsFolder = Path.Combine(Path.GetDirectoryName(localFile), documentProductsDir);
						if (Directory.Exists(productsFolder))
						{
							// Only the first zip that GetFiles returns is sent, and the matching
							// device folder is created on demand.
							string[] zipFiles = Directory.GetFiles(productsFolder, "*.zip");
							if (zipFiles != null && zipFiles.Length != 0)
							{
								string zipFile = zipFiles[0];
								string zipFileName = Path.GetFileName(zipFile);
								string remoteProductsFolder = Path.Combine(remoteDatabasePath, documentProductsDir);
								string remoteZipFile = Path.Combine(remoteProductsFolder, zipFileName);
								if (this.IsNeedCopyToTerminal(zipFile, remoteZipFile))
								{
									try
									{
										try
										{
											if (!this.terminal.DeviceDirectoryExists(remoteProductsFolder))
											{
												this.terminal.CreateDeviceDirectory(remoteProductsFolder);
											}
										}
										catch
										{
											this.OnProgress(1, string.Format("Ошибка при создании директории '{0}' справочника товаров документа '{1}'.", remoteProductsFolder, fileName), false);
											throw;
										}
										this.terminal.CopyFileToDevice(zipFile, remoteZipFile, true);
									}
									catch
									{
										this.OnProgress(1, string.Format("Ошибка при копировании справочника товаров документа, '{0}' в '{1}'.", zipFileName, remoteZipFile), false);
										throw;
									}
									this.OnProgress(1, string.Format("Файл '{0}' справочника товаров документа '{1}' скопирован на терминал.", zipFileName, fileName), false);
								}
								else
								{
									this.OnProgress(1, string.Format("Файл '{0}' справочника товаров документа '{1}' не требует обновления.", zipFileName, fileName), false);
								}
							}
						}
						if (this.sustainArchive)
						{
							this.BackupUpload(localFile);
						}
					}
				}
			}
		}
		/// <summary>
		/// Description files with the d_ prefix are sent by the size and time rule alone, without
		/// being loaded.
		/// </summary>
		private void UploadDocumentDescriptions(string remoteDatabasePath)
		{
			string[] files = Directory.GetFiles(this.ExchangeFolder, "d_*.xml");
			for (int i = 0; i < files.Length; i++)
			{
				string localFile = files[i];
				string fileName = Path.GetFileName(localFile);
				string remoteFile = Path.Combine(remoteDatabasePath, fileName);
				if (this.IsNeedCopyToTerminal(localFile, remoteFile))
				{
					try
					{
						this.terminal.CopyFileToDevice(localFile, remoteFile, true);
					}
					catch
					{
						this.OnProgress(1, string.Format("Ошибка при копировании файла описания документа '{0}' в '{1}'.", localFile, remoteFile), false);
						throw;
					}
					this.OnProgress(1, string.Format("Файл описания документа '{0}' скопирован на терминал.", fileName), false);
				}
				else
				{
					this.OnProgress(1, string.Format("Файл описания документа '{0}' не требует обновления.", fileName), false);
				}
			}
		}
		/// <summary>
		/// Sends the optional Tables subfolder into a Tables folder on the device; Union removes
		/// any path listed twice. A .sqlite file is sent as is, and an .xml file only when its root
		/// element is DocumentTable. Other matches are skipped without a message.
		/// </summary>
		private void UploadTables(string remoteDatabasePath)
		{
			string tablesFolder = Path.Combine(this.ExchangeFolder, "Tables");
			if (!Directory.Exists(tablesFolder))
			{
				return;
			}
			IEnumerable<string> files = Directory.GetFiles(tablesFolder, "*.xml").Union(Directory.GetFiles(tablesFolder, "*.sqlite"));
			string remoteTablesFolder = Path.Combine(remoteDatabasePath, "Tables");
			this.VerifyTerminalFolders(new string[]
			{
				remoteTablesFolder
			});
			foreach (string file in files)
			{
				string fileName = Path.GetFileName(file);
				if (string.Compare(Path.GetExtension(file), ".sqlite") == 0 || this.CheckLocalFileIsXMLTableFile(file))
				{
					string remoteFile = Path.Combine(remoteTablesFolder, fileName);
					if (this.IsNeedCopyToTerminal(file, remoteFile))
					{
						try
						{
							this.terminal.CopyFileToDevice(file, remoteFile, true);
						}
						catch
						{
							this.OnProgress(1, string.Format("Ошибка при копировании файла таблицы '{0}' в '{1}'.", file, remoteFile), false);
							throw;
						}
						this.OnProgress(1, string.Format("Файл таблицы '{0}' скопирован на терминал.", fileName), false);
					}
					else
					{
						this.OnProgress(1, string.Format("Файл таблицы '{0}' не требует обновления.", fileName), false);
					}
				}
			}
		}
		/// <summary>
		/// True only when the license fits the application id from appInfo and lists the connected
		/// device among its supported devices, comparing ids without regard to case.
		/// </summary>
		private bool IsNeedUploadLicense(Alnotor.Licensing.LicensingInfo licInfo, Alnotor.Infrastructure.AppInstanceInfo appInfo)
		{
			if (!licInfo.IsCompatibleByAppId(appInfo.AppId))
			{
				return false;
			}
			Alnotor.Licensing.DeviceLicensingInfo[] supportedDevices = licInfo.GetSupportedDevices();
			for (int i = 0; i < supportedDevices.Length; i++)
			{
				Alnotor.Licensing.DeviceLicensingInfo deviceLicensingInfo = supportedDevices[i];
				if (string.Compare(deviceLicensingInfo.DeviceId, this.TerminalDeviceId, true) == 0)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Only licenses in the exchange folder are considered, and they go to the application
		/// folder on the device, not the database folder. Unreadable files are logged and skipped;
		/// licenses for other devices or applications are skipped silently.
		/// </summary>
		private void UploadLicenses(string remoteLicenseFolder, Alnotor.Infrastructure.AppInstanceInfo appInfo)
		{
			string[] licenseFiles = Alnotor.Licensing.LicenseManager.GetLicenseFiles(new string[]
			{
				this.ExchangeFolder
			});
			for (int i = 0; i < licenseFiles.Length; i++)
			{
				string licenseFileName = licenseFiles[i];
				try
				{
					Alnotor.Licensing.LicensingInfo licInfo = Alnotor.Licensing.LicenseManager.GetLicensingInfo(licenseFileName);
					if (!this.IsNeedUploadLicense(licInfo, appInfo))
					{
						continue;
					}
				}
				catch (Exception ex)
				{
					Log.Write(string.Format("Ошибка загрузки файла лицензии '{0}'", licenseFileName), ex);
					continue;
				}
				string fileName = Path.GetFileName(licenseFileName);
				string text = Path.Combine(remoteLicenseFolder, fileName);
				if (this.IsNeedCopyToTerminal(licenseFileName, text))
				{
					try
					{
						this.terminal.CopyFileToDevice(licenseFileName, text, true);
					}
					catch
					{
						this.OnProgress(1, string.Format("Ошибка при копировании файла лицензии '{0}' в '{1}'.", licenseFileName, text), false);
						throw;
					}
					this.OnProgress(1, string.Format("Файл лицензии '{0}' скопирован на терминал.", fileName), false);
				}
				else
				{
					this.OnProgress(1, string.Format("Файл лицензии '{0}' не требует обновления.", fileName), false);
				}
			}
		}
		/// <summary>
		/// appInfo.xml is always added to the resource files. The upload has already required it in
		/// the exchange folder, so it is compared and sent like the rest.
		/// </summary>
		private void UploadCommonFiles(string remoteDatabasePath)
		{
			List<string> files = Directory.GetFiles(this.ExchangeFolder, "*.resources").ToList<string>();
			files.Add(Path.Combine(this.ExchangeFolder, "appInfo.xml"));
			foreach (string localFile in files)
			{
				string fileName = Path.GetFileName(localFile);
				string remoteFile = Path.Combine(remoteDatabasePath, fileName);
				if (this.IsNeedCopyToTerminal(localFile, remoteFile))
				{
					try
					{
						this.terminal.CopyFileToDevice(localFile, remoteFile, true);
					}
					catch
					{
						this.OnProgress(1, string.Format("Ошибка при копировании файла '{0}' в '{1}'.", localFile, remoteFile), false);
						throw;
					}
					this.OnProgress(1, string.Format("Файл '{0}' скопирован на терминал.", fileName), false);
				}
				else
				{
					this.OnProgress(1, string.Format("Файл '{0}' не требует обновления.", fileName), false);
				}
			}
		}
		/// <summary>
		/// Fixed order: check the folder, connect, load appInfo.xml, optionally check the license,
		/// locate the application and documents folders, then send everything into the database
		/// folder named by appInfo's Id. The update marker is written only after every file step
		/// has succeeded, and the client is started last. On failure each exception in the inner
		/// chain is reported with its stack trace, and the terminal is closed before the rethrow.
		/// </summary>
		private void UploadInternal(bool checkLicense)
		{
			try
			{
				if (!this.CheckExchangeFolder())
				{
					throw new SyncException(this.currentProgressInfo.Message);
				}
				this.isUploading = true;
				this.OnProgress(0, "Выгрузка документов...", false);
				this.Connect();
				if (this.terminal == null)
				{
					this.OnProgress(0, "Не удалось подключить терминал", true);
				}
				Alnotor.Infrastructure.AppInstanceInfo appInfoForConnectedTerminal = this.GetAppInfoForConnectedTerminal();
				if (appInfoForConnectedTerminal == null)
				{
					throw new SyncException(this.currentProgressInfo.Message);
				}
				if (checkLicense)
				{
					this.CheckLicenseForConnectedTerminal(appInfoForConnectedTerminal);
				}
				string remoteAppPath = this.GetRemoteAppPath(this.terminal);
				if (string.IsNullOrEmpty(remoteAppPath))
				{
					throw new SyncException("Не найдена папка MobileSMARTS на терминале.");
				}
				string terminalDocumentsFolder = this.GetTerminalDocumentsFolder(remoteAppPath);
				// The Id from the exchange folder's appInfo.xml names the database folder on the
				// device, for example Documents\<Id>.
				string remoteDatabaseFolder = Path.Combine(terminalDocumentsFolder, appInfoForConnectedTerminal.Id);
				this.VerifyTerminalFolders(new string[]
				{
					terminalDocumentsFolder,
					remoteDatabaseFolder
				});
				this.UploadFile("Alnotor.Warehouse.Environment.xml", remoteDatabaseFolder);
				this.UploadFile("Alnotor.Warehouse.PalletsBook.xml", remoteDatabaseFolder);
				this.UploadFile("Alnotor.Warehouse.ClassificatorsBook.xml", remoteDatabaseFolder);
				this.UploadFile("Alnotor.Warehouse.Authorization.xml", remoteDatabaseFolder);
				this.UploadFile("Alnotor.Warehouse.Cells.sqlite", remoteDatabaseFolder);
				this.UploadProductsBook(remoteDatabaseFolder);
				this.UploadDocuments(remoteDatabaseFolder);
				this.UploadDocumentDescriptions(remoteDatabaseFolder);
				this.UploadTables(remoteDatabaseFolder);
				this.UploadCommonFiles(remoteDatabaseFolder);
				this.UploadLicenses(remoteAppPath, appInfoForConnectedTerminal);
				this.WriteUpdateFile(this.ExchangeFolder, remoteDatabaseFolder);
				if (this.RunClient(remoteAppPath))
				{
					this.OnProgress(10, "Запуск клиента.", false);
				}
			}
			catch (Exception ex)
			{
				this.OnProgress(0, ex.Message + ex.StackTrace, true);
				for (Exception ex2 = ex.InnerException; ex2 != null; ex2 = ex2.InnerException)
				{
					this.OnProgress(0, ex2.Message + ex2.StackTrace, true);
				}
				this.CloseTerminalSave();
				throw;
			}
			finally
			{
				this.isUploading = false;
			}
		}
		/// <summary>
		/// With a network exchange folder, the zip is copied to the local temp folder and extracted
		/// there; a local folder is extracted in place. Extraction overwrites existing files and
		/// keeps the archived modification times. The returned folder is the one holding the
		/// unpacked files.
		/// </summary>
		private string UnpackProductsFromZip()
		{
			string folder;
			if (Synchronizer.PathIsNetworkPath(this.ExchangeFolder))
			{
				folder = this.GetTempPath();
				this.SafeCopy(Path.Combine(this.ExchangeFolder, "ProductsBook.zip"), Path.Combine(folder, "ProductsBook.zip"));
			}
			else
			{
				folder = this.ExchangeFolder;
			}
			new ICSharpCode.SharpZipLib.Zip.FastZip().ExtractZip(Path.Combine(folder, "ProductsBook.zip"), folder, ICSharpCode.SharpZipLib.Zip.FastZip.Overwrite.Always, null, "", "", true);
			return folder;
		}
		/// <summary>
		/// Zips the products files found in from without subfolders, using the semicolon-joined
		/// names as the file filter. For a local destination the zip is written straight into it;
		/// for a network one it is built in from and then copied. When the folders differ,
		/// products.ver is also placed beside the zip, because NeedToCopyProductsBookToDevice reads
		/// it from the exchange folder.
		/// </summary>
		private void PackProductsToZip(string from, string to)
		{
			bool isNetworkPath = Synchronizer.PathIsNetworkPath(to);
			string names = string.Join(";", this._productsBookZipFiles);
			if (!isNetworkPath)
			{
				string zipFile = Path.Combine(to, "ProductsBook.zip");
				new ICSharpCode.SharpZipLib.Zip.FastZip().CreateZip(zipFile, from, false, names);
			}
			else
			{
				string zipFile = Path.Combine(from, "ProductsBook.zip");
				new ICSharpCode.SharpZipLib.Zip.FastZip().CreateZip(zipFile, from, false, names);
				this.SafeCopy(zipFile, Path.Combine(to, "ProductsBook.zip"));
			}
			if (from != to)
			{
				this.SafeCopy(Path.Combine(from, "products.ver"), Path.Combine(to, "products.ver"));
			}
		}
		/// <summary>
		/// The main products XML is copied unconditionally and must exist; the index, trie and
		/// version files are sent only when present. No size or time check happens here, because
		/// NeedToCopyProductsBookToDevice has already decided.
		/// </summary>
		private void UploadProductFiles(string sourceFolder, string destFolder)
		{
			this.TryCopyFileToTerminal(Path.Combine(sourceFolder, "Alnotor.Warehouse.ProductsBook.xml"), Path.Combine(destFolder, "Alnotor.Warehouse.ProductsBook.xml"));
			if (File.Exists(Path.Combine(sourceFolder, "productsIndex.txt")))
			{
				this.TryCopyFileToTerminal(Path.Combine(sourceFolder, "productsIndex.txt"), Path.Combine(destFolder, "productsIndex.txt"));
			}
			if (File.Exists(Path.Combine(sourceFolder, "products.trie")))
			{
				this.TryCopyFileToTerminal(Path.Combine(sourceFolder, "products.trie"), Path.Combine(destFolder, "products.trie"));
			}
			if (File.Exists(Path.Combine(sourceFolder, "products.trie.1")))
			{
				this.TryCopyFileToTerminal(Path.Combine(sourceFolder, "products.trie.1"), Path.Combine(destFolder, "products.trie.1"));
			}
			if (File.Exists(Path.Combine(sourceFolder, "products.trie.2")))
			{
				this.TryCopyFileToTerminal(Path.Combine(sourceFolder, "products.trie.2"), Path.Combine(destFolder, "products.trie.2"));
			}
			if (File.Exists(Path.Combine(sourceFolder, "products.trie.3")))
			{
				this.TryCopyFileToTerminal(Path.Combine(sourceFolder, "products.trie.3"), Path.Combine(destFolder, "products.trie.3"));
			}
			if (File.Exists(Path.Combine(sourceFolder, "products.ver")))
			{
				this.TryCopyFileToTerminal(Path.Combine(sourceFolder, "products.ver"), Path.Combine(destFolder, "products.ver"));
			}
		}
		/// <summary>
		/// Synchronizer subfolder of the user's temp folder, created on demand.
		/// </summary>
		private string GetTempPath()
		{
			string path = Path.Combine(System.IO.Path.GetTempPath(), "Synchronizer");
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
			return path;
		}
		/// <summary>
		/// Decides a device-to-local copy: false when the device file is missing, true when the
		/// local file is missing or the sizes differ. With equal sizes, both write times are cut to
		/// the minute and only a later device time wins. Local 10:15:40 against device 10:16:05
		/// gives 10:15 versus 10:16, so copy; device 10:15:59 gives 10:15, so no copy. Errors are
		/// logged and answered with false.
		/// </summary>
		private bool IsNeedCopyFromTerminal(string strLocalFile, string strRemoteFile)
		{
			bool result;
			try
			{
				if (!this.terminal.DeviceFileExists(strRemoteFile))
				{
					result = false;
				}
				else
				{
					if (!File.Exists(strLocalFile))
					{
						result = true;
					}
					else
					{
						FileInfo fileInfo = new FileInfo(strLocalFile);
						long length = fileInfo.Length;
						long deviceFileSize = this.terminal.GetDeviceFileSize(strRemoteFile);
						if (length != deviceFileSize)
						{
							result = true;
						}
						else
						{
							DateTime dateTime = File.GetLastWriteTimeUtc(strLocalFile);
							dateTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, 0, dateTime.Kind);
							DateTime lastWriteTime = this.terminal.GetLastWriteTime(strRemoteFile);
							lastWriteTime = new DateTime(lastWriteTime.Year, lastWriteTime.Month, lastWriteTime.Day, lastWriteTime.Hour, lastWriteTime.Minute, 0, lastWriteTime.Kind);
							result = (lastWriteTime > dateTime);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write(string.Format("Не удалось сравнить дату/время для файлов '{0}' и '{1}'", strLocalFile, strRemoteFile), ex);
				result = false;
			}
			return result;
		}
		/// <summary>
		/// True when the device has no such file or its copy does not load as a document. Otherwise
		/// the device file is copied to a temp file, and any modified state dated at or after the
		/// device write time makes the answer false, so the exchange-folder version does not
		/// replace it. Errors are wrapped and thrown, unlike in the size and time checks, and the
		/// temp file is removed in finally.
		/// </summary>
		private bool IsNeedCopyDocumentToTerminal(string strRemoteFile)
		{
			string tempFile = null;
			bool result;
			try
			{
				if (!this.terminal.DeviceFileExists(strRemoteFile))
				{
					result = true;
				}
				else
				{
					tempFile = Path.GetTempFileName();
					this.terminal.CopyFileFromDevice(tempFile, strRemoteFile, true);
					Alnotor.Warehouse.Document document = this.LoadLocalDocumentSafe(tempFile);
					if (document == null)
					{
						result = true;
					}
					else
					{
						DateTime lastWriteTime = this.terminal.GetLastWriteTime(strRemoteFile);
						foreach (Alnotor.Warehouse.DocumentState documentState in document.States)
						{
							if (documentState.Modified)
							{
								if (!(documentState.ModifiedDate < lastWriteTime))
								{
									result = false;
									return result;
								}
							}
						}
						result = true;
					}
				}
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Не удалось сравнить дату/время для файла '{0}'", strRemoteFile), ex);
			}
			finally
			{
				if (!string.IsNullOrEmpty(tempFile))
				{
					File.Delete(tempFile);
				}
			}
			return result;
		}
		/// <summary>
		/// Mirror of IsNeedCopyFromTerminal for uploads: false when the local file is missing, true
		/// when the device file is missing or the sizes differ, otherwise true only if the local
		/// time cut to the minute is later. Errors are logged and answered with true, so a file
		/// whose state cannot be compared is sent rather than skipped.
		/// </summary>
		private bool IsNeedCopyToTerminal(string strLocalFile, string strRemoteFile)
		{
			bool result;
			try
			{
				if (!File.Exists(strLocalFile))
				{
					result = false;
				}
				else
				{
					if (!this.terminal.DeviceFileExists(strRemoteFile))
					{
						result = true;
					}
					else
					{
						FileInfo fileInfo = new FileInfo(strLocalFile);
						long length = fileInfo.Length;
						long deviceFileSize = this.terminal.GetDeviceFileSize(strRemoteFile);
						if (length != deviceFileSize)
						{
							result = true;
						}
						else
						{
							DateTime dateTime = File.GetLastWriteTimeUtc(strLocalFile);
							dateTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, 0, dateTime.Kind);
							DateTime lastWriteTime = this.terminal.GetLastWriteTime(strRemoteFile);
							lastWriteTime = new DateTime(lastWriteTime.Year, lastWriteTime.Month, lastWriteTime.Day, lastWriteTime.Hour, lastWriteTime.Minute, 0, lastWriteTime.Kind);
							result = (dateTime > lastWriteTime);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write(string.Format("Не удалось сравнить дату/время для файлов '{0}' и '{1}'", strLocalFile, strRemoteFile), ex);
				result = true;
			}
			return result;
		}
		/// <summary>
		/// Any of the seven products files missing on the device, or a missing local products.ver,
		/// forces a copy. Otherwise both version files are copied into temp and their first lines
		/// compared after trimming; equal and non-empty means the device is current. For example
		/// "105" and " 105 " match, while two empty lines still force a copy. Failing to fetch
		/// either version file also answers true.
		/// </summary>
		private bool NeedToCopyProductsBookToDevice(string docsFolder)
		{
			if (!this.terminal.DeviceFileExists(Path.Combine(docsFolder, "Alnotor.Warehouse.ProductsBook.xml")))
			{
				return true;
			}
			if (!this.terminal.DeviceFileExists(Path.Combine(docsFolder, "productsIndex.txt")))
			{
				return true;
			}
			if (!this.terminal.DeviceFileExists(Path.Combine(docsFolder, "products.trie")))
			{
				return true;
			}
			if (!this.terminal.DeviceFileExists(Path.Combine(docsFolder, "products.trie.1")))
			{
				return true;
			}
			if (!this.terminal.DeviceFileExists(Path.Combine(docsFolder, "products.trie.2")))
			{
				return true;
			}
			if (!this.terminal.DeviceFileExists(Path.Combine(docsFolder, "products.trie.3")))
			{
				return true;
			}
			if (!this.terminal.DeviceFileExists(Path.Combine(docsFolder, "products.ver")))
			{
				return true;
			}
			if (!File.Exists(Path.Combine(this.ExchangeFolder, "products.ver")))
			{
				return true;
			}
			string localVersionFile = Path.Combine(this.GetTempPath(), "productsLocal.ver");
			string deviceVersionFile = Path.Combine(this.GetTempPath(), "productsDevice.ver");
			try
			{
				// Deleting the old temp copy first makes TryCopyFileFromTerminal find no local
				// file and fetch a fresh one, instead of keeping a stale copy that happens to
				// match in size and time.
				File.Delete(deviceVersionFile);
				this.TryCopyFileFromTerminal(deviceVersionFile, Path.Combine(docsFolder, "products.ver"));
			}
			catch
			{
				return true;
			}
			// Same two-attempt pattern for the local version file; a second failure answers true,
			// so the products book is sent.
			int i = 0;
			while (true)
			{
				try
				{
					File.Copy(Path.Combine(this.ExchangeFolder, "products.ver"), localVersionFile, true);
				}
				catch
				{
					i++;
					if (i == 2)
					{
						return true;
					}
					System.Threading.Thread.Sleep(2000);
					continue;
				}
				break;
			}
			string localVersion = "";
			string deviceVersion = "";
			using (StreamReader streamReader = File.OpenText(localVersionFile))
			{
				localVersion = streamReader.ReadLine();
				if (localVersion == null)
				{
					localVersion = "";
				}
			}
			using (StreamReader streamReader2 = File.OpenText(deviceVersionFile))
			{
				deviceVersion = streamReader2.ReadLine();
				if (deviceVersion == null)
				{
					deviceVersion = "";
				}
			}
			if (localVersion.Trim() == deviceVersion.Trim() && localVersion.Trim() != "")
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// Does nothing when IsNeedCopyFromTerminal finds the device file missing or the local copy
		/// current. Otherwise it makes at most two attempts two seconds apart, and the second
		/// failure throws.
		/// </summary>
		private void TryCopyFileFromTerminal(string localFileName, string remoteFileName)
		{
			if (!this.IsNeedCopyFromTerminal(localFileName, remoteFileName))
			{
				return;
			}
			int i = 0;
			while (true)
			{
				try
				{
					this.terminal.CopyFileFromDevice(localFileName, remoteFileName, true);
				}
				catch (Exception ex)
				{
					i++;
					if (i == 2)
					{
						throw new Exception("Ошибка доступа к файлу: " + remoteFileName + " Возможно, выполняется чтение из файла, немного подождите и попробуйте снова.", ex);
					}
					System.Threading.Thread.Sleep(2000);
					continue;
				}
				break;
			}
		}
		private void VerifyLocalFolder(string localDatabaseFolder)
		{
			if (!Directory.Exists(localDatabaseFolder))
			{
				try
				{
					Directory.CreateDirectory(localDatabaseFolder);
				}
				catch (Exception ex)
				{
					this.OnProgress(1, "Ошибка при создании папки загрузки базы данных Mobile SMARTS. Путь: '" + localDatabaseFolder + "'. Ошибка: " + ex.Message, true);
					throw;
				}
			}
		}
		/// <summary>
		/// Seeds the exchange folder from the device only when the folder has neither the products
		/// XML nor ProductsBook.zip and the device has the XML; an existing local book is never
		/// touched. Files are fetched into temp for a network folder, or straight into the exchange
		/// folder otherwise, then packed into ProductsBook.zip there.
		/// </summary>
		private void DownloadInternalProductsBook(string remoteDatabaseFolder)
		{
			string exchangeFolder = this.ExchangeFolder;
			this.VerifyLocalFolder(exchangeFolder);
			if (File.Exists(Path.Combine(exchangeFolder, "Alnotor.Warehouse.ProductsBook.xml")) || File.Exists(Path.Combine(exchangeFolder, "ProductsBook.zip")) || !this.terminal.DeviceFileExists(Path.Combine(remoteDatabaseFolder, "Alnotor.Warehouse.ProductsBook.xml")))
			{
				return;
			}
			string productsFolder = "";
			if (Synchronizer.PathIsNetworkPath(exchangeFolder))
			{
				productsFolder = this.GetTempPath();
				this.CopyProductsFromTerminal(remoteDatabaseFolder, this.GetTempPath());
			}
			else
			{
				productsFolder = exchangeFolder;
				this.CopyProductsFromTerminal(remoteDatabaseFolder, exchangeFolder);
			}
			this.PackProductsToZip(productsFolder, exchangeFolder);
		}
		/// <summary>
		/// NewProducts.xml is moved off the device: fetched when the size and time check allows,
		/// then deleted on the device so the next download does not bring it back. The local file
		/// is overwritten, not merged.
		/// </summary>
		private void DownloadInternalNewProducts(string remoteDatabaseFolder)
		{
			string exchangeFolder = this.ExchangeFolder;
			this.VerifyLocalFolder(exchangeFolder);
			string localFile = Path.Combine(exchangeFolder, "NewProducts.xml");
			string remoteFile = Path.Combine(remoteDatabaseFolder, "NewProducts.xml");
			if (!this.IsNeedCopyFromTerminal(localFile, remoteFile))
			{
				return;
			}
			this.TryCopyFileFromTerminal(localFile, remoteFile);
			this.terminal.DeleteDeviceFile(remoteFile);
		}
		/// <summary>
		/// Cuts the declared and current item lists to their first three entries by removing from
		/// the end; five declared items lose indices 4 and then 3. The file is rewritten only when
		/// something was removed.
		/// </summary>
		private void MakeDemoDocument(Alnotor.Warehouse.Document document, string fileName)
		{
			bool flag = false;
			while (document.DeclaredItems.Count > 3)
			{
				document.DeclaredItems.RemoveAt(document.DeclaredItems.Count - 1);
				flag = true;
			}
			while (document.CurrentItems.Count > 3)
			{
				document.CurrentItems.RemoveAt(document.CurrentItems.Count - 1);
				flag = true;
			}
			if (flag)
			{
				Synchronizer.SaveObjectToFile(document, fileName);
			}
		}
		/// <summary>
		/// Skips reference books, d_ descriptions, appInfo.xml and NewProducts.xml. The copy is
		/// loaded and then handled by result. A load error deletes it and rethrows, and another
		/// object type is deleted and skipped. An empty or missing file throws, and an unfinished
		/// document is deleted locally and left on the device. A finished document replaces any
		/// file with the same name in the exchange folder.
		/// </summary>
		private void DownloadInternalDocumentFile(string remoteDatabaseFolder, string remoteDocumentFileName)
		{
			string fileName = Path.GetFileName(remoteDocumentFileName);
			if (fileName.StartsWith("Alnotor.", StringComparison.InvariantCultureIgnoreCase) || fileName.StartsWith("d_") || fileName.StartsWith("appInfo.xml", StringComparison.InvariantCultureIgnoreCase) || string.Compare(fileName, "NewProducts.xml", true) == 0)
			{
				return;
			}
			string exchangeFolder = this.ExchangeFolder;
			this.VerifyLocalFolder(exchangeFolder);
			// The fetch goes to a new GUID name, so the local file never exists and
			// IsNeedCopyFromTerminal copies whenever the device file exists. A same-name document
			// already in the exchange folder stays intact until the new one proves finished.
			string text = Path.Combine(exchangeFolder, Guid.NewGuid().ToString() + ".xml");
			string remoteFile = Path.Combine(remoteDatabaseFolder, fileName);
			if (this.IsNeedCopyFromTerminal(text, remoteFile))
			{
				try
				{
					this.TryCopyFileFromTerminal(text, remoteFile);
				}
				catch
				{
					this.OnProgress(1, string.Format("Ошибка при копировании '{0}' в '{1}'.", remoteFile, text), false);
					throw;
				}
			}
			object obj;
			try
			{
				obj = this.LoadObjectFromFile(text);
			}
			catch
			{
				File.Delete(text);
				throw;
			}
			if (obj != null && !(obj is Alnotor.Warehouse.Document))
			{
				File.Delete(text);
				return;
			}
			Alnotor.Warehouse.Document document = obj as Alnotor.Warehouse.Document;
			if (document == null)
			{
				File.Delete(text);
				throw new Exception("Не удалось загрузить документ '" + fileName + "'");
			}
			if (!document.Finished)
			{
				File.Delete(text);
				return;
			}
			string path = Path.Combine(exchangeFolder, Path.GetFileName(fileName));
			if (File.Exists(path))
			{
				File.Delete(path);
			}
			File.Move(text, path);
			text = path;
			// Demo trimming runs after the move, so both the saved exchange file and its backup
			// hold at most three lines per list.
			if (this.demo)
			{
				this.MakeDemoDocument(document, text);
			}
			if (this.sustainArchive)
			{
				Synchronizer.BackupFile(this.downloadArchiveFolder, text);
			}
			// Device files are removed only after the document is saved locally: the document
			// itself, plus its d_ description, its .ftrack file and its products folder when
			// present.
			if (!this.notDeleteDocs)
			{
				this.terminal.DeleteDeviceFile(remoteFile);
				string remoteDescriptionFile = "d_" + fileName;
				remoteDescriptionFile = Path.Combine(remoteDatabaseFolder, remoteDescriptionFile);
				if (this.terminal.DeviceFileExists(remoteDescriptionFile))
				{
					this.terminal.DeleteDeviceFile(remoteDescriptionFile);
				}
				string remoteTrackFile = Path.Combine(remoteDatabaseFolder, Path.GetFileNameWithoutExtension(fileName) + ".ftrack");
				if (this.terminal.DeviceFileExists(remoteTrackFile))
				{
					this.terminal.DeleteDeviceFile(remoteTrackFile);
				}
				string remoteDirectory = Path.Combine(remoteDatabaseFolder, Alnotor.Warehouse.DocumentProductsHelper.GetDocumentProductsDir(document));
				if (this.terminal.DeviceDirectoryExists(remoteDirectory))
				{
					this.terminal.DeleteDeviceDirectory(remoteDirectory, true);
				}
			}
			this.OnProgress(1, string.Format("Документ '{0}' загружен в '{1}'.", fileName, exchangeFolder), false);
		}
		/// <summary>
		/// Fetches the products book and new products, then every *.xml document. One failing
		/// document does not stop the rest: the first error is kept and rethrown after the loop,
		/// and later ones are only logged. The update marker is written only when checkLicense is
		/// set, which Synchronize leaves off because its upload writes the marker.
		/// </summary>
		private void DownloadInternalDatabaseFolder(string remoteDatabaseFolder, bool checkLicense)
		{
			try
			{
				this.DownloadInternalProductsBook(remoteDatabaseFolder);
				this.DownloadInternalNewProducts(remoteDatabaseFolder);
				string[] files = this.terminal.EnumFiles(remoteDatabaseFolder, "*.xml");
				Exception documentError = null;
				if (files != null)
				{
					for (int i = 0; i < files.Length; i++)
					{
						string remoteDocumentFileName = files[i];
						try
						{
							this.DownloadInternalDocumentFile(remoteDatabaseFolder, remoteDocumentFileName);
						}
						catch (Exception ex)
						{
							if (documentError != null)
							{
								Log.Write("DownloadInternalDocumentFile", ex);
							}
							documentError = documentError ?? ex; // первая ошибка пишется в журнал ниже, при выходе
						}
					}
				}
				if (checkLicense)
				{
					this.WriteUpdateFile(this.ExchangeFolder, remoteDatabaseFolder);
				}
				if (documentError != null)
				{
					throw documentError;
				}
			}
			catch (Exception ex)
			{
				Log.Write("DownloadInternalDatabaseFolder", ex);
				// A database folder that exists means a real failure, which is rethrown. A missing
				// folder means the device has no database for this Id, and that is only reported.
				if (this.terminal.DeviceDirectoryExists(remoteDatabaseFolder))
				{
					throw;
				}
				this.OnProgress(1, string.Format("Папка терминала '{0}' не содержит базы данных Mobile SMARTS.", remoteDatabaseFolder), true);
			}
		}
		/// <summary>
		/// Fails when there is neither a default folder nor any per-terminal folder. The error goes
		/// through OnProgress first, which fills currentProgressInfo, so callers can throw a
		/// SyncException with its Message.
		/// </summary>
		private bool CheckExchangeFolder()
		{
			if (string.IsNullOrEmpty(this.DefaultFolder) && this._terminalFolders.Count <= 0)
			{
				this.OnProgress(100, "Не задана ни одна папка для обмена.", true);
				return false;
			}
			return true;
		}
		/// <summary>
		/// Loads appInfo.xml from the exchange folder. It returns null after reporting the reason
		/// through OnProgress when the folder is unset, the file is missing or loading fails, so
		/// callers can reuse that message. Reading ExchangeFolder may connect to the terminal.
		/// </summary>
		private Alnotor.Infrastructure.AppInstanceInfo GetAppInfoForConnectedTerminal()
		{
			Alnotor.Infrastructure.AppInstanceInfo result;
			try
			{
				string exchangeFolder = this.ExchangeFolder;
				if (string.IsNullOrEmpty(exchangeFolder))
				{
					this.OnProgress(10, "Для подключенного терминала не указана папка обмена.", true);
					result = null;
				}
				else
				{
					string text = Path.Combine(exchangeFolder, "appInfo.xml");
					if (!File.Exists(text))
					{
						this.OnProgress(10, "Папка обмена для подключенного терминала не содержит файла appInfo.xml.", true);
						result = null;
					}
					else
					{
						result = (this.LoadObjectFromFile(text) as Alnotor.Infrastructure.AppInstanceInfo);
					}
				}
			}
			catch (Exception ex)
			{
				this.OnProgress(100, "Ошибка определения папки обмена для подключенного ТСД. " + ex.Message, true);
				result = null;
			}
			return result;
		}
		/// <summary>
		/// A missing license does not stop the exchange. The exception becomes a demo-mode warning,
		/// and the demo flag stays set, so downloaded documents are cut to three lines.
		/// </summary>
		private void CheckLicenseForConnectedTerminal(Alnotor.Infrastructure.AppInstanceInfo appInfo)
		{
			try
			{
				this.CheckLicense(appInfo);
				this.OnProgress(10, "Лицензия проверена.", false);
			}
			catch (Exception ex)
			{
				this.OnProgress(10, "Режим ДЕМО. Загружаются только три строки документа. " + ex.Message, true);
			}
		}
		/// <summary>
		/// Same preparation as UploadInternal, then downloads from the database folder named by
		/// appInfo's Id. On any failure the terminal is closed and the exception rethrown;
		/// IsDownloading is reset in finally.
		/// </summary>
		private void DownloadInternal(bool checkLicense)
		{
			try
			{
				if (!this.CheckExchangeFolder())
				{
					throw new SyncException(this.currentProgressInfo.Message);
				}
				this.isDownloading = true;
				this.OnProgress(0, "Загрузка документов...", false);
				this.Connect();
				Alnotor.Infrastructure.AppInstanceInfo appInfoForConnectedTerminal = this.GetAppInfoForConnectedTerminal();
				if (appInfoForConnectedTerminal == null)
				{
					throw new SyncException(this.currentProgressInfo.Message);
				}
				if (checkLicense)
				{
					this.CheckLicenseForConnectedTerminal(appInfoForConnectedTerminal);
				}
				string remoteAppPath = this.GetRemoteAppPath(this.terminal);
				if (string.IsNullOrEmpty(remoteAppPath))
				{
					throw new SyncException("Не найдена папка MobileSMARTS на терминале.");
				}
				string path = Path.Combine(this.GetTerminalDocumentsFolder(remoteAppPath), appInfoForConnectedTerminal.Id);
				this.DownloadInternalDatabaseFolder(path, checkLicense);
			}
			catch (Exception)
			{
				this.CloseTerminalSave();
				throw;
			}
			finally
			{
				this.isDownloading = false;
			}
		}
		/// <summary>
		/// from is the database folder on the device and to is the local folder. The main XML goes
		/// through TryCopyFileFromTerminal, which skips it when the device lacks it or the local
		/// copy is current; the other files are fetched only when present on the device. A failure
		/// is reported with both folders and rethrown.
		/// </summary>
		private void CopyProductsFromTerminal(string from, string to)
		{
			try
			{
				this.TryCopyFileFromTerminal(Path.Combine(to, "Alnotor.Warehouse.ProductsBook.xml"), Path.Combine(from, "Alnotor.Warehouse.ProductsBook.xml"));
				if (this.terminal.DeviceFileExists(Path.Combine(from, "productsIndex.txt")))
				{
					this.TryCopyFileFromTerminal(Path.Combine(to, "productsIndex.txt"), Path.Combine(from, "productsIndex.txt"));
				}
				if (this.terminal.DeviceFileExists(Path.Combine(from, "products.trie")))
				{
					this.TryCopyFileFromTerminal(Path.Combine(to, "products.trie"), Path.Combine(from, "products.trie"));
				}
				if (this.terminal.DeviceFileExists(Path.Combine(from, "products.trie.1")))
				{
					this.TryCopyFileFromTerminal(Path.Combine(to, "products.trie.1"), Path.Combine(from, "products.trie.1"));
				}
				if (this.terminal.DeviceFileExists(Path.Combine(from, "products.trie.2")))
				{
					this.TryCopyFileFromTerminal(Path.Combine(to, "products.trie.2"), Path.Combine(from, "products.trie.2"));
				}
				if (this.terminal.DeviceFileExists(Path.Combine(from, "products.trie.3")))
				{
					this.TryCopyFileFromTerminal(Path.Combine(to, "products.trie.3"), Path.Combine(from, "products.trie.3"));
				}
				if (this.terminal.DeviceFileExists(Path.Combine(from, "products.ver")))
				{
					this.TryCopyFileFromTerminal(Path.Combine(to, "products.ver"), Path.Combine(from, "products.ver"));
				}
			}
			catch (Exception ex)
			{
				this.OnProgress(1, string.Format("Ошибка при копировании номенклатуры с терминала {0} - {1}. {2}", from, to, ex.Message), false);
				throw;
			}
		}
		/// <summary>
		/// Name of a document's products subfolder; id 42 gives Products_42. UploadDocuments looks
		/// for it beside the local document and uses the same name on the device.
		/// </summary>
		private static string GetDocumentProductsDir(string docId)
		{
			return "Products_" + docId;
		}
	}
}
