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
        public string ProductId { get; set; }

        public string PackingId { get; set; }

        public decimal DeclaredQuantity { get; set; }

        public decimal CurrentQuantity { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public Product Product { get; set; }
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

        public RowCollection Rows { get; set; }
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
    }

    public class RowCollection : List<Row>
    {
    }

    public class DocumentCollection : List<Document>
    {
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
