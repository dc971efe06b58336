/*
 * Lets an object carry extra fields addressed by name, kept as a list of name/value pairs.
 * GetField and SetField find a name by exact, case-sensitive match, and SetField updates the first
 * match or appends a new pair. FieldDictionary is an IDictionary view over the same list, handed
 * out by DynamicFields, so writes through it land in Fields, while the key and value lists it
 * returns are copies.
 */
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

        /// <summary>
        /// Fields is the serialized store; DynamicFields is skipped by XML serialization and
        /// rebuilt from it.
        /// </summary>
        public FieldValueCollection Fields { get; set; }

        /// <summary>
        /// Те же поля как словарь "имя - значение" (изменения попадают в Fields); через него API выдаёт и принимает
        /// поля как динамические свойства.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public IDictionary<string, object> DynamicFields
        {
            // Each get returns a new wrapper over this object, not a copy of the fields, so writes
            // through the wrapper change Fields directly.
            get { return new FieldDictionary(this); }
            // Assigning merges: each incoming pair is added or overwrites the field of that name,
            // and fields absent from the incoming dictionary are kept.
            set
            {
                foreach (KeyValuePair<string, object> field in value)
                    SetField(field.Key, field.Value);
            }
        }

        public object GetField(string name)
        {
            FieldValue field = Fields.FindByFieldName(name);
            // A missing field and a field holding null both return null; TryGetValue on the
            // dictionary view tells the two apart.
            return field == null ? null : field.Value;
        }

        public void SetField(string name, object value)
        {
            FieldValue field = Fields.FindByFieldName(name);
            // Names stay unique as long as fields are added only here, because an existing name is
            // updated in place.
            if (field == null)
                Fields.Add(new FieldValue { Name = name, Value = value });
            else
                field.Value = value;
        }
    }

    /// <summary>
    /// Словарь над полями объекта.
    /// </summary>
    internal class FieldDictionary : IDictionary<string, object>
    {
        private readonly Expandable owner;

        public FieldDictionary(Expandable owner)
        {
            this.owner = owner;
        }

        public object this[string key]
        {
            get
            {
                object value;
                // Unlike GetField, a missing key throws KeyNotFoundException, as IDictionary
                // callers expect. The setter adds or updates.
                if (!TryGetValue(key, out value))
                    throw new KeyNotFoundException(key);
                return value;
            }
            set { owner.SetField(key, value); }
        }

        public ICollection<string> Keys
        {
            // Keys and Values are snapshot lists and do not follow later changes to the fields.
            get { return owner.Fields.Select(f => f.Name).ToList(); }
        }

        public ICollection<object> Values
        {
            get { return owner.Fields.Select(f => f.Value).ToList(); }
        }

        public int Count
        {
            get { return owner.Fields.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(string key, object value)
        {
            // Add rejects an existing name with ArgumentException, while the indexer setter
            // overwrites it.
            if (ContainsKey(key))
                throw new System.ArgumentException("Поле уже есть: " + key);
            owner.SetField(key, value);
        }

        public void Add(KeyValuePair<string, object> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            owner.Fields.Clear();
        }

        public bool Contains(KeyValuePair<string, object> item)
        {
            object value;
            return TryGetValue(item.Key, out value) && Equals(value, item.Value);
        }

        public bool ContainsKey(string key)
        {
            return owner.Fields.FindByFieldName(key) != null;
        }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            foreach (KeyValuePair<string, object> pair in this)
                array[arrayIndex++] = pair;
        }

        public bool Remove(string key)
        {
            // Removes every entry with this exact name, so duplicates in Fields all go, and
            // reports whether any existed.
            return owner.Fields.RemoveAll(f => f.Name == key) > 0;
        }

        public bool Remove(KeyValuePair<string, object> item)
        {
            return Contains(item) && Remove(item.Key);
        }

        public bool TryGetValue(string key, out object value)
        {
            FieldValue field = owner.Fields.FindByFieldName(key);
            value = field == null ? null : field.Value;
            return field != null;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // Enumerates a copied list, so changing fields inside a foreach over the dictionary
            // does not break the loop.
            return owner.Fields.Select(f => new KeyValuePair<string, object>(f.Name, f.Value)).ToList().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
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
            // Uses an exact ordinal match; the first entry wins if a name occurs twice.
            return this.FirstOrDefault(f => f.Name == name);
        }
    }
}
