/*
 * Drives the exchange between a database, reached through StorageConnector, and files in the
 * upload and download folders. Upload runs its steps in a fixed order: environment, users,
 * products, pallets, tables, cells, an optional license check, then documents. Each step goes
 * through the configured IDataConverter and passes each processed file to MoveIsGoodBad with a
 * success flag. Download exports finished documents through every output converter, or through the
 * default one when there are none, removes them from the database when all exports succeed, and
 * then exports server messages. SelectApp must run first so that the connector exists. Progress
 * and results are reported through ProgressChanged and WorkCompleted, and the last constructed
 * instance is kept in curSync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Alnotor.Common;
using Alnotor.DataCollection.DataAccess;
using Alnotor.DataCollection.Xml;
using Alnotor.Licensing;
using Alnotor.Warehouse;

namespace Alnotor.MobileSMARTS
{
    public class Synchronizer
    {
        #region Settings

        static XmlSerializer serializer;
        /// <summary>
        /// Built on first access. Every type of the assembly that holds WarehouseModelReference is
        /// registered with the TypeProvider, and two namespaces are added to the static
        /// SerializationContext.TryOutNamespaces list, so XML from files can be mapped to warehouse
        /// and data-collection types. The single instance is shared by all Synchronizer objects.
        /// </summary>
        internal static XmlSerializer Serializer
        {
            get
            {
                if (serializer == null)
                {
                    serializer = new XmlSerializer();

                    foreach (System.Type type in typeof(Alnotor.Warehouse.WarehouseModelReference).Assembly.GetTypes())
                    {
                        serializer.TypeProvider.Add(type);
                    }

                    SerializationContext.TryOutNamespaces.Add("Alnotor.Warehouse");
                    SerializationContext.TryOutNamespaces.Add("Alnotor.DataCollection");
                }
                return serializer;
            }
        }

        /// <summary>
        /// A null object is written as an empty string, and LoadObjectFromString maps empty text
        /// back to null, so the pair round-trips null.
        /// </summary>
        static string SaveObjectToString(object obj)
        {
            if (obj == null)
            {
                return "";
            }
            return Serializer.Serialize(obj);
        }

        /// <summary>
        /// Null or empty XML yields null without calling the serializer; other text is deserialized
        /// and may throw, which LoadObjectFromFile catches.
        /// </summary>
        static object LoadObjectFromString(string objectXml)
        {
            if ((objectXml == null) || (objectXml == ""))
            {
                return null;
            }
            return Serializer.Deserialize(objectXml);
        }

        /// <summary>
        /// Overwrites any existing file (append is false) and writes the text as UTF-8.
        /// </summary>
        static void SaveXmlContent(string filename, string content)
        {
            using (StreamWriter output = new StreamWriter(filename, false, Encoding.UTF8))
            {
                output.Write(content);
            }
        }

        /// <summary>
        /// A missing file reads as empty text, which LoadObjectFromString then turns into null.
        /// </summary>
        static string LoadXmlContent(string filename)
        {
            if (!File.Exists(filename))
            {
                return "";
            }
            string result = "";
            using (StreamReader reader = new StreamReader(filename))
            {
                result = reader.ReadToEnd();
            }
            return result;
        }

        /// <summary>
        /// Returns null in two ways. A missing file gives empty text and null silently. Text the
        /// serializer rejects is reported as an error through OnProgress, logged, and gives null.
        /// Errors while reading the file itself happen outside the try block and are not caught
        /// here.
        /// </summary>
        internal object LoadObjectFromFile(string fileName)
        {
            string xml = LoadXmlContent(fileName);
            try
            {
                return LoadObjectFromString(xml);
            }
            catch (Exception exc)
            {
                OnProgress(0, string.Format("Не удалось загрузить файл {0}", fileName), true);
                Log.Write("Syncronizer::LoadObjectFromFile failed", exc);
                return null;
            }
        }

        static void SaveObjectToFile(object obj, string fileName)
        {
            string xml = SaveObjectToString(obj);
            SaveXmlContent(fileName, xml);
        }

        static void SaveProducts(ProductsBook products, string folder)
        {
        }

        /// <summary>
        /// Culture applied to the calling thread at the start of Upload and Download, so
        /// culture-dependent formatting and parsing during the exchange uses it. It is static and
        /// shared by all instances.
        /// </summary>
        public static CultureInfo CultureInfo = CultureInfo.CurrentCulture;

        public Synchronizer()
        {
            // Each new instance replaces curSync, so ShowOnProgress reports through the most
            // recently created synchronizer.
            curSync = this;
        }

        public static Synchronizer curSync = null;

        /// <summary>
        /// UploadFolder is required by Upload, which throws SyncException when it is empty. It is
        /// also searched for the environment, quantity-policy, products and pallets XML files.
        /// DownloadFolder only has to be non-empty for Download and ExportMessages to proceed.
        /// </summary>
        string uploadFolder = null;
        string downloadFolder = null;
        /// <summary>
        /// The upload archive receives copies made by BackupUpload and by ExchangeHelper.BackupFile
        /// in UploadDocuments; when it is empty, no copy is made.
        /// </summary>
        string uploadArchiveFolder = null;
        string downloadArchiveFolder = null;
        /// <summary>
        /// Both license folders are passed together, as one array, to LicenseManager.CheckLicense.
        /// </summary>
        string licenseFolder = null;
        string secondlicenseFolder = null;

        public string UploadFolder
        {
            get
            {
                return uploadFolder;
            }
            set
            {
                uploadFolder = value;
            }
        }
        public string DownloadFolder
        {
            get
            {
                return downloadFolder;
            }
            set
            {
                downloadFolder = value;
            }
        }

        public string UploadArchiveFolder
        {
            get
            {
                return uploadArchiveFolder;
            }
            set
            {
                uploadArchiveFolder = value;
            }
        }

        public string DownloadArchiveFolder
        {
            get
            {
                return downloadArchiveFolder;
            }
            set
            {
                downloadArchiveFolder = value;
            }
        }

        public string LicenseFolder
        {
            get
            {
                return licenseFolder;
            }
            set
            {
                licenseFolder = value;
            }
        }

        public string SecondLicenseFolder
        {
            get
            {
                return secondlicenseFolder;
            }
            set
            {
                secondlicenseFolder = value;
            }
        }

        /// <summary>
        /// Running progress total. Each OnProgress call adds its amount to the previous total, and
        /// OnWorkCompleted resets it to null so the next run starts from zero.
        /// </summary>
        ProgressInfo currentProgressInfo;

        public ProgressInfo CurrentProgressInfo
        {
            get
            {
                return currentProgressInfo;
            }
        }

        public event ProgressEventHandler ProgressChanged;

        /// <summary>
        /// Static entry point for code that has no Synchronizer reference; it does nothing until an
        /// instance has been constructed.
        /// </summary>
        internal static void ShowOnProgress(int progress, string message, bool iserror)
        {
            if (curSync != null)
                curSync.OnProgress(progress, message, iserror);
        }

        /// <summary>
        /// When ex is given, its message is appended on a new line. The progress value is
        /// cumulative: calls with 10 and then 0 both report 10, and a further call with 10 reports
        /// 20. A new ProgressInfo is created on every call, so each handler keeps the snapshot it
        /// received.
        /// </summary>
        public void OnProgress(int progress, string message, bool iserror, Exception ex = null)
        {
            if (ex != null)
            {
                message = String.Format("{0}\r\n{1}", message, ex.Message);
            }
            if (currentProgressInfo == null)
            {
                currentProgressInfo = new ProgressInfo(progress, message, iserror);
            }
            else
            {
                currentProgressInfo = new ProgressInfo(currentProgressInfo.Progress + progress, message, iserror);
            }
            if (ProgressChanged != null)
            {
                ProgressChanged(this, currentProgressInfo);
            }
        }

        public event WorkCompletedEventHandler WorkCompleted;
        /// <summary>
        /// Clears the running progress before raising the event. The result is null on success, the
        /// exception on failure, or the device id for GetTerminalId.
        /// </summary>
        void OnWorkCompleted(object result, string description)
        {
            currentProgressInfo = null;
            if (WorkCompleted != null)
            {
                WorkCompleted(this, new WorkCompleteInfo(result, description));
            }
        }

        /// <summary>
        /// Set to true while Upload or Download runs and cleared in their finally blocks.
        /// </summary>
        bool isBusy = false;

        public bool IsBusy
        {
            get
            {
                return isBusy;
            }
        }
        /// <summary>
        /// Default converter, used for every reference import and document upload, and for exports
        /// when OutputDataConverters is empty. Assigning it does not copy NotReadFirstString into
        /// it; Upload, Download and ExportMessages push the flag before they start working.
        /// </summary>
        IDataConverter dataConverter = null;

        public IDataConverter DataConverter
        {
            get
            {
                return dataConverter;
            }
            set
            {
                dataConverter = value;
            }
        }

        /// <summary>
        /// When this list has entries, each finished document and message is exported through every
        /// one of them, and the default converter is not used for export.
        /// </summary>
        List<IDataConverter> outputDataConverters = new List<IDataConverter>();

        public List<IDataConverter> OutputDataConverters
        {
            get
            {
                return outputDataConverters;
            }
        }

        /// <summary>
        /// Copies the file into the upload archive under a name prefixed with the current time in
        /// the pattern dd.MM.yy HH.mm, overwriting an earlier copy with the same name, and then
        /// deletes the source. With no archive folder the file is left in place. Two backups of the
        /// same file within one minute get the same name, so the later copy replaces the earlier
        /// one.
        /// </summary>
        private void BackupUpload(string file)
        {
            if ((uploadArchiveFolder == null) || (uploadArchiveFolder == ""))
            {
                return;
            }
            File.Copy(file, Path.Combine(uploadArchiveFolder, DateTime.Now.ToString("dd.MM.yy HH.mm") + " " + Path.GetFileName(file)), true);
            File.Delete(file);
        }

        IStorageAccessProvider exchangeProvider;

        /// <summary>
        /// Reads _connector the first time it is accessed, so it should first be used after
        /// SelectApp; the created provider is then cached.
        /// </summary>
        public IStorageAccessProvider ExchangeProvider
        {
            get
            {
                if (exchangeProvider == null)
                {
                    exchangeProvider = new ComBasedStorageAccessProvider(_connector);
                }
                return exchangeProvider;
            }
        }

        #endregion

        #region Selected Environment Info

        /// <summary>
        /// Created by SelectApp on its first call and reused afterwards; every database operation
        /// in this class goes through it.
        /// </summary>
        Alnotor.Warehouse.StorageConnector _connector;
        public StorageConnector Connector
        {
            get { return _connector; }
        }
        Alnotor.Infrastructure.AppInstance _appInstance;

        /// <summary>
        /// Environment loaded during upload or download. UploadTables and UploadDocuments depend on
        /// it, and CheckLicense passes its id.
        /// </summary>
        Alnotor.Warehouse.Environment environment = null;
        ProductsBook productsBook = null;
        PalletsBook palletsBook = null;
        /// <summary>
        /// Names of XML files looked up in UploadFolder.
        /// </summary>
        public static string productsBookFileName = "Alnotor.Warehouse.ProductsBook.xml";
        public static string unitsBookFileName = "Alnotor.Warehouse.UnitsBook.xml";
        public static string palletsBookFileName = "Alnotor.Warehouse.PalletsBook.xml";
        public static string environmentFileName = "Alnotor.Warehouse.Environment.xml";
        /// <summary>
        /// Alternative base names separated by '|'. GetQuantityPoliciesFileName tries them in
        /// order, each with an .xml extension.
        /// </summary>
        static string quantityPoliciesFileName = "QuantityPolicies|qty_pol";

        /// <summary>
        /// Backing value for NotReadFirstString. It is copied into the default converter at the
        /// start of each upload, download and message export.
        /// </summary>
        bool notReadFirstString;

        /// <summary>
        /// Returns the first existing file among QuantityPolicies.xml and qty_pol.xml in
        /// UploadFolder, or null when neither exists. Path.Combine throws if UploadFolder is null.
        /// </summary>
        public string GetQuantityPoliciesFileName()
        {
            string[] names = quantityPoliciesFileName.Split('|');
            string result = null;
            foreach (var name in names)
            {
                string fileName = Path.Combine(uploadFolder, name + ".xml");
                if (File.Exists(fileName))
                {
                    result = fileName;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null when no policy file exists, when the file cannot be deserialized, or when
        /// its root object is not a QuantityPolicyCollection.
        /// </summary>
        public QuantityPolicyCollection GetQuantityPolicies()
        {
            string fileName = GetQuantityPoliciesFileName();
            if ((fileName == null) || (fileName == ""))
            {
                return null;
            }
            return LoadObjectFromFile(fileName) as QuantityPolicyCollection;
        }

        #endregion
        /// <summary>
        /// Gets the connected device id, then checks the license against both license folders, the
        /// app instance and the environment id (empty when no environment is loaded). Any failure
        /// is logged with the device id and rethrown, so the caller decides how to continue. If
        /// getting the id itself fails, the logged id is empty.
        /// </summary>
        private void CheckLicense()
        {
            string deviceId = "";
            try
            {
                deviceId = _connector.GetConnectedDeviceId();
                LicenseManager.CheckLicense(new string[] { LicenseFolder, SecondLicenseFolder }, deviceId, _appInstance, "", environment == null ? "" : environment.Id);
            }
            catch (Exception ex)
            {
                Log.Write(String.Format("Ошибка проверки лицензии для терминала '{0}'", deviceId), ex);
                throw;
            }
        }

        /// <summary>
        /// The environment is loaded first because UploadTables iterates its table list and
        /// UploadDocuments does nothing without it. A missing connection is only reported as an
        /// error, and the method returns normally, so Upload still reports success.
        /// </summary>
        private void UploadInternal(bool checkLicense)
        {
            if (string.IsNullOrEmpty(UploadFolder))
            {
                throw new SyncException("Не задана папка с выгружаемыми документами.");
            }

            // setting
            if (dataConverter != null)
            {
                dataConverter.NotReadFirstString = notReadFirstString;
            }

            // Reports the connector's ModeFactoryInfo as the first progress message of the run.
            OnProgress(0, _connector.ModeFactoryInfo, false);

            if (!_connector.CheckConnection())
            {
                OnProgress(0, "Отсутствует подключение", true);
                return;
            }

            UploadEnvironment();
            UploadUsers();
            UploadProductsBook();
            // Users, products, tables and cells report their own errors and let the upload
            // continue. Pallet errors are rethrown and end the run before tables, cells and
            // documents.
            UploadPallets();

            UploadTables();
            UploadCells();

            // The license is checked only when requested, and only when the instance's cache
            // settings exist and enable device mode.
            if (checkLicense && _appInstance.CacheSettings != null && _appInstance.CacheSettings.DeviceMode)
            {
                try
                {
                    CheckLicense();
                    OnProgress(10, "Лицензия проверена.", false);
                }
                catch (Exception exc)
                {
                    // A failed license check is reported as demo mode but does not stop the
                    // upload; documents are still processed below.
                    OnProgress(10, "Режим ДЕМО. Загружаются только три строки документа. " + exc.Message, true);
                }
            }
            OnProgress(0, "Обработка документов", false);
            UploadDocuments();
        }

        /// <summary>
        /// When true, Download keeps finished documents in the database after exporting them.
        /// </summary>
        public bool NotDeleteCompletedDocuments { get; set; }

        /// <summary>
        /// The setter also updates the converter assigned at that moment. A converter assigned
        /// later gets the value when the next operation starts.
        /// </summary>
        public bool NotReadFirstString
        {
            get
            {
                return notReadFirstString;
            }
            set
            {
                notReadFirstString = value;
                if (dataConverter != null)
                {
                    dataConverter.NotReadFirstString = value;
                }
            }
        }

        /// <summary>
        /// Passed to the overwrite parameters of the converter's product, user and cell import
        /// calls.
        /// </summary>
        public bool OverwriteExistingProducts { get; set; }
        public bool OverwriteExistingUsers { get; set; }

        public bool OverwriteExistingCells { get; set; }
        /// <summary>
        /// Stored here only; CheckIsGoodBad reads the converter's own IsGoodBad flag instead.
        /// </summary>
        public bool IsGoodBad { get; set; }

        public bool CreateProductsNameLookup { get; set; }

        public IncorrectRowBehaviorEnum IncorrectRowBehavior { get; set; }

        /// <summary>
        /// Returns true when any of the eight expected product files is missing from UploadFolder.
        /// It also returns true when the first line of products.ver, trimmed, is empty or differs
        /// from the version the connector reports. It returns false only when both values are equal
        /// and non-empty. For example, a file line ' 42 ' and a device version '42' give false.
        /// </summary>
        private bool IsTerminalProductsDifferent()
        {
            // если каких-то файлов нет - то ощибка
            if (!File.Exists(Path.Combine(UploadFolder, Synchronizer.productsBookFileName))
                || !File.Exists(Path.Combine(UploadFolder, "productsIndex.txt"))
                || !File.Exists(Path.Combine(UploadFolder, "products.ver"))
                || !File.Exists(Path.Combine(UploadFolder, "products.trie"))
                || !File.Exists(Path.Combine(UploadFolder, "products.trie.1"))
                || !File.Exists(Path.Combine(UploadFolder, "products.trie.2"))
                || !File.Exists(Path.Combine(UploadFolder, "products.trie.3"))
                || !File.Exists(Path.Combine(UploadFolder, "update.txt"))
                )
            {
                return true;
            }
            // lookupversion
            string verInFile = "";

            // Only the first line is read; an empty file gives null, which is treated as an empty
            // version.
            using (StreamReader sr = File.OpenText(Path.Combine(UploadFolder, "products.ver")))
            {
                verInFile = sr.ReadLine();
                if (verInFile == null)
                {
                    verInFile = "";
                }
            }

            string devicelVer = _connector.GetProductsVersion();

            if ((verInFile.Trim() == devicelVer.Trim()) && (verInFile.Trim() != ""))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Exports every finished document. Each export failure is logged and reported, the
        /// document is kept, and processing goes on with the next document. With several output
        /// converters, the last such exception is rethrown after all documents, so Download reports
        /// failure. Failures of the default converter are only reported.
        /// </summary>
        private void DownloadInternal(bool checkLicense)
        {
            Exception error = null;
            try
            {
                if (string.IsNullOrEmpty(DownloadFolder))
                {
                    throw new SyncException("Не задана папка для загрузки документов.");
                }
                // setting

                if (dataConverter != null)
                {
                    dataConverter.NotReadFirstString = notReadFirstString;
                }

                if (!_connector.CheckConnection())
                {
                    OnProgress(0, "Отсутствует подключение", true);
                    return;
                }

                // Reloads the environment from the database, replacing any loaded earlier, so
                // CheckLicense sees the current id.
                environment = _connector.GetEnvironment();

                OnProgress(0, "Обработка справочника номенклатуры", false);

                // Enables product search before documents are read. The second call runs only if
                // the static ProductsBook.ProductsSearchAvaible still reports search as
                // unavailable.
                _connector.EnableProductsSearch();

                OnProgress(0, "Обработка документов", false);

                if (!ProductsBook.ProductsSearchAvaible)
                {
                    _connector.EnableProductsSearch();
                }

                // GetDocuments is called with null. Every returned document is checked, and only
                // those marked Finished are exported.
                DocumentCollection documents = _connector.GetDocuments(null);
                // The same device-mode license check as in upload; a failure only produces a
                // demo-mode warning, and documents are still exported.
                if (checkLicense && _appInstance.CacheSettings != null && _appInstance.CacheSettings.DeviceMode)
                {
                    try
                    {
                        CheckLicense();
                        OnProgress(10, "Лицензия проверена.", false);
                    }
                    catch (Exception exc)
                    {
                        OnProgress(10, "Режим ДЕМО. Загружаются только три строки документа. " + exc.Message, true);
                    }
                }

                foreach (Document document in documents)
                {
                    if (document.Finished)
                    {
                        // In server mode, a document that arrived as a demo document gets a
                        // warning naming its device, but it is still exported.
                        if (document.LicenseStatus == LicenseStatus.DemoDocument && _appInstance.GetSettings().ServerMode)
                        {
                            OnProgress(0, String.Format("Документ был загружен на сервер с обрезкой до трёх строк, так как не прошла проверку лицензия для терминала '{0}'!", document.DeviceId), true);
                        }
                        bool hasErrors = false;

                        if (outputDataConverters.Count == 0) // Если нет форматов загрузок - используем формат по умолчанию
                        {
                            try
                            {
                                dataConverter.ExportDocument(document);
                                OnProgress(0, String.Format("Загрузка документа '{0}' в формат '{1}'", document.Name, dataConverter.GetExtension()), false);
                            }
                            catch (Exception exc)
                            {
                                Log.Write(String.Format("Загрузка документа '{0} - {1}'", document.Id, document.Name), exc);
                                OnProgress(0, String.Format("Загрузка документа '{0}' в формат '{1}' не удалась! {2}\r\nПодробнее смотрите файл лога ошибок!"
                                                , document.Name, dataConverter.GetExtension(), exc.Message), true);
                                hasErrors = true;
                            }
                        }
                        else // ... иначе используем все форматы, заданные пользователем
                        {
                            // Every converter is tried even after an earlier one fails, so one
                            // failing format does not block the others.
                            foreach (var con in outputDataConverters)
                            {
                                try
                                {
                                    con.ExportDocument(document);
                                    OnProgress(0, String.Format("Загрузка документа '{0}' в формат '{1}'", document.Name, con.GetExtension()), false);
                                }
                                catch (Exception exc)
                                {
                                    Log.Write(String.Format("Загрузка документа '{0} - {1}' в формат '{2}'", document.Id, document.Name, con.GetExtension()), exc);
                                    OnProgress(0, String.Format("Загрузка документа '{0}' в формат '{1}' не удалась! {2}\r\nПодробнее смотрите файл лога ошибок!"
                                                    , document.Name, con.GetExtension(), exc.Message), true);
                                    hasErrors = true;
                                    error = exc;
                                }
                            }
                        }

                        // A document is removed from the database only when every export
                        // succeeded; a document with a failed export stays for a later run.
                        if (!hasErrors && !NotDeleteCompletedDocuments)
                        {
                            _connector.RemoveDocument(document.Id);
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
            if (error != null)
            {
                throw error;
            }
        }

        /// <summary>
        /// Creates the connector on the first call. With no id, a single registered instance is
        /// taken directly; otherwise the user picks one in AppSelectForm, and cancelling returns
        /// null without creating a connector. The connector is set up as the 'excel' external
        /// system type with remote calls disabled before the instance is selected. On later calls
        /// the id is ignored.
        /// </summary>
        public Alnotor.Infrastructure.AppInstance SelectApp(string strId)
        {
            if (_connector == null)
            {
                // без инициализации - для выбора экземпляра нужен коннектор
                if (string.IsNullOrEmpty(strId))
                {
                    var manager = new Alnotor.Infrastructure.AppsManager();
                    var instances = manager.GetAppInstances(true);
                    if (instances.Count == 1)
                    {
                        _appInstance = instances[0];
                    }
                    else
                    {
                        var dialog = new Alnotor.Infrastructure.AppSelectForm();
                        dialog.InstancesForShowing = instances;
                        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        {
                            return null;
                        }
                        _appInstance = dialog.SelectedAppInstance;
                    }
                    strId = _appInstance.Id;
                }
                _connector = new Alnotor.Warehouse.StorageConnector(false);
                var extSys = new LicenseExternalSystem();
                extSys.Type = "excel";
                extSys.RemoteCallsEnabled = false;
                _connector.SetExternalSystemInfo(extSys);
                _connector.SelectCurrentApp(strId);
            }

            // Runs on every call, and _appInstance is re-read from the connector rather than kept
            // from the earlier selection.
            _connector.EnableProductsSearch();

            _appInstance = _connector.GetCurrentApp();
            return _appInstance;
        }

        /// <summary>
        /// For a known instance, a connector is created for its id only if none exists yet. The
        /// given instance is stored and returned as passed, without asking the connector.
        /// </summary>
        public Alnotor.Infrastructure.AppInstance SelectApp(Alnotor.Infrastructure.AppInstance appInstance)
        {
            if (_connector == null)
            {
                // без инициализации - для выбора экземпляра нужен коннектор
                _connector = new Alnotor.Warehouse.StorageConnector(false);
                var extSys = new LicenseExternalSystem();
                extSys.Type = "excel";
                extSys.RemoteCallsEnabled = false;
                _connector.SetExternalSystemInfo(extSys);
                _connector.SelectCurrentApp(appInstance.Id);
                _connector.EnableProductsSearch();
            }
            _appInstance = appInstance;
            return appInstance;
        }

        #region Download&Upload
        /// <summary>
        /// Download and message export run in sequence. Any exception from either ends the run and
        /// is delivered to WorkCompleted rather than thrown, and unlike in Upload it is not written
        /// to the log here. On failure, WorkCompleted is raised inside the catch before the finally
        /// block clears IsBusy. On success it is raised after IsBusy is cleared. The thread culture
        /// stays switched afterwards.
        /// </summary>
        public void Download()
        {
            try
            {
                isBusy = true;
                Thread.CurrentThread.CurrentCulture = CultureInfo;
                DownloadInternal(true);
                ExportMessages();
            }
            catch (Exception exc)
            {
                OnWorkCompleted(exc, "Download");
                return;
            }
            finally
            {
                isBusy = false;
            }
            OnWorkCompleted(null, "Download");
        }

        /// <summary>
        /// Exceptions are logged and then passed to WorkCompleted; success sends a null result. As
        /// in Download, IsBusy is still true while failure handlers run.
        /// </summary>
        public void Upload()
        {
            try
            {
                isBusy = true;
                Thread.CurrentThread.CurrentCulture = CultureInfo;
                UploadInternal(true);
            }
            catch (Exception exc)
            {
                Log.Write(exc);
                OnWorkCompleted(exc, "Upload");
                return;
            }
            finally
            {
                isBusy = false;
            }
            OnWorkCompleted(null, "Upload");
        }

        /// <summary>
        /// Raises WorkCompleted with the device id on success. On failure it raises WorkCompleted
        /// with the exception and returns an empty string.
        /// </summary>
        public string GetTerminalId()
        {
            try
            {
                string res = _connector.GetConnectedDeviceId();
                OnWorkCompleted(res, "GetTerminalId");
                return res;
            }
            catch (Exception exc)
            {
                OnWorkCompleted(exc, "GetTerminalId");
                return "";
            }
        }

        void GetTerminalIdInternal()
        {
            GetTerminalId();
        }

        public void BeginSynchronize()
        {
        }

        /// <summary>
        /// Each Begin method starts a new foreground thread. Results arrive only through
        /// ProgressChanged and WorkCompleted, and their handlers run on that thread, not on the
        /// caller's.
        /// </summary>
        public void BeginUpload()
        {
            Thread thread = new Thread(Upload);
            thread.Start();
        }

        public void BeginDownload()
        {
            Thread thread = new Thread(Download);
            thread.Start();
        }

        public void BeginGetTerminalId()
        {
            Thread thread = new Thread(GetTerminalIdInternal);
            thread.Start();
        }

        #endregion

        #region UploadRegion
        /// <summary>
        /// Imports products only when the file exists and either ExchangeInfo says it must be
        /// converted against the database's products version, or the converter works in good/bad
        /// mode. Any exception is reported and the file goes to MoveIsGoodBad with false, without
        /// stopping the upload.
        /// </summary>
        private void UploadProductsBook()
        {
            string srcFileName = "";
            try
            {
                srcFileName = dataConverter.GetProductsFileName();

                if (string.IsNullOrEmpty(srcFileName) || !File.Exists(srcFileName))
                {
                    return;
                }
                if (
                    ExchangeInfo.IsNeedConvertXml(srcFileName, _connector.GetProductsVersion())
                    || CheckIsGoodBad(dataConverter, srcFileName)
                    )
                {
                    OnProgress(0, "Обработка справочника номенклатуры: " + srcFileName, false);
                    // MoveToTemp may change srcFileName, so the import, SetConvertInfoXml and
                    // MoveIsGoodBad below all use the moved name.
                    if (!dataConverter.MoveToTemp(ref srcFileName))
                    {
                        OnProgress(0, string.Format("Ошибка при перемещении таблицы: '{0}'.", srcFileName), true);
                        return;
                    }
                    dataConverter.ImportProductsAndUpload(srcFileName, OverwriteExistingProducts);
                    // Records the conversion against the products version read again after the
                    // import.
                    ExchangeInfo.SetConvertInfoXml(srcFileName, _connector.GetProductsVersion());
                    dataConverter.MoveIsGoodBad(true, srcFileName, true);
                }
            }
            catch (Exception exc)
            {
                OnProgress(0, string.Format("Ошибка при загрузке номенклатуры из файла '{0}'.", srcFileName), true, exc);
                dataConverter.MoveIsGoodBad(false, srcFileName, true);
            }
        }

        /// <summary>
        /// Same pattern as products but keyed on the authorization version. There is no existence
        /// check here; the name goes straight to ExchangeInfo.IsNeedConvertXml and the good/bad
        /// check.
        /// </summary>
        private void UploadUsers()
        {
            string srcFileName = "";
            try
            {
                srcFileName = dataConverter.GetUsersFileName();
                if (
                    ExchangeInfo.IsNeedConvertXml(srcFileName, _connector.GetAuthorization().Version)
                    || CheckIsGoodBad(dataConverter, srcFileName)
                    )
                {
                    OnProgress(0, string.Format("Обработка справочника пользователей:\t'{0}'", Path.GetFileName(srcFileName)), false);

                    if (!dataConverter.MoveToTemp(ref srcFileName))
                    {
                        OnProgress(0, string.Format("Ошибка при перемещении таблицы: '{0}'.", Path.GetFileName(srcFileName)), true);
                        return;
                    }
                    dataConverter.ImportUsersAndUpload(srcFileName, OverwriteExistingUsers);
                    ExchangeInfo.SetConvertInfoXml(srcFileName, _connector.GetAuthorization().Version);
                    dataConverter.MoveIsGoodBad(true, srcFileName, true);
                }
            }
            catch (Exception exc)
            {
                OnProgress(0, string.Format("Ошибка при загрузке пользователей из файла '{0}'.", Path.GetFileName(srcFileName)), true, exc);
                dataConverter.MoveIsGoodBad(false, srcFileName, true);
            }
        }

        /// <summary>
        /// Same pattern with an empty version string, so only ExchangeInfo's own record decides
        /// whether to convert. A failed MoveToTemp returns without a message. Any exception is
        /// rethrown wrapped after MoveIsGoodBad(false), which aborts UploadInternal.
        /// </summary>
        private void UploadPallets()
        {
            string srcFileName = "";
            try
            {
                srcFileName = dataConverter.GetPalletsFileName();

                if (ExchangeInfo.IsNeedConvertXml(srcFileName, string.Empty) || CheckIsGoodBad(dataConverter, srcFileName))
                {
                    OnProgress(0, "Обработка справочника паллет", false);

                    if (!dataConverter.MoveToTemp(ref srcFileName))
                    {
                        return;
                    }

                    dataConverter.ImportPalletsAndUpload(srcFileName);
                    ExchangeInfo.SetConvertInfoXml(srcFileName, string.Empty);
                    dataConverter.MoveIsGoodBad(true, srcFileName, true);

                    OnProgress(0, "Выгрузка паллет успешно завершена.", false);
                }
            }
            catch (Exception exc)
            {
                dataConverter.MoveIsGoodBad(false, srcFileName, true);
                throw new Exception("При загрузке паллет из файла возникла ошибка: " + exc.Message, exc);
            }
        }

        /// <summary>
        /// Tries one file per table defined in the environment, with the file name produced by the
        /// converter from the table name. Missing files and files that need no conversion are
        /// skipped. The section header is reported once, before the first table that is processed.
        /// </summary>
        private void UploadTables()
        {
            string srcFileName = string.Empty;
            try
            {
                if (environment == null)
                    UploadEnvironment();

                bool tablesFound = false;
                foreach (DocumentTableInfo tableInfo in environment.Tables)
                {
                    // srcFileName keeps the last name tried, so the outer catch passes that file
                    // to MoveIsGoodBad.
                    srcFileName = dataConverter.GetTableFilename(tableInfo.Name);
                    try
                    {
                        if (!File.Exists(srcFileName))
                            continue;

                        if (!ExchangeInfo.IsNeedConvertXml(srcFileName, _connector.GetTableVersion(tableInfo.Name))
                            && !CheckIsGoodBad(dataConverter, srcFileName))
                        {
                            continue;
                        }
                        if (!tablesFound)
                        {
                            OnProgress(0, "Обработка таблиц", false);
                            tablesFound = true;
                        }
                        OnProgress(0, string.Format("Обработка таблицы: \t'{0}'", tableInfo.Name), false);
                        if (!dataConverter.MoveToTemp(ref srcFileName))
                        {
                            OnProgress(0, string.Format("Ошибка при перемещении таблицы: '{0}'!", srcFileName), true);
                            continue;
                        }
                        dataConverter.ImportTableAndUpload(srcFileName, tableInfo);
                        OnProgress(0, string.Format("Таблица успешно выгружена: \t'{0}'", tableInfo.Name), false);
                        ExchangeInfo.SetConvertInfoXml(srcFileName, _connector.GetTableVersion(tableInfo.Name));
                        dataConverter.MoveIsGoodBad(true, srcFileName, true);
                    }
                    catch (Exception exc)
                    {
                        Log.Write("UploadTable error", exc);
                        OnProgress(0, string.Format("Ошибка при загрузке таблицы: '{0}'\r\n{1}", srcFileName, exc.Message), true);
                        dataConverter.MoveIsGoodBad(false, srcFileName, true);
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Write("UploadTables error", exc);
                OnProgress(0, "Ошибка при загрузке таблиц \r\n" + exc.Message, true);
                dataConverter.MoveIsGoodBad(false, srcFileName, true);
            }
        }

        /// <summary>
        /// Prefers Alnotor.Warehouse.Environment.xml in UploadFolder: if it deserializes to an
        /// Environment, it is sent to the database. If the file is missing or unreadable, the
        /// database's current environment is used instead, and the step is reported as skipped.
        /// </summary>
        private void UploadEnvironment()
        {
            string fileName = Path.Combine(uploadFolder, environmentFileName);
            if (File.Exists(fileName))
            {
                environment = LoadObjectFromFile(fileName) as Alnotor.Warehouse.Environment;
                if (environment != null)
                {
                    _connector.SetEnvironment(environment);
                    OnProgress(0, "Конфигурация выгружена.", false);
                    return;
                }
            }
            environment = _connector.GetEnvironment();
            OnProgress(0, "Выгрузка конфигурации пропущена.", false);

        }

        /// <summary>
        /// Version 0 becomes an empty string; any other value becomes its decimal text, for example
        /// 17 gives "17".
        /// </summary>
        string EnvironmentVersionString()
        {
            string res = string.Empty;

            long version = _connector.GetEnvironmentVersion();
            if (version != 0)
                res = version.ToString();

            return res;
        }

        /// <summary>
        /// Unlike the other reference files, cells are imported without MoveToTemp and without the
        /// good/bad override; only ExchangeInfo.IsNeedConvertXml against the environment version
        /// decides. The version is read again after the import when the conversion is recorded.
        /// </summary>
        private void UploadCells()
        {
            string srcFileName = "";
            try
            {
                srcFileName = dataConverter.GetCellsFileName();

                if (ExchangeInfo.IsNeedConvertXml(srcFileName, EnvironmentVersionString()))
                {
                    OnProgress(0, "Выгрузка ячеек", false);
                    dataConverter.ImportCellsAndUpload(srcFileName, OverwriteExistingCells);
                    OnProgress(0, "Выгрузка ячеек успешно завершена.", false);
                    ExchangeInfo.SetConvertInfoXml(srcFileName, EnvironmentVersionString());
                    dataConverter.MoveIsGoodBad(true, srcFileName, true);
                }
            }
            catch (Exception exc)
            {
                Log.Write("UploadCells error.", exc);
                OnProgress(0, "При выгрузке ячеек произошла ошибка: " + exc.Message, true);
                dataConverter.MoveIsGoodBad(false, srcFileName, true);
            }
        }

        
        /// <summary>
        /// Sends every listed file that still exists to MoveIsGoodBad with the given flag; missing
        /// files are skipped.
        /// </summary>
        private void CheckIsGoodBadList(IDataConverter dataConverter, List<string> list, bool IsGood)
        {
            foreach (string file in list)
            {
                if (File.Exists(file))
                {
                    dataConverter.MoveIsGoodBad(IsGood, file, true);
                }
            }
        }

        /// <summary>
        /// Requires a loaded environment and returns without a message when there is none. If the
        /// converter returns null, nothing is reported.
        /// </summary>
        private void UploadDocuments()
        {
            if (environment == null)
            {
                return;
            }
            string[] filenames = dataConverter.GetDocumentFilenames();
            if (filenames != null)
            {
                OnProgress(0, "Найдено " + filenames.Length + " документов для выгрузки.", false);
                bool hasErrors = false;
                int uploaded = 0;
                String fileSrc = "";
                foreach (string src in filenames)
                {
                    try
                    {
                        // Missing files are skipped silently and are counted neither as uploaded
                        // nor as errors.
                        if (File.Exists(src))
                        {
                            OnProgress(0, "Выгрузка документа: " + src, false);

                            fileSrc = src;
                            // fileSrc is reset to src before each move and then updated by it, so
                            // later steps and the catch use the file's current name.
                            if (!dataConverter.MoveToTemp(ref fileSrc))
                            {
                                OnProgress(0, string.Format("Ошибка при перемещении таблицы: '{0}'.", src), true);
                                hasErrors = true;
                                continue;
                            }

                            dataConverter.ImportDocumentAndUpload(fileSrc);
                            OnProgress(0, "Документ выгружен успешно: " + src, false);
                            // When the converter reports skipped rows, the count is shown as an
                            // error-level message, but the document still counts as uploaded.
                            var skipper = dataConverter as ISkippedRows;
                            if (skipper != null && skipper.RowsCount > 0)
                            {
                                OnProgress(0, "Пропущено строк: " + skipper.RowsCount.ToString(), true);
                            }

                            // Unlike the reference files, a successful document passes false as
                            // the last MoveIsGoodBad argument, and is then copied to the upload
                            // archive.
                            dataConverter.MoveIsGoodBad(true, fileSrc, false);
                            ExchangeHelper.BackupFile(uploadArchiveFolder, fileSrc);
                            uploaded++;
                        }
                    }
                    catch (Exception exc)
                    {
                        Log.Write("UploadDocuments failed", exc);
                        OnProgress(0, "При загрузке документа " + src + " из файла произошла ошибка: " + exc.Message, true);
                        hasErrors = true;
                        dataConverter.MoveIsGoodBad(false, fileSrc, true);
                    }
                }
                // The summary counts only uploaded files. For example, 3 files with one failing
                // give 'completed with errors' and 2 uploaded.
                string message = hasErrors ?
                    "Выгрузка документов завершена с ошибками. " + uploaded + " документов выгружено."
                    : "Выгрузка документов успешно завершена. " + uploaded + " документов выгружено.";
                OnProgress(0, message, hasErrors);
            }
        }
        #endregion

        #region DownloadRegion


        /// <summary>
        /// Cached after the first non-null load. The local products XML in UploadFolder is tried
        /// first, then the database. A null result from both is not cached, so the next call tries
        /// again.
        /// </summary>
        public ProductsBook GetProductsBook()
        {
            if (productsBook != null)
            {
                return productsBook;
            }

            string fileName = Path.Combine(UploadFolder, "Alnotor.Warehouse.ProductsBook.xml");
            if (File.Exists(fileName))
            {
                productsBook = LoadObjectFromFile(fileName) as ProductsBook;
            }
            if (productsBook == null)
            {
                productsBook = _connector.GetProducts();
            }

            return productsBook;

        }

        public void SetLocalProductsTrie()
        {
            string fileName = Path.Combine(UploadFolder, "Alnotor.Warehouse.ProductsBook.xml");
            string trieName = Path.Combine(UploadFolder, "products.trie");
        }

        /// <summary>
        /// Loads pallets from the local XML only. palletsBook stays unchanged when the file is
        /// missing, and becomes null if the file cannot be read as a PalletsBook.
        /// </summary>
        public void PreloadPallets()
        {
            string fileName = Path.Combine(UploadFolder, palletsBookFileName);
            if (File.Exists(fileName))
            {
                palletsBook = LoadObjectFromFile(fileName) as PalletsBook;
            }
        }

        /// <summary>
        /// Without a loaded environment every document is accepted; otherwise the document's type
        /// name must be one of the environment's document types.
        /// </summary>
        public bool CheckDocumentType(Document doc)
        {
            if (environment == null) return true;
            DataCollection.Common.NamedItemDefinition documentType = environment.DocumentTypes.FindByName(doc.DocumentTypeName);
            if (documentType == null) return false;
            return true;
        }

        #endregion

        #region Local file support

        /// <summary>
        /// Returns the name of the first element, which is the root, without reading further, or an
        /// empty string when the file has no element. With XmlResolver set to null, the reader does
        /// not fetch external resources such as DTDs.
        /// </summary>
        private string GetLocalXMLFileRootElementName(string fileName)
        {
            using (XmlTextReader reader = new XmlTextReader(fileName))
            {
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        return reader.Name;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Checks the extension first, ignoring case, so a non-XML file is never opened; the root
        /// must then be DocumentTable, also ignoring case.
        /// </summary>
        private bool CheckLocalFileIsXMLTableFile(string fileName)
        {
            if (String.Compare(Path.GetExtension(fileName), ".xml", true) != 0)
                return false; //File is not XML file
            return String.Compare(GetLocalXMLFileRootElementName(fileName), "DocumentTable", true) == 0;
        }

        /// <summary>
        /// No extension check here: any file is opened as XML, and malformed content makes the
        /// reader throw.
        /// </summary>
        private bool CheckLocalFileIsDocumentFile(string fileName)
        {
            return String.Compare(GetLocalXMLFileRootElementName(fileName), "Document", true) == 0;
        }
        /// <summary>
        /// Returns a Document only when the root element is Document; otherwise null.
        /// </summary>
        private Document LoadLocalDocumentSafe(string fileName)
        {
            if (!CheckLocalFileIsDocumentFile(fileName))
            {
                return null;
            }
            return LoadObjectFromFile(fileName) as Document;
        }

        /// <summary>
        /// In good/bad mode a reference file is processed even when ExchangeInfo reports no change,
        /// but only when a file name was given.
        /// </summary>
        private bool CheckIsGoodBad(IDataConverter dataConverter, string sourceFilePath)
        {
            return (!string.IsNullOrEmpty(sourceFilePath) && dataConverter.IsGoodBad);
        }

        #endregion

        /// <summary>
        /// Runs only in server mode and requires a download folder.
        /// </summary>
        private void ExportMessages()
        {
            if (_appInstance == null || !_appInstance.CacheSettings.ServerMode)
            {
                return;
            }
            if (string.IsNullOrEmpty(DownloadFolder))
            {
                throw new SyncException("Не задана папка для загрузки документов.");
            }
            if (dataConverter != null)
            {
                dataConverter.NotReadFirstString = notReadFirstString;
            }

            if (!_connector.CheckConnection())
            {
                OnProgress(0, "Отсутствует подключение", true);
                return;
            }
            OnProgress(0, "Обработка сообщений", false);

            // Reads the messages addressed to '#clinternal'; the same name is used below when
            // marking them.
            var messages = _connector.GetMessages("#clinternal");

            var removed = new List<string>();
            // A message counts as exported only if every converter succeeds; res uses &=, so every
            // converter is still tried after a failure.
            foreach (Message message in messages)
            {
                bool res = true;
                if (outputDataConverters.Count == 0)
                {
                    res = ExportMessage(message, dataConverter);
                }
                else
                {
                    foreach (var con in outputDataConverters)
                    {
                        res &= ExportMessage(message, con);
                    }
                }
                if (res)
                {
                    removed.Add(message.Id);
                }
            }
            // Exported messages are marked delivered in one call and then marked read one by one;
            // failed messages are not marked and stay for a later run.
            if (removed.Count > 0)
            {
                _connector.MessageDelivered("#clinternal", removed.ToArray());
                foreach (string id in removed)
                {
                    _connector.MessageReaded("#clinternal", id);
                }
            }
        }

        /// <summary>
        /// Exports under the label 'Message &lt;id&gt;'. On failure it logs the error, reports it
        /// together with the message text, and returns false so the caller keeps the message.
        /// </summary>
        private bool ExportMessage(Message m, IDataConverter con)
        {
            bool res = true;
            try
            {
                con.ExportObject(m, string.Format("Message {0}", m.Id));
                OnProgress(0, String.Format("Загрузка сообщения '{0}' в формат '{1}'", m.Id, con.GetExtension()), false);
            }
            catch (Exception exc)
            {
                res = false;
                Log.Write(String.Format("При выгрузке сообщения '{0}' в {1} произошла ошибка", m.Id, con.GetExtension()), exc);
                OnProgress(0, String.Format("Загрузка сообщения '{0}' в формат '{1}' не удалась! '{2}'\r\nПодробнее смотрите файл лога ошибок!"
                                , m.Id, con.GetExtension(), m.Text), true);
            }
            return res;
        }
    }
}
