/*
 * Prepares a Synchronizer for a run from an application folder and its settings file.
 * InitSynchronizer goes through fixed steps: it picks the application instance, authenticates an
 * operator, loads the .config file, and builds five converters (xls, xlsx, xml, csv with ';', csv
 * with ',') that share folders and options while folders and flags are copied to the synchronizer.
 * The converters are kept in fields, so SetExchangeFormat and SetOutputFormat, which run
 * afterwards, can choose the input converter and the extra output converters by format name. Any
 * exception is logged and passed to the progress handler with its message.
 */
using System;
using System.IO;
using System.Globalization;
using System.Text;
using Alnotor.Warehouse;
using Alnotor.Data.Convertion;
using Alnotor.Infrastructure;
using Special.Configuration;
using Alnotor.Security;
using System.Windows.Forms;

namespace Alnotor.MobileSMARTS
{
    public class SynchronizerConfigurer
    {
        /// <summary>
        /// All five are built in ProcessConfiguration and are null before it runs, so the format
        /// setters must come after it.
        /// </summary>
        internal XmlConverter xmlConverter;
        internal XlsConverterNPOI xlsConverter;
        internal XlsxConverter xlsxConverter;
        internal CsvConverter csvConverter;
        /// <summary>
        /// Same CsvConverter type as csvConverter but with ',' as the separator.
        /// </summary>
        internal CsvConverter csvCommaConverter;

        /// <summary>
        /// Returns false without attaching handlers when authentication fails, false after
        /// reporting when any step throws, and true once every step has completed.
        /// </summary>
        public bool InitSynchronizer(Synchronizer synchronizer, string strId, string initialPath, ProgressEventHandler progressEventHandler, WorkCompletedEventHandler workCompletedEventHandler)
        {
            try
            {
                // A non-empty strId selects a registered application directly; an empty one makes
                // the search start from initialPath.
                Alnotor.Infrastructure.AppInstance appSelected = SelectSyncingApplication(synchronizer, strId, initialPath);

                // аутентификация и авторизация
                bool isAuthed = false;
                string strCurrentLogin = DoAuthentification(synchronizer, appSelected, out isAuthed);
                if (!isAuthed)
                {
                    return false;
                }

                // загрузка настроек приложения
                System.Text.Encoding encoding;
                // initialPath is used both for the config file name and as the fallback location
                // of an older config file.
                ConfigurationFile cf = LoadOptions(appSelected, initialPath, initialPath, out encoding);

                // обработка настроек приложения
                string checkLine;
                ExchangeFormat currentFormat;
                // Must follow LoadOptions: it reads the same settings and fills the converter
                // fields that both format setters below depend on.
                ProcessConfiguration(appSelected, synchronizer, cf, out checkLine, out currentFormat, encoding);

                // Handlers are attached only after configuration has succeeded, so an init that
                // fails earlier leaves them off.
                synchronizer.ProgressChanged += progressEventHandler;
                synchronizer.WorkCompleted += workCompletedEventHandler;
                // The configured format decides which prepared converter becomes
                // synchronizer.DataConverter.
                SetExchangeFormat(cf, (ef) =>
                {
                    WriteExcahengeFormatToSynchronizer(synchronizer, ef);
                });
                // Extra output converters come from output_exchangeformat, if it is set.
                SetOutputFormat(cf, synchronizer);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("InitSynchronizer", ex);
                // The handler is called directly here, so a null progressEventHandler would raise
                // a new exception out of this catch.
                progressEventHandler(synchronizer, new ProgressInfo(100, ex.Message, true));
                return false;
            }
        }

