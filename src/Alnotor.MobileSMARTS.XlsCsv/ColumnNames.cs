using System.Collections.Generic;
using System.Linq;
using Alnotor.Data.Convertion;
using Alnotor.MobileSMARTS;

namespace Alnotor.Warehouse.DownloadingTask
{
    /// <summary>
    /// Заголовки колонок файла товаров (в том числе русские и устаревшие) в имена полей товара.
    /// </summary>
    public static class ProductColumnNames
    {
        private static readonly Dictionary<string, string> mapping = new Dictionary<string, string>
        {
            { "идентификатор|ид|код|ProductId|Id", "Id" },
            { "название|наименование|имя|ProductName|Name", "Name" },
            { "штрихкод|штрихкоды|шк|ProductBarcode|Barcode", "Barcode" },
            { "артикул|ProductMarking|Marking", "Marking" },
            { "ИдУпаковки|Упаковка|PackingId|BasePackingId", "BasePackingId" }
        };

        public static string TranslateObsoleteFieldName(string name)
        {
            return ColumnNames.Translate(mapping, name);
        }
    }

    /// <summary>
    /// Заголовки колонок файла мест хранения (ячеек) в имена их полей.
    /// </summary>
    public static class CellsColumnNames
    {
        private static readonly Dictionary<string, string> mapping = new Dictionary<string, string>
        {
            { "идентификатор|ид|код|ячейка|CellId|Id", "Id" },
            { "название|наименование|имя|CellName|Name", "Name" },
            { "штрихкод|шк|CellBarcode|Barcode", "Barcode" }
        };

        public static string TranslateObsoleteFieldName(string name)
        {
            return ColumnNames.Translate(mapping, name);
        }
    }

}

namespace Alnotor.Data.Convertion
{
    /// <summary>
    /// Перевод заголовка колонки по таблице "варианты через | - имя поля".
    /// </summary>
    internal static class ColumnNames
    {
        internal static string Translate(Dictionary<string, string> mapping, string name)
        {
            return mapping.Where(m => Alnotor.MobileSMARTS.ExchangeHelper.CheckName(m.Key, name.Trim())).Select(m => m.Value).FirstOrDefault() ?? name;
        }
    }
}
