using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Alnotor.Infrastructure;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Справочник товаров (Alnotor.Warehouse.ProductsBook.xml) и его индекс productsIndex.txt.
    /// Current - справочник базы, открытой StorageManager.Open.
    /// </summary>
    public class ProductsBook
    {
        internal const string IndexFileName = "productsIndex.txt";

        public ProductsBook()
        {
            Products = new ProductCollection();
        }

        private static readonly object searchSync = new object();
        private static StorageConnector searchConnector;
        private static ProductsBook searchedBook;

        /// <summary>Включён ли поиск товаров строк документов в справочнике базы (StorageConnector.EnableProductsSearch).</summary>
        public static bool ProductsSearchAvaible { get; set; }

        /// <summary>База, в справочнике которой ищутся товары строк документов.</summary>
        internal static void SearchIn(StorageConnector connector)
        {
            lock (searchSync)
            {
                searchConnector = connector;
                searchedBook = null;
            }
        }

        /// <summary>
        /// Товар из справочника базы по Id (справочник перечитывается, когда его файл изменился); null, если поиск
        /// не включён или товара нет.
        /// </summary>
        public static Product FindProduct(string id)
        {
            if (!ProductsSearchAvaible || string.IsNullOrEmpty(id))
                return null;
            lock (searchSync)
            {
                if (searchConnector == null)
                    return null;
                if (searchedBook == null || searchedBook.Version != searchConnector.GetProductsVersion())
                    searchedBook = searchConnector.GetProducts();
                return searchedBook.Products.FindById(id);
            }
        }

        /// <summary>Справочник открытой базы (null, пока база не открыта).</summary>
        public static ProductsBook Current { get; internal set; }

        public string Version { get; set; }

        public ProductCollection Products { get; set; }

        /// <summary>
        /// Пишет индекс: строка на товар "Id|Имя|Штрихкод&lt;TAB&gt;смещение в файле справочника".
        /// </summary>
        public void SaveProductsIndex(IDictionary<object, uint> index, string fileName)
        {
            File.WriteAllLines(fileName, index.Where(p => p.Key is Product).Select(p =>
            {
                var product = (Product)p.Key;
                return string.Join("|", product.Id, product.Name, product.Barcode) + "\t" + p.Value;
            }), Encoding.UTF8);
        }

        /// <summary>Убирает товар из справочника открытой базы, не сохраняя справочник.</summary>
        public static void RemoveProductWithoutSaving(Product product)
        {
            ProductsBook book = OpenedBook();
            lock (book)
                book.Products.Remove(product);
            BaseRuntimeContext.Current.ProductBookManager.Forget(product.Id);
        }

        /// <summary>
        /// Записывает справочник открытой базы в его файл (и индекс, если у базы он есть).
        /// </summary>
        public static void Persist()
        {
            ProductsBook book = OpenedBook();
            lock (book)
            {
                string indexFile = StorageManager.PathOf(IndexFileName);
                if (File.Exists(indexFile))
                {
                    lock (StorageManager.WriteSync)
                        book.SaveProductsIndex(AppsManager.Serializer.SerializeWithIndex(book, StorageManager.PathOf(StorageConnector.ProductsFileName)), indexFile);
                }
                else
                    StorageManager.Save(book, StorageConnector.ProductsFileName);
            }
        }

        private static ProductsBook OpenedBook()
        {
            if (Current == null)
                throw new InvalidOperationException("База не открыта.");
            return Current;
        }
    }

    public class Product : Alnotor.Data.Expandable
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Barcode { get; set; }

        /// <summary>Артикул.</summary>
        public string Marking { get; set; }

        public string BasePackingId { get; set; }
    }

    public class ProductCollection : List<Product>
    {
        public Product FindById(string id)
        {
            return this.FirstOrDefault(p => p.Id == id);
        }
    }

    /// <summary>
    /// Упаковка товара: её дополнительные поля.
    /// </summary>
    public class Packing : Alnotor.Data.Expandable
    {
    }
}
