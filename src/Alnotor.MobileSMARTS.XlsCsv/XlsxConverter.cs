/*
 * Excel converter for .xlsx: the extension makes ExcelConverter use XSSF workbooks, and it keeps
 * manual page breaks below inserted rows aligned with the rows that they followed.
 */
using System;
using ExcelFormulaParser;
using Alnotor.Warehouse;
using Special.Configuration;
using Alnotor.Data.Convertion;

using NPOI.SS.UserModel;

namespace Alnotor.MobileSMARTS
{
    public class XlsxConverter : ExcelConverter
    {

        public XlsxConverter() : this(null) { }
        public XlsxConverter(Alnotor.Warehouse.IStorageAccessProvider exchangeProvider) : base(exchangeProvider) { }

        public override string GetExtension()
        {
            return ".xlsx";
        }

        protected override void AdjustRowBreaks(ISheet sheet, int nIndex, int nCount)
        {
            // We will remove and set additional row breaks because after we insert row page is expanded
            int[] rowBreaks = sheet.RowBreaks;
            Array.Sort(rowBreaks);
            // Sorted breaks are moved from the highest down, so a moved break never lands on one
            // still to be processed, e.g. nIndex 5 with breaks 10 and 20 moves 20 to 21, then 10
            // to 11.
            for (int i = rowBreaks.Length - 1; i >= 0; --i)
            {
                int rb = rowBreaks[i];
                if (rb > nIndex)
                {
                    sheet.RemoveRowBreak(rb);
                    rb += nCount;
                    sheet.SetRowBreak(rb);
                }
            }

        }
    }
}
