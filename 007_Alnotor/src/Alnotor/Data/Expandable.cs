using System.Collections.Generic;
using System.Linq;

namespace Alnotor.Data
{
    /// <summary>
    /// Объект с дополнительными полями (поля типа документа, колонки строк, поля таблиц), которые задаются по имени.
    /// </summary>
    public class Expandable
    {
        public Expandable()
        {
            Fields = new FieldValueCollection();
        }

        public FieldValueCollection Fields { get; set; }

        public object GetField(string name)
        {
            FieldValue field = Fields.FindByFieldName(name);
            return field == null ? null : field.Value;
        }

        public void SetField(string name, object value)
        {
            FieldValue field = Fields.FindByFieldName(name);
            if (field == null)
                Fields.Add(new FieldValue { Name = name, Value = value });
            else
                field.Value = value;
        }
    }

    public class FieldValue
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }

    public class FieldValueCollection : List<FieldValue>
    {
        public FieldValue FindByFieldName(string name)
        {
            return this.FirstOrDefault(f => f.Name == name);
        }
    }
}
