using System;
using System.Collections.Generic;
using System.Linq;
using Alnotor.Data;
using Alnotor.Licensing;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Документ склада (файл XML с корневым элементом Document): шапка, строки плана, факта и сводные, таблицы документа.
    /// </summary>
    public class Document : Expandable
    {
        private bool updating;

        public Document()
        {
            States = new List<DocumentState>();
            DeclaredItems = new DocumentItemCollection();
            CurrentItems = new DocumentItemCollection();
            Tables = new DocumentTableCollection();
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public string DocumentTypeName { get; set; }

        public string Appointment { get; set; }

        public string WarehouseId { get; set; }

        public string DeviceId { get; set; }

        public DateTime CreateDate { get; set; }

        public bool Finished { get; set; }

        public LicenseStatus LicenseStatus { get; set; }

        public List<DocumentState> States { get; set; }

        public DocumentItemCollection DeclaredItems { get; set; }

        public DocumentItemCollection CurrentItems { get; set; }

        /// <summary>
        /// Сводные строки: план и факт по каждому товару и упаковке в одной строке.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public DocumentItemCollection CombinedItems
        {
            get
            {
                var combined = new DocumentItemCollection();
                foreach (DocumentItem item in DeclaredItems.Concat(CurrentItems))
                {
                    DocumentItem line = combined.FirstOrDefault(c => c.ProductId == item.ProductId && c.PackingId == item.PackingId);
                    if (line == null)
                    {
                        combined.Add(line = new DocumentItem { ProductId = item.ProductId, PackingId = item.PackingId, Product = item.Product });
                        line.Fields.AddRange(item.Fields);
                    }
                    line.DeclaredQuantity += item.DeclaredQuantity;
                    line.CurrentQuantity += item.CurrentQuantity;
                }
                return combined;
            }
        }

        public DocumentTableCollection Tables { get; set; }

        /// <summary>
        /// Удаляет строку из строк плана или факта документа; null или чужая строка - ничего не меняется.
        /// </summary>
        public void DeleteItem(DocumentItem item)
        {
            if (item == null)
                return;
            if (!DeclaredItems.Remove(item))
                CurrentItems.Remove(item);
        }

        /// <summary>
        /// Отмечает, что документ сейчас изменяется (true) или изменение закончено (false).
        /// </summary>
        public void SetUpdatingState(bool updating)
        {
            this.updating = updating;
        }
    }

    /// <summary>
    /// Состояние документа: изменён ли он и когда.
    /// </summary>
    public class DocumentState
    {
        public bool Modified { get; set; }

        public DateTime ModifiedDate { get; set; }
    }

    /// <summary>
    /// Строка документа: товар, упаковка и количество.
    /// </summary>
    public class DocumentItem : Expandable
    {
        public DocumentItem()
        {
            Lines = new DocumentItemCollection();
        }

        /// <summary>Уникальный код строки.</summary>
        public string Uid { get; set; }

        public string ProductId { get; set; }

        public string PackingId { get; set; }

        public decimal DeclaredQuantity { get; set; }

        public decimal CurrentQuantity { get; set; }

        private Product product;

        /// <summary>Товар строки: заданный, иначе найденный по ProductId в справочнике базы (ProductsBook.FindProduct).</summary>
        [System.Xml.Serialization.XmlIgnore]
        public Product Product
        {
            get { return product ?? ProductsBook.FindProduct(ProductId); }
            set { product = value; }
        }

        /// <summary>Наименование товара строки; без товара - поле строки с этим именем.</summary>
        [System.Xml.Serialization.XmlIgnore]
        public string ProductName
        {
            get { return Product != null ? Product.Name : GetField("ProductName") as string; }
            set { SetField("ProductName", value); }
        }

        /// <summary>Штрихкод товара строки; без товара - поле строки с этим именем.</summary>
        [System.Xml.Serialization.XmlIgnore]
        public string ProductBarcode
        {
            get { return Product != null ? Product.Barcode : GetField("ProductBarcode") as string; }
            set { SetField("ProductBarcode", value); }
        }

        /// <summary>Артикул товара строки; без товара - поле строки с этим именем.</summary>
        [System.Xml.Serialization.XmlIgnore]
        public string ProductMarking
        {
            get { return Product != null ? Product.Marking : GetField("ProductMarking") as string; }
            set { SetField("ProductMarking", value); }
        }

        /// <summary>Строки, из которых состоит эта строка.</summary>
        public DocumentItemCollection Lines { get; set; }
    }

    public class DocumentItemCollection : List<DocumentItem>
    {
    }

    /// <summary>
    /// Таблица документа или дополнительная таблица базы: имя и строки.
    /// </summary>
    public class DocumentTable
    {
        public DocumentTable()
        {
            Rows = new RowCollection();
        }

        public string Name { get; set; }

        /// <summary>
        /// Описание таблицы из конфигурации (в файл не пишется: при загрузке берётся из конфигурации по имени).
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public DocumentTableInfo Info { get; set; }

        public RowCollection Rows { get; set; }

        /// <summary>Задаёт описание таблицы и ставит её строкам обратную ссылку на неё.</summary>
        internal void Attach(DocumentTableInfo info)
        {
            Info = info;
            foreach (Row row in Rows.Where(r => r != null))
                row.DocumentTable = this;
        }
    }

    public class DocumentTableCollection : List<DocumentTable>
    {
        public DocumentTable FindByName(string name)
        {
            return this.FirstOrDefault(t => t.Name == name);
        }
    }

    /// <summary>
    /// Строка таблицы: значения её полей.
    /// </summary>
    public class Row : Expandable
    {
        /// <summary>Уникальный код строки.</summary>
        public string Uid { get; set; }

        /// <summary>Таблица, которой принадлежит строка.</summary>
        [System.Xml.Serialization.XmlIgnore]
        public DocumentTable DocumentTable { get; set; }

        public void InternalSetUid(string uid)
        {
            Uid = uid;
        }
    }

    public class RowCollection : List<Row>
    {
        /// <summary>
        /// Строки принадлежат таблице с описанием info: каждой строке ставится ссылка на таблицу с этим описанием и этими строками.
        /// </summary>
        public void SetDocumentTableInfo(DocumentTableInfo info)
        {
            new DocumentTable { Name = info == null ? null : info.Name, Rows = this }.Attach(info);
        }

        public Row FindByUid(string uid)
        {
            return this.FirstOrDefault(r => r.Uid == uid);
        }
    }

    public class DocumentCollection : List<Document>
    {
        public Document FindById(string id)
        {
            return this.FirstOrDefault(d => d.Id == id);
        }

        public DocumentCollection FindByDocumentTypeName(string documentTypeName)
        {
            var found = new DocumentCollection();
            found.AddRange(this.Where(d => d.DocumentTypeName == documentTypeName));
            return found;
        }
    }

    public static class DocumentProductsHelper
    {
        /// <summary>
        /// Папка справочника товаров документа рядом с его файлом.
        /// </summary>
        public static string GetDocumentProductsDir(Document document)
        {
            return "Products_" + document.Id;
        }
    }
}
