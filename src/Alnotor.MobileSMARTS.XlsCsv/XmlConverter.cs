/*
 * Reads and writes tabular data as XML, one element per row and one child element per field.
 * Reading goes through XmlDataProvider.RetrieveData, which yields either a row XElement or a
 * section name string, and ReadNextExchangerRawData sets endOfSource once it yields null. For flat
 * tables GeneralReadNextRow turns rows into a header list followed by value lists. For documents
 * LoadDocTemplate and ReadSourceDocument build template sections from Section names and items from
 * rows, while WriteSectionHeader and WriteDocElements emit Section and Row elements under a root
 * Document element. endOfSource is cleared by InitReader, ResetExchanger and DisposeExchanger;
 * header and pendingRow are cleared by the latter two.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Alnotor.Warehouse;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Обмен с файлами XML. Строка - элемент, его дочерние элементы - поля: имя элемента - имя поля (колонки),
    /// текст - значение (пустой элемент - null); имена, недопустимые в XML, кодируются XmlConvert.EncodeLocalName.
    /// Справочники и таблицы (имя корня и строк любое):
    /// <code>
    /// &lt;Rows&gt;&lt;Row&gt;&lt;Id&gt;1&lt;/Id&gt;&lt;Name&gt;Молоко&lt;/Name&gt;&lt;/Row&gt;...&lt;/Rows&gt;
    /// </code>
    /// Поля называет первая строка, значения следующих строк берутся по именам элементов; шаблоны для них не нужны.
    /// Документы: секции - элементы Section с атрибутом name, строки секции - её дочерние элементы:
    /// <code>
    /// &lt;Document&gt;
    ///   &lt;Section name="Document"&gt;&lt;Row&gt;&lt;Id&gt;...&lt;/Id&gt;&lt;Name&gt;...&lt;/Name&gt;&lt;/Row&gt;&lt;/Section&gt;
    ///   &lt;Section name="DeclaredItems"&gt;&lt;Row&gt;&lt;ProductId&gt;...&lt;/ProductId&gt;...&lt;/Row&gt;...&lt;/Section&gt;
    /// &lt;/Document&gt;
    /// </code>
    /// Строки вне секций относятся к первой секции шаблона (без шаблона - к DeclaredItems). Шаблон документа
    /// (Templates\Upload|Download\&lt;Тип&gt;.xml) имеет тот же вид: в строке секции имя элемента - имя поля в файле,
    /// текст - поле или выражение ({Item.ProductId}; пустой текст - поле с именем элемента).
    /// Даты пишутся как 2024-01-31T12:00:00, числа - с точкой. Строка с вложенными в поля элементами некорректна:
    /// поведение задаёт IncorrectRowBehavior.
    /// </summary>
    public class XmlConverter : ConverterBase, ISkippedRows
    {
        /// <summary>
        /// Set by the read that got null from the provider; EndOfSource returns it, so the while
        /// loops over ReadNextExchangerRawData stop right after that read.
        /// </summary>
        private bool endOfSource = false;

        /// <summary>Имена полей текущей секции справочника (из первой строки).</summary>
        private List<string> header;

        /// <summary>Первая строка секции: её имена уже отданы как заголовок, значения - следующим чтением.</summary>
        private XElement pendingRow;

        public XmlConverter(IStorageAccessProvider exchangeProvider)
            : base(exchangeProvider)
        {
        }

        public override string GetExtension()
        {
            return ".xml";
        }

        /// <summary>Число некорректных строк, пропущенных при последнем чтении файла.</summary>
        public int RowsCount { get; private set; }

        /// <summary>
        /// The encoding reaches only the writer's XmlWriterSettings; when reading, XmlReader takes
        /// the encoding from the file itself.
        /// </summary>
        protected override IDataProvider CreateExchanger()
        {
            XmlDataProvider provider = new XmlDataProvider();
            provider.Encoding = this.GetEncoding();
            return provider;
        }

        /// <summary>
        /// RowsCount is zeroed on every open, so it counts skipped rows of the latest file only.
        /// </summary>
        protected override bool InitReader(string filename, int firstRow = 0)
        {
            this.RowsCount = 0;
            this.endOfSource = false;
            return base.InitReader(filename, firstRow);
        }

        protected override void DisposeExchanger()
        {
            this.endOfSource = false;
            this.header = null;
            this.pendingRow = null;
            base.DisposeExchanger();
        }

        protected override bool ResetExchanger()
        {
            this.endOfSource = false;
            this.header = null;
            this.pendingRow = null;
            return base.ResetExchanger();
        }

        protected override bool EndOfSource
        {
            get { return this.endOfSource; }
        }

        /// <summary>Очередная строка (XElement) или имя начавшейся секции (string); null - файл кончился.</summary>
        protected override object ReadNextExchangerRawData(bool readNull = true)
        {
            // A missing exchanger is treated the same as the end of the file.
            object data = mainExchanger == null ? null : mainExchanger.RetrieveData();
            if (data == null)
                this.endOfSource = true;
            return data;
        }

        /// <summary>Строка справочника: сначала имена полей первой строки, затем значения строк по этим именам.</summary>
        protected override IList GeneralReadNextRow(out int rowIndex, bool readNull = true)
        {
            rowIndex = -1;
            // Example: for <Rows><Row><Id>1</Id><Name>A</Name></Row><Row><Id>2</Id></Row></Rows>,
            // call 1 returns [Id, Name] and keeps the first row in pendingRow, call 2 returns [1,
            // A] from it, call 3 returns [2, null] and call 4 returns null.
            XElement row = this.pendingRow;
            this.pendingRow = null;
            if (row == null)
            {
                object data = this.ReadNextExchangerRawData(readNull);
                row = data as XElement;
                if (row == null)
                {
                    this.header = null;
                    // A section start comes back as the single item "#name" and drops the header,
                    // so the first row after it supplies new field names; null from the provider
                    // passes through as the end of data.
                    return data == null ? null : new ArrayList { "#" + data };
                }
                if (this.header == null)
                {
                    this.header = GetNames(row);
                    this.pendingRow = row;
                    return new ArrayList(this.header);
                }
            }
            return this.GetRowValues(row, this.header);
        }

        /// <summary>
        /// Tables, cells and products use no template: their field names always come from the first
        /// row of each section.
        /// </summary>
        protected override List<string> LoadTemplateForTable(string filename)
        {
            return null;
        }

        protected override List<string> LoadTemplateForCells(string filename)
        {
            return null;
        }

        protected override List<string> LoadTemplateForProducts(string filename, out int rowIndex)
        {
            rowIndex = 0;
            return null;
        }

        private static List<string> GetNames(XElement row)
        {
            // Names are decoded so that an encoded element such as Unit_x0020_Price matches the
            // column name "Unit Price".
            return row.Elements().Select(e => XmlConvert.DecodeName(e.Name.LocalName)).ToList();
        }

        /// <summary>Значения полей строки в порядке имён names (по позиции, иначе по имени элемента).</summary>
        private IList GetRowValues(XElement row, List<string> names)
        {
            List<XElement> fields = row.Elements().ToList();
            // A row with any nested element is handed to SkipIncorrectRow, which throws or returns
            // an empty list in its place.
            if (fields.Any(f => f.HasElements))
                return this.SkipIncorrectRow(String.Format("Строка '{0}' содержит вложенные элементы", row.Name.LocalName));
            object[] values = new object[names.Count];
            for (int i = 0; i < fields.Count; i++)
            {
                string name = XmlConvert.DecodeName(fields[i].Name.LocalName);
                // Position is tried first and name lookup second. Example: with names [Id, Name,
                // Qty] and fields <Name>, <Id>, field 0 misses names[0] and IndexOf gives 1, while
                // field 1 misses names[1] and IndexOf gives 0. Fields with unknown names are
                // dropped, and absent fields stay null.
                int index = i < names.Count && names[i] == name ? i : names.IndexOf(name);
                // Empty text leaves the slot null, so <Name/> and <Name></Name> both read as null,
                // never as "".
                if (index >= 0 && fields[i].Value.Length > 0)
                    values[index] = fields[i].Value;
            }
            return new ArrayList(values);
        }

        /// <summary>
        /// abort throws with the message, and warn logs it. Every behaviour except silent adds one
        /// to RowsCount. The empty list stands in for the skipped row.
        /// </summary>
        private ArrayList SkipIncorrectRow(string message)
        {
            switch (this.IncorrectRowBehavior)
            {
                case IncorrectRowBehaviorEnum.abort:
                    throw new Exception(message);
                case IncorrectRowBehaviorEnum.warn:
                    Log.Write(message, Alnotor.Log.LogType.Warning);
                    break;
            }
            if (this.IncorrectRowBehavior != IncorrectRowBehaviorEnum.silent)
                this.RowsCount++;
            return new ArrayList();
        }

        /// <summary>
        /// The template name is normalised by TemplateSectionName, while OriginalNameValue keeps
        /// the name as it appears in the file, which WriteSectionHeader writes back.
        /// </summary>
        private static DocumentTemplateSectionInfo AddSection(DocumentTemplateInfo docTemplate, string sectionName)
        {
            DocumentTemplateSectionInfo section = new DocumentTemplateSectionInfo(TemplateSectionName(sectionName));
            section.OriginalNameValue = sectionName;
            docTemplate.Sections.Add(section);
            return section;
        }

        /// <summary>Поля секции из строки: fields - поля или выражения, имена элементов строки - имена полей в файле.</summary>
        private void FillSectionItems(DocumentTemplateSectionInfo section, XElement row, IEnumerable<string> fields)
        {
            // A row with no child elements adds no items.
            List<string> names = GetNames(row);
            if (names.Count == 0)
                return;
            // Each field is quoted with inner quotes doubled and joined with ';' into the form
            // FillDocumentTemplateItemInfo parses. Example: <Row><Qty>{Item.Quantity}</Qty></Row>
            // gives "{Item.Quantity}" as the field and Qty as its alias.
            FillDocumentTemplateItemInfo(section, String.Join(";", fields.Select(f => "\"" + f.Replace("\"", "\"\"") + "\"")));
            // Aliases are matched by position and stop at the shorter of the two lists.
            for (int i = 0; i < names.Count && i < section.Items.Count; i++)
                section.Items[i].Alias = names[i];
        }

        /// <summary>Шаблон документа в виде XML-файла документа: текст поля строки - поле или выражение.</summary>
        protected override DocumentTemplateInfo LoadDocTemplate(string filename, string defaultSectionName = "DeclaredItems")
        {
            DocumentTemplateInfo docTemplate = null;
            try
            {
                // A missing file or a failed InitReader leaves docTemplate null without an
                // exception.
                if (!string.IsNullOrEmpty(filename) && File.Exists(filename) && InitReader(filename, 0))
                {
                    docTemplate = new DocumentTemplateInfo(Path.GetFileNameWithoutExtension(filename));
                    DocumentTemplateSectionInfo currentSection = null;
                    while (!EndOfSource)
                    {
                        object data = this.ReadNextExchangerRawData(true);
                        XElement row = data as XElement;
                        if (data is string)
                            currentSection = AddSection(docTemplate, (string)data);
                        else if (row != null)
                        {
                            if (currentSection == null)
                                currentSection = AddSection(docTemplate, defaultSectionName);
                            // Blank or whitespace-only text means the field is named like the
                            // element itself, after decoding.
                            this.FillSectionItems(currentSection, row, row.Elements().Select(e => e.Value.Trim().Length > 0 ? e.Value.Trim() : XmlConvert.DecodeName(e.Name.LocalName)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading the template yields null and a log entry, and the
                // finally block closes the file on both paths.
                docTemplate = null;
                Log.Write("XmlConverter::LoadDocTemplate failed", ex);
            }
            finally
            {
                DisposeExchanger();
            }
            return docTemplate;
        }

        /// <summary>Прочитать исходный документ: без шаблона поля секции называют элементы её первой строки.</summary>
        protected override void ReadSourceDocument(DocumentType docType, IDocumentImportProcessor docImporter, DocumentTemplateInfo docTemplate, ref Document doc)
        {
            // Rows that come before any Section element belong to the template's first section.
            DocumentTemplateSectionInfo currentSection = docTemplate.Sections.Count > 0 ? docTemplate.Sections[0] : null;
            while (!EndOfSource)
            {
                object data = this.ReadNextExchangerRawData(true);
                XElement row = data as XElement;
                if (data is string)
                {
                    string sectionName = (string)data;
                    // Sections the template does not name are added to it on the fly, so later
                    // rows of that section reuse the same item list.
                    currentSection = docTemplate.Sections[TemplateSectionName(sectionName)]
                        ?? AddSection(docTemplate, sectionName);
                    continue;
                }
                if (row == null)
                    continue;
                if (currentSection == null)
                    currentSection = AddSection(docTemplate, "DeclaredItems");
                // Without template items, the first row's element names become both fields and
                // aliases, and later rows match against them.
                if (currentSection.Items.Count == 0)
                    this.FillSectionItems(currentSection, row, GetNames(row));
                // Each item is matched by the element name written in the file: its alias, or its
                // name when there is no alias.
                IList values = this.GetRowValues(row, currentSection.Items.Select(i => String.IsNullOrEmpty(i.Alias) ? i.Name : i.Alias).ToList());
                if (IsReadedValid(values))
                    this.SetDocumentValues(doc, docType, docImporter, currentSection, new ArrayList(values));
            }
        }

        /// <summary>
        /// The original name is sent as a string, which the provider turns into a new Section
        /// element after closing the previous one. writeFields has no effect here.
        /// </summary>
        protected override void WriteSectionHeader(DocumentTemplateSectionInfo section, bool writeHeader = true, bool writeFields = true)
        {
            // Имена полей пишутся в каждой строке (имена элементов), отдельной строки полей нет
            if (writeHeader)
                this.WriteRow(section.OriginalNameValue);
        }

        protected override void WriteDocElements(DocumentTemplateSectionInfo section, object value)
        {
            IList values = value as IList;
            if (values == null)
                throw new Exception("Данные для записи не должны отсутствовать");
            // Only as many child elements are written as there are items and values, whichever is
            // fewer. Names are encoded, so the alias "Unit Price" becomes Unit_x0020_Price.
            XElement row = new XElement("Row");
            for (int i = 0; i < section.Items.Count && i < values.Count; i++)
            {
                DocumentTemplateItemInfo item = section.Items[i];
                // A null value yields an empty element, which GetRowValues reads back as null.
                row.Add(new XElement(XmlConvert.EncodeLocalName(String.IsNullOrEmpty(item.Alias) ? item.Name : item.Alias), ToText(values[i])));
            }
            this.WriteRow(row);
        }

        /// <summary>
        /// Invariant culture keeps the decimal point as '.' whatever the machine's culture is.
        /// </summary>
        private static string ToText(object value)
        {
            if (value is DateTime)
                return ((DateTime)value).ToString("s", CultureInfo.InvariantCulture);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Провайдер обмена с XML-файлом: чтение строк и начал секций по порядку, запись в корневой элемент Document.
        /// </summary>
        private class XmlDataProvider : FileBasedDataProviderBase
        {
            /// <summary>
            /// reader is set only in the From direction and writer only in the other, so at most
            /// one of them is in use.
            /// </summary>
            private XmlReader reader;
            private XmlWriter writer;
            /// <summary>
            /// Tells SendData that a Section element is open and must be closed before the next one
            /// starts.
            /// </summary>
            private bool sectionOpened;

            public XmlDataProvider()
            {
                this.Id = "xml";
                // Default encoding, which CreateExchanger overwrites with the converter's own.
                this.Encoding = Encoding.UTF8;
            }

            public Encoding Encoding { get; set; }

            public override bool InitExchange(string initializationString, ExchangeDirection direction, int firstRow = 0)
            {
                base.InitExchange(initializationString, direction, 0);
                // Streams are opened only when the base class reports the exchange as initialised.
                if (this.IsInited)
                {
                    if (direction == ExchangeDirection.From)
                    {
                        XmlReaderSettings settings = new XmlReaderSettings();
                        settings.IgnoreComments = true;
                        // Without these settings, comments and indentation would appear as extra
                        // nodes for the RetrieveData loop to step over.
                        settings.IgnoreWhitespace = true;
                        this.reader = XmlReader.Create(this.Filename, settings);
                    }
                    else
                    {
                        XmlWriterSettings settings = new XmlWriterSettings();
                        settings.Indent = true;
                        settings.Encoding = this.Encoding;
                        this.writer = XmlWriter.Create(this.Filename, settings);
                        // The root is written at once, so a file with no sections is still a
                        // well-formed empty Document.
                        this.writer.WriteStartElement("Document");
                    }
                }
                return this.IsInited;
            }

            public override void CloseExchange()
            {
                base.CloseExchange();
                if (this.reader != null)
                {
                    this.reader.Close();
                    this.reader = null;
                }
                if (this.writer != null)
                {
                    // WriteEndDocument closes every element still open, a Section and then
                    // Document, before the file is closed.
                    this.writer.WriteEndDocument();
                    this.writer.Close();
                    this.writer = null;
                }
                this.sectionOpened = false;
            }

            /// <summary>Элемент строки (XElement) или имя секции (string, у Section без name - пустое); null - конец файла.</summary>
            public override object RetrieveData(params object[] parameters)
            {
                // The loop skips the root and non-element nodes. Example: <Document><Section
                // name="A"><Row/></Section><Row/></Document> returns "A", the first Row at depth
                // 2, then the second Row at depth 1, then null.
                while (this.reader != null && !this.reader.EOF)
                {
                    if (this.reader.NodeType == XmlNodeType.Element && this.reader.Depth > 0)
                    {
                        if (this.reader.Depth == 1 && this.reader.LocalName == "Section")
                        {
                            string name = this.reader.GetAttribute("name") ?? "";
                            // Stepping into the Section lets its children come back as rows on the
                            // following calls.
                            this.reader.Read();
                            return name;
                        }
                        // ReadFrom consumes the whole element and moves past it, so field elements
                        // are never returned on their own.
                        return XNode.ReadFrom(this.reader);
                    }
                    this.reader.Read();
                }
                return null;
            }

            /// <summary>Записать строку (XElement) или начать секцию (string - её имя).</summary>
            public override bool SendData(object data, params object[] parameters)
            {
                // A row goes into the Section currently open, or straight under Document when none
                // has been opened yet.
                XElement row = data as XElement;
                if (row != null)
                {
                    row.WriteTo(this.writer);
                    return true;
                }
                if (this.sectionOpened)
                    this.writer.WriteEndElement();
                this.writer.WriteStartElement("Section");
                this.writer.WriteAttributeString("name", (string)data);
                this.sectionOpened = true;
                return true;
            }
        }
    }
}