        /// <summary>
        /// Maps a format to its prepared converter; a value not listed leaves DataConverter
        /// unchanged.
        /// </summary>
        private void WriteExcahengeFormatToSynchronizer(Synchronizer synchronizer, ExchangeFormat ef)
        {
            switch (ef)
            {
                case ExchangeFormat.Csv:
                    synchronizer.DataConverter = csvConverter;
                    break;
                case ExchangeFormat.CsvComma:
                    synchronizer.DataConverter = csvCommaConverter;
                    break;
                case ExchangeFormat.Xlsx:
                    synchronizer.DataConverter = xlsxConverter;
                    break;
                case ExchangeFormat.Xls:
                    synchronizer.DataConverter = xlsConverter;
                    break;
                case ExchangeFormat.Xml:
                    synchronizer.DataConverter = xmlConverter;
                    break;
            }
        }

        /// <summary>
        /// With an id, the synchronizer selects by it. Without one, a registered instance for
        /// initialPath is used; failing that, the folders from initialPath up to the root are
        /// searched for AppDescription.xml, the first match is registered, and if nothing matches
        /// SelectApp gets an empty id.
        /// </summary>
        public Alnotor.Infrastructure.AppInstance SelectSyncingApplication(Synchronizer synchronizer, String strId, String initialPath)
        {
            Alnotor.Infrastructure.AppInstance appSelected = null;
            if (String.IsNullOrEmpty(strId))
            {
                // The empty id makes SearchAppInstance match by folder only.
                appSelected = SearchAppInstance("", initialPath);
                if (appSelected == null)
                {
                    // Ищем папку с файлом AppDescription.xml
                    string searchDir = initialPath;

                    // Each pass moves one directory up; the loop ends at the first folder holding
                    // AppDescription.xml or at the root, whose Parent is null.
                    while (true) 
                    { 
                        if (File.Exists(Path.Combine(searchDir, "AppDescription.xml")))
                        {
                            Alnotor.Infrastructure.AppDescription appDesc = Alnotor.Infrastructure.AppDescription.LoadFromFolder(searchDir);
                            DirectoryInfo folder = new DirectoryInfo(searchDir);

                            Alnotor.Infrastructure.AppInstance newInstance = new Alnotor.Infrastructure.AppInstance();
                            // The new registration gets a fresh GUID as its id and the folder's
                            // own name as its name, and it is saved right away.
                            newInstance.Id = System.Guid.NewGuid().ToString();
                            newInstance.Folder = searchDir;
                            newInstance.AppId = appDesc.AppId;
                            newInstance.Name = folder.Name;
                            Alnotor.Infrastructure.AppsManager appsMan = new Alnotor.Infrastructure.AppsManager();
                            appsMan.AddInstance(newInstance);
                            appsMan.SaveAppInstances();
                            appSelected = newInstance;
                            break;
                        }
                        DirectoryInfo di = new DirectoryInfo(searchDir);
                        if (di.Parent == null)
                        {
                            break;
                        }
                        searchDir = di.Parent.FullName;
                    }

                    if (appSelected == null)
                    {
                        // In both calls below, the instance SelectApp returns replaces
                        // appSelected.
                        appSelected = synchronizer.SelectApp("");
                    }
                    else
                    {
                        appSelected = synchronizer.SelectApp(appSelected);
                    }
                }
                else
                {
                    // The found instance is returned as it is; SelectApp's return value is not
                    // used in this branch.
                    synchronizer.SelectApp(appSelected);
                }
            }
            else
            {
                appSelected = synchronizer.SelectApp(strId);
            }

            return appSelected;
        }

        /// <summary>
        /// Authenticates through UserAuthFileForm bound to the application folder for the Operator
        /// group; isAuthed carries the outcome of Authenticate.
        /// </summary>
        public string DoAuthentification(Synchronizer synchronizer, Alnotor.Infrastructure.AppInstance appSelected, out bool isAuthed)
        {
            // проверка логинов
            Alnotor.Warehouse.Com.Security.UserAuthFileForm userAuth = new Alnotor.Warehouse.Com.Security.UserAuthFileForm(appSelected.Folder);
            isAuthed = userAuth.Authenticate(synchronizer.Connector, RoleUserGroup.Operator, true);
            // An empty string comes back both on failure and when a successful check recorded no
            // login, so callers must decide by isAuthed, not by the string.
            if (!isAuthed || String.IsNullOrEmpty(userAuth.CurrentLogin))
            {
                return string.Empty;
            }

            // Surrounding whitespace is trimmed from the login.
            return userAuth.CurrentLogin.Trim();
        }

