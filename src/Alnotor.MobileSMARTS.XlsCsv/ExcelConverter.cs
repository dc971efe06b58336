/*
 * Excel import and export built on a nested sheet provider. ExcelConverter drives reading and
 * template filling, while SheetDataProvider holds the open workbook, its first sheet and a row
 * cursor that both directions share. When reading, each sheet row comes back as a list of cell
 * values; '#' rows switch the section, and a section's first row supplies its field names. When
 * writing, in-place filling applies only to sections that the last LoadDocTemplate recorded in
 * templateRows: WriteSectionHeader puts the cursor on the section's field row, WriteDocElements
 * shifts the rows below down to insert data, and insertedRows holds how far the recorded template
 * rows have since moved. A section that is not in the template is appended after the last used
 * row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ExcelFormulaParser;
using Alnotor.Warehouse;
using Special.Configuration;
using Alnotor.Data.Convertion;
using Alnotor.DataCollection;

using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Обмен с файлами Excel через NPOI (листы, строки, ячейки); форматы .xls и .xlsx задают наследники.
    /// Читается и пишется первый лист книги; строка файла - список значений её ячеек (string, double, bool,
    /// DateTime для ячеек с форматом даты, null для пустых). Строка, первая ячейка которой начинается с '#'
    /// ("#Document", "#{DeclaredItems}"), начинает секцию документа; следующая строка шаблона называет поля секции.
    /// Шаблон выгрузки (Templates\Download\&lt;Тип&gt;.xlsx, Документ.xlsx) заполняется на месте: строка полей секции
    /// заменяется данными, остальные строки данных вставляются под ней со стилями ячеек строки полей.
    /// Строка с ячейкой-ошибкой (#ДЕЛ/0!, #Н/Д) некорректна: поведение задаёт IncorrectRowBehavior.
    /// </summary>
    public abstract class ExcelConverter : ConverterBase, ISkippedRows
    {
        /// <summary>Значение ячейки с ошибкой.</summary>
        private static readonly object ErrorCell = new object();

        /// <summary>Строки секций последнего прочитанного шаблона: {строка заголовка или -1, строка полей}.</summary>
        private readonly Dictionary<DocumentTemplateSectionInfo, int[]> templateRows = new Dictionary<DocumentTemplateSectionInfo, int[]>();
        /// <summary>
        /// Path given to the last LoadDocTemplate; WriteSectionHeader opens this workbook instead
        /// of a blank one when the first section written was recorded from that template.
        /// </summary>
        private string templateFile;

        /// <summary>Секции шаблона, уже заполненные данными или очищенные при выгрузке.</summary>
        private readonly List<DocumentTemplateSectionInfo> handledSections = new List<DocumentTemplateSectionInfo>();
        /// <summary>
        /// Rows inserted by WriteDocElements since InitWriter; the row numbers stored in
        /// templateRows predate those shifts, so every lookup adds this offset, e.g. field row 5
        /// after three insertions is now at 8.
        /// </summary>
        private int insertedRows;
        /// <summary>
        /// Set by WriteSectionHeader when field names are not written, so the next WriteDocElements
        /// overwrites the template field row in place instead of inserting; cleared after that
        /// write.
        /// </summary>
        private bool fillFieldRow;
        /// <summary>
        /// Backs EndOfSource, which the read loops poll; it turns true when the provider returns no
        /// row and is reset by InitReader, ResetExchanger and DisposeExchanger.
        /// </summary>
        private bool endOfSource = false;

        protected ExcelConverter(IStorageAccessProvider exchangeProvider)
            : base(exchangeProvider)
        {
        }

        /// <summary>Число некорректных строк, пропущенных при последнем чтении файла.</summary>
        public int RowsCount { get; private set; }

        /// <summary>
        /// Called after each single-row insertion with the index of the row above the insertion
        /// point; it does nothing here, and XlsxConverter overrides it to move page breaks.
        /// </summary>
        protected virtual void AdjustRowBreaks(ISheet sheet, int nIndex, int nCount)
        {
        }

        private SheetDataProvider Provider
        {
            // The cast throws if the base exchanger is not the SheetDataProvider that
            // CreateExchanger builds.
            get { return (SheetDataProvider)mainExchanger; }
        }

        protected override IDataProvider CreateExchanger()
        {
            // The subclass extension picks the workbook kind: ".xlsx" gives XSSF, anything else
            // gives HSSF.
            return new SheetDataProvider(GetExtension() == ".xlsx");
        }

        protected override bool InitReader(string filename, int firstRow = 0)
        {
            this.RowsCount = 0;
            // Cleared before the base opens the file, so a flag left by a previous file cannot end
            // the new read loop at once.
            this.endOfSource = false;
            return base.InitReader(filename, firstRow);
        }

        protected override bool InitWriter(string filename, int firstRow = 0)
        {
            // Only per-write state is reset; templateRows and templateFile are kept, so a template
            // loaded earlier still drives this write.
            this.handledSections.Clear();
            this.insertedRows = 0;
            this.fillFieldRow = false;
            return base.InitWriter(filename, firstRow);
        }

        protected override void DisposeExchanger()
        {
            // Шаблон заполнялся: строки секций без данных убираются
            if (this.handledSections.Count > 0 && mainExchanger != null)
                this.ClearSkippedSections(int.MaxValue);
            // Cleared after the cleanup so that a later dispose with no writing does not repeat
            // it.
            this.handledSections.Clear();
            this.endOfSource = false;
            base.DisposeExchanger();
        }

        protected override bool ResetExchanger()
        {
            this.endOfSource = false;
            return base.ResetExchanger();
        }

        protected override bool EndOfSource
        {
            get { return this.endOfSource; }
        }

        /// <summary>Очередная строка листа (ArrayList значений ячеек); null - строки кончились.</summary>
        protected override object ReadNextExchangerRawData(bool readNull = true)
        {
            // A missing exchanger is treated like the end of the sheet.
            ArrayList row = mainExchanger == null ? null : mainExchanger.RetrieveData() as ArrayList;
            if (row == null)
            {
                this.endOfSource = true;
                return null;
            }
            // One error cell rejects the whole row. SkipIncorrectRow either throws or returns an
            // empty list, which the callers skip like a blank row. RowIndex has already moved past
            // the row, so the message shows the 1-based row number: sheet index 4 is reported as
            // row 5.
            if (row.Contains(ErrorCell))
                return this.SkipIncorrectRow(String.Format("Ошибка в ячейке строки {0} файла '{1}'", this.Provider.RowIndex, this.Provider.Filename));
            return row;
        }

        protected override IList GeneralReadNextRow(out int rowIndex, bool readNull = true)
        {
            IList row = (IList)this.ReadNextExchangerRawData(readNull);
            // RetrieveData advances RowIndex past the row it returned, so subtracting one gives
            // this row's zero-based sheet index; LoadDocTemplate stores that index in
            // templateRows.
            rowIndex = mainExchanger == null ? -1 : this.Provider.RowIndex - 1;
            return row;
        }

        /// <summary>
        /// abort throws with the message and warn logs it; both warn and error count the row, while
        /// silent neither logs nor counts. Every case that does not throw returns an empty list.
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

        /// <summary>Ячейки строки шаблона как строка полей через ';' (для FillDocumentTemplateItemInfo).</summary>
        private static string ToTemplateLine(IList row)
        {
            // Each value becomes text with inner quotes doubled, wrapped in quotes and joined by
            // ';', e.g. cells Code and Say "hi" give "Code";"Say ""hi""".
            return String.Join(";", row.Cast<object>().Select(v => "\"" + Convertion.ToString(v).Replace("\"", "\"\"") + "\""));
        }

        private static string GetSectionName(string headerCell)
        {
            // Drops the leading '#' and passes the rest on, e.g. "#{DeclaredItems}" becomes
            // TemplateSectionName("{DeclaredItems}").
            return TemplateSectionName(headerCell.Substring(1));
        }

        /// <summary>Шаблон документа из первого листа книги; запоминаются строки секций для заполнения шаблона.</summary>
        protected override DocumentTemplateInfo LoadDocTemplate(string filename, string defaultSectionName = "DeclaredItems")
        {
            // Row positions from an earlier template are dropped first, so only sections of this
            // file can be filled in place.
            this.templateRows.Clear();
            this.templateFile = filename;
            DocumentTemplateInfo docTemplate = null;
            try
            {
                // A missing file, or one the reader cannot open, yields null rather than an empty
                // template.
                if (!string.IsNullOrEmpty(filename) && File.Exists(filename) && InitReader(filename, 0))
                {
                    docTemplate = new DocumentTemplateInfo(Path.GetFileNameWithoutExtension(filename));
                    DocumentTemplateSectionInfo currentSection = null;
                    // Row index of the latest '#' row, or -1 while no header has been seen; it
                    // becomes the first element of each section's entry.
                    int headerRow = -1;
                    while (!EndOfSource)
                    {
                        int rowIndex;
                        IList row = GeneralReadNextRow(out rowIndex);
                        // Blank rows, and rows replaced by an empty list because of an error cell,
                        // are skipped without changing the section.
                        if (row == null || row.Count == 0)
                            continue;
                        string first = row[0] as string;
                        // Only a text first cell can open a section; a number in that column is an
                        // ordinary row.
                        if (first != null && first.StartsWith("#"))
                        {
                            currentSection = new DocumentTemplateSectionInfo(GetSectionName(first));
                            currentSection.OriginalNameValue = first.Substring(1);
                            docTemplate.Sections.Add(currentSection);
                            headerRow = rowIndex;
                            continue;
                        }
                        // Rows before any '#' row go to a section named by defaultSectionName,
                        // stored with header row -1, so no header row is ever removed for it.
                        if (currentSection == null)
                        {
                            currentSection = new DocumentTemplateSectionInfo(defaultSectionName);
                            docTemplate.Sections.Add(currentSection);
                        }
                        // Every non-header row adds fields to the current section, and the entry
                        // keeps only the index of the last such row as the section's field row.
                        FillDocumentTemplateItemInfo(currentSection, ToTemplateLine(row));
                        this.templateRows[currentSection] = new int[] { headerRow, rowIndex };
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error discards the partial template, so callers get null, just as for a
                // missing file.
                docTemplate = null;
                Log.Write("ExcelConverter::LoadDocTemplate failed", ex);
            }
            finally
            {
                // Closes the reader and resets endOfSource whether parsing succeeded or not.
                DisposeExchanger();
            }
            return docTemplate;
        }

        /// <summary>Прочитать исходный документ: строки "#Секция" переключают секцию, без шаблона первая строка секции называет поля.</summary>
        protected override void ReadSourceDocument(DocumentType docType, IDocumentImportProcessor docImporter, DocumentTemplateInfo docTemplate, ref Document doc)
        {
            // Reading starts in the template's first section when there is one; with no sections,
            // the section stays unset until a '#' row or the first data row arrives.
            DocumentTemplateSectionInfo currentSection = docTemplate.Sections.Count > 0 ? docTemplate.Sections[0] : null;
            // Документ из СМАРТС (по шаблону): первая строка файла и секции - названия полей, а не данные
            bool skipRow = NotReadFirstString && currentSection != null;
            while (!EndOfSource)
            {
                IList row = (IList)this.ReadNextExchangerRawData(true);
                if (row == null || row.Count == 0)
                    continue;
                string first = row[0] as string;
                if (first != null && first.StartsWith("#"))
                {
                    string sectionName = GetSectionName(first);
                    currentSection = docTemplate.Sections[sectionName];
                    if (currentSection == null)
                    {
                        currentSection = new DocumentTemplateSectionInfo(sectionName);
                        currentSection.OriginalNameValue = first.Substring(1);
                        docTemplate.Sections.Add(currentSection);
                    }
                    // Only a section that already has fields from the template expects a
                    // field-name row to skip; a new section has no fields and takes its next row
                    // as field names anyway.
                    skipRow = NotReadFirstString && currentSection.Items.Count > 0;
                    continue;
                }
                // skipRow consumes exactly one row after the start or after a section switch.
                if (skipRow)
                {
                    skipRow = false;
                    continue;
                }
                if (currentSection == null) // Секций и шаблона нет - это строки документа, первая называет поля
                {
                    currentSection = new DocumentTemplateSectionInfo("DeclaredItems");
                    docTemplate.Sections.Add(currentSection);
                }
                // A section without fields takes this row as its field names; later rows become
                // values only if IsReadedValid accepts them, and each is passed on as a new
                // ArrayList copy.
                if (currentSection.Items.Count == 0)
                    FillDocumentTemplateItemInfo(currentSection, ToTemplateLine(row));
                else if (IsReadedValid(row))
                    this.SetDocumentValues(doc, docType, docImporter, currentSection, new ArrayList(row));
            }
        }

        /// <summary>
        /// Places the sheet cursor for a section. A section not in the loaded template is appended
        /// after the last used row; a template section is written in place at its field row, after
        /// unwritten template sections above it have been removed.
        /// </summary>
        protected override void WriteSectionHeader(DocumentTemplateSectionInfo section, bool writeHeader = true, bool writeFields = true)
        {
            SheetDataProvider provider = this.Provider;
            int[] rows;
            bool fromTemplate = this.templateRows.TryGetValue(section, out rows);
            // The workbook is opened on the first section: from the template file if that section
            // was recorded there, otherwise blank; later sections reuse that workbook.
            if (provider.Workbook == null)
                provider.Open(fromTemplate ? this.templateFile : null);
            ISheet sheet = provider.Sheet;
            if (!fromTemplate)
            {
                // An empty sheet starts at row 0; otherwise writing continues after the last row,
                // e.g. at row 8 when LastRowNum is 7.
                provider.RowIndex = sheet.PhysicalNumberOfRows == 0 ? 0 : sheet.LastRowNum + 1;
                // Appended rows get no style copied from another row.
                provider.StyleRow = null;
                if (writeHeader)
                    this.WriteRow(new ArrayList { "#" + section.OriginalNameValue });
                // Шаблон по умолчанию: без строки полей файл не прочитать обратно
                if (this.WriteOutputSectionFields ?? true)
                    this.WriteRow(section.Items.Select(i => String.IsNullOrEmpty(i.Alias) ? i.OriginalNameValue : i.Alias).ToList());
                return;
            }
            // Unwritten template sections whose field row lies above this one have their rows
            // removed first; NPOI's RemoveRow drops the row objects and does not move later rows
            // up.
            this.ClearSkippedSections(rows[1]);
            // Marked as handled so that the final cleanup in DisposeExchanger keeps its rows.
            this.handledSections.Add(section);
            // When no header is wanted, the template's '#' row is removed at its current position,
            // shifted by insertedRows.
            if (!writeHeader && rows[0] >= 0)
                this.RemoveRow(rows[0] + this.insertedRows);
            // The field row's current position; its height and cell styles are copied to each data
            // row written for the section.
            provider.RowIndex = rows[1] + this.insertedRows;
            provider.StyleRow = sheet.GetRow(provider.RowIndex);
            // Без названий полей первая строка данных заменяет строку полей шаблона
            this.fillFieldRow = !writeFields;
            // When field names are kept, the cursor moves past the field row, e.g. field row 5
            // puts the first data row at 6.
            if (writeFields)
                provider.RowIndex++;
        }

        /// <summary>
        /// Writes one data row at the cursor; if the cursor lies within existing rows, the rows
        /// from it to the end move down one first, so template content below is pushed down instead
        /// of overwritten.
        /// </summary>
        protected override void WriteDocElements(DocumentTemplateSectionInfo section, object value)
        {
            IList values = value as IList;
            if (values == null)
                throw new Exception("Данные для записи не должны отсутствовать");
            SheetDataProvider provider = this.Provider;
            ISheet sheet = provider.Sheet;
            // No shift happens on an empty sheet, past the last row, or when the row being filled
            // is the template field row itself.
            if (!this.fillFieldRow && sheet.PhysicalNumberOfRows > 0 && provider.RowIndex <= sheet.LastRowNum)
            {
                // Moves rows RowIndex..LastRowNum down by one, keeping their heights, which frees
                // RowIndex for this row.
                sheet.ShiftRows(provider.RowIndex, sheet.LastRowNum, 1, true, false);
                // The hook gets the row above the insertion point and a count of 1.
                AdjustRowBreaks(sheet, provider.RowIndex - 1, 1);
                // Each shift moves the later template rows, so their recorded indices need one
                // more row of offset.
                this.insertedRows++;
            }
            this.fillFieldRow = false;
            this.WriteRow(values);
        }

        /// <summary>Убрать строки секций шаблона (выше строки beforeRow шаблона), которые не получили данных.</summary>
        private void ClearSkippedSections(int beforeRow)
        {
            // A section is cleared at most once: only when its field row lies above beforeRow and
            // it was never written, and then its header row (skipped when -1) and its field row
            // are removed at their shifted positions.
            foreach (KeyValuePair<DocumentTemplateSectionInfo, int[]> pair in this.templateRows)
            {
                if (pair.Value[1] >= beforeRow || this.handledSections.Contains(pair.Key))
                    continue;
                // Marked as handled so that neither the next call nor the final cleanup removes
                // the same rows again.
                this.handledSections.Add(pair.Key);
                foreach (int index in pair.Value)
                {
                    if (index >= 0)
                        this.RemoveRow(index + this.insertedRows);
                }
            }
        }

        private void RemoveRow(int index)
        {
            // A position with no row object is ignored.
            IRow row = this.Provider.Sheet.GetRow(index);
            if (row != null)
                this.Provider.Sheet.RemoveRow(row);
        }

        /// <summary>
        /// Провайдер обмена с первым листом книги Excel: чтение строк по порядку, запись строки значений в текущую
        /// строку листа; записываемая книга сохраняется в файл при закрытии обмена.
        /// </summary>
        private class SheetDataProvider : FileBasedDataProviderBase
        {
            /// <summary>
            /// Chooses XSSF (.xlsx) over HSSF (.xls) when a workbook is opened or created.
            /// </summary>
            private readonly bool xlsx;
            /// <summary>
            /// Created on first need for DateTime values written into cells that lack a date
            /// format; one per opened workbook, reset by Open.
            /// </summary>
            private ICellStyle dateStyle;

            public SheetDataProvider(bool xlsx)
            {
                this.xlsx = xlsx;
                this.Id = xlsx ? "xlsx" : "xls";
            }

            public IWorkbook Workbook { get; private set; }

            public ISheet Sheet { get; private set; }

            /// <summary>Следующая читаемая или записываемая строка листа.</summary>
            public int RowIndex { get; set; }

            /// <summary>Строка, стили ячеек которой получают новые строки.</summary>
            public IRow StyleRow { get; set; }

            public override bool InitExchange(string initializationString, ExchangeDirection direction, int firstRow = 0)
            {
                base.InitExchange(initializationString, direction, 0);
                // Reading opens the file at once; writing leaves opening to WriteSectionHeader or,
                // if no section was written, to CloseExchange.
                if (this.IsInited && direction == ExchangeDirection.From)
                    this.Open(this.Filename);
                return this.IsInited;
            }

            /// <summary>Открыть книгу из файла (null - новая книга с пустым листом).</summary>
            public void Open(string filename)
            {
                if (filename == null)
                {
                    this.Workbook = this.xlsx ? (IWorkbook)new XSSFWorkbook() : new HSSFWorkbook();
                    this.Sheet = this.Workbook.CreateSheet();
                }
                else
                {
                    // The stream is disposed right after NPOI loads the workbook, so the file is
                    // not held open during the exchange.
                    using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                        this.Workbook = this.xlsx ? (IWorkbook)new XSSFWorkbook(stream) : new HSSFWorkbook(stream);
                    // Only the first sheet is read or filled; the other sheets stay as loaded and
                    // are written back with the workbook.
                    this.Sheet = this.Workbook.GetSheetAt(0);
                }
                this.RowIndex = 0;
                this.dateStyle = null;
            }

            public override void CloseExchange()
            {
                // Only a writing exchange saves; a write with no sections still produces a file
                // with one empty sheet.
                if (this.IsInited && this.Direction == ExchangeDirection.To)
                {
                    if (this.Workbook == null)
                        this.Open(null);
                    // FileMode.Create replaces any existing file at the target path.
                    using (FileStream stream = new FileStream(this.Filename, FileMode.Create, FileAccess.Write))
                        this.Workbook.Write(stream);
                }
                // The references are dropped, so the next exchange must reopen a workbook.
                this.Workbook = null;
                this.Sheet = null;
                this.StyleRow = null;
                base.CloseExchange();
            }

            public override object RetrieveData(params object[] parameters)
            {
                // Reading ends once RowIndex passes LastRowNum; the index advances even over row
                // numbers that have no row object.
                if (this.Sheet == null || this.RowIndex > this.Sheet.LastRowNum)
                    return null;
                IRow row = this.Sheet.GetRow(this.RowIndex++);
                ArrayList values = new ArrayList();
                // A missing row inside the sheet gives an empty list, which the callers treat as
                // blank.
                if (row != null)
                {
                    // LastCellNum is one past the last cell, so every column up to it is read and
                    // gaps become null.
                    for (int i = 0; i < row.LastCellNum; i++)
                        values.Add(GetCellValue(row.GetCell(i)));
                }
                // Trailing nulls are trimmed, e.g. "A", null, 5, null, null becomes "A", null, 5.
                while (values.Count > 0 && values[values.Count - 1] == null)
                    values.RemoveAt(values.Count - 1);
                return values;
            }

            /// <summary>Записать список значений в текущую строку листа.</summary>
            public override bool SendData(object data, params object[] parameters)
            {
                // data must be an IList; any other type fails this cast with InvalidCastException.
                IList values = (IList)data;
                // An existing row is reused, which is how the template field row gets overwritten
                // in place.
                IRow row = this.Sheet.GetRow(this.RowIndex) ?? this.Sheet.CreateRow(this.RowIndex);
                this.RowIndex++;
                // Styles come only from a different row; when writing onto the style row itself,
                // its own styles stay.
                bool styled = this.StyleRow != null && this.StyleRow != row;
                if (styled)
                    row.Height = this.StyleRow.Height;
                for (int i = 0; i < values.Count; i++)
                {
                    ICell cell = row.GetCell(i) ?? row.CreateCell(i);
                    // Columns with no cell in the style row keep the style the target cell already
                    // has.
                    ICell styleCell = styled ? this.StyleRow.GetCell(i) : null;
                    if (styleCell != null)
                        cell.CellStyle = styleCell.CellStyle;
                    this.SetCellValue(cell, values[i]);
                }
                return true;
            }

            private static object GetCellValue(ICell cell)
            {
                if (cell == null)
                    return null;
                // Formula cells are read through their cached result, so no formula is
                // recalculated here.
                CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                switch (type)
                {
                    case CellType.Numeric:
                        // Numbers with a date format come back as DateTime and all other numbers
                        // as double.
                        if (DateUtil.IsCellDateFormatted(cell))
                            return cell.DateCellValue;
                        return cell.NumericCellValue;
                    case CellType.String:
                        // Empty text reads as null, so trailing empty text cells are trimmed like
                        // blank ones.
                        return String.IsNullOrEmpty(cell.StringCellValue) ? null : cell.StringCellValue;
                    case CellType.Boolean:
                        return cell.BooleanCellValue;
                    case CellType.Error:
                        // Returns the sentinel so the converter can reject the row.
                        return ErrorCell;
                    default:
                        // Blank cells and any other cell type read as null.
                        return null;
                }
            }

            private void SetCellValue(ICell cell, object value)
            {
                // null and empty strings turn the cell Blank instead of writing empty text.
                if (value == null || (value is string && ((string)value).Length == 0))
                {
                    cell.SetCellType(CellType.Blank);
                }
                else if (value is bool)
                {
                    cell.SetCellValue((bool)value);
                }
                else if (value is DateTime)
                {
                    // A date keeps the cell's style when that style already has a date format,
                    // such as one copied from a template row; otherwise the shared date style is
                    // applied.
                    if (!DateUtil.IsADateFormat(cell.CellStyle.DataFormat, cell.CellStyle.GetDataFormatString()))
                    {
                        if (this.dateStyle == null)
                        {
                            this.dateStyle = this.Workbook.CreateCellStyle();
                            this.dateStyle.DataFormat = this.Workbook.CreateDataFormat().GetFormat("dd.mm.yyyy hh:mm:ss");
                        }
                        cell.CellStyle = this.dateStyle;
                    }
                    cell.SetCellValue((DateTime)value);
                }
                else if (!(value is Enum) && Type.GetTypeCode(value.GetType()) >= TypeCode.SByte && Type.GetTypeCode(value.GetType()) <= TypeCode.Decimal)
                {
                    // TypeCode values from SByte through Decimal cover exactly the numeric types,
                    // which become doubles. Enums are excluded because their type code is that of
                    // the underlying integer, so they, and also char, fall through to text.
                    cell.SetCellValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                }
                else
                {
                    cell.SetCellValue(Convertion.ToString(value));
                }
            }
        }
    }

    /// <summary>
    /// Count of incorrect rows skipped while reading; ExcelConverter provides it through RowsCount.
    /// </summary>
    public interface ISkippedRows
    {
        int RowsCount { get; }
    }

    /// <summary>
    /// Enumeration for incorrect row behavior.
    /// </summary>
    public enum IncorrectRowBehaviorEnum
    {
        /// <summary>
        /// As handled in SkipIncorrectRow: abort throws, warn logs and counts, error counts only,
        /// silent does neither; SynchronizerConfigurer falls back to error.
        /// </summary>
        error, warn, silent, abort
    }
}
