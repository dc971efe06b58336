using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Документ склада (файл XML с корневым элементом Document): строки плана и факта и история состояний.
    /// </summary>
    public class Document
    {
        public Document()
        {
            States = new List<DocumentState>();
            DeclaredItems = new List<DocumentItem>();
            CurrentItems = new List<DocumentItem>();
        }

        public string Id { get; set; }

        public bool Finished { get; set; }

        public List<DocumentState> States { get; set; }

        public List<DocumentItem> DeclaredItems { get; set; }

        public List<DocumentItem> CurrentItems { get; set; }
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
    /// Строка документа: товар и количество.
    /// </summary>
    public class DocumentItem
    {
        public string ProductId { get; set; }

        public decimal Quantity { get; set; }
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