        /// <summary>
        /// Looks up by id first, then by folder; any exception yields null, so the caller goes on
        /// to the directory search.
        /// </summary>
        private Alnotor.Infrastructure.AppInstance SearchAppInstance(string id, string initialPath)
        {
            try
            {
                Alnotor.Infrastructure.AppsManager appsMan = new Alnotor.Infrastructure.AppsManager();
                Alnotor.Infrastructure.AppInstanceCollection instances = appsMan.GetAppInstances(true);

                if (!String.IsNullOrEmpty(id))
                {
                    Alnotor.Infrastructure.AppInstance instanceById = instances.FindById(id);
                    if (instanceById != null)
                    {
                        return instanceById;
                    }
                }

                return appsMan.GetAppInstances(true).FindByFolder(initialPath, true);
            }
            catch { return null; }
        }

        /// <summary>
        /// The settings file is the file name of primaryFileName plus ".config" inside the exchange
        /// folder, e.g. Exchange gives Exchange.config. If it is missing, initialPath + ".config"
        /// is copied there first. encoding starts as Encoding.Default.
        /// </summary>
        public ConfigurationFile LoadOptions(Alnotor.Infrastructure.AppInstance appSelected, string primaryFileName, string initialPath, out System.Text.Encoding encoding)
        {
            encoding = System.Text.Encoding.Default;

            string strConfig = Path.Combine(appSelected.Folders.XlsCsvFolder, Path.GetFileName(primaryFileName) + ".config");
            //если в папке приложения отсутствует файл cfg, ищем его по пути знакогоместа
            if (!File.Exists(strConfig))
            {
                string strConfigOld = initialPath + ".config";
                if (File.Exists(strConfigOld))
                {
                    // The exchange folder is created so the copy can go there; this branch runs
                    // only while the target is missing, so an existing config is never
                    // overwritten.
                    Directory.CreateDirectory(appSelected.Folders.XlsCsvFolder);
                    File.Copy(strConfigOld, strConfig);
                }
            }
            if (!File.Exists(strConfig))
            {
                // A config missing from both places stops initialization; InitSynchronizer catches
                // this and reports the message.
                throw (new Exception("Файл настроек приложения не найден по пути: " + strConfig));
            }

            ConfigurationFile cf = new ConfigurationFile(strConfig);

            try
            {
                // An empty setting keeps Encoding.Default, and any failure, such as an unknown
                // code page name, is swallowed with the same result.
                string pageCode = cf.AppSettings["encoding"];
                if (pageCode != "")
                {
                    encoding = System.Text.Encoding.GetEncoding(pageCode);
                }
            }
            catch { }

            try
            {
                // An invalid culture name likewise leaves Synchronizer.CultureInfo as it was; the
                // setting is static, so it applies to every synchronizer.
                string cultureCode = cf.AppSettings["cultureInfo"];
                if (cultureCode != "")
                {
                    Synchronizer.CultureInfo = System.Globalization.CultureInfo.GetCultureInfo(cultureCode);
                }
            }
            catch { }

            return cf;
        }

