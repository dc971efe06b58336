/*
 * Holds '|'-separated lists of column headers accepted for standard item fields and maps each list
 * to a canonical field name. CsvConverter uses the lists to recognise template headers on export,
 * and TranslateObsoleteName to rename imported header names; matching is done by
 * ExchangeHelper.CheckName.
 */
using System;
using System.Collections.Generic;

namespace Alnotor.MobileSMARTS
{
    public class DocumentNames
    {
        public static string nameColumn = @"название|наименование|имя|ProductName";
        public static string idColumn = @"идентификатор|ид|ид.|код|ProductId";
        public static string packingIdColumn = @"ИдУпаковки|Ид. упаковки|Упаковка|PackingId";
        public static string barcodesColumn = @"штрихкоды|штрихкод|Инвентаризационный номер|Инвентарный номер|Инв. номер|шк|ProductBarcode";
        public static string markingColumn = @"артикул|ProductMarking";
        public static string unitColumn = @"ед. изм.|единица|PackingName";
        public static string declaredColumn = @"заявлено|план|DeclaredQuantity";
        public static string currentColumn = @"принято|факт|CurrentQuantity";
        public static string ssccColumn = @"Паллета|Паллет|Палета|Палет|Контейнер|Поддон|SSCC";
        public static string firstCellColumn = @"Ячейка1|Источник|Место хранения|Из ячейки|Откуда|FirstCellId";
        public static string secondCellColumn = @"Ячейка2|Приемник|В ячейку|Куда|SecondCellId";
        public static string priceColumn = @"Цена|Стоимость|price";

        /// <summary>
        /// Keys are the list strings as they stand when the static constructor runs; reassigning a
        /// public list later changes header matching in CsvConverter's template export but not this
        /// mapping.
        /// </summary>
        static private Dictionary<string, string> mapping = new Dictionary<string, string>(12);

        static DocumentNames()
        {
            mapping.Add(nameColumn, "ProductName");
            mapping.Add(idColumn, "ProductId");
            mapping.Add(packingIdColumn, "PackingId");
            mapping.Add(barcodesColumn, "ProductBarcode");
            mapping.Add(markingColumn, "ProductMarking");
            mapping.Add(unitColumn, "PackingName");
            mapping.Add(declaredColumn, "DeclaredQuantity");
            mapping.Add(currentColumn, "CurrentQuantity");
            mapping.Add(ssccColumn, "SSCC");
            mapping.Add(firstCellColumn, "FirstCellId");
            mapping.Add(secondCellColumn, "SecondCellId");
            mapping.Add(priceColumn, "price");
        }

        /// <summary>
        /// Returns the canonical name of the first mapping entry whose list CheckName accepts, with
        /// fTranslated true; an unmatched name comes back unchanged with fTranslated false, and a
        /// null or empty name throws ArgumentNullException.
        /// </summary>
        public static string TranslateObsoleteName(string value, out bool fTranslated)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException("Название поля не должно быть пустым.");
            }
            foreach (var d in mapping)
            {
                if (ExchangeHelper.CheckName(d.Key, value))
                {
                    fTranslated = true;
                    return d.Value;
                }
            }
            fTranslated = false;
            return value;
        }
    }
}
