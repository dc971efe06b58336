/*
 * Pairs a column number and field name with a MappedEntity, in a list that can also be searched by
 * column.
 */
using System.Collections.Generic;

namespace Alnotor.Opticon.PassthroughDriver.Transforms
{
    public class FieldTransform
    {
        public int ColumnNumber;
        public string FieldName;
        public MappedEntity MapsTo;
    }

    public class FieldsList:List<FieldTransform>  
    {
        public void Add(FieldTransform ft)
        {
            base.Add(ft);
            byIndex[ft.ColumnNumber] = ft;
        }
        /// <summary>
        /// Hides List's positional indexer: the argument is a column number, and an unknown column
        /// returns null.
        /// </summary>
        public FieldTransform this[int index]
        {
            get
            {
                if (byIndex.ContainsKey(index))
                {
                    return byIndex[index];
                }
                return null;
            }
        }

        
        Dictionary<int, FieldTransform> byIndex = new Dictionary<int, FieldTransform>();
    }
}
