/*
 * Write-only settings for a processor: the convert and templates folders, the file path and the
 * document template.
 */
using ExcelFormulaParser;
using Alnotor.Warehouse;
using Special.Configuration;
using Alnotor.Data.Convertion;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.HSSF.Record;
using System.Windows.Forms;

namespace Alnotor.MobileSMARTS
{
    public interface IProcessorParams
    {
        string ConvertFolder { set; }
        string TemplatesFolder { set; }
        string FilePath { set; }
        DocumentTemplateInfo DocTemplate { set; }
    }
}
