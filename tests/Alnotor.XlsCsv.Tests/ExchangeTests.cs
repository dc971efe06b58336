/*
 * Runs the exchange between files in an exchange folder (CSV, XLS, XLSX, XML) and a warehouse
 * database folder registered as an app instance, then checks the result. The constructor builds a
 * temporary database with an environment of one document type with a Supplier field, a Prices
 * table and one warehouse, registers it under a fresh id and selects it in the connector. Dispose
 * removes the registration and the folder. Each test writes input files and templates, calls Init
 * so the shared Synchronizer is configured, then runs Upload, Download or a converter call and
 * checks connector reads, written files or collected progress events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Alnotor.Infrastructure;
using Alnotor.MobileSMARTS;
using Alnotor.Warehouse;
using Xunit;

namespace Alnotor.XlsCsv.Tests
{
    // The CSV/Excel/XML exchange on a database folder registered for the test, set up as the program's Main does.
    public class ExchangeTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test instance gets its own
        /// folder under the temp path and runs do not share files.
        /// </summary>
        private readonly string db = Path.Combine(Path.GetTempPath(), "xlscsv-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A fresh id per instance means Dispose removes only this test's registration from the
        /// shared app list.
        /// </summary>
        private readonly string appId = Guid.NewGuid().ToString();
        private readonly Synchronizer sync = new Synchronizer();
        /// <summary>
        /// Filled by the progress handler passed in Init; error checks search it for IsError
        /// entries with a given message text.
        /// </summary>
        private readonly List<ProgressInfo> progress = new List<ProgressInfo>();
        private readonly StorageConnector connector = new StorageConnector();
        /// <summary>
        /// Set by the completion handler and stays null until a run completes; a null Result after
        /// a run is taken as success.
        /// </summary>
        private WorkCompleteInfo completed;

        public ExchangeTests()
        {
            // CreateDirectory also creates missing parents, so these calls create the database
            // folder and its XlsCsv folder as well.
            Directory.CreateDirectory(Templates("Upload"));
            Directory.CreateDirectory(Templates("Download"));
            Directory.CreateDirectory(UploadFolder);
            // Tests rely on this content: the type name is the prefix of uploaded document file
            // names, Prices is the only known table, and warehouse 1 is the only warehouse.
            File.WriteAllText(Path.Combine(db, "Alnotor.Warehouse.Environment.xml"),
                "<Environment><Id>env1</Id><DocumentTypes><DocumentType><Name>Приход</Name><Uni>Incoming</Uni>" +
                "<Fields><FieldInfo><FieldName>Supplier</FieldName><FieldType>String</FieldType></FieldInfo></Fields></DocumentType></DocumentTypes>" +
                "<Tables><DocumentTableInfo><Name>Prices</Name></DocumentTableInfo></Tables>" +
                "<Warehouses><Warehouse><Id>1</Id></Warehouse></Warehouses></Environment>");
            var apps = new AppsManager();
            // The connector reads and writes through the selected registration, so every connector
            // call in the tests hits this folder.
            apps.AddInstance(new AppInstance { Id = appId, Name = "test", Folder = db, AppId = "app1" });
            connector.SelectCurrentApp(appId);
        }

        /// <summary>
        /// Upload reads its input files from here.
        /// </summary>
        private string UploadFolder { get { return Path.Combine(db, "XlsCsv", "На терминал"); } }

        /// <summary>
        /// Download writes its exported files here.
        /// </summary>
        private string DownloadFolder { get { return Path.Combine(db, "XlsCsv", "С терминала"); } }

        private string Templates(string direction)
        {
            return Path.Combine(db, "XlsCsv", "Templates", direction);
        }

        public void Dispose()
        {
            var apps = new AppsManager();
            // Only entries with this test's id are removed before saving, so other registrations
            // stay in the list.
            apps.GetAppInstances(true).RemoveAll(a => a.Id == appId);
            apps.SaveAppInstances();
            // This variable is process-wide; clearing it keeps the device folder set by the
            // terminal test from reaching later tests.
            System.Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", null);
            // The recursive delete removes the templates, exchange files and database files
            // together.
            Directory.Delete(db, true);
        }

        /// <summary>
        /// InitSynchronizer gets the path "run" and reads settings from "run.config" beside it, as
        /// the missing-config test shows with "none.exe.config". The settings argument is raw add
        /// elements placed inside appSettings.
        /// </summary>
        private void Init(string format, string settings = "")
        {
            File.WriteAllText(Path.Combine(db, "XlsCsv", "run.config"), "<configuration><appSettings><add key=\"encoding\" value=\"utf-8\" />" +
                "<add key=\"exchangeformat\" value=\"" + format + "\" />" + settings + "</appSettings></configuration>");
            Assert.True(new SynchronizerConfigurer().InitSynchronizer(sync, appId, Path.Combine(db, "XlsCsv", "run"),
                (s, e) => progress.Add(e), (s, e) => completed = e));
        }

        private void Write(string file, string text)
        {
            // The encoding without a byte order mark keeps the first CSV header free of a BOM.
            File.WriteAllText(file, text, new UTF8Encoding(false));
        }

        private Document FinishedDocument()
        {
            // The document is Finished, and Download is expected to export it and then remove it
            // from the database.
            var doc = new Document { Id = "d7", Name = "П7", DocumentTypeName = "Приход", Finished = true };
            doc.SetField("Supplier", "ООО Лето");
            doc.DeclaredItems.Add(new DocumentItem { ProductId = "p1", DeclaredQuantity = 5 });
            doc.DeclaredItems.Add(new DocumentItem { ProductId = "p2", DeclaredQuantity = 7 });
            return doc;
        }

        [Fact]
        public void UploadsBooksTablesAndDocumentsFromCsv()
        {
            // BasePackingId here becomes PackingId of the matching declared items of the uploaded
            // document, checked below.
            Write(Path.Combine(UploadFolder, "products.csv"), "Id;Name;Barcode;BasePackingId\n1;Молоко;4600000000001;шт\n2;Хлеб;4600000000002;бух\n");
            Write(Path.Combine(UploadFolder, "Prices.csv"), "ProductId;Price\n1;55.5\n2;30\n");
            Write(Path.Combine(UploadFolder, "users.csv"), "Id;Name;Password\nu1;Иван;123\n");
            Write(Path.Combine(UploadFolder, "pallets.csv"), "Barcode\n00012345\n");
            // The upload template for the type gives the column names of each section; the data
            // file below has no header rows and takes its columns from it.
            Write(Path.Combine(Templates("Upload"), "Приход.csv"), "#Document\nName;Supplier\n#DeclaredItems\nProductId;DeclaredQuantity\n");
            // The file name starts with the document type name, which selects the type and the
            // template.
            Write(Path.Combine(UploadFolder, "Приход 1.csv"), "#Document\nП1;ООО Ромашка\n#DeclaredItems\n1;5\n2;7\n");
            Init("csv");

            sync.Upload();

            Assert.Null(completed.Result);
            Assert.Equal(new[] { "Молоко", "Хлеб" }, connector.GetProducts().Products.Select(p => p.Name));
            Assert.Equal(2, connector.GetTable("Prices").Rows.Count);
            Assert.Equal("00012345", connector.GetPallets().Pallets.Single().Barcode);
            User user = connector.GetAuthorization().Users.Single();
            // The password is not stored as typed, yet CheckPassword still accepts the original
            // text.
            Assert.NotEqual("123", user.Password);
            Assert.True(user.CheckPassword("123"));
            Document doc = connector.GetDocuments(null).Single();
            Assert.Equal("П1", doc.Name);
            Assert.Equal("ООО Ромашка", doc.GetField("Supplier"));
            // The file has no warehouse column; the only warehouse in the environment, "1", is
            // set.
            Assert.Equal("1", doc.WarehouseId);
            Assert.Equal(new[] { 5m, 7m }, doc.DeclaredItems.Select(i => i.DeclaredQuantity));
            Assert.Equal(new[] { "шт", "бух" }, doc.DeclaredItems.Select(i => i.PackingId));
            // each index offset is the start of its own product's element
            byte[] book = File.ReadAllBytes(Path.Combine(db, StorageConnector.ProductsFileName));
            // Each line of productsIndex.txt holds a product id and, after a tab, a byte offset
            // into the products book. The book is decoded from that offset to its end, cut after
            // the first closing Product tag and deserialized; its Id must match the line, in the
            // order 1, 2.
            Assert.Equal(new[] { "1", "2" }, File.ReadAllLines(Path.Combine(db, "productsIndex.txt")).Select(line =>
            {
                string element = Encoding.UTF8.GetString(book, int.Parse(line.Split('\t')[1]), book.Length - int.Parse(line.Split('\t')[1]));
                return ((Product)AppsManager.LoadObjectFromString(element.Substring(0, element.IndexOf("</Product>") + "</Product>".Length))).Id;
            }));
        }

        [Fact]
        public void StartsByPathWithSettingsOfTheProgram()
        {
            // The settings file is named after the running executable plus ".config" and placed in
            // the exchange folder passed to Main.
            Write(Path.Combine(db, "XlsCsv", Path.GetFileName(System.Windows.Forms.Application.ExecutablePath) + ".config"),
                "<configuration><appSettings><add key=\"exchangeformat\" value=\"csv\" /></appSettings></configuration>");
            Write(Path.Combine(UploadFolder, "products.csv"), "Id;Name\n1;Молоко\n");

            // Main returns 0 here, and the product appears in the database afterwards.
            Assert.Equal(0, Program.Main(new[] { Path.Combine(db, "XlsCsv") }));

            Assert.Equal("Молоко", connector.GetProducts().Products.Single().Name);
        }

        [Fact]
        public void FirstRunCreatesExchangeFolderForSettings()
        {
            // With the exchange folder gone, the settings exist only beside prog.exe in the
            // database folder.
            Directory.Delete(Path.Combine(db, "XlsCsv"), true);
            Write(Path.Combine(db, "prog.exe.config"), "<configuration><appSettings><add key=\"exchangeformat\" value=\"xml\" /></appSettings></configuration>");

            Assert.True(new SynchronizerConfigurer().InitSynchronizer(sync, appId, Path.Combine(db, "prog.exe"), (s, e) => { }, (s, e) => { }));

            // The first run creates the exchange folder and puts a copy of the program's settings
            // file in it.
            Assert.True(File.Exists(Path.Combine(db, "XlsCsv", "prog.exe.config")));
            // Without a settings file the call returns false and reports an error naming the
            // missing file.
            Assert.False(new SynchronizerConfigurer().InitSynchronizer(sync, appId, Path.Combine(db, "none.exe"), (s, e) => progress.Add(e), (s, e) => { }));
            Assert.Contains(progress, p => p.IsError && p.Message.Contains("none.exe.config"));
        }

        [Theory]
        [InlineData("xlsx")]
        [InlineData("xls")]
        [InlineData("xml")]
        public void DownloadedDocumentUploadsBack(string format)
        {
            connector.SaveDocument(FinishedDocument());
            Init(format);

            // The finished document is exported to a file named by the document, П7 plus the
            // format extension, and no document is left in the database.
            sync.Download();
            string file = Path.Combine(DownloadFolder, "П7." + format);
            Assert.True(File.Exists(file));
            Assert.Empty(connector.GetDocuments(null));

            // Renaming to "Приход П7" puts the type name in front, so Upload can find the type and
            // read the file back as a document.
            File.Move(file, Path.Combine(UploadFolder, "Приход П7." + format));
            sync.Upload();

            Document doc = connector.GetDocuments(null).Single();
            Assert.Equal("П7", doc.Name);
            Assert.Equal("ООО Лето", doc.GetField("Supplier"));
        }

        [Fact]
        public void DownloadFillsTemplateAndExportsMessages()
        {
            connector.SaveDocument(FinishedDocument());
            var products = new ProductsBook();
            // Only p1 is in the products book, so its name, barcode and marking fill the product
            // columns while p2 gets empty ones.
            products.Products.Add(new Product { Id = "p1", Name = "Молоко", Barcode = "4600001", Marking = "M-01" });
            connector.SaveProducts(products, false);
            Write(Path.Combine(db, AppInstanceSettings.FileName), "<AppInstanceSettings><Mode>Server</Mode></AppInstanceSettings>");
            // Messages in this file are exported through the Message template and then removed
            // from the store.
            Write(Path.Combine(db, "Messages.clinternal.xml"), "<ArrayOfMessage><Message><Id>m1</Id><Text>Привет</Text></Message></ArrayOfMessage>");
            Write(Path.Combine(Templates("Download"), "Приход.csv"), "#DeclaredItems\nProductId;ProductName;ProductBarcode;ProductMarking;DeclaredQuantity\n");
            Write(Path.Combine(Templates("Download"), "Message.csv"), "#Message\nId;Text\n");
            Init("csv");

            sync.Download();

            Assert.Null(completed.Result);
            // The BOM is trimmed because the written file may start with one.
            Assert.Equal(new[] { "p1;Молоко;4600001;M-01;5", "p2;;;;7" }, File.ReadAllLines(Path.Combine(DownloadFolder, "П7.csv")).Select(l => l.Trim('\uFEFF')));
            Assert.Contains("m1;Привет", File.ReadAllText(Path.Combine(DownloadFolder, "Message m1.csv")));
            Assert.Empty(connector.GetMessages("#clinternal").Cast<Message>());
        }

        [Fact]
        public void FailedDocumentExportLeavesNoFile()
        {
            connector.SaveDocument(FinishedDocument());
            // The expression in the template makes the export fail; the test checks that no
            // partial file remains and the document stays in the database.
            Write(Path.Combine(Templates("Download"), "Приход.csv"), "#Document\nName;Supplier\n#DeclaredItems\nProductId;{Item.CurrentQuantity / Item.DeclaredQuantity}\n");
            Init("csv");

            sync.Download();

            Assert.Contains(progress, p => p.IsError && p.Message.Contains("не удалась"));
            Assert.Empty(Directory.GetFiles(DownloadFolder));
            Assert.Single(connector.GetDocuments(null));
        }

        [Fact]
        public void CsvTemplateIsFilledWithDocument()
        {
            // Lines without a # marker, like "Накладная;", are copied as they are, header rows are
            // kept, and each value is written in quotes with inner quotes doubled: ООО "Лето"
            // becomes "ООО ""Лето""".
            Write(Path.Combine(Templates("Download"), "Приход.csv"), "Накладная;\n#{Document}\nName;Supplier\n#{Document.DeclaredItems}\nКод;Заявлено;Comment\n");
            Init("csv");
            Document doc = FinishedDocument();
            doc.SetField("Supplier", "ООО \"Лето\"");
            // Only the first item gets a Comment, so the second item's Comment column is written
            // as "".
            doc.DeclaredItems[0].SetField("Comment", "ящик \"А\"");

            // The converter is called directly, so the document need not be stored in the
            // database.
            sync.DataConverter.ConvertDocumentDownload(doc);

            string[] lines = File.ReadAllLines(Path.Combine(DownloadFolder, "П7.csv"));
            Assert.Equal(new[] { "Накладная;", "Name;Supplier", "\"П7\";\"ООО \"\"Лето\"\"\"", "Код;Заявлено;Comment", "\"p1\";\"5\";\"ящик \"\"А\"\"\"", "\"p2\";\"7\";\"\"" },
                lines.Select(l => l.Trim('\uFEFF')));
        }

        [Fact]
        public void TerminalIdComesFromConnectedTerminal()
        {
            string device = Path.Combine(db, "device");
            Directory.CreateDirectory(device);
            // The .registry file holds tab-separated key, value name, type and value;
            // RAPI_DEVICE_DIR points the lookup at this folder.
            Write(Path.Combine(device, ".registry"), "HKEY_LOCAL_MACHINE\\SOFTWARE\\Apps\\Alnotor MobileSMARTS\tDeviceId\tstring\tDEV1\n");
            System.Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", device);
            Init("csv");

            Assert.Equal("DEV1", sync.GetTerminalId());
        }

        [Fact]
        public void CsvLinesAreParsed()
        {
            // With an expected count of 4: the quoted field keeps its semicolon and turns doubled
            // quotes into one, the empty field before the end gives "", and the missing fourth
            // field is padded with null.
            Assert.Equal(new object[] { "1", "a;\"b\"", "", null }, CsvParser.ParseLine("1;\"a;\"\"b\"\"\";", ';', 4).ToArray());
            // A line starting with # and a line with an unclosed quote both give no fields.
            Assert.Empty(CsvParser.ParseLine("#Document", ';'));
            Assert.Empty(CsvParser.ParseLine("1;\"open", ';'));
        }

        [Fact]
        public void ObjectIsExportedThroughMatchingTemplateOnly()
        {
            Init("csv");
            var message = new Message { Id = "m2", Text = "Склад" };
            // Without any Message template the export throws.
            Assert.Throws<Exception>(() => sync.DataConverter.ExportObject(message, "m2"));

            // Each #SelectTemplate line holds a condition on Item; only template B matches m2, so
            // the file has its Id;Text columns and is named by the second argument.
            Write(Path.Combine(Templates("Download"), "Message A.csv"), "#SelectTemplate\n\"Item.Id == \"\"m1\"\"\"\n#Message\nText\n");
            Write(Path.Combine(Templates("Download"), "Message B.csv"), "#SelectTemplate\n\"Item.Id == \"\"m2\"\"\"\n#Message\nId;Text\n");
            sync.DataConverter.ExportObject(message, "m2");
            Assert.Contains("m2;Склад", File.ReadAllText(Path.Combine(DownloadFolder, "m2.csv")));

            message.Id = "m3";
            // With Id m3 no condition matches and the export throws again.
            Assert.Throws<Exception>(() => sync.DataConverter.ExportObject(message, "m3"));
        }

        [Fact]
        public void TableScriptChangesUploadedRows()
        {
            Write(Path.Combine(UploadFolder, "Prices.csv"), "ProductId;Price\n1;55.5\n2;30\n");
            // The script sits beside the table's templates and is named after the table.
            // OnPostTable drops the first row and OnPostTableRow adds Checked=yes to each row, so
            // only product 2 remains, marked.
            Write(Path.Combine(Templates("Upload"), "Prices.cs"),
                "using Alnotor.MobileSMARTS; using Alnotor.Warehouse;\n" +
                "public class PricesScript : ITableProcessor {\n" +
                " public RowCollection OnPreTable(DocumentTableInfo t) { return null; }\n" +
                " public void OnPostTable(DocumentTableInfo t, ref RowCollection rows) { var kept = new RowCollection(); kept.AddRange(rows); kept.RemoveAt(0); rows = kept; }\n" +
                " public Row OnPreTableRow(DocumentTableInfo t) { return null; }\n" +
                " public bool OnPostTableRow(DocumentTableInfo t, ref Row row) { var copy = new Row(); copy.Fields.AddRange(row.Fields); copy.SetField(\"Checked\", \"yes\"); row = copy; return true; }\n" +
                " public bool ParseRow(string text, DocumentTableInfo t, string[] schema, out System.Collections.IList result) { result = null; return false; }\n}\n");
            Init("csv");

            sync.Upload();

            Row row = connector.GetTable("Prices").Rows.Single();
            Assert.Equal("2", row.GetField("ProductId"));
            Assert.Equal("yes", row.GetField("Checked"));
        }

        [Theory]
        [InlineData("abort", 0)]
        [InlineData("silent", 2)]
        public void BadProductRowsFollowTheSetting(string behavior, int uploaded)
        {
            // Row 2 opens a quote and never closes it, so it cannot be parsed.
            Write(Path.Combine(UploadFolder, "products.csv"), "Id;Name\n1;Молоко\n2;\"Сыр\n3;Хлеб\n");
            Init("csv", "<add key=\"incorrectRowBehavior\" value=\"" + behavior + "\" />");

            sync.Upload();

            // With abort nothing is saved; with silent the two good rows are saved.
            Assert.Equal(uploaded, connector.GetProducts().Products.Count);
        }

        [Fact]
        public void MissingTemplateUnknownDocumentTypeAndPalletsWithoutBarcodeAreReported()
        {
            // This pallets file has no Barcode column, so no pallet is saved.
            Write(Path.Combine(UploadFolder, "pallets.csv"), "Code\n00012345\n");
            // No document type is named Расход, so this file is reported as having no type.
            Write(Path.Combine(UploadFolder, "Расход 1.csv"), "1;5\n");
            // Приход is a known type but has no upload template here, so reading this file reports
            // a missing template.
            Write(Path.Combine(UploadFolder, "Приход 2.csv"), "1;5\n");
            // a type whose alias is empty once its "<...>" part is cut takes no file
            string env = Path.Combine(db, "Alnotor.Warehouse.Environment.xml");
            // The inserted type comes first in the list; its alias has only a space before the
            // angle-bracket part, so it must not claim Расход 1.csv.
            File.WriteAllText(env, File.ReadAllText(env).Replace("<DocumentTypes>", "<DocumentTypes><DocumentType><Name>Служебный</Name><Alias> &lt;скрытый&gt;</Alias></DocumentType>"));
            Init("csv");

            sync.Upload();

            Assert.Empty(connector.GetPallets().Pallets);
            Assert.Contains(progress, p => p.IsError && p.Message.Contains("Не удалось прочитать файл шаблона"));
            Assert.Contains(progress, p => p.IsError && p.Message.Contains("Не найден тип документа для файла"));
        }
    }
}
