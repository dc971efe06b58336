/*
 * Declares what exchange code uses to read a base's model and to write data into it. It reads
 * document types, environment, table descriptions, products and warehouses. Tables, cells and
 * products each go in through a Begin, Add and End trio: the Begin call takes the column names as
 * a string array, and each Add call passes one row as an object array. Users, pallets and single
 * documents each go in with one call.
 */
using System;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Доступ программ обмена к базе: чтение модели и выгрузка справочников, таблиц, ячеек и документов.
    /// </summary>
    public interface IStorageAccessProvider
    {
        /// <summary>
        /// Each of the four table-upload events carries a TableExchangeEventArgs. Its Rows holds a
        /// whole row collection and its Row holds one row, so a subscriber can inspect or replace
        /// either.
        /// </summary>
        event EventHandler<TableExchangeEventArgs> UploadingTableBegining;
        event EventHandler<TableExchangeEventArgs> UploadingTableRowAdding;
        event EventHandler<TableExchangeEventArgs> UploadingTableRowAdded;
        event EventHandler<TableExchangeEventArgs> UploadingTableEnding;

        DocumentTypeCollection GetDocumentTypes();

        Environment GetEnvironment();

        DocumentTableInfoCollection GetTableInfos();

        ProductCollection GetProducts();

        WarehouseCollection GetWarehouses();

        void BeginUploadTableArr(string[] schema, string tableName, bool clear);

        void AddRowToUploadTableArr(object[] values);

        void EndUploadTableArr();

        void BeginUploadCellsArr(string[] schema, bool overwrite);

        void AddCellToUploadArr(object[] values);

        void EndUploadCellsArr();

        /// <summary>
        /// Apart from the schema, the only product-upload settings are positional booleans, so
        /// callers must keep the argument order: clear, overwrite, createNameLookup, buildIndex.
        /// </summary>
        void BeginUploadProductsArr(string[] schema, bool clear, bool overwrite, bool createNameLookup, bool buildIndex);

        void AddProductToUploadArr(object[] values);

        void EndUploadProductsArr();

        void ResetUploadProductsArr();

        void SetUsers(UserCollection users, bool overwriteAll);

        void SetPallets(PalletCollection pallets);

        void UploadDocument(Document document);
    }

    /// <summary>
    /// Событие выгрузки таблицы: строки таблицы или текущая строка; Handled - обработчик принял (или подменил) данные.
    /// </summary>
    public class TableExchangeEventArgs : EventArgs
    {
        public RowCollection Rows { get; set; }

        public Row Row { get; set; }

        public bool Handled { get; set; }
    }
}
