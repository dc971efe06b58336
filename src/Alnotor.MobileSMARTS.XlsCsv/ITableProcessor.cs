/*
 * Table import hooks: pre and post callbacks around a whole table and around each row, with the
 * post hooks taking the result by ref, plus ParseRow, which splits a text row by schema.
 */
using System.Collections.Generic;
using ExcelFormulaParser;
using Alnotor.Warehouse;
using Special.Configuration;
using Alnotor.Data.Convertion;

using NPOI.SS.UserModel;

namespace Alnotor.MobileSMARTS
{
    public interface ITableProcessor
    {
        RowCollection OnPreTable(DocumentTableInfo tableInfo);
        void OnPostTable(DocumentTableInfo tableInfo, ref RowCollection rows);
        Row OnPreTableRow(DocumentTableInfo tableInfo);
        bool OnPostTableRow(DocumentTableInfo tableInfo, ref Row row);
        bool ParseRow(string textRow, DocumentTableInfo tableInfo, string[] schema, out System.Collections.IList result);
    }
}
