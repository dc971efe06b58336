/*
 * Gives file-level access to one registered base folder chosen with SelectCurrentApp. Most reads
 * and writes resolve their path through PathOf, so they throw InvalidOperationException until a
 * base is selected. Model files, tables and documents are read and written as text through
 * AppsManager.Serializer, and a missing file reads as a new empty object. A file's version is its
 * last-write UTC ticks. Documents are the *.xml files directly in the folder whose names do not
 * start with 'Alnotor.' and whose root element is Document. Messages are kept per channel with
 * XmlSerializer instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using Alnotor.Infrastructure;
using Alnotor.Licensing;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Подключение к базе Mobile SMARTS (COM ProgID "Alnotor.Warehouse.StorageConnector"). База - папка: конфигурация,
    /// справочники, ячейки и сообщения в XML-файлах модели, документы - файлы *.xml с корнем Document, таблицы - в Tables.
    /// </summary>
    [ComVisible(true)]
    [ProgId("Alnotor.Warehouse.StorageConnector")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class StorageConnector
    {
        /// <summary>
        /// All these names start with 'Alnotor.', so DocumentFiles never treats them as documents.
        /// They are also the fixed list that UploadBase copies.
        /// </summary>
        public const string EnvironmentFileName = "Alnotor.Warehouse.Environment.xml";
        public const string ProductsFileName = "Alnotor.Warehouse.ProductsBook.xml";
        public const string AuthorizationFileName = "Alnotor.Warehouse.Authorization.xml";
        public const string PalletsFileName = "Alnotor.Warehouse.PalletsBook.xml";
        public const string CellsFileName = "Alnotor.Warehouse.Cells.xml";

        /// <summary>
        /// Set only in the constructor and used in just two places: CheckConnection, which returns
        /// false whenever it is true, and the ModeFactoryInfo text.
        /// </summary>
        private readonly bool remote;
        /// <summary>
        /// Null until SelectCurrentApp succeeds. PathOf and UploadBase throw while it is null.
        /// </summary>
        private AppInstance app;
        private LicenseExternalSystem externalSystem;

        /// <summary>
        /// The parameterless constructor creates a local connector (remote false).
        /// </summary>
        public StorageConnector()
            : this(false)
        {
        }

        /// <param name="remote">подключение через сервер Mobile SMARTS (не локальная папка базы)</param>
        public StorageConnector(bool remote)
        {
            this.remote = remote;
        }

        public string ModeFactoryInfo
        {
            get
            {
                // Example: with remote false, Name 'Store', Folder 'D:\Store' and no external
                // system, the text is the local label followed by 'Store' (D:\Store). An external
                // system appends its Type after a comma.
                return app == null ? "База не выбрана." : string.Format("{0} база '{1}' ({2}){3}", remote ? "Серверная" : "Локальная", app.Name, app.Folder,
                    externalSystem == null ? "" : ", внешняя система '" + externalSystem.Type + "'");
            }
        }

        public void SetExternalSystemInfo(LicenseExternalSystem info)
        {
            externalSystem = info;
        }

        public void SelectCurrentApp(string id)
        {
            // An unknown id sets app to null before throwing, so any previous selection is lost
            // rather than kept.
            app = new AppsManager().GetAppInstances(true).FindById(id);
            if (app == null)
                throw new ArgumentException(string.Format("База с идентификатором '{0}' не зарегистрирована.", id));
        }

        public AppInstance GetCurrentApp()
        {
            return app;
        }

        public bool CheckConnection()
        {
            // Only checks that the selected folder exists; it does not open any file.
            return !remote && app != null && Directory.Exists(app.Folder);
        }

        /// <summary>
        /// The search flag lives on ProductsBook for the whole process. This connector becomes the
        /// search source only when it has a base selected; otherwise any source registered earlier
        /// stays in place.
        /// </summary>
        public void EnableProductsSearch()
        {
            ProductsBook.ProductsSearchAvaible = true;
            if (app != null)
                ProductsBook.SearchIn(this);
        }

        /// <summary>
        /// Код подключённого терминала (Windows Mobile через ActiveSync или Android); пустая строка, если терминала нет.
        /// </summary>
        public string GetConnectedDeviceId()
        {
            // Terminal is tried before AndroidDevice, and the chosen device is disposed as soon as
            // its id has been read.
            ITerminal terminal = Terminal.CanConnect() ? new Terminal() : AndroidDevice.DeviceWithMobileSMARTSConnected() ? (ITerminal)new AndroidDevice() : null;
            if (terminal == null)
                return "";
            using (terminal)
            {
                terminal.Connect();
                return terminal.GetDeviceId();
            }
        }

        /// <summary>
        /// Выгружает базу на подключённый терминал (Windows Mobile): файлы модели и таблицы копируются в папку базы
        /// клиента \Application\MobileSMARTS\Documents\&lt;Id базы&gt;.
        /// </summary>
        public void UploadBase()
        {
            if (app == null)
                throw new InvalidOperationException("База не выбрана.");
            if (!Terminal.CanConnect())
                throw new InvalidOperationException("Терминал не подключён.");
            // Only the Terminal class is used here, so an Android device alone makes this method
            // throw.
            using (var terminal = new Terminal())
            {
                terminal.Connect();
                // The remote folder is named after the base Id, not its name. For example, Id
                // 'abc' ends the path with Documents\abc.
                string remoteFolder = "\\Application\\MobileSMARTS\\Documents\\" + app.Id;
                if (!terminal.DeviceDirectoryExists(remoteFolder))
                    terminal.CreateDeviceDirectory(remoteFolder);
                // Missing model files are skipped. Every *.xml directly under Tables is added, and
                // each file is copied with overwrite under its bare file name, so table files land
                // next to the model files.
                var files = new[] { EnvironmentFileName, ProductsFileName, AuthorizationFileName, PalletsFileName, CellsFileName }
                    .Select(f => Path.Combine(app.Folder, f)).Where(File.Exists).ToList();
                string tables = Path.Combine(app.Folder, TableStorage.TablesFolder);
                if (Directory.Exists(tables))
                    files.AddRange(Directory.GetFiles(tables, "*.xml"));
                foreach (string file in files)
                    terminal.CopyFileToDevice(file, remoteFolder + "\\" + Path.GetFileName(file), true);
            }
        }

        public Environment GetEnvironment()
        {
            // Version is always taken from the file time after loading, so any version stored
            // inside the file is replaced.
            var environment = Load<Environment>(EnvironmentFileName) ?? new Environment();
            environment.Version = GetEnvironmentVersion();
            return environment;
        }

        public void SetEnvironment(Environment environment)
        {
            Save(environment, EnvironmentFileName);
        }

        /// <summary>
        /// Unlike FileVersion, this returns the ticks as a long and gives 0, not '', when the file
        /// is missing.
        /// </summary>
        public long GetEnvironmentVersion()
        {
            string path = PathOf(EnvironmentFileName);
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0;
        }

        public string GetProductsVersion()
        {
            return FileVersion(ProductsFileName);
        }

        public string GetTableVersion(string tableName)
        {
            return FileVersion(Path.Combine(TableStorage.TablesFolder, tableName + ".xml"));
        }

        /// <summary>
        /// ProductsBook.FindProduct compares this Version with GetProductsVersion to decide whether
        /// to reread the book.
        /// </summary>
        public ProductsBook GetProducts()
        {
            var products = Load<ProductsBook>(ProductsFileName) ?? new ProductsBook();
            products.Version = GetProductsVersion();
            return products;
        }

        public Authorization GetAuthorization()
        {
            var authorization = Load<Authorization>(AuthorizationFileName) ?? new Authorization();
            authorization.Version = FileVersion(AuthorizationFileName);
            return authorization;
        }

        public PalletsBook GetPallets()
        {
            return Load<PalletsBook>(PalletsFileName) ?? new PalletsBook();
        }

        public DocumentTable GetTable(string tableName)
        {
            // A missing table file yields an empty table that already carries the requested name.
            return Load<DocumentTable>(Path.Combine(TableStorage.TablesFolder, tableName + ".xml")) ?? new DocumentTable { Name = tableName };
        }

        public DocumentTable GetCells()
        {
            return Load<DocumentTable>(CellsFileName) ?? new DocumentTable { Name = "Cells" };
        }

        /// <param name="documentTypeName">тип документов; null - все</param>
        public DocumentCollection GetDocuments(string documentTypeName)
        {
            var documents = new DocumentCollection();
            // Every candidate file is fully deserialized before filtering. Content that is not a
            // Document is dropped, and a null documentTypeName keeps every type.
            documents.AddRange(DocumentFiles().Select(f => AppsManager.Serializer.Deserialize(File.ReadAllText(f)) as Document)
                .Where(d => d != null && (documentTypeName == null || d.DocumentTypeName == documentTypeName)));
            return documents;
        }

        public void SaveDocument(Document document)
        {
            // The file name is the Id plus '.xml', so saving a document with the same Id again
            // replaces its file.
            Save(document, document.Id + ".xml");
        }

        public void RemoveDocument(string id)
        {
            // Matches the Id stored inside each file, not the file name, so every file holding
            // that Id is deleted.
            foreach (string file in DocumentFiles().Where(f => (AppsManager.Serializer.Deserialize(File.ReadAllText(f)) as Document).Id == id))
                File.Delete(file);
        }

        public void SetUsers(UserCollection users, bool overwriteAll)
        {
            // Each incoming user replaces any stored user with the same Id and is appended at the
            // end. For example, stored A,B,C plus incoming B gives A,C,B. overwriteAll clears the
            // list first.
            Authorization authorization = GetAuthorization();
            if (overwriteAll)
                authorization.Users.Clear();
            foreach (User user in users)
            {
                authorization.Users.RemoveAll(u => u.Id == user.Id);
                authorization.Users.Add(user);
            }
            Save(authorization, AuthorizationFileName);
        }

        public void SetPallets(PalletCollection pallets)
        {
            // Unlike SetUsers, this always replaces the whole pallets book.
            var book = new PalletsBook();
            book.Pallets.AddRange(pallets);
            Save(book, PalletsFileName);
        }

        public void SaveProducts(ProductsBook products, bool createIndex)
        {
            if (!createIndex)
            {
                Save(products, ProductsFileName);
                return;
            }
            // With createIndex, SerializeWithIndex receives the products file path and returns an
            // offset for each serialized object. SaveProductsIndex then writes one line per
            // Product into productsIndex.txt.
            products.SaveProductsIndex(AppsManager.Serializer.SerializeWithIndex(products, PathOf(ProductsFileName)), PathOf(ProductsBook.IndexFileName));
        }

        public void SaveTable(DocumentTable table, string fileName)
        {
            // Creates the parent folder first, so fileName may include a subfolder such as Tables.
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(fileName)));
            Save(table, fileName);
        }

        public IEnumerable GetMessages(string channel)
        {
            // Returns a list already built of the undelivered messages only; the Read flag does
            // not filter them.
            return LoadMessages(channel).Where(m => !m.Delivered).ToList();
        }

        public void MessageDelivered(string channel, string[] ids)
        {
            List<Message> messages = LoadMessages(channel);
            // Ids that are not found are ignored, and the channel file is rewritten even when
            // nothing matched.
            messages.Where(m => ids.Contains(m.Id)).ToList().ForEach(m => m.Delivered = true);
            SaveMessages(channel, messages);
        }

        public void MessageReaded(string channel, string id)
        {
            List<Message> messages = LoadMessages(channel);
            messages.Where(m => m.Id == id).ToList().ForEach(m => m.Read = true);
            SaveMessages(channel, messages);
        }

        private List<Message> LoadMessages(string channel)
        {
            string path = PathOf(MessagesFile(channel));
            if (!File.Exists(path))
                return new List<Message>();
            // Messages use XmlSerializer directly rather than AppsManager.Serializer, so their
            // file format differs from the model files.
            using (var reader = XmlReader.Create(path))
                return (List<Message>)new System.Xml.Serialization.XmlSerializer(typeof(List<Message>)).Deserialize(reader);
        }

        private void SaveMessages(string channel, List<Message> messages)
        {
            using (var writer = XmlWriter.Create(PathOf(MessagesFile(channel)), new XmlWriterSettings { Indent = true }))
                new System.Xml.Serialization.XmlSerializer(typeof(List<Message>)).Serialize(writer, messages);
        }

        private static string MessagesFile(string channel)
        {
            // Leading '#' characters are stripped, so channels '#orders' and 'orders' share the
            // file Messages.orders.xml.
            return "Messages." + channel.TrimStart('#') + ".xml";
        }

        private IEnumerable<string> DocumentFiles()
        {
            // Only the top folder is scanned, not Tables. Because of short-circuiting, names
            // starting with 'Alnotor.' are excluded before RootName opens the file.
            return Directory.GetFiles(app.Folder, "*.xml").Where(f => !Path.GetFileName(f).StartsWith("Alnotor.", StringComparison.OrdinalIgnoreCase) && RootName(f) == "Document");
        }

        internal static string RootName(string file)
        {
            // Only the first element is read. Malformed XML gives '' and is not treated as a
            // document; only XmlException is caught, so other errors such as access failures
            // propagate.
            try
            {
                using (var reader = XmlReader.Create(file))
                {
                    reader.MoveToContent();
                    return reader.LocalName;
                }
            }
            catch (XmlException)
            {
                return "";
            }
        }

        private string PathOf(string fileName)
        {
            if (app == null)
                throw new InvalidOperationException("База не выбрана.");
            return Path.Combine(app.Folder, fileName);
        }

        private string FileVersion(string fileName)
        {
            string path = PathOf(fileName);
            // The version is the last-write UTC ticks as a string, or '' for a missing file, so
            // rewriting the file normally changes it.
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks.ToString() : "";
        }

        private T Load<T>(string fileName) where T : class
        {
            string path = PathOf(fileName);
            // Returns null both for a missing file and for content of another type, and callers
            // substitute an empty object.
            return File.Exists(path) ? AppsManager.Serializer.Deserialize(File.ReadAllText(path)) as T : null;
        }

        private void Save(object obj, string fileName)
        {
            // Writes UTF-8 without a byte-order mark and replaces the whole file.
            File.WriteAllText(PathOf(fileName), AppsManager.Serializer.Serialize(obj), new System.Text.UTF8Encoding(false));
        }
    }
}
