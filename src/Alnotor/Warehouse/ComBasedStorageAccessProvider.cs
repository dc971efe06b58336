/*
 * Implements IStorageAccessProvider on top of a StorageConnector. Read calls go straight to the
 * connector's environment and product book. Tables, cells and products are uploaded in three
 * phases: Begin stores the schema and starts a collection in fields, Add fills one entry per call,
 * and End writes the collection through the connector. Table and cell uploads share the schema and
 * rows fields, so on one instance a Begin must come before its Adds and End, and uploads of
 * different kinds cannot be interleaved.
 */
using System;
using System.Linq;
using Alnotor.Data;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Доступ программ обмена к базе через StorageConnector: выгрузка идёт порциями строк (Begin/Add/End), таблицы - с
    /// событиями, в которых обработчик может подменить строки.
    /// </summary>
    public class ComBasedStorageAccessProvider : IStorageAccessProvider
    {
        private readonly StorageConnector connector;
        /// <summary>
        /// Column names of the current upload; Fill matches each value to the name at the same
        /// position.
        /// </summary>
        private string[] schema;
        private string tableName;
        /// <summary>
        /// Rows being built by the current table or cell upload.
        /// </summary>
        private RowCollection rows;
        private ProductsBook products;
        private bool skipEmptyIds;
        private bool createNameLookup;
        private bool createIndex;

        public ComBasedStorageAccessProvider(StorageConnector connector)
        {
            this.connector = connector;
        }

        public event EventHandler<TableExchangeEventArgs> UploadingTableBegining;
        public event EventHandler<TableExchangeEventArgs> UploadingTableRowAdding;
        public event EventHandler<TableExchangeEventArgs> UploadingTableRowAdded;
        public event EventHandler<TableExchangeEventArgs> UploadingTableEnding;

        public DocumentTypeCollection GetDocumentTypes()
        {
            return connector.GetEnvironment().DocumentTypes;
        }

        public Environment GetEnvironment()
        {
            return connector.GetEnvironment();
        }

        public DocumentTableInfoCollection GetTableInfos()
        {
            return connector.GetEnvironment().Tables;
        }

        public ProductCollection GetProducts()
        {
            return connector.GetProducts().Products;
        }

        public WarehouseCollection GetWarehouses()
        {
            return connector.GetEnvironment().Warehouses;
        }

        public void BeginUploadTableArr(string[] schema, string tableName, bool clear)
        {
            this.schema = schema;
            this.tableName = tableName;
            var args = new TableExchangeEventArgs();
            Raise(UploadingTableBegining, args);
            // A Begining handler can supply its own collection by setting Handled and Rows;
            // otherwise the upload starts with an empty one.
            rows = args.Handled && args.Rows != null ? args.Rows : new RowCollection();
            if (!clear)
                rows.InsertRange(0, connector.GetTable(tableName).Rows);
        }

        public void AddRowToUploadTableArr(object[] values)
        {
            var args = new TableExchangeEventArgs();
            Raise(UploadingTableRowAdding, args);
            // A RowAdding handler may supply a ready row; the values are filled into it either
            // way.
            Row row = args.Handled && args.Row != null ? args.Row : new Row();
            Fill(row, values);
            // The RowAdded event starts with Handled true and the filled row, so a handler can
            // drop the row (Handled false or Row null) or put a different one in its place.
            args = new TableExchangeEventArgs { Row = row, Handled = true };
            Raise(UploadingTableRowAdded, args);
            if (args.Handled && args.Row != null)
                rows.Add(args.Row);
        }

        public void EndUploadTableArr()
        {
            var args = new TableExchangeEventArgs { Rows = rows };
            Raise(UploadingTableEnding, args);
            // An Ending handler may replace the rows; if it leaves Rows null, the rows built here
            // are saved instead.
            connector.SaveTable(new DocumentTable { Name = tableName, Rows = args.Rows ?? rows }, System.IO.Path.Combine(TableStorage.TablesFolder, tableName + ".xml"));
        }

        public void BeginUploadCellsArr(string[] schema, bool overwrite)
        {
            this.schema = schema;
            // Without overwrite, the new cells are merged into the cells already stored.
            rows = overwrite ? new RowCollection() : connector.GetCells().Rows;
        }

        public void AddCellToUploadArr(object[] values)
        {
            var row = new Row();
            Fill(row, values);
            object id = row.GetField("Id");
            if (id != null)
                rows.RemoveAll(r => Equals(r.GetField("Id"), id));
            rows.Add(row);
        }

        public void EndUploadCellsArr()
        {
            connector.SaveTable(new DocumentTable { Name = "Cells", Rows = rows }, StorageConnector.CellsFileName);
        }

        /// <param name="skipEmptyIds">не выгружать товары без идентификатора</param>
        /// <param name="overwrite">заменить весь справочник; иначе товары с теми же Id заменяются</param>
        /// <param name="createNameLookup">упорядочить справочник по наименованию для поиска</param>
        /// <param name="createIndex">построить индекс productsIndex.txt</param>
        public void BeginUploadProductsArr(string[] schema, bool skipEmptyIds, bool overwrite, bool createNameLookup, bool createIndex)
        {
            this.schema = schema;
            this.skipEmptyIds = skipEmptyIds;
            this.createNameLookup = createNameLookup;
            this.createIndex = createIndex;
            // Without overwrite, the upload starts from the stored book, so existing products that
            // are not re-sent are kept.
            products = overwrite ? new ProductsBook() : connector.GetProducts();
        }

        public void AddProductToUploadArr(object[] values)
        {
            var product = new Product();
            Fill(product, values);
            if (skipEmptyIds && string.IsNullOrEmpty(product.Id))
                return;
            // Products are matched by Id with ==, so when empty Ids are not skipped, a product
            // with a null Id replaces the previous product with a null Id.
            products.Products.RemoveAll(p => p.Id == product.Id);
            products.Products.Add(product);
        }

        public void EndUploadProductsArr()
        {
            if (createNameLookup)
                products.Products.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            connector.SaveProducts(products, createIndex);
            // Both End and Reset drop the book; Reset does so without saving anything.
            products = null;
        }

        public void ResetUploadProductsArr()
        {
            products = null;
        }

        public void SetUsers(UserCollection users, bool overwriteAll)
        {
            connector.SetUsers(users, overwriteAll);
        }

        public void SetPallets(PalletCollection pallets)
        {
            connector.SetPallets(pallets);
        }

        public void UploadDocument(Document document)
        {
            connector.SaveDocument(document);
        }

        private void Raise(EventHandler<TableExchangeEventArgs> handler, TableExchangeEventArgs args)
        {
            if (handler != null)
                handler(this, args);
        }

        /// <summary>
        /// Значения по схеме: в свойство объекта с тем же именем (строкой), иначе в дополнительное поле.
        /// </summary>
        private void Fill(Expandable target, object[] values)
        {
            // Extra values or extra schema names beyond the shorter of the two arrays are ignored.
            for (int i = 0; i < schema.Length && i < values.Length; i++)
            {
                var property = target.GetType().GetProperty(schema[i]);
                // Only a writable string property takes the value, as its ToString (null stays
                // null); any other name, including a non-string property, goes to an extra field
                // with the raw value.
                if (property != null && property.PropertyType == typeof(string) && property.CanWrite)
                    property.SetValue(target, values[i] == null ? null : values[i].ToString(), null);
                else
                    target.SetField(schema[i], values[i]);
            }
        }
    }
}
