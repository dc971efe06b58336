/*
 * Excel converter for the .xls format: the ".xls" extension makes ExcelConverter create HSSF
 * workbooks, and inserting rows leaves page breaks in place because AdjustRowBreaks does nothing.
 */
using ExcelFormulaParser;
using Alnotor.Warehouse;
using Special.Configuration;
using Alnotor.Data.Convertion;

using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.HSSF.Record;

namespace Alnotor.MobileSMARTS
{
    public class XlsConverterNPOI : ExcelConverter
    {
        public XlsConverterNPOI() : this(null) { }
        public XlsConverterNPOI(Alnotor.Warehouse.IStorageAccessProvider exchangeProvider) : base(exchangeProvider) { }

        public override string GetExtension()
        {
            return ".xls";
        }

        protected override void AdjustRowBreaks(ISheet sheet, int nIndex, int nCount)
        {
        }
       
    }
}
