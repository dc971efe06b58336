/*
 * Collects a table row by row, with each row held as a map from column number to value, and writes
 * the whole table to the log when TableDone is called. Values go into the current row, which is
 * created on demand. RowDone closes that row so the next value starts a new one, and Clear
 * discards everything. Columns are keyed by number rather than position, so a row may have gaps.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Alnotor.Opticon.PassthroughDriver.Interfaces;
using Alnotor.Opticon.PassthroughDriver.Transforms;

namespace Alnotor.Opticon.PassthroughDriver
{
    public class TableBuffer
    {
        List<Dictionary<int,object>> innerList;

        Dictionary<int, object> lastRow;
        /// <summary>
        /// Converts the current row's values to strings and drops the column numbers. A null cell
        /// value throws NullReferenceException.
        /// </summary>
        public  List<string> LastRow
        {
            get
            {
                var myLastRow = lastRow;
                if (myLastRow == null)
                    return null;
                return 
                    myLastRow.Select(
                    delegate(KeyValuePair<int, object> cell)
                        { return cell.Value.ToString(); }).ToList();
            }
        }
        public  int RowCount
        {
            get
            {
                if (innerList != null)
                    return innerList.Count;
                return 0;
            }
        }

        #region тесты
        public TableBuffer()
        {
            Clear();
        }
        
        int nextColumnNumber;

        public void AddRow()
        {
            lastRow=new Dictionary<int,object>();
            innerList.Add(lastRow);
        }

        public void SetNextColumn(int colNumber)
        {
            Log.Write(string.Format("next column {0}", colNumber));
            nextColumnNumber = colNumber;
        }

        /// <summary>
        /// Writes to the column chosen by SetNextColumn without advancing it, so two calls with no
        /// SetNextColumn between them overwrite the same cell.
        /// </summary>
        public void SetColumnValue(object theValue)
        {
            if(lastRow==null)
                AddRow();
            lastRow[nextColumnNumber]= theValue;
        }

        public void SetNextColumnValue(int colIndex, object theValue)
        {
            if(lastRow==null)
                AddRow();
                
            lastRow[colIndex] = theValue;
        }

        internal void Clear()
        {
            innerList = new List<Dictionary<int, object>>();
            lastRow = null;
            nextColumnNumber = 0;
        }
        /// <summary>
        /// An out-of-range row or missing column returns null instead of throwing, as does a cell
        /// holding null.
        /// </summary>
        public object this[int recordIndex, int fieldIndex]
        {
            get
            {
                try
                {
                    return innerList[recordIndex][fieldIndex];
                }catch
                {
                    return null;
                }
            }
        } 
        #endregion


        internal void TableDone()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var row in this.innerList)
            {
                foreach (var cell in row)
                {
                    // Each row becomes one log line, such as '0=abc;3=12;'.
                    sb.Append(string.Format("{0}={1};",cell.Key,cell.Value) );

                }
                sb.AppendLine();

            }
            Log.Write(sb.ToString  ());

        }

        internal void RowDone()
        {
            lastRow = null;
            nextColumnNumber = 0;
        }
    }
}