        /// <summary>
        /// Only an exact member name is accepted: Enum.IsDefined compares names case-sensitively,
        /// so "Warn", "warn " or "1" keep the default error.
        /// </summary>
        private static IncorrectRowBehaviorEnum GetIncorrectRowBehavior(ConfigurationFile cf)
        {
            var IncorrectRowBehavior = IncorrectRowBehaviorEnum.error;
            // Get the incorrect row behavior
            if (!string.IsNullOrEmpty(cf.AppSettings["incorrectRowBehavior"]))
            {
                try
                {
                    string incorrectRowsBehaviorSetting = cf.AppSettings["incorrectRowBehavior"];
                    if (Enum.IsDefined(typeof(IncorrectRowBehaviorEnum), incorrectRowsBehaviorSetting))
                    {
                        IncorrectRowBehavior = (IncorrectRowBehaviorEnum)Enum.Parse(typeof(IncorrectRowBehaviorEnum), incorrectRowsBehaviorSetting);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception is logged and also falls back to error.
                    Log.Write("GetIncorrectRowBehavior()", ex);
                    return IncorrectRowBehaviorEnum.error;
                }
            }
            return IncorrectRowBehavior;
        }

        /// <summary>
        /// Reads the settings, creates the exchange folder tree, builds the five converters with
        /// the same folders and options, and copies folders and flags to the synchronizer. Boolean
        /// settings go through bool.TryParse, so only true or false in any case count; any other
        /// text gives the setting's default.
        /// </summary>
        internal void ProcessConfiguration(Alnotor.Infrastructure.AppInstance appSelected, Synchronizer synchronizer, ConfigurationFile cf, out string checkLine, out ExchangeFormat currentFormat, System.Text.Encoding encoding)
        {
            string downloadFolder = cf.AppSettings["downloadFolder"];
            string uploadFolder = cf.AppSettings["uploadFolder"];
            try
            {
                // A missing or unparseable exchangeformat gives Xlsx; Enum.Parse compares
                // case-sensitively here, whereas SetExchangeFormat lowercases the value first.
                currentFormat = (ExchangeFormat)Enum.Parse(typeof(ExchangeFormat), cf.AppSettings["exchangeformat"]);
            }
            catch
            {
                currentFormat = ExchangeFormat.Xlsx;
            }
            checkLine = cf.AppSettings["checkLine"];
            // Если проверка строки не задана, то следует задать пустую строку
            if (checkLine == null || checkLine == "")
            {
                checkLine = "";
            }

            // Get the notDeleteCompletedDocuments parameter
            bool notDeleteCompletedDocuments = false;
            // notDeleteCompletedDocuments and notReadFirstString default to false;
            // overwriteProducts and overwriteCells below default to true.
            if (String.IsNullOrEmpty(cf.AppSettings["notDeleteCompletedDocuments"]))
            {
                notDeleteCompletedDocuments = false;
            }
            else if (!bool.TryParse(cf.AppSettings["notDeleteCompletedDocuments"], out notDeleteCompletedDocuments))
            {
                notDeleteCompletedDocuments = false;
            }

            // Get the notReadFirstString parameter
            bool notReadFirstString = false;
            if (string.IsNullOrEmpty(cf.AppSettings["notReadFirstString"]))
            {
                notReadFirstString = false;
            }
            else if (!bool.TryParse(cf.AppSettings["notReadFirstString"], out notReadFirstString))
            {
                notReadFirstString = false;
            }

            // Get the overwriteProducts parameter
            bool overwriteExistingProducts = true;
            if (string.IsNullOrEmpty(cf.AppSettings["overwriteProducts"]))
            {
                overwriteExistingProducts = true;
            }
            else if (!bool.TryParse(cf.AppSettings["overwriteProducts"], out overwriteExistingProducts))
            {
                overwriteExistingProducts = true;
            }

            // Get the overwriteCells parameter
            bool overwriteExistingCells = true;
            if (string.IsNullOrEmpty(cf.AppSettings["overwriteCells"]))
            {
                overwriteExistingCells = true;
            }
            else if (!bool.TryParse(cf.AppSettings["overwriteCells"], out overwriteExistingCells))
            {
                overwriteExistingCells = true;
            }

            // All default folders are placed under the application's exchange folder.
            string exchangeFolder = appSelected.Folders.XlsCsvFolder; // папка обмена
            string dataFolder = appSelected.Folders.PlatformLicenseDir; // папка данных приложений
            string licenseFolder = appSelected.Folders.LicenseFolder; // папка лицензий приложения

            // Configured upload and download folders may lie anywhere; the defaults are subfolders
            // of the exchange folder, and every folder is created if missing.
            if (string.IsNullOrEmpty(uploadFolder))
            {
                uploadFolder = Path.Combine(exchangeFolder, @"На терминал");
            }
            if (!Directory.Exists(uploadFolder))
            {
                Directory.CreateDirectory(uploadFolder);
            }
            if (string.IsNullOrEmpty(downloadFolder))
            {
                downloadFolder = Path.Combine(exchangeFolder,@"С терминала");
            }
            if (!Directory.Exists(downloadFolder))
            {
                Directory.CreateDirectory(downloadFolder);
            }

            // The archive folders always sit inside the chosen upload and download folders,
            // including custom ones.
            string uploadArchiveFolder = Path.Combine(uploadFolder, "Архив");
            if (!Directory.Exists(uploadArchiveFolder))
            {
                Directory.CreateDirectory(uploadArchiveFolder);
            }
            string downloadArchiveFolder = Path.Combine(downloadFolder, "Архив");
            if (!Directory.Exists(downloadArchiveFolder))
            {
                Directory.CreateDirectory(downloadArchiveFolder);
            }

            // задаем папки шаблонов для кодирования/декодирования документов 
            string downloadTemplatesFolder = Path.Combine(exchangeFolder, "Templates", "Download");
            // Both template folders are always under the exchange folder, never under custom
            // upload or download folders.
            if (!Directory.Exists(downloadTemplatesFolder))
            {
                Directory.CreateDirectory(downloadTemplatesFolder);
            }

            string uploadTemplatesFolder = Path.Combine(exchangeFolder, "Templates", "Upload");
            if (!Directory.Exists(uploadTemplatesFolder))
            {
                Directory.CreateDirectory(uploadTemplatesFolder);
            }

            //See if in the document good bad must be passed 
            var IsGoodBad = cf.AppSettings.GetBoolean("IsGoodBad", false);

            var createProductsNameLookup = cf.AppSettings.GetBoolean("createProductsNameLookup", true);

            // Both section options stay null when absent, so a converter can tell an unset option
            // from an explicit value; ExcelConverter treats null for field names as true.
            bool? writeOutputSectionHeaders = null;
            if (cf.AppSettings["writeOutputSectionHeaders"] != null)
            {
                writeOutputSectionHeaders = cf.AppSettings.GetBoolean("writeOutputSectionHeaders", false);
            }

            bool? writeOutputSectionFieldNames = null;
            if (cf.AppSettings["writeOutputSectionFieldNames"] != null)
            {
                writeOutputSectionFieldNames = cf.AppSettings.GetBoolean("writeOutputSectionFieldNames", true);
            }

            var incorrectRowBehavior = GetIncorrectRowBehavior(cf);

            // создаем конвертеры
            xlsConverter = new XlsConverterNPOI(synchronizer.ExchangeProvider);
            // The Excel, XML and CSV converters receive the same folders and options; only the CSV
            // ones also get CheckLine and a separator, and XML gets no encoding.
            xlsConverter.SetEncoding(encoding);
            xlsConverter.UploadTemplatesFolder = uploadTemplatesFolder;
            xlsConverter.DownloadTemplatesFolder = downloadTemplatesFolder;
            xlsConverter.UploadFolder = uploadFolder;
            xlsConverter.DownloadFolder = downloadFolder;
            xlsConverter.IsGoodBad = IsGoodBad;
            xlsConverter.IncorrectRowBehavior = incorrectRowBehavior;
            xlsConverter.CreateProductsNameLookup = createProductsNameLookup;
            xlsConverter.writeOutputSectionHeaders = writeOutputSectionHeaders;
            xlsConverter.WriteOutputSectionFields = writeOutputSectionFieldNames;
            xlsConverter.Configuration = cf;

            xlsxConverter = new XlsxConverter(synchronizer.ExchangeProvider);
            xlsxConverter.SetEncoding(encoding);
            xlsxConverter.UploadTemplatesFolder = uploadTemplatesFolder;
            xlsxConverter.DownloadTemplatesFolder = downloadTemplatesFolder;
            xlsxConverter.UploadFolder = uploadFolder;
            xlsxConverter.DownloadFolder = downloadFolder;
            xlsxConverter.IsGoodBad = IsGoodBad;
            xlsxConverter.IncorrectRowBehavior = incorrectRowBehavior;
            xlsxConverter.CreateProductsNameLookup = createProductsNameLookup;
            xlsxConverter.writeOutputSectionHeaders = writeOutputSectionHeaders;
            xlsxConverter.WriteOutputSectionFields = writeOutputSectionFieldNames;
            xlsxConverter.Configuration = cf;

            xmlConverter = new XmlConverter(synchronizer.ExchangeProvider);
            xmlConverter.UploadTemplatesFolder = uploadTemplatesFolder;
            xmlConverter.DownloadTemplatesFolder = downloadTemplatesFolder;
            xmlConverter.UploadFolder = uploadFolder;
            xmlConverter.DownloadFolder = downloadFolder;
            xmlConverter.IsGoodBad = IsGoodBad;
            xmlConverter.IncorrectRowBehavior = incorrectRowBehavior;
            xmlConverter.CreateProductsNameLookup = createProductsNameLookup;
            xmlConverter.writeOutputSectionHeaders = writeOutputSectionHeaders;
            xmlConverter.WriteOutputSectionFields = writeOutputSectionFieldNames;
            xmlConverter.Configuration = cf;

            csvConverter = new CsvConverter(synchronizer.ExchangeProvider);
            // The separator, ';' here and ',' for csvCommaConverter, is the only difference
            // between the two CSV converters.
            csvConverter.Separator = ';';
            csvConverter.SetEncoding(encoding);
            csvConverter.DownloadTemplatesFolder = downloadTemplatesFolder;
            csvConverter.UploadTemplatesFolder = uploadTemplatesFolder;
            csvConverter.UploadFolder = uploadFolder;
            csvConverter.DownloadFolder = downloadFolder;
            csvConverter.CheckLine = checkLine;
            csvConverter.IsGoodBad = IsGoodBad;
            csvConverter.IncorrectRowBehavior = incorrectRowBehavior;
            csvConverter.CreateProductsNameLookup = createProductsNameLookup;
            csvConverter.writeOutputSectionHeaders = writeOutputSectionHeaders;
            csvConverter.WriteOutputSectionFields = writeOutputSectionFieldNames;
            csvConverter.Configuration = cf;

            csvCommaConverter = new CsvConverter(synchronizer.ExchangeProvider);
            csvCommaConverter.Separator = ',';
            csvCommaConverter.SetEncoding(encoding);
            csvCommaConverter.DownloadTemplatesFolder = downloadTemplatesFolder;
            csvCommaConverter.UploadTemplatesFolder = uploadTemplatesFolder;
            csvCommaConverter.UploadFolder = uploadFolder;
            csvCommaConverter.DownloadFolder = downloadFolder;
            csvCommaConverter.CheckLine = checkLine;
            csvCommaConverter.IsGoodBad = IsGoodBad;
            csvCommaConverter.IncorrectRowBehavior = incorrectRowBehavior;
            csvCommaConverter.CreateProductsNameLookup = createProductsNameLookup;
            csvCommaConverter.writeOutputSectionHeaders = writeOutputSectionHeaders;
            csvCommaConverter.WriteOutputSectionFields = writeOutputSectionFieldNames;
            csvCommaConverter.Configuration = cf;

            // задаем папки
            synchronizer.LicenseFolder = dataFolder;
            // LicenseFolder receives the platform data directory, and SecondLicenseFolder the
            // application's licence folder.
            synchronizer.SecondLicenseFolder = licenseFolder;
            synchronizer.UploadFolder = uploadFolder;
            synchronizer.DownloadFolder = downloadFolder;
            synchronizer.UploadArchiveFolder = uploadArchiveFolder;
            synchronizer.DownloadArchiveFolder = downloadArchiveFolder;
            // задаем значения из настроек приложения
            synchronizer.NotDeleteCompletedDocuments = notDeleteCompletedDocuments;
            // NotReadFirstString is set only on the synchronizer here; the converters built above
            // are not given it in this method.
            synchronizer.NotReadFirstString = notReadFirstString;
            synchronizer.OverwriteExistingProducts = overwriteExistingProducts;
            synchronizer.OverwriteExistingCells = overwriteExistingCells;
            // overwriteUsers is read through GetBoolean with a default of false, unlike the
            // TryParse settings above.
            synchronizer.OverwriteExistingUsers = cf.AppSettings.GetBoolean("overwriteUsers", false);
            synchronizer.IsGoodBad = IsGoodBad;
            synchronizer.CreateProductsNameLookup = createProductsNameLookup;
            synchronizer.IncorrectRowBehavior = incorrectRowBehavior;
        }

        /// <summary>
        /// Calls formatSetter exactly once with the lowercased exchangeformat: empty or xlsx gives
        /// Xlsx, then xls, xml and csvcomma, and anything else, csv or a typo included, gives Csv.
        /// </summary>
        public void SetExchangeFormat(ConfigurationFile cf, Action<ExchangeFormat> formatSetter)
        {
            if (cf == null)
            {
			    throw new Exception("Не загружен файл настроек.");
            }

            // A missing setting becomes "" and so selects Xlsx, the same as the fallback in
            // ProcessConfiguration.
            string exchangeFormat = (cf.AppSettings["exchangeformat"] ?? "").ToLower();
            if (exchangeFormat == "" || exchangeFormat == "xlsx")
            {
                formatSetter(ExchangeFormat.Xlsx);
            }
            else if (exchangeFormat == "" || exchangeFormat == "xls")
            {
                formatSetter(ExchangeFormat.Xls);
            }
            else if (exchangeFormat == "xml")
            {
                formatSetter(ExchangeFormat.Xml);
            }
            else if (exchangeFormat == "csvcomma")
            {
                formatSetter(ExchangeFormat.CsvComma);
            }
            else
            {
                formatSetter(ExchangeFormat.Csv);
            }
        }

        /// <summary>
        /// output_exchangeformat lists formats separated by '|', e.g. "xls|CSV|pdf" adds the xls
        /// and csv converters; unknown names are skipped, and a converter already in the list is
        /// not added again.
        /// </summary>
        public void SetOutputFormat(ConfigurationFile cf, Synchronizer synchronizer)
        {
            if (cf == null)
            {
                throw new Exception("Не загружен файл настроек.");
            }

            string exchangeFormat = cf.AppSettings["output_exchangeformat"];

            if (String.IsNullOrEmpty(exchangeFormat))
            {
                return;
            }

            // Names are compared exactly after lowercasing, so spaces around '|' make a name
            // unknown.
            string[] formats = exchangeFormat.ToLower().Split(new char[] { '|' });
            if (formats == null || formats.Length == 0)
            {
                return;
            }
             
            for (int i = 0; i < formats.Length; i++){
                IDataConverter converter = this.GetConverter(formats[i]);
                if (converter != null && synchronizer.OutputDataConverters.Contains(converter) == false)
                {
                    synchronizer.OutputDataConverters.Add(converter);
                }
            }
        }

        private IDataConverter GetConverter(string format)
        {
            switch (format)
            {
                case "xls":
                    return this.xlsConverter;
                case "xlsx":
                    return this.xlsxConverter;
                case "xml":
                    return this.xmlConverter;
                case "csv":
                    return this.csvConverter;
                case "csvcomma":
                    return this.csvCommaConverter;
                default:
                    return null;
            }
        }
    }
}
