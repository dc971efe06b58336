/*
 * Reads and writes warehouse documents as delimited text lines on top of ConverterBase. On import,
 * ReadSourceDocument pulls raw lines one at a time through ReadNextExchangerRawData, which is
 * backed by the CsvDataProvider from CreateExchanger. It switches sections on lines starting with
 * '#', builds field lists from header lines and passes parsed rows to SetDocumentValues. The
 * endOfSource flag set by that reader ends the loop, and ResetExchanger or DisposeExchanger must
 * clear it before another pass. On export, rows come either from WriteSectionHeader and
 * WriteDocElements or, in ConvertDocumentDownload, from expanding a CSV template against values
 * held in the active session. CheckLine links both directions: export appends it as a trailer row
 * with a row count, and import rejects rows that start with it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Alnotor.Warehouse;
using Alnotor.Data;
using Alnotor.DataCollection;

namespace Alnotor.MobileSMARTS
{

    public class CsvConverter : ConverterBase
    {
        public static string Version { get { return "1.9.1.3"; } }

        /// <summary>
        /// Characters that force a cell into quotes in WriteDocElements; the current Separator is
        /// checked separately, so a separator outside this set, such as a tab, still triggers
        /// quoting.
        /// </summary>
        private char[] dangerousChars = new char[] { '"', ',', ';', '\r', '\n' };

        public CsvConverter(IStorageAccessProvider exchangeProvider)
            : base(exchangeProvider)
        {
        }

        public override string GetExtension()
        {
            return ".csv";
        }

        /// <summary>
        /// Marker text for a trailer row: ConvertDocumentWithTemplate appends a row starting with
        /// it, IsReadedValid drops imported rows whose first cell equals it, and null or empty
        /// switches both off.
        /// </summary>
        private string checkLine;
        public string CheckLine
        {
            get
            {
                return this.checkLine;
            }
            set
            {
                this.checkLine = value;
            }
        }

        /// <summary>
        /// Cell delimiter for every parse and write in this class except
        /// GeneralReadNextRowSelectSeparator, which takes its own; defaults to ';'.
        /// </summary>
        private char separator = ';';
        public char Separator
        {
            get { return this.separator; }
            set { this.separator = value; }
        }

        /// <summary>
        /// The provider takes the converter's encoding from GetEncoding rather than its own UTF-8
        /// default, so reading matches the encoding that template export uses for its files.
        /// </summary>
        protected override IDataProvider CreateExchanger()
        {
            CsvDataProvider provider = new CsvDataProvider();
            provider.Encoding = this.GetEncoding();
            return provider;
        }

        /// <summary> Возвращает данные записи для указанной таблицы </summary>
        /// <returns></returns>
        protected override IList ReadNextRowForTable(DocumentTableInfo tableInfo, string[] schema, bool readNull = true)
        {
            String data;
            // At end of source this is null; ParseItems then returns an empty list without
            // reporting anything.
            data = (String)this.ReadNextExchangerRawData(readNull);
            // A processor registered under the table name gets the raw line first; if it is null
            // or its ParseRow returns false, the line falls through to the generic parse below.
            if (this.TableProcessors.ContainsKey(tableInfo.Name))
            {
                ITableProcessor processor = this.TableProcessors[tableInfo.Name];
                IList processedValues = null;
                if (processor != null && processor.ParseRow(data, tableInfo, schema, out processedValues))
                    return processedValues;
            }
            return this.ParseItems(data);
        }

        protected override IList GeneralReadNextRow(out int rowIndex, bool readNull = true)
        {
            // Delimited text tracks no row index, so callers always get -1.
            rowIndex = -1;
            return this.ParseItems(((String)this.ReadNextExchangerRawData(readNull)));
        }

        /// <summary>
        /// Splits one line with the current Separator; a fieldsCount above zero pads the result
        /// with nulls, so a row that parses to 2 cells with fieldsCount 4 gets two nulls appended
        /// and still lines up with the section's items.
        /// </summary>
        private ArrayList ParseItems(string strValue, int fieldsCount = 0)
        {
            ArrayList items = CsvParser.ParseLine(strValue, this.Separator, fieldsCount);
            // An empty result from a non-empty line means the parser rejected it, or the line
            // starts with '#', which ParseLine always returns as empty; IncorrectRowBehavior then
            // chooses between throwing, logging a warning, or, for any other value, passing the
            // empty list on.
            if (items == null || items.Count == 0)
            {
                if (!String.IsNullOrEmpty(strValue))
                {
                    string message = String.Format("Ошибка парсига строки '{0}'", strValue);
                    switch (this.IncorrectRowBehavior)
                    {
                        case IncorrectRowBehaviorEnum.abort:
                            throw new Exception(message);
                        case IncorrectRowBehaviorEnum.warn:
                            Log.Write(message, Alnotor.Log.LogType.Warning);
                            break;

                    }
                }
            }
            return items;
        }




        /// <summary>Прочитать очередную "строку документа" (строку из CSV файла в данном случае).</summary>
        protected override Object ReadNextExchangerRawData(bool readNull = true)
        {
            // A missing exchanger or a null from RetrieveData both count as end of input; only
            // this method sets endOfSource, and only ResetExchanger and DisposeExchanger clear it.
            if (base.mainExchanger != null)
            {
                // readNull is passed through as the only parameter; CsvDataProvider ignores its
                // parameters and returns one line per call.
                object value = base.mainExchanger.RetrieveData(new object[] { readNull });
                if (value != null)
                    return value;
            }
            this.endOfSource = true;
            return null;
        }

        /// <summary>
        /// Read by EndOfSource, which ends the loop in ReadSourceDocument.
        /// </summary>
        private bool endOfSource = false;

        protected override void DisposeExchanger()
        {
            // Clearing the flag before the base call lets a later session read again after this
            // one reached its end.
            this.endOfSource = false;
            base.DisposeExchanger();
        }

        protected override bool ResetExchanger()
        {
            this.endOfSource = false;
            return base.ResetExchanger();
        }

        /// <summary> Определяет, завершился ли импорт документа из источника(CSV-файла). </summary>
        protected override bool EndOfSource
        {
            get { return this.endOfSource; }
        }


        /// <summary>
        /// Adds one rule to the base check: when CheckLine is set, a row the base accepts is still
        /// rejected if its first cell equals CheckLine, so the trailer written on export is not
        /// imported as data. A first cell that is empty or not a string leaves the base result
        /// unchanged.
        /// </summary>
        protected override bool IsReadedValid(IList values)
        {
            bool fResult = base.IsReadedValid(values);
            if (!String.IsNullOrEmpty(this.CheckLine))
            {
                if (fResult)
                {
                    string value = values[0] as String;
                    if (!string.IsNullOrEmpty(value))
                    {
                        if (value == this.CheckLine)
                        {
                            fResult = false;
                        }
                    }
                }
            }
            return fResult;
        }

        protected override object[] ConvertValues(IList values)
        {
            return base.ConvertValues(values);
        }



        /// <summary>Прочитать исходный документ</summary>
        /// <param name="docType"></param>
        /// <param name="doc"></param>
        protected override void ReadSourceDocument(DocumentType docType, IDocumentImportProcessor docImporter, DocumentTemplateInfo docTemplate, ref Document doc)
        {
            // currentSection receives parsed rows; sectionIndex is the position used when '#'
            // lines move between template sections (-1 means no template sections);
            // useTemplateSection marks a template with predefined sections; useTemplatedData is
            // set once a headerless file has built its own DeclaredItems section, and it then
            // disables the bare '#' step.
            DocumentTemplateSectionInfo currentSection = null;
            int sectionIndex = -1;
            bool useTemplateSection = false;
            bool useTemplatedData = false;

            // With predefined sections, reading starts in the first one, so data before any '#'
            // line goes there.
            if (docTemplate != null && docTemplate.Sections.Count > 0)
            {
                currentSection = docTemplate.Sections[0];
                sectionIndex = 0;
                useTemplateSection = true;
            }

            // ind counts the non-empty lines handled so far; it is 0 only for the first one, which
            // the NotReadFirstString check below relies on.
            string currStr = null;
            int ind = 0;

            // The loop ends once ReadNextExchangerRawData has returned null and set endOfSource;
            // empty lines are skipped without touching ind.
            while (EndOfSource == false)
            {
                currStr = (String)this.ReadNextExchangerRawData(true);
                if (!String.IsNullOrEmpty(currStr))
                {
                    // Читаем строку заголовка секции (документа или таблицы)

                    if (currStr.StartsWith("#"))
                    {
                        // если стоит сразу '#' - то это выход из секции на один уровень вверх
                        if (currStr.Length == 1)
                        {
                            // A bare '#' selects the template section at sectionIndex and then
                            // advances it: with sections [A, B] entered through '#A' (index
                            // becomes 1), a following '#' selects B and sets the index to 2.
                            if (sectionIndex >= 0 && !useTemplatedData)
                            {
                                currentSection = docTemplate.Sections[sectionIndex];
                                sectionIndex++;
                            }
                        }
                        else
                        {
                            // Without predefined sections, each recognised header creates a new
                            // section appended to docTemplate, so docTemplate must exist here even
                            // though it had no sections.
                            if (!useTemplateSection) // В случае, если шаблон для документа заранее не создавался
                            {
                                string tmpSectionName = currStr.Substring(1);
                                tmpSectionName = tmpSectionName.TrimStart('{').TrimEnd('}');
                                // Only Document, DeclaredItems, CurrentItems (case-insensitive)
                                // and tables of docType start a section; any other header is
                                // counted and skipped, and currentSection stays as it was.
                                if (String.Compare(tmpSectionName, "Document", true) != 0 &&
                                    String.Compare(tmpSectionName, "DeclaredItems", true) != 0 &&
                                    String.Compare(tmpSectionName, "CurrentItems", true) != 0 &&
                                    docType.Tables.FindByName(tmpSectionName) == null)
                                {
                                    ind++;
                                    continue;
                                }
                                // The stripped name becomes both the section name and
                                // OriginalNameValue, which WriteSectionHeader later writes back
                                // after '#'.
                                DocumentTemplateSectionInfo newSection = new DocumentTemplateSectionInfo(tmpSectionName);
                                newSection.OriginalNameValue = tmpSectionName;
                                docTemplate.Sections.Add(newSection);
                                currentSection = newSection;
                                sectionIndex++;
                            }
                            else // Для документа есть шаблон секций, дальше просто добавление значений в секции
                            {
                                // The name is looked up among the predefined sections; if none
                                // matches, the section at the current position is used instead,
                                // and sectionIndex advances either way.
                                string tmpSectionName = currStr.Substring(1).TrimStart('{').TrimEnd('}');
                                DocumentTemplateSectionInfo findedSection = docTemplate.Sections[tmpSectionName];
                                if (findedSection != null)
                                {
                                    currentSection = findedSection;
                                    sectionIndex++;
                                }
                                else
                                {
                                    currentSection = docTemplate.Sections[sectionIndex];
                                    sectionIndex++;
                                }
                            }
                        }

                        // When NotReadFirstString is set, the line after a template section header
                        // is read and discarded, because the template already supplies that
                        // section's fields.
                        if (useTemplateSection && NotReadFirstString)
                            ReadNextExchangerRawData(true);
                    }
                    else
                    {
                        // Data before any section header: this line goes to
                        // FillDocumentTemplateItemInfo to describe a new DeclaredItems section.
                        // That section is not added to docTemplate, the line is not counted in
                        // ind, and useTemplatedData then disables the bare '#' step.
                        if (currentSection == null) // В случае, если секции документа не заранее не создавались и документа не экспортировался из СМАРТС - это элементы документа
                        {
                            DocumentTemplateSectionInfo newSection = new DocumentTemplateSectionInfo("DeclaredItems");
                            FillDocumentTemplateItemInfo(newSection, currStr);
                            currentSection = newSection;
                            useTemplatedData = true;
                            continue;
                        }
                        // With predefined sections and NotReadFirstString set, a data line that is
                        // the very first non-empty line (ind is 0) is skipped instead of parsed.
                        if (useTemplateSection && NotReadFirstString && ind == 0) // Документ из СМАРТС, первая строка - не данные
                        {
                            ind++;
                            continue;
                        }
                        // Sections that already know their fields take the line as a data row,
                        // padded with nulls to the field count; rows failing IsReadedValid,
                        // including the CheckLine trailer, are dropped without notice.
                        if (currentSection.Items.Count > 0)
                        {
                            ArrayList values = this.ParseItems(currStr, currentSection.Items.Count);
                            if (IsReadedValid(values) == false)
                                continue;
                            this.SetDocumentValues(doc, docType, docImporter, currentSection, values);
                        }
                        else // Если еще элементы не указаны - заполним их
                        {
                            // In a section built from the file, the first line after its header
                            // names the fields; each name is stripped of braces and quotes,
                            // translated through DocumentNames, and kept in raw form as
                            // OriginalNameValue for export.
                            if (!useTemplateSection) // Если очередная строка с данными и секции задоются этой строкой
                            {
                                List<string> names = ReadAndFormatFieldsString(currStr);
                                if (names == null || names.Count == 0)
                                    continue;
                                foreach (string name in names)
                                {
                                    // Any empty name aborts the whole import instead of being
                                    // skipped.
                                    if (string.IsNullOrEmpty(name))
                                    {
                                        throw new ArgumentException("Наименование поля не может быть пустым.");
                                    }
                                    string itemValue = ExchangeHelper.TrimBracesAndQuotes(name);

                                    bool fTranslated;
                                    itemValue = DocumentNames.TranslateObsoleteName(itemValue, out fTranslated);

                                    DocumentTemplateItemInfo item = new DocumentTemplateItemInfo(currentSection, itemValue);
                                    item.OriginalNameValue = name;
                                    currentSection.Items.Add(item);
                                }
                            }
                            else // Если названия полей уже получено из шаблона - запомним его количество для корректной обработки
                            {
                                // A predefined section without fields: the row is parsed and
                                // validated only to check that it has at least as many cells as
                                // the template section at sectionIndex has items; nothing is
                                // stored.
                                ArrayList values = this.ParseItems(currStr, currentSection.Items.Count);
                                if (IsReadedValid(values) == false)
                                    continue;
                                DocumentTemplateSectionInfo templateSection = docTemplate.Sections[sectionIndex];
                                if (templateSection != null && values.Count < templateSection.Items.Count)
                                    throw new Exception(String.Format("В заголовке секции: {0} не хватает кол-ва полей", templateSection.Name));
                            }
                        }
                    }
                    // The skip paths above increment ind themselves, while rejected rows and the
                    // line that built a DeclaredItems section are not counted.
                    ind++;
                }
            }
        }

        /// <summary>
        /// Writes an optional '#' line with the section's OriginalNameValue, then one unquoted line
        /// of field names joined by Separator, using each item's Alias when non-empty and
        /// OriginalNameValue otherwise; aliases "Code" and "" over names ProductId and Qty give the
        /// line Code;Qty.
        /// </summary>
        protected override void WriteSectionHeader(DocumentTemplateSectionInfo section, bool writeHeader = true, bool writeFields = true)
        {
            if (writeHeader == true)
            {
                this.WriteRow("#" + section.OriginalNameValue);
            }
            if (writeFields)
            {
                var sb = new StringBuilder();
                for (int i = 0; i < section.Items.Count; i++)
                {
                    sb.Append(String.IsNullOrEmpty(section.Items[i].Alias) ? section.Items[i].OriginalNameValue : section.Items[i].Alias);
                    if (i < section.Items.Count - 1)
                        sb.Append(this.Separator);
                }
                this.WriteRow(sb.ToString());
            }
        }

        protected override void WriteDocElements(DocumentTemplateSectionInfo section, object value)
        {
            // Only an ArrayList is accepted; null or any other type throws.
            ArrayList values = value as ArrayList;
            if (values == null)
                throw new Exception("Данные для записи не должны отсутствовать");

            var sb = new StringBuilder();
            for (int i = 0; i < values.Count; i++)
            {
                // A null becomes an empty cell; embedded quotes are doubled first, then the cell
                // is quoted if it holds a quote, comma, semicolon, line break or the separator.
                // For example, the text 5" pipe is written as "5"" pipe", while 12 is written
                // bare.
                string s = Convertion.ToString(values[i]);
                if (s == null)
                    s = String.Empty;
                else
                    s = s.Replace("\"", "\"\"");
                if (s.IndexOfAny(dangerousChars) >= 0 || s.IndexOf(Separator) >= 0)
                    sb.Append("\"" + s + "\"");
                else
                    sb.Append(s);
                if (i < values.Count - 1)
                    sb.Append(Separator);
            }
            this.WriteRow(sb.ToString());
        }

        /// <summary>
        /// Builds the output by walking the template line by line. A '#' line selects a source
        /// expression in braces, and the first data row after it is copied as the header and
        /// chooses the columns. Below that header the method writes either one row from the source
        /// object or one row per element of an item collection. Only that first data row of each
        /// section is used, and later rows in the same section are dropped. Rows that do not parse
        /// are copied verbatim.
        /// </summary>
        private void ConvertDocumentWithTemplate(Document doc, string templateFilename)
        {
            string docName = doc.Name;

            // A nameless document gets a timestamped name; otherwise invalid path characters plus
            // '\', ':' and '/' become '.', so A/B:C turns into A.B.C.
            if ((docName == null) || (docName == String.Empty))
                docName = String.Format("Документ {0}", DateTime.Now.ToString("dd.MM.yyyy HH.mm"));
            else
            {
                char[] invalidChars = new char[System.IO.Path.InvalidPathChars.Length + 3];
                System.IO.Path.InvalidPathChars.CopyTo(invalidChars, 0);
                invalidChars[System.IO.Path.InvalidPathChars.Length] = '\\';
                invalidChars[System.IO.Path.InvalidPathChars.Length + 1] = ':';
                invalidChars[System.IO.Path.InvalidPathChars.Length + 2] = '/';

                foreach (char c in invalidChars)
                    docName = docName.Replace(c, '.');
            }

            // The document is registered in the active session under "Document" before any
            // FindTemplateValue call below.
            Session.ActiveSession.SetWithoutEvent("Document", doc);
            // colIndexes and colNames hold the positions and names of the columns looked up in
            // single-object mode, or in item mode the unrecognised names. colItemFields holds one
            // field path per template column in item mode, empty for blank cells, so its index is
            // the output column. colFieldNames collects the raw item-mode names.
            ArrayList colIndexes = new ArrayList();
            ArrayList colItemFields = new ArrayList();
            ArrayList colNames = new ArrayList();
            ArrayList colFieldNames = new ArrayList();


                    string filename;
                    // A FileName field on the document overrides the sanitised name; its value is
                    // not sanitised, and the IsInsideFolder check below rejects names that resolve
                    // outside downloadFolder.
                    if (doc.Fields.FindByFieldName("FileName") != null)
                    {
                        filename = doc.GetField("FileName") as string;
                    }
                    else
                    {
                        filename = docName;
                    }
            // .csv is always appended; the StreamWriter overwrites an existing file, and reader
            // and writer both use GetEncoding.
            string outputFilename = System.IO.Path.Combine(this.downloadFolder, filename + ".csv");
            if (!IsInsideFolder(this.downloadFolder, outputFilename))
                throw new Exception(String.Format("Имя файла '{0}' указывает за пределы папки выгрузки", filename));
            using (StreamWriter csv = new StreamWriter(outputFilename, false, this.GetEncoding()))
            using (StreamReader sr = new StreamReader(templateFilename, this.GetEncoding()))
            {
                // currentLine is the row index inside the current template section (-1 right after
                // its '#' line, 0 for its header row). insertRow counts output lines plus every
                // template '#' line, which is not itself copied, and it feeds the trailer.
                int currentLine = -1;
                int currentRow = 0;
                int insertRow = 0;
                string currSource = null;
                // True selects item-list mode (one row per element), false single-object mode (one
                // row from the source object).
                bool copyHeaderFromTemplate = false;

                // Width of every generated row: 1, or 2 when a CheckLine trailer needs a second
                // cell. It is raised to the widest template row seen so far before any row array
                // is sized, so every column index of the current row fits.
                int maxColsNum = 1;


                if (checkLine != null && checkLine != "")
                    maxColsNum = 2;


                string currStr;
                while ((currStr = sr.ReadLine()) != null)
                {
                    currentRow++;
                    // The brace part of the header, braces included, becomes the source
                    // expression, so "#{Document}" gives "{Document}"; a '#' line without braces
                    // keeps both the previous source and currentLine.
                    if (currStr.TrimStart().StartsWith("#"))
                    {
                        insertRow++;
                        int openBrace = currStr.IndexOf('{');
                        int closeBrace = currStr.IndexOf('}');
                        if (openBrace != -1 && closeBrace > openBrace)
                        {
                            currSource = currStr.Substring(openBrace, closeBrace - openBrace + 1);
                            currentLine = -1;
                        }
                    }
                    else
                    {
                        // Lines that parse to nothing, such as blank lines, are copied unchanged;
                        // lines whose first cell is CheckLine, such as an old trailer, are neither
                        // copied nor counted.
                        ArrayList currArray = CsvParser.ParseLine(currStr.Trim(), this.Separator);
                        if (currArray == null || currArray.Count == 0)
                        {
                            csv.WriteLine(currStr);
                            insertRow++;
                        }
                        else if (checkLine == null || checkLine == "" || (currArray[0] as string) != checkLine)
                            {
                                currentLine++;    // запоминаем номер строки в шаблоне документа

                                if (currArray.Count > maxColsNum)
                                    maxColsNum = currArray.Count;

                                // добавляем строки документа
                                if (currentLine == 0)
                                {
                                    // The template's header row is written unchanged before its
                                    // columns are interpreted.
                                    csv.WriteLine(currStr);
                                    insertRow++;

                                    copyHeaderFromTemplate = false;
                                    // Item-list mode is chosen when no '{...}' source has been
                                    // seen yet or the source resolves to a DocumentItemCollection;
                                    // any other value, including null, gives single-object mode.
                                    if (currSource != null)
                                    {
                                        if (Session.ActiveSession.FindTemplateValue(currSource) is DocumentItemCollection)
                                        {
                                            copyHeaderFromTemplate = true;
                                        }
                                    }
                                    else
                                    {
                                        copyHeaderFromTemplate = true;
                                    }
                                    if (!copyHeaderFromTemplate)
                                    {
                                        // Single-object mode keeps every non-blank header cell as
                                        // a field to look up, with the header "Имя" looked up as
                                        // "Name".
                                        colIndexes.Clear();
                                        colNames.Clear();
                                        for (int i = 0; i < currArray.Count; i++)
                                        {
                                            string s = currArray[i] as String;
                                            s = s.Trim();
                                            if (s != "")
                                            {
                                                if (s == "Имя")
                                                {
                                                    s = "Name";
                                                }
                                                colIndexes.Add(i);
                                                colNames.Add(s);
                                            }
                                        }

                                    }
                                    else
                                    {
                                        // Item-list mode maps header names accepted by one of the
                                        // DocumentNames alias lists to a fixed item path, so a
                                        // header accepted by idColumn becomes "ProductId"; other
                                        // names are used as given. Every column, blank ones
                                        // included, adds an entry to colItemFields, which keeps
                                        // positions aligned with the template.
                                        colIndexes.Clear();
                                        colNames.Clear();
                                        colFieldNames.Clear();
                                        colItemFields.Clear();
                                        for (int i = 0; i < currArray.Count; i++)
                                        {
                                            string s = currArray[i] as String;
                                            s = s.Trim();
                                            if (s != "")
                                            {
                                                colFieldNames.Add(s);


                                                if (ExchangeHelper.CheckName(DocumentNames.nameColumn, s))
                                                {
                                                    s = "Product.Name";
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.idColumn, s))
                                                {
                                                    s = "ProductId";
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.packingIdColumn, s))
                                                {
                                                    s = "PackingId";
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.firstCellColumn, s))
                                                {
                                                    s = "FirstCellId";
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.secondCellColumn, s))
                                                {
                                                    s = "SecondCellId";
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.ssccColumn, s))
                                                {
                                                    s = "SSCC";
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.barcodesColumn, s))
                                                {
                                                    s = "Packing.Barcode";
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.markingColumn, s))
                                                {
                                                    s = "Packing.Marking";
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.unitColumn, s))
                                                {
                                                    s = "Product.UnitId";
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.declaredColumn, s))
                                                {
                                                    s = "DeclaredQuantity";
                                                }
                                                else if (ExchangeHelper.CheckName(DocumentNames.currentColumn, s))
                                                {
                                                    s = "CurrentQuantity";
                                                }
                                                else
                                                {
                                                    colIndexes.Add(i);
                                                    colNames.Add(s);
                                                }
                                            }
                                            colItemFields.Add(s);
                                        }

                                    }
                                    // если указан источник документов, то значит нужно выгрузить только одну строчку
                                    // правда этот источник должен быть объектом - просто значением тогда не получится
                                    if (!copyHeaderFromTemplate && currSource != null && currSource != "")
                                    {
                                            // Single-object mode writes exactly one row; each
                                            // selected column is resolved as "{source.Column}", so
                                            // source "{Document}" with column Number gives
                                            // "{Document.Number}".
                                            string[] strFields = new string[maxColsNum];

                                            for (int i = 0; i < colIndexes.Count; i++)
                                            {
                                                string currColName = (colNames[i] as String);
                                                int currInd = (int)colIndexes[i];
                                                string val = currArray[currInd] as string;
                                                if (val == null || val == "")
                                                {
                                                    strFields[currInd] = "\"\"";
                                                    continue;
                                                }


                                                string name = "{" + currSource.Trim('{', '}') + "." + currColName + "}";
                                                object value = Session.ActiveSession.FindTemplateValue(name);
                                                // An unresolved value falls back to a typed zero
                                                // when the document type declares the field as
                                                // int32, int16, int, float, double or decimal, so
                                                // numeric columns get a zero instead of an empty
                                                // cell; any other type stays empty.
                                                if (value == null)
                                                {
                                                    DocumentTypeCollection types = this.GetDocumentTypes();
                                                    if (types != null)
                                                    {
                                                        DocumentType curDocType = types.FindByName(doc.DocumentTypeName);
                                                        if (curDocType != null)
                                                        {
                                                            FieldInfo curField = curDocType.Fields.FindByFieldName(currColName);
                                                            if (curField != null)
                                                            {
                                                                if ((ExchangeHelper.ToLowerInternal(curField.FieldType) == "int32") || (ExchangeHelper.ToLowerInternal(curField.FieldType) == "int16") || (ExchangeHelper.ToLowerInternal(curField.FieldType) == "int"))
                                                                {
                                                                    value = 0;
                                                                }
                                                                else if (ExchangeHelper.ToLowerInternal(curField.FieldType) == "float")
                                                                {
                                                                    value = 0.0f;
                                                                }
                                                                else if (ExchangeHelper.ToLowerInternal(curField.FieldType) == "double")
                                                                {
                                                                    value = 0.0;
                                                                }
                                                                else if (ExchangeHelper.ToLowerInternal(curField.FieldType) == "decimal")
                                                                {
                                                                    value = 0.0m;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                                if (value == null)
                                                {
                                                    value = "";
                                                }

                                                // Every cell is quoted with embedded quotes doubled,
                                                // whatever its content.
                                                strFields[currInd] = "\"" + value.ToString().Replace("\"", "\"\"") + "\"";

                                            }

                                            // Positions that no column filled, such as blank
                                            // header cells or columns beyond this row, become
                                            // empty quoted cells.
                                            for (int i = 0; i < strFields.Length; i++)
                                            {
                                                if (strFields[i] == null)
                                                    strFields[i] = "\"\"";
                                            }
                    
                                            csv.WriteLine(string.Join(this.Separator.ToString(), strFields));
                                            insertRow++;
                                    }
                                    else
                                    {
                                            // Item-list mode: each element of the source is
                                            // published as "Item" in the session before its fields
                                            // are resolved as "{Item.Field}"; a source that
                                            // resolves to something not enumerable writes no rows.
                                            IEnumerable items = Session.ActiveSession.FindTemplateValue(currSource) as IEnumerable;
                                            if (items != null)
                                            {
                                                foreach (object item in items)
                                                {
                                                    Session.ActiveSession.SetWithoutEvent("Item", item);
                                                    string[] strFields = new string[maxColsNum];

                                                    for (int i = 0; i < colItemFields.Count; i++)
                                                    {
                                                        string currColName = (colItemFields[i] as String);
                                                        if (currColName != null && currColName != String.Empty)
                                                        {

                                                            string name = "{Item." + currColName + "}";
                                                            object value = Session.ActiveSession.FindTemplateValue(name);
                                                            // This fallback reads the document type's Columns,
                                                            // not its Fields as single-object mode does.
                                                            if (value == null)
                                                            {
                                                                DocumentTypeCollection types = this.GetDocumentTypes();
                                                                if (types != null)
                                                                {
                                                                    DocumentType curDocType = types.FindByName(doc.DocumentTypeName);
                                                                    if (curDocType != null)
                                                                    {
                                                                        FieldInfo curField = curDocType.Columns.FindByFieldName(currColName);
                                                                        if (curField != null)
                                                                        {
                                                                            if ((ExchangeHelper.ToLowerInternal(curField.FieldType) == "int32") || (ExchangeHelper.ToLowerInternal(curField.FieldType) == "int16") || (ExchangeHelper.ToLowerInternal(curField.FieldType) == "int"))
                                                                            {
                                                                                value = 0;
                                                                            }
                                                                            else if (ExchangeHelper.ToLowerInternal(curField.FieldType) == "float")
                                                                            {
                                                                                value = 0.0f;
                                                                            }
                                                                            else if (ExchangeHelper.ToLowerInternal(curField.FieldType) == "double")
                                                                            {
                                                                                value = 0.0;
                                                                            }
                                                                            else if (ExchangeHelper.ToLowerInternal(curField.FieldType) == "decimal")
                                                                            {
                                                                                value = 0.0m;
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }

                                                            // Convert.ToString turns null into an empty string,
                                                            // so unresolved non-numeric fields give an empty
                                                            // quoted cell.
                                                            string valueText = Convert.ToString(value);
                                                            valueText = "\"" + valueText.Replace("\"", "\"\"") + "\"";

                                                            strFields[i] = valueText;
                                                        }
                                                    }

                                                    for (int i = 0; i < strFields.Length; i++)
                                                    {
                                                        if (strFields[i] == null)
                                                            strFields[i] = "\"\"";
                                                    }


                                                    csv.WriteLine(string.Join(this.Separator.ToString(), strFields));
                                                    insertRow++;

                                                }

                                            }
                                    }

                                }
                            }
                    }
                }


                // Trailer row: CheckLine, then insertRow + 1, then empty cells up to maxColsNum,
                // which is at least 2 here; CheckLine END after insertRow 7 gives "END";"8"
                // followed by any empty cells.
                if (checkLine != null && checkLine != "")
                {
                    string[] strFields = new string[maxColsNum];
                    strFields[0] = "\"" + checkLine + "\"";
                    strFields[1] = "\"" + (insertRow + 1) + "\"";
                    for (int i = 2; i < strFields.Length; i++)
                    {
                        strFields[i] = "\"\"";
                    }

                    csv.WriteLine(string.Join(this.Separator.ToString(), strFields));
                    insertRow++;

                }

            
            }
        }

        /// <summary>
        /// Compares full paths case-insensitively after adding a trailing separator to the folder,
        /// so C:\out does not accept C:\outer\x.csv; an empty folder stands for the current
        /// directory.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string baseFull = System.IO.Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder);
            string separatorText = System.IO.Path.DirectorySeparatorChar.ToString();
            if (!baseFull.EndsWith(separatorText))
                baseFull += separatorText;
            return System.IO.Path.GetFullPath(path).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary> Преобразует документ в готовый файл. </summary>
        public override void ConvertDocumentDownload(Document doc)
        {
            // Uses <DocumentTypeName>.csv from DownloadTemplatesFolder, otherwise the shared
            // "Документ.csv"; the fallback is not checked here, so if it is missing, opening it in
            // ConvertDocumentWithTemplate throws.
            string templateFilename = System.IO.Path.Combine(this.DownloadTemplatesFolder, doc.DocumentTypeName + ".csv");
            if (!File.Exists(templateFilename))
                templateFilename = System.IO.Path.Combine(this.DownloadTemplatesFolder, "Документ.csv");

            this.ConvertDocumentWithTemplate(doc, templateFilename);
        }

        /// <summary>
        /// Same as GeneralReadNextRow but with a caller-chosen separator, no null padding and no
        /// IncorrectRowBehavior handling.
        /// </summary>
        protected override IList GeneralReadNextRowSelectSeparator(out int rowIndex, bool readNull = true, char separator = ';')
        {
            rowIndex = -1;
            return CsvParser.ParseLine(((String)this.ReadNextExchangerRawData(readNull)), separator);
        }
    }
}
