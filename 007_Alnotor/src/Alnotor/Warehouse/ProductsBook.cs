using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Справочник товаров (Alnotor.Warehouse.ProductsBook.xml) и его индекс productsIndex.txt.
    /// </summary>
    public class ProductsBook
    {
        public ProductsBook()
        {
            Products = new ProductCollection();
        }

        /// <summary>Включён ли поиск товаров (индекс справочника построен).</summary>
        public static bool ProductsSearchAvaible { get; set; }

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
    }

    public class Product : Alnotor.Data.Expandable
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Barcode { get; set; }

        public string BasePackingId { get; set; }
    }

    public class ProductCollection : List<Product>
    {
    }
}
