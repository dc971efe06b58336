using ExcelFormulaParser;
using Alnotor.Warehouse;
using Special.Configuration;
using Alnotor.Data.Convertion;

using NPOI.SS.UserModel;

namespace Alnotor.MobileSMARTS
{
    public interface ISkippedRows
    {
        int RowsCount { get; }
    }

    /// <summary>
    /// Enumeration for incorrect row behavior.
    /// </summary>
    public enum IncorrectRowBehaviorEnum
    {
        error, warn, silent
    }
}
