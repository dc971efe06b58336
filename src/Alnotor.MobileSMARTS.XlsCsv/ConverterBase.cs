/*
 * Converts warehouse data between a storage access provider and files whose format a subclass
 * defines through its extension, its exchanger and its row reading and section writing. Document
 * export picks a template file or builds a default one and binds the document into the active
 * session. Each template section is then written as rows into a temporary file, which
 * FinishExportFile renames or deletes. Reference-book imports (tables, cells, products, users,
 * pallets) take their schema from a template or the first row and stream rows into Begin/Add/End
 * calls on the provider. Document import resolves the type from the file name, loads a template,
 * runs optional importer scripts and uploads the result. All reading and writing goes through the
 * single mainExchanger field, which each Init call replaces and DisposeExchanger closes in finally
 * blocks, so only one read or write can be open per instance.
 */
using Alnotor.Data;
using Alnotor.Warehouse;
using Alnotor.Warehouse.DownloadingTask;
using Special.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// A subclass supplies the format: GetExtension, CreateExchanger, section and row writing, and
    /// document reading. It also overrides the reading hooks, which in this base return false or
    /// null: InitReader(TextReader), GeneralReadNextRow, ReadNextExchangerRawData and EndOfSource.
    /// </summary>
    public abstract class ConverterBase : IDataConverter, IDisposable
    {
        /// <summary>
        /// Its AppSettings supply the keys documentsFileName, productsFileName,
        /// &lt;table&gt;FileName, incorrectRowBehavior and the DocAlias_ document-type masks. Most
        /// lookups fall back to fixed names when it is null or a key is empty.
        /// </summary>
        public ConfigurationFile Configuration;

        /// <summary>
        /// Признак, что нужно игнорировать самую первую строку файла. (DESKTOP-4157)
        /// </summary>
        public bool NotReadFirstString { get; set; }

        /// <summary>
        /// Признак, что при загрузке кодов товара нужно создавать нераспознанные коды в спец. коллекции. (DESKTOP-6185).
        /// По умолчанию True (если еще не создана).
        /// </summary>
        public bool CreateProductsNameLookup { get; set; }

        /// <summary>
        /// When false, MoveIsGoodBad returns at once and MoveToTemp returns true without touching
        /// the file.
        /// </summary>
        public bool IsGoodBad { get; set; }

        /// <summary>
        /// Поведение при получении некорректной строки
        /// </summary>
        public IncorrectRowBehaviorEnum IncorrectRowBehavior { get; set; }

        /// <summary>
        /// Управление записью заголовка секций документа
        /// </summary>
        public bool? writeOutputSectionHeaders { get; set; }

        /// <summary>
        /// Управление записью полей в заголовках секций документа
        /// </summary>
        public bool? WriteOutputSectionFields { get; set; }


        /// <summary>
        /// Passed to every ExchangeHelper.GetClassFromAssembly lookup for processors.
        /// ExcludeAssemblies hands out this same list, so entries a caller adds take effect on
        /// later lookups.
        /// </summary>
        protected List<string> _listExcludeAssemblies = new List<string>();

        /// <summary>
        /// Starts as UTF-8; GetEncoding returns it and SetEncoding replaces it, and subclasses may
        /// override either.
        /// </summary>
        private Encoding encoding = Encoding.UTF8;
        /// <summary>
        /// Separator that ReadAndFormatFieldsString hands to CsvParser when splitting a template
        /// line.
        /// </summary>
        protected char TemplateStringSeparator = ';';

        //--------- Провайдеры
        protected IStorageAccessProvider storageAccessProvider;

        //--------- Папки
        protected string uploadFolder;
        /// <summary>
        /// Each folder is set from outside through its property; the path helpers combine them with
        /// names and GetExtension without checking them.
        /// </summary>
        protected string downloadFolder;
        /// <summary>
        /// Upload templates folder: reference-book imports look here for a template file named like
        /// the source file, and document import looks here for templates and importer scripts.
        /// </summary>
        protected string uploadTemplatesFolder;
        /// <summary>
        /// Download templates folder: ExportDocument searches it for type, generic or default
        /// templates, ExportObject searches it by mask, and exporter scripts are loaded from it.
        /// </summary>
        protected string downloadTemplatesFolder;

        /// <summary>
        ///  Provider чтения/записи
        /// </summary>
        protected IDataProvider mainExchanger;

        /// <summary>
        /// U+FFFD is the replacement character a decoder inserts for bytes it could not read.
        /// CheckEncoding rejects any template containing it as read with the wrong encoding.
        /// </summary>
        private const char badCharUTF8 = '\uFFFD';

        /// <summary>
        /// Each book name lists alternative base names separated by '|'. The lookup methods try
        /// them in order and return the first that exists with the converter's extension in the
        /// upload folder.
        /// </summary>
        protected const string cellsBookName = "Места хранения|cells|Ячейки";
        protected const string productsBookName = "Номенклатура|products|Товары";
        protected const string usersBookName = "Пользователи|users";
        /// <summary>
        /// Same '|' format as the constants above; GetPalletsFileName splits it on each call.
        /// </summary>
        private static string palletsBookName = "Контейнеры|pallets|Паллеты|Палеты";

        /// <summary>
        /// AppSettings keys starting with this prefix, in any case, map a document type named by
        /// the rest of the key to a file mask held in the value.
        /// </summary>
        private const string documentTypePreffics = "DocAlias_";
        /// <summary>
        /// Built lazily by the first GetDocumentTypeForTemplate call and kept for the instance's
        /// lifetime. Order follows the AppSettings keys, and the first matching mask wins.
        /// </summary>
        private List<KeyValuePair<DocumentType, string>> DocumentTypeTemplate;

        /// <summary>
        /// Only stores the provider; folders, Configuration and flags must be set by the caller
        /// before any import or export.
        /// </summary>
        public ConverterBase(IStorageAccessProvider storageAccessProvider)
        {
            this.storageAccessProvider = storageAccessProvider;
            // Passed to BeginUploadProductsArr as the flag for recording unrecognised product
            // codes.
            this.CreateProductsNameLookup = true;
        }

        /// <summary>
        /// The finalizer only drops references through Dispose(false); it does not close an open
        /// exchanger.
        /// </summary>
        ~ConverterBase()
        {
            this.Dispose(false);
        }

        #region Abstract

        /// <summary>
        /// Must include the leading dot, because it is appended directly to base names and compared
        /// with Path.GetExtension results and with ".csv".
        /// </summary>
        public abstract string GetExtension();

        /// <summary>
        /// Called before the rows of each non-empty section during export; writeHeader controls the
        /// section-name line and writeFields the line of field names.
        /// </summary>
        protected abstract void WriteSectionHeader(DocumentTemplateSectionInfo section, bool writeHeader = true, bool writeFields = true);

        /// <summary>
        /// Receives one ArrayList per exported object, holding the evaluated values in the order of
        /// section.Items.
        /// </summary>
        protected abstract void WriteDocElements(DocumentTemplateSectionInfo section, object value);

        /// <summary>
        /// Called by ImportDocument only after InitReader(file) succeeded; it fills doc in place
        /// and can use SetDocumentValues for each row it reads.
        /// </summary>
        protected abstract void ReadSourceDocument(DocumentType docType, IDocumentImportProcessor docImporter, DocumentTemplateInfo docTemplate, ref Document doc);

        /// <summary>
        /// Called anew by every InitReader and InitWriter. InitWriter treats null as failure.
        /// </summary>
        protected abstract IDataProvider CreateExchanger();

        #endregion

        #region ProgressEvent

        /// <summary>
        /// The delegate is copied to a local first so that an unsubscribe between the null check
        /// and the call cannot leave a null handler to invoke.
        /// </summary>
        protected void OnProgress(int progress, string message, bool iserror)
        {
            ProgressEventHandler handler = ProgressChanged;
            if (handler != null)
            {
                ProgressInfo info = new ProgressInfo(progress, message, iserror);
                handler(this, info);
            }
        }

        /// <summary>
        /// Событие вызывается когда есть сообщение о прогрессе выполнения.
        /// </summary>
        public event ProgressEventHandler ProgressChanged;

        #endregion

        #region TableProcessors
        /// <summary>
        /// Loads a processor from the given script or assembly path; the result can be null, and
        /// ImportTableAndUpload caches it either way.
        /// </summary>
        private ITableProcessor GetTableProcessor(string strFileName)
        {
            return ExchangeHelper.GetClassFromAssembly<ITableProcessor>(strFileName, _listExcludeAssemblies);
        }
        #endregion

        #region DocumentExporters/DocumentImporters

        /// <summary>
        /// Path-based exporter lookup; GetDocExporter(DocumentType) builds the path and caches the
        /// result per type.
        /// </summary>
        protected IDocumentExportProcessor GetDocExporter(string strFileName)
        {
            return ExchangeHelper.GetClassFromAssembly<IDocumentExportProcessor>(strFileName, _listExcludeAssemblies);
        }

        protected IDocumentImportProcessor GetDocImporter(string strFileName)
        {
            return ExchangeHelper.GetClassFromAssembly<IDocumentImportProcessor>(strFileName, _listExcludeAssemblies);
        }

        #endregion


        #region Paths

        /// <summary>
        /// Example: folder "up", name "cells" and extension ".csv" give "up\cells.csv" on Windows.
        /// </summary>
        protected string GetFilename(string folder, string name)
        {
            return Path.Combine(folder, name + this.GetExtension());
        }

        protected string UploadFilename(string name)
        {
            return GetFilename(this.uploadFolder, name);
        }

        protected string DownloadFilename(string name)
        {
            return GetFilename(this.downloadFolder, name);
        }

        public string UploadFolder
        {
            get { return this.uploadFolder; }
            set { uploadFolder = value; }
        }

        public string DownloadFolder
        {
            get { return this.downloadFolder; }
            set { downloadFolder = value; }
        }

        public string UploadTemplatesFolder
        {
            get { return uploadTemplatesFolder; }
            set { uploadTemplatesFolder = value; }
        }

        public string DownloadTemplatesFolder
        {
            get { return downloadTemplatesFolder; }
            set { downloadTemplatesFolder = value; }
        }

        #endregion

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public List<string> ExcludeAssemblies
        {
            get { return this._listExcludeAssemblies; }
        }

        /// <summary>
        /// Кодировка для выгружаемых файлов
        /// </summary>
        /// <returns></returns>
        protected virtual Encoding GetEncoding()
        {
            return encoding;
        }

        public virtual void SetEncoding(Encoding encoding)
        {
            this.encoding = encoding;
        }


        /// <summary>
        /// Requires a non-null name; "{Document.Name}" is a template and "Name" is not.
        /// </summary>
        protected bool IsTemplate(string name)
        {
            return name.StartsWith("{") && name.EndsWith("}");
        }

        /// <summary>
        /// After ExchangeHelper.TrimBracesAndQuotes, one leading "Document." or "Item." is cut,
        /// case-insensitively; "Document.Name" gives "Name", while a name without either prefix
        /// comes back unchanged.
        /// </summary>
        protected string GetFieldNameFromTemplate(string name)
        {
            name = ExchangeHelper.TrimBracesAndQuotes(name);
            if (name.StartsWith("Document.", StringComparison.InvariantCultureIgnoreCase))
                name = name.Substring("Document.".Length);
            else if (name.StartsWith("Item.", StringComparison.InvariantCultureIgnoreCase))
                name = name.Substring("Item.".Length);
            return name;
        }

        /// <summary>
        /// True for DeclaredItems, CurrentItems or a table of docType, all after prefix removal;
        /// CombinedItems and other names give false.
        /// </summary>
        protected bool IsDocumentCollectionTemplate(string name, DocumentType docType)
        {
            name = GetFieldNameFromTemplate(name);
            if (name.Equals("DeclaredItems", StringComparison.InvariantCultureIgnoreCase) ||
                name.Equals("CurrentItems", StringComparison.InvariantCultureIgnoreCase) ||
                docType.Tables.FindByName(name) != null)
                return true;
            return false;
        }

        protected bool IsDocumentFieldTemplate(string name)
        {
            name = ExchangeHelper.TrimBracesAndQuotes(name);
            return name.StartsWith("Document.", StringComparison.InvariantCultureIgnoreCase);
        }

        protected bool IsCollectionItemTemplate(string name)
        {
            name = ExchangeHelper.TrimBracesAndQuotes(name);
            return name.StartsWith("Item.", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Returns null for a null or empty array. Each non-string or empty value becomes the
        /// "{null}" placeholder instead of being dropped, so template column i keeps matching data
        /// column i; strings are trimmed before braces and quotes are stripped.
        /// </summary>
        protected List<string> ReadAndFormatTemplate(object[] values)
        {
            if (values == null || values.Length == 0)
                return null;
            List<string> ret = new List<string>();
            for (int i = 0; i < values.Length; i++)
            {
                string temp = values[i] as string;
                if (!string.IsNullOrEmpty(temp))
                    temp = ExchangeHelper.TrimBracesAndQuotes(temp.Trim());
                else
                    temp = NullConstReplacement;
                ret.Add(temp);
            }
            return ret;
        }

        #region Template values

        /// <summary>
        /// For each object the session variable "Item" is set and each section item is evaluated
        /// into one cell. A name containing '{' is processed as a template string, which may mix
        /// text with expressions; any other name is evaluated as an expression with an "Item."
        /// prefix. A section with no items writes nothing, because rowValues stays null.
        /// </summary>
        protected void IterateWriting(DocumentTemplateSectionInfo section, IEnumerable<object> exps)
        {
            foreach (object exp in exps)
            {
                ArrayList rowValues = null;
                foreach (DocumentTemplateItemInfo item in section.Items)
                {
                    if (rowValues == null)
                        rowValues = new ArrayList(section.Items.Count);

                    Session.ActiveSession.SetWithoutEvent("Item", exp);
                    object ret = null;
                    if (item.OriginalNameValue.IndexOf('{') >= 0)
                    {
                        ret = Session.ActiveSession.ProcessTemplate(item.OriginalNameValue);
                    }
                    else
                    {
                        string name = item.Name;
                        // Example: item "ProductId" is evaluated as "Item.ProductId";
                        // "Item.ProductId" is left as it is.
                        if (!name.StartsWith("Item."))
                            name = "Item." + name;
                        ret = Session.ActiveSession.FindTemplateValue(name, true);
                    }
                    rowValues.Add(ret);
                }
                if (rowValues != null)
                    WriteDocElements(section, rowValues);
            }
        }

        /// <summary>
        /// The reverse of IterateWriting: values[i] is assigned to the field named by
        /// section.Items[i] through the expression "Item.&lt;name&gt; = value", with the value
        /// passed as the session variable "value". It stops when values run out. Null or empty
        /// values are skipped, so defaults on the target stay. Each failure is only logged, and i++
        /// sits in finally so that both continue and exceptions keep later columns aligned.
        /// </summary>
        private void IterateSetExpandableValues(DocumentTemplateSectionInfo section, ArrayList values, Expandable exp)
        {
            int i = 0;
            Session.ActiveSession.SetWithoutEvent("Item", exp);
            foreach (DocumentTemplateItemInfo item in section.Items)
            {
                if (values.Count <= i)
                    return;
                object val = values[i];
                try
                {
                    if (val == null || val.ToString() == "")
                        continue;
                    // Example: item "{Barcode}" becomes "Item.Barcode = value". A name that
                    // already contains '=' is used as written, so a template can give its own
                    // assignment.
                    string itxValue = item.Name.TrimStart(new char[] { ' ', '{' }).TrimEnd(new char[] { ' ', '}' });
                    if (!itxValue.StartsWith("Item."))
                        itxValue = "Item." + itxValue;
                    if (!itxValue.Contains("="))
                        itxValue += " = value";
                    Session.ActiveSession.SetWithoutEvent("value", val);
                    Session.ActiveSession.FindTemplateValue(itxValue, true);
                }
                catch (Exception ex) { Log.Write("ConverterBase::IterateSetExpandableValues: SetField failed", ex); }
                finally { i++; }
            }
        }

        /// <summary>
        /// Routes one read row by section name. Names IsEnds reports as ending in "Items" fill a
        /// new DocumentItem for DeclaredItems or CurrentItems, and rows of any other such section,
        /// CombinedItems included, are dropped. Document-section names are written onto doc itself.
        /// Anything else becomes a new Row of the named document table. The importer can supply the
        /// object in its Pre hook and veto it in its Post hook.
        /// </summary>
        protected void SetDocumentValues(Document doc, DocumentType docType, IDocumentImportProcessor importer, DocumentTemplateSectionInfo section, ArrayList values)
        {
            if (ExchangeHelper.IsEnds(section.Name, new string[] { "Items" }))
            {
                DocumentItemCollection items = null;
                if (section.Name == "DeclaredItems" || section.Name == "Document.DeclaredItems")
                    items = doc.DeclaredItems;
                else if (section.Name == "CurrentItems" || section.Name == "Document.CurrentItems")
                    items = doc.CurrentItems;

                // Sections ending in "Items" other than the two mapped above leave items null, and
                // the row is ignored.
                if (items == null)
                    return;

                DocumentItem item = null;
                if (importer != null)
                    item = importer.OnPreDocItem(doc);
                if (item == null)
                    item = new DocumentItem();

                IterateSetExpandableValues(section, values, item);

                // When the row gave no packing, the product's base packing is used; this relies on
                // item.Product resolving from the ProductId just set.
                if (string.IsNullOrEmpty(item.PackingId))
                {
                    Product product = item.Product;
                    if (product != null)
                        item.PackingId = product.BasePackingId;
                }

                // Items are added only after the importer approves them.
                bool goodForImport = true;
                if (importer != null)
                    goodForImport = importer.OnPostDocItem(docType, item);
                if (goodForImport)
                    items.Add(item);
            }
            else if (ExchangeHelper.IsDocumentName(section.Name))
            {
                IterateSetExpandableValues(section, values, doc);
            }
            else
            {
                string tableName = ExchangeHelper.GetDocumentTableNameOnly(section.Name);
                DocumentTableInfo tableInfo = docType.Tables.FindByName(tableName);
                if (tableInfo == null)
                    return;

                Row row = null;
                if (importer != null)
                    row = importer.OnPreDocTableRow(doc, tableInfo);
                if (row == null)
                    row = new Row();

                // The document table is created on its first row, using the configured table name.
                DocumentTable documentTable = doc.Tables.FindByName(tableName);
                if (documentTable == null)
                {
                    documentTable = new DocumentTable();
                    documentTable.Name = tableInfo.Name;
                    doc.Tables.Add(documentTable);
                }
                // Unlike items, a table row is attached before its values are set, so it is
                // already in the table while expressions run, and it is removed again if the
                // importer vetoes it.
                documentTable.Rows.Add(row);

                IterateSetExpandableValues(section, values, row);

                bool goodForImport = true;
                if (importer != null)
                    goodForImport = importer.OnPostDocTableRow(docType, tableInfo, row);
                if (!goodForImport)
                    documentTable.Rows.Remove(row);
            }
        }

        #endregion

        #region Default templates

        /// <summary>
        /// Used when no template file can be found or loaded. It builds a "Document" section with
        /// fixed document fields followed by the type's own fields, and one "CombinedItems"
        /// section. Returns null for a null type, which ExportDocument turns into an exception.
        /// </summary>
        protected virtual DocumentTemplateInfo CreateDefaultDownloadTemplate(DocumentType docType)
        {
            if (docType == null)
                return null;

            DocumentTemplateInfo docTemplate = new DocumentTemplateInfo(docType.Name);
            DocumentTemplateSectionInfo docSection = new DocumentTemplateSectionInfo("Document");
            string[] docFields = new string[]
            {
                "Id", "Name", "Appointment", "UserId", "UserName", "CreateDate", "DocumentTypeName",
                "WarehouseId", "Barcode", "Description", "DistributeByBarcode", "ServerHosted",
                "DeviceId", "DeviceName", "DeviceIP"
            };
            foreach (string fieldName in docFields)
                docSection.Items.Add(new DocumentTemplateItemInfo(docSection, fieldName));
            foreach (FieldInfo field in docType.Fields)
                docSection.Items.Add(new DocumentTemplateItemInfo(docSection, field.FieldName));
            docTemplate.Sections.Add(docSection);

            foreach (DocumentTemplateSectionInfo section in CreateDefaultDocumentItemsSection(docType, "CombinedItems"))
                docTemplate.Sections.Add(section);

            return docTemplate;
        }

        /// <summary>
        /// Each named section gets the same fixed item fields followed by the type's columns; null
        /// names give an empty array.
        /// </summary>
        private DocumentTemplateSectionInfo[] CreateDefaultDocumentItemsSection(DocumentType docType, params string[] sectionNames)
        {
            List<DocumentTemplateSectionInfo> sections = new List<DocumentTemplateSectionInfo>();
            if (sectionNames != null)
            {
                string[] itemFields = new string[]
                {
                    "Index", "ProductId", "ProductName", "ProductMarking", "ProductBarcode", "PackingId",
                    "DeclaredQuantity", "CurrentQuantity", "FirstCellId", "FirstStorageBarcode",
                    "SecondCellId", "SecondStorageBarcode", "SSCC", "RegisteredDate", "RegistrationDate", "ExpiredDate"
                };
                foreach (string sectionName in sectionNames)
                {
                    DocumentTemplateSectionInfo section = new DocumentTemplateSectionInfo(sectionName);
                    foreach (string fieldName in itemFields)
                        section.Items.Add(new DocumentTemplateItemInfo(section, fieldName));
                    foreach (FieldInfo column in docType.Columns)
                        section.Items.Add(new DocumentTemplateItemInfo(section, column.FieldName));
                    sections.Add(section);
                }
            }
            return sections.ToArray();
        }

        /// <summary>
        /// One section named after the table, listing its fields in order.
        /// </summary>
        private DocumentTemplateSectionInfo CreateDefaultDocumentTableSection(DocumentTableInfo docTable)
        {
            DocumentTemplateSectionInfo section = new DocumentTemplateSectionInfo(docTable.Name);
            foreach (FieldInfo field in docTable.Fields)
                section.Items.Add(new DocumentTemplateItemInfo(section, field.FieldName));
            return section;
        }

        #endregion

        #region Templates reading

        /// <summary>
        /// Splits a template line on TemplateStringSeparator, drops trailing blank fields, trims
        /// the rest and turns empty ones into "{null}". Example: "Id;Name;;" gives [Id, Name], and
        /// "Id;;Name" gives [Id, {null}, Name]. A whitespace-only middle field becomes an empty
        /// string, not the placeholder. An empty line throws, a line of only blanks returns null,
        /// and the ArgumentNullException's message argument lands in its parameter-name slot.
        /// </summary>
        protected List<string> ReadAndFormatFieldsString(string value)
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentNullException("Строка со списком полей не может быть пустой.");

            ArrayList fields = CsvParser.ParseLine(value, TemplateStringSeparator, 0);
            if (fields == null || fields.Count == 0)
                return null;

            int lastIndex = fields.Count - 1;
            for (; lastIndex >= 0; lastIndex--)
            {
                if (!string.IsNullOrEmpty((fields[lastIndex] as string).Trim()))
                    break;
            }

            List<string> ret = null;
            for (int i = 0; i <= lastIndex; i++)
            {
                if (ret == null)
                    ret = new List<string>();
                string temp = fields[i] as string;
                if (!string.IsNullOrEmpty(temp))
                    temp = temp.Trim();
                else
                    temp = NullConstReplacement;
                ret.Add(temp);
            }
            return ret;
        }

        /// <summary>
        /// The schema comes from the template when there is one, otherwise from the header row,
        /// where a blank cell becomes "{empty}". A template longer than a given header row throws.
        /// Template names must be non-empty and are stripped of braces and quotes. With neither
        /// template nor headers it throws. Header-derived names skip these checks.
        /// </summary>
        private string[] CheckAndReturnTableSchema(List<string> fieldNames, IList headers)
        {
            bool namesFromHeaders = false;
            if (fieldNames == null || fieldNames.Count == 0)
            {
                if (headers != null && headers.Count > 0)
                {
                    fieldNames = new List<string>();
                    foreach (string header in ConvertValues(headers))
                    {
                        string clearName = null;
                        if (String.IsNullOrEmpty(header))
                        {
                            clearName = "{empty}";
                        }
                        else
                            clearName = ExchangeHelper.TrimBracesAndQuotes(header);
                        fieldNames.Add(clearName);
                    }
                    namesFromHeaders = true;
                }
            }
            if (fieldNames != null)
            {
                if (!namesFromHeaders)
                {
                    if (headers != null && headers.Count > 0 && fieldNames.Count > headers.Count)
                        throw new Exception("Кол-во полей в файле меньше количества полей в шаблоне");

                    for (int i = 0; i < fieldNames.Count; i++)
                    {
                        if (String.IsNullOrEmpty(fieldNames[i]))
                            throw new Exception("Имя колонки таблицы не может быть пустым!");
                        fieldNames[i] = ExchangeHelper.TrimBracesAndQuotes(fieldNames[i]);
                    }
                }
                return fieldNames.ToArray();
            }
            else
                throw new Exception("Схема не может быть пустой.");
        }

        /// <summary>
        /// Creates a fresh exchanger and opens it for writing at row 0. Returns false when the
        /// subclass returns no exchanger or opening fails; callers close it with DisposeExchanger
        /// in finally.
        /// </summary>
        protected virtual bool InitWriter(string filename, int firstRow = 0)
        {
            mainExchanger = CreateExchanger();
            if (mainExchanger == null)
                return false;
            return mainExchanger.InitExchange(filename, ExchangeDirection.To, 0);
        }

        /// <summary>
        /// The base cannot read from a TextReader, so table import from a reader reads nothing
        /// unless a subclass overrides this.
        /// </summary>
        protected virtual bool InitReader(TextReader reader)
        {
            return false;
        }

        /// <summary>
        /// firstRow is handed to the exchanger as the row to start from; product import passes the
        /// template row index here.
        /// </summary>
        protected virtual bool InitReader(string filename, int firstRow = 0)
        {
            mainExchanger = CreateExchanger();
            return mainExchanger.InitExchange(filename, ExchangeDirection.From, firstRow);
        }

        /// <summary>
        /// The base ignores the table and schema and reads a plain row; subclasses can use the
        /// schema to shape values.
        /// </summary>
        protected virtual IList ReadNextRowForTable(DocumentTableInfo tableInfo, string[] schema, bool readNull = true)
        {
            int rowIndex;
            return GeneralReadNextRow(out rowIndex, readNull);
        }

        /// <summary>
        /// Subclasses return the next row and its index; the base returns null with index -1, which
        /// every caller treats as an invalid row.
        /// </summary>
        protected virtual IList GeneralReadNextRow(out int rowIndex, bool readNull = true)
        {
            rowIndex = -1;
            return null;
        }

        /// <summary>
        /// LoadDocTemplate casts the result to string, so an override used for template files must
        /// return each line as a string or null.
        /// </summary>
        protected virtual object ReadNextExchangerRawData(bool readNull = true)
        {
            return null;
        }

        /// <summary>
        /// Requires an open writer from InitWriter; no extra arguments are sent with the row.
        /// </summary>
        protected virtual void WriteRow(object data)
        {
            mainExchanger.SendData(data, new object[0]);
        }

        /// <summary>
        /// The first line of a section creates its items: braces are trimmed, obsolete names are
        /// translated by DocumentNames, and the raw text is kept as OriginalNameValue and Alias.
        /// Each later line must have the same count and renames the existing items in place while
        /// their Alias keeps the first line's text. Example: "{Barcode};{Qty}" then "Code;Count"
        /// gives items Code and Count aliased "{Barcode}" and "{Qty}". A count mismatch or an empty
        /// field throws.
        /// </summary>
        protected virtual void FillDocumentTemplateItemInfo(DocumentTemplateSectionInfo parentSection, string strLineText)
        {
            if (parentSection == null)
                throw new ArgumentNullException("parentSection");

            List<string> fields = ReadAndFormatFieldsString(strLineText);
            if (fields == null || fields.Count == 0)
                return;

            if (parentSection.Items.Count == 0)
            {
                foreach (string field in fields)
                {
                    if (string.IsNullOrEmpty(field))
                        throw new ArgumentException("Наименование поля не может быть пустым.");
                    string name = field.TrimStart('{').TrimEnd('}');
                    bool translated;
                    name = DocumentNames.TranslateObsoleteName(name, out translated);
                    DocumentTemplateItemInfo item = new DocumentTemplateItemInfo(parentSection, name);
                    item.OriginalNameValue = field;
                    item.Alias = field;
                    parentSection.Items.Add(item);
                }
            }
            else
            {
                if (fields.Count != parentSection.Items.Count)
                    throw new Exception(string.Format("Кол-во заголовков не совпадает с кол-вом шаблонов. {0} != {1}", parentSection.Items.Count, fields.Count));

                int index = -1;
                foreach (string field in fields)
                {
                    index++;
                    if (string.IsNullOrEmpty(field))
                        throw new ArgumentException("Наименование поля не может быть пустым.");
                    string name = field.TrimStart('{').TrimEnd('}');
                    bool translated;
                    name = DocumentNames.TranslateObsoleteName(name, out translated);
                    DocumentTemplateItemInfo item = parentSection.Items[index];
                    item.Name = name;
                    item.OriginalNameValue = field;
                }
            }
        }

        /// <summary>Имя секции шаблона по её заголовку: "{Document.Имя}" - "Имя".</summary>
        protected static string TemplateSectionName(string header)
        {
            // Replace removes every case-sensitive "Document." in the string, not only a leading
            // one; LoadDocTemplate builds section names by the same steps inline.
            return header.Trim().TrimStart('{').TrimEnd('}').Replace("Document.", "").Trim();
        }

        /// <summary>
        /// Reads the template line by line and skips empty lines. A line beginning with '#' opens a
        /// section named by the rest of the line. Other lines feed the current section, or a
        /// section named defaultSectionName created on first need. A missing file, a failed open or
        /// any exception gives null, with the exception logged. The exchanger is closed in finally,
        /// so a later InitReader starts from a fresh one.
        /// </summary>
        protected virtual DocumentTemplateInfo LoadDocTemplate(string filename, string defaultSectionName = "DeclaredItems")
        {
            DocumentTemplateInfo docTemplate = null;
            try
            {
                if (!string.IsNullOrEmpty(filename) && File.Exists(filename) && InitReader(filename, 0))
                {
                    docTemplate = new DocumentTemplateInfo(Path.GetFileNameWithoutExtension(filename));
                    DocumentTemplateSectionInfo currentSection = null;
                    while (!EndOfSource)
                    {
                        string line = (string)ReadNextExchangerRawData(true);
                        if (string.IsNullOrEmpty(line))
                            continue;
                        // Trailing separators are cut so that a header written with empty cells,
                        // such as "#Document;;;", still gives the section name "Document".
                        line = line.TrimEnd(';');
                        if (line.StartsWith("#"))
                        {
                            string sectionName = line.Substring(1);
                            // Example: "#{Document.DeclaredItems}" creates section
                            // "DeclaredItems", and the raw "{Document.DeclaredItems}" is kept as
                            // OriginalNameValue.
                            DocumentTemplateSectionInfo section = new DocumentTemplateSectionInfo(sectionName.TrimStart('{').TrimEnd('}').Replace("Document.", "").Trim());
                            section.OriginalNameValue = sectionName;
                            docTemplate.Sections.Add(section);
                            currentSection = section;
                        }
                        else
                        {
                            if (currentSection == null)
                            {
                                DocumentTemplateSectionInfo section = new DocumentTemplateSectionInfo(defaultSectionName);
                                section.OriginalNameValue = defaultSectionName;
                                docTemplate.Sections.Add(section);
                                currentSection = section;
                            }
                            FillDocumentTemplateItemInfo(currentSection, line);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                docTemplate = null;
                Log.Write("ConverterBase::LoadDocTemplate failed", ex);
            }
            finally
            {
                DisposeExchanger();
            }
            return docTemplate;
        }

        /// <summary>
        /// Every invalid file-name or path character, plus backslash, colon and slash, becomes '.';
        /// "Order 5/6: A" becomes "Order 5.6. A".
        /// </summary>
        public static string GetDocName(string docName)
        {
            List<char> invalids = new List<char>();
            invalids.AddRange(Path.GetInvalidFileNameChars());
            invalids.AddRange(Path.GetInvalidPathChars());
            invalids.Add('\\');
            invalids.Add(':');
            invalids.Add('/');
            foreach (char curInvalidChar in invalids)
                docName = docName.Replace(curInvalidChar, '.');
            return docName;
        }

        /// <summary>
        /// A missing name is replaced by a fixed prefix plus the current time to the minute.
        /// ExportDocument builds its file name separately, with seconds and a shorter list of
        /// replaced characters.
        /// </summary>
        public virtual string GetDocumentName(Document doc)
        {
            string docName = doc.Name;
            if (docName == null || docName == string.Empty)
                docName = string.Format("Документ {0}", DateTime.Now.ToString("dd.MM.yyyy HH.mm"));
            else
                docName = GetDocName(docName);
            return docName;
        }

        #endregion

        #region Document

        /// <summary>
        /// Keyed by document type name and created on first use. Null exporters are cached too, so
        /// a type without a script is looked up only once per instance.
        /// </summary>
        protected Dictionary<string, IDocumentExportProcessor> DocumentExporters
        {
            get
            {
                if (this.docExporters == null)
                    this.docExporters = new Dictionary<string, IDocumentExportProcessor>();
                return this.docExporters;
            }
        }
        /// <summary>
        /// Backing field for DocumentExporters; it starts null and is created on first access.
        /// </summary>
        private Dictionary<string, IDocumentExportProcessor> docExporters = null;

        private Dictionary<string, IDocumentImportProcessor> DocumentImporters
        {
            get
            {
                if (this.docImporters == null)
                    this.docImporters = new Dictionary<string, IDocumentImportProcessor>();
                return this.docImporters;
            }
        }

        private Dictionary<string, IDocumentImportProcessor> docImporters = null;

        #endregion

        #region Table

        /// <summary>
        /// Processors are keyed by table name, and a cached null means "no script". Dispose clears
        /// the cache.
        /// </summary>
        protected Dictionary<string, ITableProcessor> TableProcessors
        {
            get
            {
                if (this.tableProcessors == null)
                    this.tableProcessors = new Dictionary<string, ITableProcessor>();
                return this.tableProcessors;
            }
        }
        private Dictionary<string, ITableProcessor> tableProcessors = null;

        #endregion

        #region Download

        /// <summary>
        /// Интерпретация документа в строку.
        /// </summary>
        /// <param name="doc">документ для конвертации</param>
        /// <returns></returns>
        public virtual string Export(Document doc)
        {
            // A null document gives null rather than an exception.
            if (doc == null)
                return null;
            
            try
            {
                DocumentType docType = null;
                // The type is resolved by the document's DocumentTypeName. A missing type throws,
                // and every failure is logged with the document's id and name, then rethrown.
                DocumentTypeCollection docTypes = storageAccessProvider.GetDocumentTypes();
                if (docTypes != null)
                {
                    docType = docTypes.FindByName(doc.DocumentTypeName);
                }
                if (docType == null)
                    throw new Exception(string.Format("Не найден тип документа в конфигурации '{0}'", doc.DocumentTypeName));

                // The base Export(doc, docType) returns null, so string export only produces text
                // in subclasses that override it.
                return Export(doc, docType);

            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Ошибка конвертации документа '{0} - {1}'", doc.Id, doc.Name), ex);
                throw;
            }
        }

        /// <summary>
        /// Экспорт документа в целевой формат данных
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="docType"></param>
        /// <returns></returns>
        public virtual string Export(Document doc, DocumentType docType)
        {
            return null;
        }

        public virtual void ExportDocument(Document doc)
        {
            // A null document is ignored.
            if (doc == null)
                return;
            try
            {
                DocumentType docType = null;
                DocumentTypeCollection docTypes = storageAccessProvider.GetDocumentTypes();
                if (docTypes != null)
                {
                    docType = docTypes.FindByName(doc.DocumentTypeName);
                }
                if (docType == null)
                    throw new Exception(string.Format("Не найден тип документа в конфигурации '{0}'", doc.DocumentTypeName));

                // A null template path makes the three-argument overload search the download
                // templates folder.
                ExportDocument(doc, docType, null);

            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Ошибка конвертации документа '{0} - {1}'", doc.Id, doc.Name), ex);
                throw;
            }
        }

        /// <summary>
        /// Placeholder that the template readers put in place of empty cells, keeping column
        /// positions intact.
        /// </summary>
        protected const string NullConstReplacement = "{null}";

        /// <summary>
        /// False if any section or item name holds the replacement character, meaning the template
        /// was decoded with the wrong encoding.
        /// </summary>
        private bool CheckEncoding(DocumentTemplateInfo docTemplate)
        {
            foreach (DocumentTemplateSectionInfo section in docTemplate.Sections)
            {
                if (section.Name.IndexOf(badCharUTF8) > -1)
                    return false;
                foreach (DocumentTemplateItemInfo item in section.Items)
                {
                    if (item.Name.IndexOf(badCharUTF8) > -1)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same check for the flat list of names read by GeneralLoadTemplate.
        /// </summary>
        private bool CheckEncoding(IEnumerable<string> template)
        {
            foreach (string item in template)
                if (item.IndexOf(badCharUTF8) > -1)
                    return false;
            return true;
        }

        /// <summary>
        /// Exports one document into a file in downloadFolder. It writes to a temporary ".dctmp"
        /// file, and FinishExportFile renames it to the final name only after every section was
        /// written, or deletes it otherwise. Exceptions are not caught here; they propagate after
        /// the finally block cleans up.
        /// </summary>
        public virtual void ExportDocument(Document doc, DocumentType docType, string templateFilename)
        {
            if (doc == null)
                return;
            string filenameTemp = "";
            string newFilename = "";
            bool written = false;
            try
            {
                bool TemplateFoundAndLoaded = false;
                // Search order: the given path if it exists, then <DocumentTypeName><ext>, then
                // "Документ"<ext>, then "Document"<ext> in the download templates folder. The
                // folder fallbacks apply only when that folder is set.
                if (string.IsNullOrEmpty(templateFilename) || !File.Exists(templateFilename))
                {
                    if (!string.IsNullOrEmpty(this.downloadTemplatesFolder))
                    {
                        templateFilename = Path.Combine(this.DownloadTemplatesFolder, doc.DocumentTypeName + this.GetExtension());
                    }
                }
                if (!File.Exists(templateFilename) && !string.IsNullOrEmpty(this.downloadTemplatesFolder))
                {
                    //Если не найден шаблон из типа документа, тогда нужно попробовать 
                    //загрузить дефолтный
                    templateFilename = Path.Combine(this.DownloadTemplatesFolder, "Документ" + this.GetExtension());
                }
                if (!File.Exists(templateFilename) && !string.IsNullOrEmpty(this.downloadTemplatesFolder))
                {
                    //На случай проблем с кодировкой файла
                    templateFilename = Path.Combine(this.DownloadTemplatesFolder, "Document" + this.GetExtension());
                }

                DocumentTemplateInfo docTemplate = null;

                // Only when the templates folder is set and nothing was found is the default
                // template built here. Without a folder, LoadDocTemplate gets the missing path,
                // returns null, and the fallback below builds it.
                if (!File.Exists(templateFilename) && !string.IsNullOrEmpty(this.downloadTemplatesFolder))
                {
                    //Создать шаблон по-умолчанию
                    docTemplate = CreateDefaultDownloadTemplate(docType);
                    if (docTemplate == null)
                        throw new Exception(string.Format("Шаблон документа '{0}' отсутствует и дефолтный шаблон не может быть создан!", doc.DocumentTypeName));
                }
                else
                {
                    docTemplate = LoadDocTemplate(templateFilename);
                }

                // True only when a real template file was loaded; it decides below whether section
                // headers and field names are written by default.
                TemplateFoundAndLoaded = docTemplate != null && File.Exists(templateFilename);

                // Covers a template file that failed to parse, as well as a missing file with no
                // templates folder.
                if (docTemplate == null)
                    docTemplate = CreateDefaultDownloadTemplate(docType);

                // Default templates use fixed ASCII field names plus configured names, so this
                // check only fails on names that carry the replacement character.
                if (!CheckEncoding(docTemplate))
                    throw new Exception("Неверная кодировка файла шаблона документа");

                #region Prepare File Names

                // Unlike GetDocumentName, this fallback includes seconds, and only invalid
                // file-name characters are replaced.
                string docName = doc.Name;
                if (docName == null || docName == string.Empty)
                    docName = string.Format("Документ {0}", DateTime.Now.ToString("dd.MM.yyyy HH.mm.ss"));
                else
                {
                    char[] invalids = Path.GetInvalidFileNameChars();
                    foreach (char curInvalidChar in invalids)
                    {
                        docName = docName.Replace(curInvalidChar, '.');
                    }
                }

                // Template expressions evaluated later, including the exporter hooks' own, read
                // the document type and the "Document" variable from the active session.
                Session.ActiveSession.DocumentType = docType;
                Session.ActiveSession.SetWithoutEvent("Document", doc);

                // Writing to a temporary name keeps a partial file from ever taking the final
                // name.
                filenameTemp = Path.Combine(this.downloadFolder, docName + ".dctmp");
                newFilename = Path.Combine(this.downloadFolder, docName + this.GetExtension());

                #endregion

                IDocumentExportProcessor processor = GetDocExporter(docType);

                if (processor != null)
                {
                    // Processors that take parameters learn the folders, the final file path and
                    // the chosen template before OnPreExport runs.
                    if (processor is IProcessorParams)
                    {
                        ((IProcessorParams)processor).ConvertFolder = this.downloadFolder;
                        ((IProcessorParams)processor).TemplatesFolder = this.DownloadTemplatesFolder;
                        ((IProcessorParams)processor).FilePath = newFilename;
                        ((IProcessorParams)processor).DocTemplate = docTemplate;
                    }
                    // A false result cancels the export. The finally block still runs with written
                    // false, but InitWriter was never called, so no file appears.
                    if (!processor.OnPreExport(this.storageAccessProvider, docType, doc))
                        return;
                    // A full-document processor writes output itself; no temporary file exists, so
                    // FinishExportFile neither moves nor deletes anything.
                    if (processor.IsExportFullDocument)
                    {
                        processor.ExportDocFull(docType, doc, this.downloadFolder, this.DownloadTemplatesFolder);
                        return;
                    }
                }
                if (InitWriter(filenameTemp))
                {
                    foreach (DocumentTemplateSectionInfo section in docTemplate.Sections)
                    {
                        DocumentItemCollection items = null;
                        List<object> values = new List<object>();
                        DocumentTable documentTable = null;
                        // Section routing: a document section writes the document as one row, and
                        // "FileName" only sets the output name and writes nothing. Names ending in
                        // "Items" write one of three item collections. Any other name writes the
                        // rows of the document table with that name.
                        if (ExchangeHelper.IsDocumentName(section.Name))
                        {
                            values.Add(doc);
                        }
                        else if (section.Name == "FileName")
                        {
                            // Example: if the section's first item evaluates to "Order 15", the
                            // output becomes downloadFolder\Order 15 plus the converter's
                            // extension. A result such as "Order 15.txt" keeps its own extension,
                            // and so does anything else Path.GetExtension reports one for.
                            string fileName = GetFileNameForDoc(doc, section);
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                fileName = GetDocName(fileName);
                                newFilename = Path.Combine(this.downloadFolder, fileName);
                                if (string.IsNullOrEmpty(Path.GetExtension(fileName)))
                                    newFilename += this.GetExtension();
                            }
                        }
                        else if (ExchangeHelper.IsEnds(section.Name, new string[] { "Items" }))
                        {
                            // Only these three names map to collections; any other name ending in
                            // "Items" leaves items null, and the section is skipped.
                            switch (section.Name)
                            {
                                case "CombinedItems":
                                    items = doc.CombinedItems;
                                    break;
                                case "DeclaredItems":
                                    items = doc.DeclaredItems;
                                    break;
                                case "CurrentItems":
                                    items = doc.CurrentItems;
                                    break;
                            }

                            if (items != null)
                            {
                                foreach (DocumentItem item in items)
                                {
                                    // The exporter's OnPreDocItem can leave an item out of the
                                    // file.
                                    bool goodForExport = true;
                                    if (processor != null)
                                    {
                                        goodForExport = processor.OnPreDocItem(docType, item);
                                    }
                                    if (goodForExport)
                                        values.Add(item);
                                }
                            }

                        }
                        else
                        {
                            string tableName = ExchangeHelper.GetDocumentTableNameOnly(section.Name);
                            documentTable = doc.Tables.FindByName(tableName);
                            if (documentTable != null)
                            {
                                foreach (Row row in documentTable.Rows)
                                {
                                    bool goodForExport = true;
                                    if (processor != null)
                                    {
                                        goodForExport = processor.OnPreDocTableRow(docType.Tables.FindByName(documentTable.Name), row);
                                    }
                                    if (goodForExport)
                                        values.Add(row);
                                }
                            }
                        }

                        // Sections with nothing to write produce neither a header nor field names.
                        if (values.Count > 0)
                        {
                            // Explicit settings win. Otherwise a default template gets both header
                            // and field names. A loaded template gets no field names, and a header
                            // only if it has more than one section. Example: a loaded
                            // single-section template with both settings null writes the rows
                            // alone.
                            bool writeFields = this.WriteOutputSectionFields.HasValue ? this.WriteOutputSectionFields.Value : !TemplateFoundAndLoaded;
                            if (this.writeOutputSectionHeaders.HasValue)
                                WriteSectionHeader(section, this.writeOutputSectionHeaders.Value, writeFields);
                            else
                                if (!TemplateFoundAndLoaded)
                                WriteSectionHeader(section, true, writeFields);
                            else
                                WriteSectionHeader(section, docTemplate.Sections.Count > 1, writeFields);

                            IterateWriting(section, values);
                            // The post hooks run for every row or item of the source collection,
                            // including those the pre hook left out.
                            if (processor != null)
                            {
                                if (documentTable != null)
                                {
                                    foreach (Row row in documentTable.Rows)
                                        processor.OnPostDocTableRow(docType.Tables.FindByName(documentTable.Name), row);
                                }
                                else if (items != null)
                                {
                                    foreach (DocumentItem item in items)
                                        processor.OnPostDocItem(docType, item);
                                }
                            }
                        }
                    }
                    if (processor != null)
                        processor.OnPostExport(docType, doc);
                    // Reached only when every section was written without an exception;
                    // FinishExportFile then moves the temporary file into place.
                    written = true;
                }
            }
            finally
            {
                // The exchanger is closed before the move because the temporary file must be
                // released first.
                DisposeExchanger();
                FinishExportFile(filenameTemp, newFilename, written);
            }
        }

        /// <summary>
        /// Exports any object using a template chosen by SelectAndLoadTemplate from files named
        /// "&lt;TypeName&gt;*&lt;ext&gt;". The object is bound in the session both as "Document"
        /// and under its type name. Since a template is always loaded here, field names are written
        /// only when WriteOutputSectionFields is true, and a header appears by default only for
        /// multi-section templates. Failures are logged with obj.ToString() and rethrown after
        /// cleanup.
        /// </summary>
        public virtual void ExportObject(object obj, string fileName)
        {
            if (obj == null) return;
            string filenameTemp = "";
            string newFilename = "";
            bool written = false;
            try
            {
                bool TemplateFoundAndLoaded = false;

                // Поиск файла шаблона
                DocumentTemplateInfo docTemplate = SelectAndLoadTemplate(obj, "");

                // SelectAndLoadTemplate returns null when several files exist and none is
                // selected, or when the only file fails to load.
                if (docTemplate == null)
                    throw new Exception(string.Format("Ни один шаблон '{0}*{1}' не подходит для объекта.", obj.GetType().Name, this.GetExtension()));
                TemplateFoundAndLoaded = true;
                string objName = obj.GetType().Name;
                // Missing names fall back to the type name plus the current time to the minute.
                if (string.IsNullOrEmpty(fileName))
                    fileName = string.Format("{0} {1}", objName, DateTime.Now.ToString("dd.MM.yyyy HH.mm"));
                char[] invalids = Path.GetInvalidFileNameChars();
                foreach (char curInvalidChar in invalids)
                {
                    fileName = fileName.Replace(curInvalidChar, '.');
                }

                filenameTemp = Path.Combine(this.downloadFolder, fileName + ".obtmp");
                newFilename = Path.Combine(this.downloadFolder, fileName + this.GetExtension());

                Session.ActiveSession.SetVariableValue("Document", obj);
                Session.ActiveSession.SetVariableValue(objName, obj);

                if (InitWriter(filenameTemp))
                {
                    foreach (DocumentTemplateSectionInfo section in docTemplate.Sections)
                    {
                        IList items = null;
                        List<object> values = new List<object>();

                        // A section named as a document or as the object's type writes the object
                        // itself as one row.
                        if (ExchangeHelper.IsDocumentName(section.Name) || section.Name == objName)
                        {
                            values.Add(obj);
                        }
                        else if (section.Name == "FileName")
                        {
                            string sectionFileName = GetFileNameForDoc(obj, section);

                            if (!string.IsNullOrEmpty(sectionFileName))
                            {
                                sectionFileName = GetDocName(sectionFileName);
                                // Unlike ExportDocument, the converter's extension is always
                                // appended here, even when the evaluated name already has one.
                                newFilename = Path.Combine(this.downloadFolder, sectionFileName + this.GetExtension());
                            }
                        }
                        else
                        {

                            // Example: an object of type Order with section "Lines" evaluates
                            // "Order.Lines"; a result that is not an IList writes nothing.
                            items = Session.ActiveSession.FindTemplateValue(string.Format("{0}.{1}", objName, section.Name), true) as IList;

                            if (items != null)
                            {
                                foreach (object item in items)
                                {
                                    values.Add(item);
                                }

                            }
                        }

                        if (values.Count > 0)
                        {

                            bool writeFields = this.WriteOutputSectionFields.HasValue ? this.WriteOutputSectionFields.Value : !TemplateFoundAndLoaded;
                            if (this.writeOutputSectionHeaders.HasValue)
                                WriteSectionHeader(section, this.writeOutputSectionHeaders.Value, writeFields);
                            else
                                if (!TemplateFoundAndLoaded)
                                WriteSectionHeader(section, true, writeFields);
                            else
                                WriteSectionHeader(section, docTemplate.Sections.Count > 1, writeFields);

                            IterateWriting(section, values);
                        }
                    }
                    written = true;
                }
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Ошибка конвертации объекта '{0}'", obj.ToString()), ex);
                throw;
            }
            finally
            {
                DisposeExchanger();
                FinishExportFile(filenameTemp, newFilename, written);
            }
        }


        /// <summary>
        /// The default search pattern is "&lt;TypeName&gt;*&lt;ext&gt;", so for type Order and
        /// ".csv" both "Order.csv" and "Order_big.csv" match. No match throws, and a single match
        /// is loaded without further checks. With several, files are tried in the order
        /// Directory.GetFiles returns them. A template with no "SelectTemplate" section wins at
        /// once. Otherwise its first item is evaluated with "Item" set to the object, and only a
        /// true bool selects the template.
        /// </summary>
        protected DocumentTemplateInfo SelectAndLoadTemplate(object obj, string templateFilename = "")
        {
            if (string.IsNullOrEmpty(templateFilename))
                templateFilename = obj.GetType().Name + "*" + this.GetExtension();

            string[] files = Directory.GetFiles(this.DownloadTemplatesFolder, templateFilename);
            if (files == null || files.Length == 0)
                throw new Exception(string.Format("Шаблон '{0}' отсутствует!", templateFilename));

            if (files.Length == 1)
                return LoadDocTemplate(files[0]);

            // A separate Session is used for selection, so the active session's "Item" is
            // untouched.
            Session session = new Session();
            foreach (string filename in files)
            {
                DocumentTemplateInfo docTemplate = LoadDocTemplate(filename);
                if (docTemplate != null)
                {
                    DocumentTemplateSectionInfo section = docTemplate.Sections["SelectTemplate"];
                    if (section == null || section.Items.Count == 0)
                        return docTemplate;
                    DocumentTemplateItemInfo item = section.Items[0];

                    session.SetWithoutEvent("Item", obj);
                    try
                    {
                        object ret = session.FindTemplateValue(item.OriginalNameValue, true);
                        // A null result is logged and treated like false, and the next file is
                        // tried.
                        if (ret == null)
                            Log.Write(string.Format("Выражение {0} возвращает null. Ожидается true или false.", item.OriginalNameValue));
                        if (ret is bool && (bool)ret)
                            return docTemplate;
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Выбор шаблона для загрузки", ex);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Evaluates only the section's first item, in the same two ways IterateWriting uses for a
        /// cell. Returns null when there are no items, and also when evaluation fails or the result
        /// is not a string, because the cast exception is caught and logged.
        /// </summary>
        public static string GetFileNameForDoc(object doc, DocumentTemplateSectionInfo section)
        {
            string retFileName = null;
            if (section.Items.Count == 0)
                return null;
            DocumentTemplateItemInfo item = section.Items[0];

            try
            {
                Session.ActiveSession.SetWithoutEvent("Item", doc);
                object ret = null;
                if (item.OriginalNameValue.IndexOf('{') >= 0)
                {
                    ret = Session.ActiveSession.ProcessTemplate(item.OriginalNameValue);
                }
                else
                {
                    string name = item.Name;
                    if (!name.StartsWith("Item."))
                        name = "Item." + name;
                    ret = Session.ActiveSession.FindTemplateValue(name, true);
                }
                return (string)ret;
            }
            catch (Exception ex)
            {
                Log.Write("GetFileNameForDoc ", ex);
            }
            return retFileName;
        }

        /// <summary>Записанный до конца файл выгрузки переносится под своё имя, недописанный удаляется.</summary>
        private static void FinishExportFile(string filenameTemp, string newFilename, bool written)
        {
            // Example: an exception halfway through writing leaves written false, so the partial
            // temporary file is deleted.
            if (written)
                MoveFile(filenameTemp, newFilename);
            else if (File.Exists(filenameTemp))
                File.Delete(filenameTemp);
        }

        /// <summary>
        /// Does nothing when the source is missing. An existing destination is deleted first
        /// because File.Move does not overwrite. Failures are only logged, so the caller does not
        /// learn of them.
        /// </summary>
        public static void MoveFile(string sourceFileName, string destFileName)
        {
            if (!File.Exists(sourceFileName))
                return;
            try
            {
                if (File.Exists(destFileName))
                {
                    File.Delete(destFileName);
                }
                File.Move(sourceFileName, destFileName);
            }
            catch (Exception ex)
            {
                Log.Write("MoveFile ", ex);
            }
        }

        /// <summary>
        /// Closes the current exchanger and clears the field, so further calls do nothing until the
        /// next Init.
        /// </summary>
        protected virtual void DisposeExchanger()
        {
            if (mainExchanger != null)
            {
                mainExchanger.CloseExchange();
                mainExchanger = null;
            }
        }

        /// <summary>
        /// Returns false when no exchanger is open.
        /// </summary>
        protected virtual bool ResetExchanger()
        {
            if (mainExchanger != null)
                return mainExchanger.ResetExchange();
            return false;
        }

        /// <summary>
        /// The base never reports an end, so every reading loop here relies on a subclass override
        /// to stop.
        /// </summary>
        protected virtual bool EndOfSource
        {
            get { return false; }
        }

        /// <summary>
        /// A row is rejected when it is null or empty, when all values are null, or when its first
        /// value is a string starting with '#', the section-line marker. Example: [null, "x"]
        /// passes, while ["#Document", "x"] fails.
        /// </summary>
        protected virtual bool IsReadedValid(IList values)
        {
            bool valid = true;
            if (values == null || values.Count == 0)
            {
                valid = false;
            }
            else
            {
                bool allNull = true;
                foreach (object value in values)
                {
                    if (value != null)
                    {
                        allNull = false;
                        break;
                    }
                }
                if (allNull)
                    valid = false;
                if (valid)
                {
                    string first = values[0] as string;
                    if (!string.IsNullOrEmpty(first) && first.StartsWith("#"))
                        valid = false;
                }
            }
            return valid;
        }

        #endregion

        #region Upload / Download

        /// <summary>
        /// Empty hooks around a batch of document downloads, for subclasses to override.
        /// </summary>
        public virtual void BeginConvertDocumentsDownload()
        {
        }

        public virtual void EndConvertDocumentsDownload()
        {
        }

        /// <summary>
        /// The target is the DirName subfolder of the source's folder. In good/bad mode, a source
        /// already inside a folder named Temp, in any case, is sent to a sibling of Temp instead;
        /// "up\Temp\a.csv" gives "up\Good\a.csv". The folder is created if needed and any existing
        /// target file is deleted.
        /// </summary>
        private string getNewFileName(string sourceFilePath, string DirName, bool ForGoodBad = false)
        {
            string sourceFolder = Path.GetDirectoryName(sourceFilePath);
            string newFolder = Path.Combine(sourceFolder, DirName);
            if (ForGoodBad)
            {
                DirectoryInfo sourceFolderInfo = new DirectoryInfo(sourceFolder);
                if (sourceFolderInfo.Name.ToUpper() == "TEMP")
                {
                    newFolder = Path.Combine(sourceFolderInfo.Parent.FullName, DirName);
                }
            }
            if (!Directory.Exists(newFolder))
                Directory.CreateDirectory(newFolder);
            string newFilename = Path.Combine(newFolder, Path.GetFileName(sourceFilePath));
            if (File.Exists(newFilename))
                File.Delete(newFilename);
            return newFilename;
        }

        /// <summary>
        /// Moves, or copies with overwrite, the source into Good or Bad. Errors are logged; only a
        /// failure for a good file is rethrown, and as "throw ex".
        /// </summary>
        public void MoveIsGoodBad(bool IsGood, string sourceFilePath, bool move = true)
        {
            if (!IsGoodBad) return;
            try
            {
                string newFilename = getNewFileName(sourceFilePath, IsGood ? "Good" : "Bad", true);
                if (move)
                    File.Move(sourceFilePath, newFilename);
                else
                    File.Copy(sourceFilePath, newFilename, true);
            }
            catch (Exception ex)
            {
                Log.Write("MoveIsGoodBad ", ex);
                if (IsGood)  //Если не смогли подготовить файл для коннектора, тогда выбрасываем исключение
                    throw ex;
            }
        }

        /// <summary>
        /// Moves the file into a Temp subfolder and updates the caller's path. On failure it
        /// returns false and leaves the path unchanged. The Temp check in getNewFileName lets a
        /// file moved here be sent to Good or Bad beside Temp later.
        /// </summary>
        public bool MoveToTemp(ref string sourceFilePath)
        {
            try
            {
                if (!IsGoodBad) return true;
                string newFilename = getNewFileName(sourceFilePath, "Temp", false);
                File.Move(sourceFilePath, newFilename);
                sourceFilePath = newFilename;
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("MoveToTemp ", ex);
                return false;
            }
        }

        #region Table

        /// <summary>
        /// File-only overload, passing no reader.
        /// </summary>
        public void ImportTableAndUpload(string tableFilename, DocumentTableInfo tableInfo)
        {
            ImportTableAndUpload(tableFilename, tableInfo, null);
        }

        /// <summary>
        /// Returns early when there is no reader and the file is missing. Sets uploadTableInfo and
        /// uploadTableProcessor, which the provider event handlers read during the upload, and
        /// clears them in finally, so one instance can run only one table import at a time. The
        /// processor comes from the cache or from
        /// "&lt;UploadTemplatesFolder&gt;\&lt;TableName&gt;.cs".
        /// </summary>
        public void ImportTableAndUpload(string tableFilename, DocumentTableInfo tableInfo, TextReader reader)
        {
            try
            {
                if (reader == null && !File.Exists(tableFilename)) return;
                this.uploadTableInfo = tableInfo;
                if (!TableProcessors.TryGetValue(tableInfo.Name, out this.uploadTableProcessor))
                {
                    string templateFilename = Path.Combine(this.UploadTemplatesFolder, tableInfo.Name + ".cs");
                    this.uploadTableProcessor = GetTableProcessor(templateFilename);
                    this.TableProcessors.Add(tableInfo.Name, this.uploadTableProcessor);
                }
                this.ImportTableForUpload(tableFilename, reader);
            }
            finally
            {
                this.uploadTableProcessor = null;
                this.uploadTableInfo = null;
            }
            return;
        }

        /// <summary>
        /// Valid only for the duration of one ImportTableAndUpload call; the connector_ handlers
        /// read them.
        /// </summary>
        ITableProcessor uploadTableProcessor;
        DocumentTableInfo uploadTableInfo;

        /// <summary>
        /// The handlers are attached for the whole upload. Removing them in finally with new
        /// delegate instances works because delegates with the same target and method compare
        /// equal.
        /// </summary>
        private void ImportTableForUpload(string tableFilename, TextReader reader)
        {
            bool HasUploaded = false;
            int totRowCount = 0;
            uint schemaColumnsCt = 0;
            string[] schema = null;
            IList row = null;

            bool IsInit = false;
            try
            {
                storageAccessProvider.UploadingTableBegining += new EventHandler<TableExchangeEventArgs>(connector_UploadingTableBegining);
                storageAccessProvider.UploadingTableRowAdded += new EventHandler<TableExchangeEventArgs>(connector_UploadingTableRowAdded);
                storageAccessProvider.UploadingTableRowAdding += new EventHandler<TableExchangeEventArgs>(connector_UploadingTableRowAdding);
                storageAccessProvider.UploadingTableEnding += new EventHandler<TableExchangeEventArgs>(connector_UploadingTableEnding);

                // The template is the file in the upload templates folder with the source's file
                // name; for "Stock.csv" it is templates\Stock.csv, whose first valid row lists the
                // field names.
                string templateName = Path.Combine(this.UploadTemplatesFolder, Path.GetFileName(tableFilename));
                List<string> templates = LoadTemplateForTable(templateName);

                if (reader == null)
                    IsInit = InitReader(tableFilename);
                else
                    IsInit = InitReader(reader);

                // The template list, or null, is what ReadNextRowForTable receives as the schema
                // until the first valid row fixes the real one.
                schema = templates != null ? templates.ToArray() : null;

                if (IsInit)
                {

                    while (!EndOfSource)
                    {
                        #region Read Row (GeneralReadNextRow)
                        row = ReadNextRowForTable(this.uploadTableInfo, schema);
                        #endregion

                        if (IsReadedValid(row))
                        {
                            if (totRowCount == 0)
                            {
                                // Without a template the first row is the header and is used as
                                // the schema. With a template it is data, unless
                                // NotReadFirstString is set.
                                bool skipFirstRow = NotReadFirstString || templates == null;
                                // Header values are passed only when there is no template, so a
                                // template always takes precedence over the file's first row.
                                schema = CheckAndReturnTableSchema(templates, templates != null ? null : row);
                                schemaColumnsCt = (uint)schema.Length;

                                #region BeginUploadTableArr
                                storageAccessProvider.BeginUploadTableArr(schema, this.uploadTableInfo.Name, true);
                                #endregion
                                HasUploaded = true;
                                if (skipFirstRow)
                                {
                                    totRowCount++;
                                    continue;
                                }
                            }
                            if (!HasUploaded)
                            {
                                return;
                            }
                            // Rows longer than the schema are cut; with 3 schema columns a row of
                            // 5 values keeps its first 3. Shorter rows are passed as they are.
                            if (row.Count > schemaColumnsCt)
                            {
                                List<Object> trimmedRow = new List<object>((int)schemaColumnsCt);
                                for (int i = 0; i < schemaColumnsCt; i++)
                                    trimmedRow.Add(row[i]);
                                row = trimmedRow;
                            }
                            storageAccessProvider.AddRowToUploadTableArr(ConvertValues(row));
                            // Progress is reported at 10000, 20000 and so on; the count includes a
                            // skipped header row.
                            if (totRowCount % 10000 == 0 && totRowCount != 0)
                                this.OnProgress(1, string.Format("Обработано {0} строк исходного файла", totRowCount), false);
                            totRowCount++;
                        }
                    }
                }
            }
            finally
            {
                // The reader is closed first. EndUploadTableArr runs only if the upload began, and
                // before the handlers are removed, so its events still reach the table processor.
                DisposeExchanger();
                if (HasUploaded)
                {
                    storageAccessProvider.EndUploadTableArr();
                }
                storageAccessProvider.UploadingTableBegining -= new EventHandler<TableExchangeEventArgs>(connector_UploadingTableBegining);
                storageAccessProvider.UploadingTableRowAdded -= new EventHandler<TableExchangeEventArgs>(connector_UploadingTableRowAdded);
                storageAccessProvider.UploadingTableRowAdding -= new EventHandler<TableExchangeEventArgs>(connector_UploadingTableRowAdding);
                storageAccessProvider.UploadingTableEnding -= new EventHandler<TableExchangeEventArgs>(connector_UploadingTableEnding);
            }
        }

        /// <summary>
        /// The processor's OnPostTable may replace the whole row collection through ref. The result
        /// is written back and marked handled; a null collection leaves the event unhandled.
        /// </summary>
        void connector_UploadingTableEnding(object sender, TableExchangeEventArgs e)
        {
            if (this.uploadTableProcessor != null)
            {
                RowCollection rows = e.Rows;
                if (rows != null)
                {
                    this.uploadTableProcessor.OnPostTable(this.uploadTableInfo, ref rows);
                    e.Rows = rows;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// The processor supplies the Row object that the provider fills for the next line.
        /// </summary>
        void connector_UploadingTableRowAdding(object sender, TableExchangeEventArgs e)
        {
            if (this.uploadTableProcessor != null)
            {
                e.Row = this.uploadTableProcessor.OnPreTableRow(this.uploadTableInfo);
                e.Handled = true;
            }
        }

        /// <summary>
        /// The processor's return value becomes Handled, and it may swap the row through ref.
        /// Without a processor or a row the event is simply marked handled.
        /// </summary>
        void connector_UploadingTableRowAdded(object sender, TableExchangeEventArgs e)
        {
            if (this.uploadTableProcessor != null)
            {
                Row row = e.Row;
                if (row != null)
                {
                    e.Handled = uploadTableProcessor.OnPostTableRow(this.uploadTableInfo, ref row);
                    e.Row = row;
                    return;
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// The processor's OnPreTable supplies the initial rows of the table before upload starts.
        /// </summary>
        void connector_UploadingTableBegining(object sender, TableExchangeEventArgs e)
        {
            if (this.uploadTableProcessor != null)
            {
                e.Rows = this.uploadTableProcessor.OnPreTable(this.uploadTableInfo);
                e.Handled = true;
            }
        }

        #endregion

        #region Pallets
        /// <summary>
        /// Returns the first existing pallets file in the upload folder, or null.
        /// </summary>
        public string GetPalletsFileName()
        {
            string[] Keys = palletsBookName.Split(new char[] { '|' });
            string found = null;
            foreach (String name in Keys)
            {
                string sName = Path.Combine(this.uploadFolder, name + this.GetExtension());
                if (File.Exists(sName))
                {
                    found = sName;
                    break;
                }
            }
            return found;
        }
        #endregion

        #region Document Refs

        protected Alnotor.Warehouse.Environment GetEnvironment()
        {
            return this.storageAccessProvider.GetEnvironment();
        }

        /// <summary>
        /// A direct cast: a provider of another type throws InvalidCastException, and a null
        /// provider, as after Dispose, gives null.
        /// </summary>
        protected T CastExchangeProvider<T>() where T : class, IStorageAccessProvider
        {
            if (storageAccessProvider != null)
                return (T)storageAccessProvider;
            return null;
        }

        /// <summary>
        /// Null when the provider has no table infos or no table matches.
        /// </summary>
        protected DocumentTableInfo FindTableByName(string tableName)
        {
            DocumentTableInfoCollection tables = storageAccessProvider.GetTableInfos();
            if (tables != null)
                return tables.FindByName(tableName);
            return null;
        }

        protected ProductCollection GetProducts()
        {
            return storageAccessProvider.GetProducts();
        }

        /// <summary>
        /// Типы документо (read-only)
        /// </summary>
        /// <returns></returns>
        protected DocumentTypeCollection GetDocumentTypes()
        {
            return storageAccessProvider.GetDocumentTypes();
        }

        #endregion

        /// <summary>
        /// Filters are split on '|', such as "*.csv|*.txt", and the results are concatenated in
        /// filter order, so a file matching two filters appears twice.
        /// </summary>
        private static string[] GetFiles(string sourceFolder, string filters, SearchOption searchOption)
        {
            return filters.Split('|').SelectMany(filter => System.IO.Directory.GetFiles(sourceFolder, filter, searchOption)).ToArray();
        }

        /// <summary>
        /// Lower-cased paths of every configured table's file. GetTableFilename returns a path even
        /// for a file that does not exist, so each table contributes an entry.
        /// </summary>
        private HashSet<string> GetTablesFiles()
        {
            HashSet<string> set = new HashSet<string>();
            foreach (DocumentTableInfo info in this.GetEnvironment().Tables)
            {
                string tableFilename = GetTableFilename(info.Name);
                if (!string.IsNullOrEmpty(tableFilename))
                {
                    set.Add(tableFilename.ToLower());
                }
            }
            return set;
        }
        
        /// <summary>
        /// With a documentsFileName mask, matching files are filtered without an extension check,
        /// and no files gives an empty array. Otherwise all "*&lt;ext&gt;" files are filtered with
        /// an EndsWith check, which drops names the wildcard pattern can also match, such as longer
        /// extensions. FilterDocumentFileNames returns null when nothing remains, so callers must
        /// handle both null and empty.
        /// </summary>
        public string[] GetDocumentFilenames()
        {
            if (Configuration != null && !string.IsNullOrEmpty(Configuration.AppSettings["documentsFileName"]))
            {
                string filter = Configuration.AppSettings["documentsFileName"];
                string[] fileNames = GetFiles(this.uploadFolder, filter, SearchOption.TopDirectoryOnly);
                if (fileNames.Length == 0)
                    return new string[0];
                return FilterDocumentFileNames(fileNames, false);
            }
            else
            {
                string[] fileNames = Directory.GetFiles(this.uploadFolder, "*" + this.GetExtension());
                return FilterDocumentFileNames(fileNames, true);
            }
        }

        /// <summary>
        /// Drops the cells, pallets, products and users files and every table file by
        /// case-insensitive full-path comparison, leaving only document files. The null checks turn
        /// missing books into "", which never equals a real path; GetUsersFileName already returns
        /// "".
        /// </summary>
        private string[] FilterDocumentFileNames(string[] files, bool checkExtension = true)
        {
            List<string> retList = new List<string>();
            string cells = GetCellsFileName(uploadFolder);
            string pallets = GetPalletsFileName();
            string products = GetProductsFileName();
            if (cells == null)
                cells = "";
            if (pallets == null)
                pallets = "";
            if (products == null)
                products = "";
            cells = cells.ToLower();
            pallets = pallets.ToLower();
            products = products.ToLower();
            string user = GetUsersFileName().ToLower();
            HashSet<string> tableSet = GetTablesFiles();
            foreach (string filename in files)
            {
                if (checkExtension && !filename.EndsWith(this.GetExtension()))
                    continue;
                if (filename.ToLower() == cells) continue;
                if (filename.ToLower() == pallets) continue;
                if (filename.ToLower() == products) continue;
                if (filename.ToLower() == user) continue;
                if (tableSet.Contains(filename.ToLower())) continue;
                retList.Add(filename);
            }
            if (retList.Count > 0)
                return retList.ToArray();
            return null;
        }

        /// <summary>
        /// Looks in the upload folder; the overload below takes the folder as an argument.
        /// </summary>
        public string GetCellsFileName()
        {
            string[] Keys = cellsBookName.Split(new char[] { '|' });
            string found = null;
            foreach (String name in Keys)
            {
                string sName = UploadFilename(name);
                if (File.Exists(sName))
                {
                    found = sName;
                    break;
                }
            }
            return found;
        }

        public string GetCellsFileName(string strFolder)
        {
            string[] Keys = cellsBookName.Split(new char[] { '|' });
            string found = null;
            foreach (String name in Keys)
            {
                string sName = Path.Combine(strFolder, name + this.GetExtension());
                if (File.Exists(sName))
                {
                    found = sName;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// With a productsFileName mask, returns the first match in the upload folder, or "" when
        /// none exists. Without it, returns the first existing file among the product book names,
        /// or null.
        /// </summary>
        public string GetProductsFileName()
        {
            if (Configuration != null && !string.IsNullOrEmpty(Configuration.AppSettings["productsFileName"]))
            {
                string filter = Configuration.AppSettings["productsFileName"];
                string[] fileNames = Directory.GetFiles(this.uploadFolder, filter, SearchOption.TopDirectoryOnly);
                if (fileNames.Length == 0)
                    return "";
                return fileNames[0];
            }
            else
            {
                string[] Keys = productsBookName.Split(new char[] { '|' });
                string found = null;
                foreach (String name in Keys)
                {
                    string sName = UploadFilename(name);
                    if (File.Exists(sName))
                    {
                        found = sName;
                        break;
                    }
                }
                return found;
            }
        }

        /// <summary>
        /// Returns "" rather than null when no users file exists, so callers can lower-case the
        /// result directly.
        /// </summary>
        public string GetUsersFileName()
        {
            string[] Keys = usersBookName.Split(new char[] { '|' });
            string found = "";
            foreach(String name in Keys)
            {
                string sName = UploadFilename(name);
                if (File.Exists(sName))
                {
                    found = sName;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// A "&lt;TableName&gt;FileName" mask in AppSettings takes precedence when it matches a
        /// file. Otherwise the path is the upload folder plus the table name and extension, whether
        /// or not that file exists.
        /// </summary>
        public string GetTableFilename(string tableName)
        {
            if (Configuration != null && !string.IsNullOrEmpty(Configuration.AppSettings[tableName + "FileName"]))
            {
                string filter = Configuration.AppSettings[tableName + "FileName"];
                string[] fileNames = Directory.GetFiles(this.uploadFolder, filter, SearchOption.TopDirectoryOnly);
                if (fileNames.Length != 0)
                {
                    return fileNames[0];
                }
            }

            return UploadFilename(tableName);
        }

        #region Cells for Upload

        /// <summary>
        /// Like the table schema check, but template names are neither validated for emptiness nor
        /// stripped of braces. Every name, from headers or template, is passed through
        /// CellsColumnNames.TranslateObsoleteFieldName.
        /// </summary>
        private string[] CheckAndReturnCellsSchema(List<string> fieldNames, IList headers)
        {
            bool namesFromHeaders = false;
            if (fieldNames == null || fieldNames.Count == 0)
            {
                if (headers != null && headers.Count > 0)
                {
                    fieldNames = new List<string>();
                    foreach (string header in ConvertValues(headers))
                    {
                        string clearName = null;
                        if (String.IsNullOrEmpty(header))
                        {
                            clearName = "{empty}";
                        }
                        else
                            clearName = ExchangeHelper.TrimBracesAndQuotes(header);
                        fieldNames.Add(clearName);
                    }
                    namesFromHeaders = true;
                }
            }
            if (fieldNames != null)
            {
                if (!namesFromHeaders)
                {
                    if (headers != null && headers.Count > 0 && fieldNames.Count > headers.Count)
                        throw new Exception("Кол-во полей в файле меньше количества полей в шаблоне");
                }
                for (int i = 0; i < fieldNames.Count; i++)
                {
                    fieldNames[i] = CellsColumnNames.TranslateObsoleteFieldName(fieldNames[i]);
                }

                return fieldNames.ToArray();
            }
            else
                throw new Exception("Схема не может быть пустой.");
        }

        /// <summary>
        /// Copies the row into a new object array of the same length, and null into null.
        /// Subclasses may override it to convert cell values before upload.
        /// </summary>
        protected virtual object[] ConvertValues(IList values)
        {
            if (values != null)
            {
                object[] result = new object[values.Count];
                values.CopyTo(result, 0);
                return result;
            }
            return null;
        }

        /// <summary>
        /// Same flow as table import: the first valid row fixes the schema and starts
        /// BeginUploadCellsArr, and the header is skipped when there is no template or
        /// NotReadFirstString is set. Every later valid row is sent untruncated. EndUploadCellsArr
        /// runs in finally only when the upload began.
        /// </summary>
        public void ImportCellsAndUpload(string upSourceFilePath, bool overwriteExisting = true)
        {
            bool HasUploaded = false;
            try
            {
                if (string.IsNullOrEmpty(upSourceFilePath))
                    return;
                string templateName = Path.Combine(this.UploadTemplatesFolder, Path.GetFileName(upSourceFilePath));
                List<string> templates = LoadTemplateForCells(templateName);
                if (InitReader(upSourceFilePath))
                {
                    int rNo = 0;
                    string[] schema = null;
                    while (!EndOfSource)
                    {
                        int index;
                        IList row = GeneralReadNextRow(out index);
                        if (IsReadedValid(row))
                        {
                            if (rNo == 0)
                            {
                                bool skipFirstRow = this.NotReadFirstString || templates == null;
                                schema = CheckAndReturnCellsSchema(templates, (templates != null ? null : row));
                                storageAccessProvider.BeginUploadCellsArr(schema, overwriteExisting);
                                HasUploaded = true;
                                if (skipFirstRow || templates == null)
                                {
                                    rNo++;
                                    continue;
                                }
                            }
                            if (!HasUploaded)
                            {
                                return;
                            }
                            storageAccessProvider.AddCellToUploadArr(ConvertValues(row));
                            rNo++;
                        }
                    }
                }
            }
            finally
            {
                DisposeExchanger();
                if (HasUploaded)
                {
                    storageAccessProvider.EndUploadCellsArr();
                }
            }
        }

        #endregion

        #region Product Upload

        /// <summary>
        /// Like the cells check, but names are translated with ProductColumnNames. User import also
        /// uses it.
        /// </summary>
        private string[] CheckAndReturnProductsSchema(List<string> fieldNames, IList headers)
        {
            bool namesFromHeaders = false;
            if (fieldNames == null || fieldNames.Count == 0)
            {
                if (headers != null && headers.Count > 0)
                {
                    fieldNames = new List<string>();
                    foreach (string header in ConvertValues(headers))
                    {
                        string clearName = null;
                        if (String.IsNullOrEmpty(header))
                        {
                            clearName = "{empty}";
                        }
                        else
                            clearName = ExchangeHelper.TrimBracesAndQuotes(header);
                        fieldNames.Add(clearName);
                    }
                    namesFromHeaders = true;
                }
            }
            if (fieldNames != null)
            {
                if (!namesFromHeaders)
                {
                    if (headers != null && headers.Count > 0 && fieldNames.Count > headers.Count)
                        throw new Exception("Кол-во полей в файле меньше количества полей в шаблоне");
                }
                for (int i = 0; i < fieldNames.Count; i++)
                {
                    fieldNames[i] = ProductColumnNames.TranslateObsoleteFieldName(fieldNames[i]);
                }

                return fieldNames.ToArray();
            }
            else
                throw new Exception("Схема не может быть пустой.");
        }

        /// <summary>
        /// Лоад шаблона
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        protected virtual List<string> LoadTemplateForTable(string filename)
        {
            // The three template loaders share GeneralLoadTemplate. Product and user imports use
            // the row index reported for the template row as a count of leading source rows to
            // skip.
            int index = 0;
            return GeneralLoadTemplate(filename, out index);
        }

        protected virtual List<string> LoadTemplateForCells(string filename)
        {
            int index = 0;
            return GeneralLoadTemplate(filename, out index);
        }

        protected virtual List<string> LoadTemplateForProducts(string filename, out int rowIndex)
        {
            return GeneralLoadTemplate(filename, out rowIndex);
        }

        /// <summary>
        /// The base ignores both readNull and separator and always reads with readNull true.
        /// </summary>
        protected virtual IList GeneralReadNextRowSelectSeparator(out int rowIndex, bool readNull = true, char separator = ';')
        {
            return GeneralReadNextRow(out rowIndex, true);
        }

        /// <summary>
        /// Returns the first non-null row of the template file, formatted by ReadAndFormatTemplate.
        /// It returns null for an empty or missing path, a failed open or an empty file. A
        /// replacement character raises NotSupportedException, which is rethrown, while other
        /// errors are logged and give null. The exchanger is closed in finally, so callers must
        /// load the template before opening the source, since both use mainExchanger.
        /// </summary>
        private List<string> GeneralLoadTemplate(string filename, out int rowIndex)
        {
            rowIndex = 0;
            try
            {
                if (string.IsNullOrEmpty(filename)) return null;
                if (!File.Exists(filename)) return null;
                if (!InitReader(filename))
                    return null;
                while (!EndOfSource)
                {
                    IList row = GeneralReadNextRowSelectSeparator(out rowIndex, separator: ';');
                    if (row != null)
                    {
                        List<string> ret = ReadAndFormatTemplate(ConvertValues(row));
                        if (!CheckEncoding(ret))
                        {
                            Log.Write("ConverterBase::GeneralLoadTemplate неверная кодировка");
                            throw new NotSupportedException("Неверная кодировка шаблона");
                        }
                        return ret;
                    }
                }

            }
            catch (NotSupportedException) { throw; }
            catch (Exception ex)
            {
                Log.Write("ConverterBase::GeneralLoadTemplate failed", ex);
            }
            finally
            {
                DisposeExchanger();
            }

            return null;
        }

        public void ImportProductsAndUpload(string upSourceFilePath, bool overwriteExisting = true)
        {
            ImportProductsAndUpload(upSourceFilePath, overwriteExisting, null);
        }

        /// <summary>
        /// Explicit templateFields take precedence over a template file. Rows before startRowNe are
        /// read and discarded, empty or invalid rows are counted as errors, and the first valid row
        /// fixes the schema and starts BeginUploadProductsArr. An exception after the upload began
        /// calls ResetUploadProductsArr instead of End and is rethrown.
        /// </summary>
        public void ImportProductsAndUpload(string upSourceFilePath, bool overwriteExisting = true, List<string> templateFields = null)
        {
            bool HasUploaded = false;
            try
            {
                if (string.IsNullOrEmpty(upSourceFilePath))
                    return;
                string templateName = null;
                // A source name with invalid path characters leaves templateName null, which makes
                // the template loader return null.
                try
                {
                    templateName = Path.Combine(this.UploadTemplatesFolder, Path.GetFileName(upSourceFilePath));
                }
                catch { }

                int startRowNe = 0;
                List<string> templates = null;
                if (templateFields != null && templateFields.Count > 0)
                {
                    templates = templateFields;
                }
                else
                {
                    templates = LoadTemplateForProducts(templateName, out startRowNe);
                }
                // A negative template row index is treated as no rows to skip.
                if (startRowNe < 0)
                    startRowNe = 0;

                bool InitSuccessful = InitReader(upSourceFilePath, startRowNe);
                string[] schema = null;

                int errorsCt = 0, rowNe = 0;
                int errorRowNe = -1, readRowNe = -1;
                if (InitSuccessful)
                {
                    readRowNe++;
                    int readRow = 0;
                    while (!EndOfSource)
                    {
                        #region Read Row
                        int index;
                        if (readRow < startRowNe)
                        {
                            GeneralReadNextRow(out index);
                            readRow++;
                        }
                        else
                        #endregion
                        {
                            IList row = GeneralReadNextRow(out index);

                            if (row == null || row.Count == 0)
                            {
                                errorsCt++;
                                errorRowNe = readRowNe;
                            }
                            else if (!IsReadedValid(row))
                            {
                                errorsCt++;
                                errorRowNe = readRowNe;
                            }
                            else
                            {
                                if (rowNe == 0)
                                {
                                    bool skipFirstRow = this.NotReadFirstString || templates == null;
                                    // Header values are used as the schema only when there is no
                                    // template, as in the other imports.
                                    schema = CheckAndReturnProductsSchema(templates, (templates != null ? null : row));
                                    storageAccessProvider.BeginUploadProductsArr(schema, true,
                                                overwriteExisting, this.CreateProductsNameLookup, true);
                                    HasUploaded = true;
                                    if (skipFirstRow)
                                    {
                                        rowNe++;
                                        continue;
                                    }
                                }
                                if (!HasUploaded)
                                {
                                    break;
                                }

                                // Избавляемся от последней пустой колонки (DESKTOP-21619)
                                while (row.Count > schema.Length && string.IsNullOrEmpty(row[row.Count - 1] as string))
                                    row.RemoveAt(row.Count - 1);

                                // The loop above removes only empty trailing cells beyond the
                                // schema; non-empty extra cells are still sent.
                                storageAccessProvider.AddProductToUploadArr(ConvertValues(row));
                                // Progress fires at every 10000th counted row; rowNe includes a
                                // skipped header row.
                                if (rowNe % 10000 == 0 && rowNe != 0)
                                    this.OnProgress(1, string.Format("Обработано {0} строк исходного файла", rowNe), false);
                                rowNe++;
                            }
                        }
                    }
                }
                if (HasUploaded)
                {
                    this.OnProgress(1, string.Format("Файл обработан ({0} строк), началось завершение выгрузки", rowNe), false);
                    storageAccessProvider.EndUploadProductsArr();
                }
                // readRowNe is 0 after the reader opens and every failed row sets errorRowNe to
                // it, so when any row failed one is subtracted from the count: 3 failed rows are
                // reported as 2.
                if (errorRowNe == readRowNe)
                    errorsCt--;
                if (errorsCt > 0)
                {
                    this.OnProgress(1, string.Format("Не обработано {0} строк исходного файла", errorsCt), true);
                }
            }
            catch
            {
                if (HasUploaded)
                {
                    storageAccessProvider.ResetUploadProductsArr();
                }
                throw;
            }
            finally
            {
                DisposeExchanger();
            }
        }

        #endregion

        #region User Upload

        /// <summary>
        /// Reuses the product template loader and the product schema translation. Each valid row
        /// fills a new User through FillObjectByTemplates, with the schema names as assignment
        /// expressions. All users are collected and passed to SetUsers once after the loop. An
        /// exception in any row leaves SetUsers uncalled.
        /// </summary>
        public void ImportUsersAndUpload(string upSourceFilePath, bool overwriteAllExisting = true)
        {
            bool HasUploaded = false;
            WarehouseCollection warehouses = null;
            try
            {
                if (string.IsNullOrEmpty(upSourceFilePath))
                    return;

                string templateName = Path.Combine(this.UploadTemplatesFolder, Path.GetFileName(upSourceFilePath));
                int startRowNe = 0;
                List<string> templates = LoadTemplateForProducts(templateName, out startRowNe);
                if (startRowNe < 0)
                    startRowNe = 0;

                // Unlike product import, the reader opens at row 0; the leading rows are skipped
                // only by the loop below.
                bool InitSuccessful = InitReader(upSourceFilePath);
                string[] schema = null;



                UserCollection UploadedItems = new UserCollection();
                if (InitSuccessful)
                {
                    uint rowNe = 0;
                    int readRow = 0;
                    while (!EndOfSource)
                    {
                        #region Read Row
                        int index;
                        if (readRow < startRowNe)
                        {
                            GeneralReadNextRow(out index);
                            readRow++;
                        }
                        else
                        #endregion
                        {
                            IList row = GeneralReadNextRow(out index);
                            if (IsReadedValid(row))
                            {
                                if (rowNe == 0)
                                {
                                    bool skipFirstRow = this.NotReadFirstString || templates == null;
                                    schema = CheckAndReturnProductsSchema(templates, (templates != null ? null : row));
                                    HasUploaded = true;

                                    if (skipFirstRow)
                                    {
                                        rowNe++;
                                        continue;
                                    }
                                }
                                if (!HasUploaded)
                                {
                                    break;
                                }

                                User user = new User();
                                try
                                {
                                    FillObjectByTemplates(user, schema, row);
                                }
                                catch (Exception ex)
                                {
                                    // The reported row number counts from the first valid row, a
                                    // skipped header included.
                                    throw new Exception(String.Format("При конвертации пользователей возникла ошибка в строке '{0}'", rowNe), ex);
                                }
                                // Encrypt runs before the Id and Name defaults below are filled
                                // in.
                                user.Encrypt();

                                // A user without warehouses gets every configured warehouse; the
                                // list is fetched once and reused for later rows.
                                if (string.IsNullOrEmpty(user.WarehouseIdsString))
                                {
                                    if (warehouses == null)
                                        warehouses = storageAccessProvider.GetWarehouses();
                                    if (warehouses != null)
                                    {
                                        foreach (Alnotor.Warehouse.Warehouse warehouse in warehouses)
                                        {
                                            user.WarehouseIds.Add(warehouse.Id);
                                        }
                                    }
                                }

                                // Id falls back to Name and then to a new GUID; Name falls back to
                                // the resulting Id.
                                if (string.IsNullOrEmpty(user.Id))
                                    user.Id = user.Name;
                                if (string.IsNullOrEmpty(user.Id))
                                    user.Id = Guid.NewGuid().ToString();
                                if (string.IsNullOrEmpty(user.Name))
                                    user.Name = user.Id;

                                UploadedItems.Add(user);
                                // Избавляемся от последней пустой колонки (DESKTOP-21619)
                                if (row.Count - 1 == schema.Length && string.IsNullOrEmpty(row[row.Count - 1] as string))
                                    row.RemoveAt(row.Count - 1);

                                rowNe++;
                            }
                        }
                    }
                    storageAccessProvider.SetUsers(UploadedItems, overwriteAllExisting);
                }
            }
            finally
            {
                DisposeExchanger();
            }

        }

        /// <summary>
        /// Same assignment mechanics as IterateSetExpandableValues, driven by a string list instead
        /// of template items. "Item" is set once for the whole row, and values beyond the template
        /// are ignored.
        /// </summary>
        private void FillObjectByTemplates(object obj, string[] templates, IList values)
        {
            Session.ActiveSession.SetWithoutEvent("Item", obj);
            int i = 0;
            foreach (string strTemplate in templates)
            {
                if (values.Count <= i)
                    break;
                try
                {
                    object val = values[i];
                    if (val == null || val.ToString() == "")
                        continue;
                    String itxValue = strTemplate.TrimStart(new char[] { ' ', '{' }).TrimEnd(new char[] { ' ', '}' });
                    if (!itxValue.StartsWith("Item."))
                        itxValue = "Item." + itxValue;
                    if (!itxValue.Contains("="))
                        itxValue += " = value";
                    Session.ActiveSession.SetWithoutEvent("value", val);
                    Session.ActiveSession.FindTemplateValue(itxValue, true);
                }
                catch (Exception ex) { Log.Write("ConverterBase::IterateSetExpandableValues: SetField failed", ex); }
                finally { i++; }
            }
        }

        #endregion

        #region Upload Pallets
        /// <summary>
        /// Collects one Pallet per valid row with a non-blank "Barcode" value and sends them with
        /// SetPallets from finally once a schema was established. Pallets read before an exception
        /// are still sent.
        /// </summary>
        public void ImportPalletsAndUpload(string sourceFilePath)
        {
            bool HasUploaded = false;
            PalletCollection uploadPallets = new PalletCollection();
            try
            {
                if (string.IsNullOrEmpty(sourceFilePath))
                    return;
                string templateName = Path.Combine(this.UploadTemplatesFolder, Path.GetFileName(sourceFilePath));
                List<string> templates = LoadTemplateForCells(templateName);
                if (InitReader(sourceFilePath))
                {
                    int barcodeNe = -1;
                    bool checkSchema = true;
                    while (!EndOfSource)
                    {
                        #region Read Row
                        int index;
                        IList row = GeneralReadNextRow(out index);
                        #endregion

                        if (IsReadedValid(row))
                        {
                            if (checkSchema)
                            {
                                bool skipFirstRow = NotReadFirstString || templates == null;
                                string[] schema = CheckAndReturnCellsSchema(templates, (templates != null ? null : row));
                                HasUploaded = true;
                                if (templates == null)
                                    templates = new List<string>(schema);
                                // -1 when the schema has no "Barcode" column, and then no pallet
                                // is collected.
                                barcodeNe = Array.IndexOf(schema, "Barcode");
                                if (skipFirstRow || templates == null)
                                {
                                    checkSchema = false;
                                    continue;
                                }
                            }
                            if (barcodeNe >= 0 && row.Count > barcodeNe)
                            {
                                string barcode = ConvertValues(row)[barcodeNe] as string;
                                if (barcode != null)
                                {
                                    // Every space is removed, not just those at the ends: " 12 34"
                                    // becomes "1234".
                                    barcode = barcode.Replace(" ", "");
                                    if (!string.IsNullOrEmpty(barcode))
                                    {
                                        Pallet pallet = new Pallet();
                                        pallet.Barcode = barcode;
                                        uploadPallets.Add(pallet);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                DisposeExchanger();
                if (HasUploaded)
                {
                    storageAccessProvider.SetPallets(uploadPallets);
                }
            }
        }
        #endregion

        #region Document export/import

        public virtual void ConvertDocumentDownload(Document doc)
        { }

        /// <summary>
        /// Sets a session variable without raising change events; templates read it by name.
        /// </summary>
        public void SetSessionVariable(string name, object val)
        {
            Session.ActiveSession.SetWithoutEvent(name, val);
        }

        /// <summary>
        /// Goes through the virtual one-argument ImportDocument, which passes no document type.
        /// </summary>
        public void ImportDocumentAndUpload(string sourceName)
        {
            ImportDocument(sourceName);
        }

        /// <summary>
        /// Конвертация файла документа (реализуется в наследнике класса)
        /// </summary>
        /// <param name="file"></param>
        /// <param name="docType"></param>
        /// <returns></returns>
        protected virtual Document ConvertDocumentForUpload(string file, DocumentType docType, IDocumentImportProcessor extProcessor)
        {
            // The base returns null, so ImportDocument falls back to reading the file through
            // ReadSourceDocument.
            return null;
        }

        /// <summary>
        /// Turns a file mask into an anchored, case-insensitive regex: '.' is literal, '*' matches
        /// any run and '?' one character. "Order*.csv" matches "order_12.CSV" but not
        /// "Order.csv.bak".
        /// </summary>
        private static bool FitsMask(string fileName, string fileMask)
        {
            Regex mask = new Regex(
              '^' + fileMask.
                       Replace(".", "[.]").
                       Replace("*", ".*").
                       Replace("?", ".")
              + '$',
              RegexOptions.IgnoreCase);
            return mask.IsMatch(fileName);
        }

        /// <summary>
        /// Returns the type of the first configured mask that matches the file name, or null.
        /// </summary>
        private DocumentType GetDocumentTypeForTemplate(string fileName)
        {
            if (this.DocumentTypeTemplate == null)
            {
                LoadMapingTemplateDocumentType();
            }

            foreach (KeyValuePair<DocumentType, string> item in this.DocumentTypeTemplate)
            {
                if (FitsMask(fileName, item.Value))
                    return item.Key;
            }
            return null;
        }

        /// <summary>
        /// Example: key "DocAlias_Receipt" with value "in_*.csv" maps files such as "in_42.csv" to
        /// the type whose Name, Alias or Uni is "Receipt". Keys naming unknown types are skipped.
        /// </summary>
        private void LoadMapingTemplateDocumentType()
        {
            this.DocumentTypeTemplate = new List<KeyValuePair<DocumentType, string>>();

            AppSettingsSection appSettings = this.Configuration.AppSettings;

            foreach (String strDocKey in appSettings.Keys)
            {
                if (!string.IsNullOrEmpty(strDocKey) && strDocKey.StartsWith(documentTypePreffics, StringComparison.CurrentCultureIgnoreCase))
                {
                    string strDocumentType = strDocKey.Remove(0, documentTypePreffics.Length);

                    DocumentType docType = GetDocumentTypeForName(strDocumentType);

                    if (docType != null)
                    {
                        string strTemplate = appSettings[strDocKey];
                        this.DocumentTypeTemplate.Add(new KeyValuePair<DocumentType, string>(docType, strTemplate));
                    }
                }
            }
        }



        /// <summary>
        /// Compares case-insensitively with Name, Alias and Uni, and returns the first match in
        /// collection order.
        /// </summary>
        private DocumentType GetDocumentTypeForName(string docTypeName)
        {
            DocumentTypeCollection types = GetDocumentTypes();
            if (types != null)
            {
                foreach (DocumentType type in types)
                {
                    if (docTypeName.Equals(type.Name, StringComparison.CurrentCultureIgnoreCase)
                        || docTypeName.Equals(type.Alias, StringComparison.CurrentCultureIgnoreCase)
                        || docTypeName.Equals(type.Uni, StringComparison.CurrentCultureIgnoreCase)
                        )
                        return type;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches by substring of the lower-cased file name against the type Name, the Alias cut
        /// before any '&lt;' past its first character and trimmed, or Uni. The first type in
        /// collection order wins. With types "Order" and "OrderReturn" in that order, file
        /// "OrderReturn_5" resolves to "Order".
        /// </summary>
        private DocumentType GetDocumentTypeForFileName(string fileName)
        {
            DocumentTypeCollection types = GetDocumentTypes();
            if (types != null)
            {
                foreach (DocumentType type in types)
                {
                    string alias = type.Alias.ToLower();
                    int index = alias.IndexOf('<');
                    if (index > 0)
                    {
                        alias = alias.Remove(index);
                        alias = alias.Trim();
                    }
                    if ((fileName.ToLower().Contains(type.Name.ToLower()))
                        || (alias != "" && fileName.ToLower().Contains(alias))
                        || (fileName.ToLower().Contains(type.Uni.ToLower())))
                        return type;
                }
            }
            return null;
        }

        /// <summary>
        /// Tries &lt;TypeName&gt;&lt;ext&gt;, then "Документ"&lt;ext&gt;, then
        /// "Document"&lt;ext&gt; in the upload templates folder, using the source file's extension.
        /// If none exists and that extension differs from the converter's, the search repeats with
        /// the converter's extension. The returned path may not exist, in which case
        /// LoadDocTemplate gives null.
        /// </summary>
        private string FindUploadFormatFile(DocumentType docType, string ext)
        {
            string fileTemplateName = Path.Combine(UploadTemplatesFolder, docType.Name + ext);
            if (!File.Exists(fileTemplateName))
                fileTemplateName = Path.Combine(UploadTemplatesFolder, "Документ" + Path.GetExtension(ext));

            if (!File.Exists(fileTemplateName))
                fileTemplateName = Path.Combine(UploadTemplatesFolder, "Document" + Path.GetExtension(ext));

            if (!File.Exists(fileTemplateName) && !this.GetExtension().Equals(ext, StringComparison.CurrentCultureIgnoreCase))
                return FindUploadFormatFile(docType, this.GetExtension());

            return fileTemplateName;
        }


        /// <summary>
        /// Загрузка файла документа; тип документа определяется по имени файла.
        /// </summary>
        /// <param name="file"></param>
        protected virtual void ImportDocument(string file)
        {
            // The type is left to detection from the file name.
            this.ImportDocument(file, null);
        }

        /// <summary>
        /// Загрузка файла с документом на сервер
        /// </summary>
        /// <param name="file">Имя файла</param>
        /// <param name="documentType">Тип документа (если не определен - будет определен при импорте)</param>
        public virtual void ImportDocument(string file, DocumentType documentType)
        {
            // The literal name "external_data" passes this check without a file on disk.
            if (!File.Exists(file) && file != "external_data")
                return;

            try
            {
                string DocName = null;
                DocumentType docType = null;

                #region Get DocType

                // Detection tries name substrings first, then the configured masks on the full
                // file name, and throws when neither matches. When a type is passed in, DocName
                // stays null, so the name given to ImportDocFull and the fallback name below are
                // null.
                if (documentType == null)
                {
                    DocName = Path.GetFileNameWithoutExtension(file);
                    //Пытаемся определить тип документа
                    docType = GetDocumentTypeForFileName(DocName);

                    if (docType == null)
                        docType = GetDocumentTypeForTemplate(Path.GetFileName(file));

                    if (docType == null)
                        throw new Exception(string.Format("Не найден тип документа для файла '{0}'", DocName));
                }
                else
                    docType = documentType;


                string fileTemplateName = FindUploadFormatFile(docType, Path.GetExtension(file));
                DocumentTemplateInfo docTemplate = LoadDocTemplate(fileTemplateName);

                // For a converter whose extension is not ".csv", a missing or unreadable template
                // is replaced by an empty one; for ".csv" that case throws.
                if (docTemplate == null && this.GetExtension() != ".csv")
                    docTemplate = new DocumentTemplateInfo(Path.GetFileNameWithoutExtension(fileTemplateName));

                if (docTemplate == null)
                    throw new LoaodTemplateException(string.Format("Не удалось прочитать файл шаблона '{0}'", fileTemplateName));

                if (!CheckEncoding(docTemplate))
                    throw new LoaodTemplateException("Неверная кодировка файла шаблона документа");

                #endregion

                Document doc = null;

                // The importer is cached per type and loaded from
                // "<UploadTemplatesFolder>\<TypeName>.cs". OnPreImport returning false ends the
                // import with nothing uploaded.
                IDocumentImportProcessor processor = GetDocImporter(docType);
                if (processor != null)
                {
                    if (processor is IProcessorParams)
                    {
                        ((IProcessorParams)processor).ConvertFolder = this.uploadFolder;
                        ((IProcessorParams)processor).TemplatesFolder = this.UploadTemplatesFolder;
                        ((IProcessorParams)processor).FilePath = file;
                        ((IProcessorParams)processor).DocTemplate = docTemplate;
                    }
                    if (!processor.OnPreImport(this.storageAccessProvider, docType))
                        return;
                    if (processor.IsImportFullDocument)
                    {
                        doc = processor.ImportDocFull(docType, DocName, this.uploadFolder, this.UploadTemplatesFolder);
                    }
                }

                // Order of attempts: the importer's full-document import, then the subclass's
                // ConvertDocumentForUpload, then generic reading through the template.
                if (doc == null)
                    doc = ConvertDocumentForUpload(file, docType, processor);

                // Производим конвертацию, если не получили полностью готовый документ
                if (doc == null)
                {
                    doc = new Document();
                    doc.CreateDate = DateTime.Now;
                    doc.DocumentTypeName = docType.Name;
                    doc.Appointment = String.Empty;

                    // If the file cannot be opened, the blank document created above is still
                    // uploaded. OnPostImport is called only on this generic path.
                    if (InitReader(file))
                    {
                        ReadSourceDocument(docType, processor, docTemplate, ref doc);
                        if (processor != null)
                        {
                            processor.OnPostImport(docType, doc);
                        }
                    }
                }

                // Нет документа
                if (doc == null) return;

                doc.DocumentTypeName = docType.Name;

                // A missing warehouse is filled in only when exactly one exists. Any other count
                // throws, and only a null collection leaves it empty.
                if (String.IsNullOrEmpty(doc.WarehouseId))
                {
                    WarehouseCollection warehouses = storageAccessProvider.GetWarehouses();
                    if (warehouses != null)
                    {
                        if (warehouses.Count == 1)
                        {
                            doc.WarehouseId = warehouses[0].Id;
                        }
                        else
                        {
                            throw new Exception("В загружаемых данных отсутствует идентификатор склада " +
                                "при наличии нескольких складов в конфигурации. Требуется указать конкретный склад.");
                        }
                    }
                }


                if (String.IsNullOrEmpty(doc.Id))
                {
                    doc.Id = Guid.NewGuid().ToString();
                }

                // The file name without extension becomes the document name when the data gave
                // none.
                if (String.IsNullOrEmpty(doc.Name))
                {
                    doc.Name = DocName;
                }

                storageAccessProvider.UploadDocument(doc);

                return;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                DisposeExchanger();
            }
        }


        /// <summary>
        /// Cached per type name, with null results included; the exporter script is
        /// "&lt;DownloadTemplatesFolder&gt;\&lt;TypeName&gt;.cs".
        /// </summary>
        protected virtual IDocumentExportProcessor GetDocExporter(DocumentType docType)
        {
            IDocumentExportProcessor result = null;
            if (!this.DocumentExporters.TryGetValue(docType.Name, out result))
            {
                if (result == null)
                {
                    string strFileName = Path.Combine(this.DownloadTemplatesFolder, docType.Name + ".cs");
                    result = GetDocExporter(strFileName);
                }
                this.DocumentExporters.Add(docType.Name, result);
            }
            return result;
        }

        /// <summary>
        /// Cached per type name like the exporters, but loaded from the upload templates folder.
        /// </summary>
        protected IDocumentImportProcessor GetDocImporter(DocumentType docType)
        {
            IDocumentImportProcessor result = null;
            if (!this.DocumentImporters.TryGetValue(docType.Name, out result))
            {
                if (result == null)
                {
                    string strFileName = Path.Combine(this.UploadTemplatesFolder, docType.Name + ".cs");
                    result = GetDocImporter(strFileName);
                }
                this.DocumentImporters.Add(docType.Name, result);
            }
            return result;
        }

        #endregion

        /// <summary>
        /// The setting must equal an enum member name exactly, since Enum.IsDefined compares
        /// strings case-sensitively. Anything else, or a missing setting, gives error. The
        /// IncorrectRowBehavior property is not changed here.
        /// </summary>
        protected IncorrectRowBehaviorEnum GetIncorrectRowBehavior()
        {
            IncorrectRowBehaviorEnum result = IncorrectRowBehaviorEnum.error;
            if (Configuration != null && !string.IsNullOrEmpty(Configuration.AppSettings["incorrectRowBehavior"]))
            {
                try
                {
                    string temp = Configuration.AppSettings["incorrectRowBehavior"];
                    if (Enum.IsDefined(typeof(IncorrectRowBehaviorEnum), temp))
                        result = (IncorrectRowBehaviorEnum)Enum.Parse(typeof(IncorrectRowBehaviorEnum), temp);
                }
                catch (Exception ex)
                {
                    Log.Write("GetIncorrectRowBehavior()", ex);
                    return IncorrectRowBehaviorEnum.error;
                }
            }
            return result;
        }
        #endregion

        #region IDisposable

        /// <summary>
        /// Suppresses the finalizer because Dispose(true) has already dropped the references.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only drops the provider and clears the table processor cache; an open exchanger is not
        /// closed. After this, methods that use the provider throw, and CastExchangeProvider
        /// returns null.
        /// </summary>
        private void Dispose(bool isDisposing)
        {
            this.storageAccessProvider = null;
            if (this.tableProcessors != null)
            {
                this.tableProcessors.Clear();
                this.tableProcessors = null;
            }

        }

        #endregion
    }
}
