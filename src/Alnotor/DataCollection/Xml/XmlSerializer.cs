/*
 * Turns product objects into XML and back, naming the root element after the type so that reading
 * can recover the type from that name alone. Deserialize peeks at the root name, resolves it with
 * FindType, then parses the whole text. Both directions share a static per-type cache of framework
 * serializers. SerializeWithIndex writes the XML and then scans that same text for the elements of
 * each item in the object's collection properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Alnotor.DataCollection.DataAccess;

namespace Alnotor.DataCollection.Xml
{
    /// <summary>
    /// XML-сериализатор объектов продукта: корневой элемент называется по имени типа, а при чтении тип ищется
    /// по этому имени в пространствах имён SerializationContext.TryOutNamespaces, затем среди TypeProvider.
    /// </summary>
    public class XmlSerializer
    {
        /// <summary>
        /// Shared by all instances and guarded by the lock in For, so each type's serializer is
        /// built once and reused.
        /// </summary>
        private static readonly Dictionary<Type, System.Xml.Serialization.XmlSerializer> serializers = new Dictionary<Type, System.Xml.Serialization.XmlSerializer>();
        /// <summary>
        /// A single empty prefix mapping, which keeps the framework from adding xsi and xsd
        /// namespace declarations to the root element.
        /// </summary>
        private static readonly System.Xml.Serialization.XmlSerializerNamespaces noNamespaces = new System.Xml.Serialization.XmlSerializerNamespaces(new[] { new System.Xml.XmlQualifiedName("", "") });

        public XmlSerializer()
        {
            TypeProvider = new List<Type>();
        }

        public List<Type> TypeProvider { get; private set; }

        public string Serialize(object obj)
        {
            var text = new StringWriter();
            var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
            using (var writer = XmlWriter.Create(text, settings))
                For(obj.GetType()).Serialize(writer, obj, noNamespaces);
            return text.ToString();
        }

        public object Deserialize(string xml)
        {
            string name;
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                // Only the root's local name is needed here; the framework serializer below parses
                // the string again from the start.
                reader.MoveToContent();
                name = reader.LocalName;
            }
            Type type = FindType(name);
            if (type == null)
                throw new InvalidOperationException(string.Format("Неизвестный тип объекта '{0}'.", name));
            return For(type).Deserialize(new StringReader(xml));
        }

        public object DeserializeFile(string fileName)
        {
            return Deserialize(File.ReadAllText(fileName));
        }

        /// <summary>
        /// Записывает объект в файл и возвращает смещение (в байтах) элемента каждого объекта из его коллекций.
        /// </summary>
        public IDictionary<object, uint> SerializeWithIndex(object obj, string fileName)
        {
            string xml = Serialize(obj);
            File.WriteAllText(fileName, xml, new UTF8Encoding(false));
            var index = new Dictionary<object, uint>();
            int position = 0;
            // Each search starts past the previous match, so offsets rely on elements appearing in
            // the XML in the same order as properties and items are enumerated here. Strings are
            // excluded even though they are IEnumerable.
            foreach (var property in obj.GetType().GetProperties().Where(p => p.PropertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(p.PropertyType)))
            {
                var items = property.GetValue(obj, null) as IEnumerable;
                if (items == null)
                    continue;
                foreach (object item in items)
                {
                    position = ElementStart(xml, item.GetType().Name, position);
                    // If an element is not found, the offsets collected so far are returned.
                    if (position < 0)
                        return index;
                    // The UTF-8 byte length of the preceding text matches the file, which was
                    // written as UTF-8 without a byte order mark. For example, in "<A>é<B" the
                    // element B starts at char 4 but at byte 5.
                    index[item] = (uint)Encoding.UTF8.GetByteCount(xml.Substring(0, position));
                    // Stepping one past the match stops the next item from finding the same
                    // element; an item enumerated twice keeps its last offset.
                    position++;
                }
            }
            return index;
        }

        /// <summary>
        /// Начало следующего элемента с именем name: "&lt;Product" начинает и "&lt;ProductsBook&gt;", и "&lt;Products&gt;".
        /// </summary>
        private static int ElementStart(string xml, string name, int from)
        {
            string start = "<" + name;
            int position = xml.IndexOf(start, from, StringComparison.Ordinal);
            // A match counts only when the character after the name ends it: for "Product",
            // "<ProductsBook>" is skipped because 's' follows, while "<Product>" or "<Product id="
            // is accepted.
            while (position >= 0 && position + start.Length < xml.Length && !IsNameEnd(xml[position + start.Length]))
                position = xml.IndexOf(start, position + 1, StringComparison.Ordinal);
            return position;
        }

        private static bool IsNameEnd(char c)
        {
            return c == '>' || c == '/' || char.IsWhiteSpace(c);
        }

        /// <summary>Сериализатор типа с корневым элементом по имени типа (и для коллекций).</summary>
        private static System.Xml.Serialization.XmlSerializer For(Type type)
        {
            lock (serializers)
            {
                System.Xml.Serialization.XmlSerializer serializer;
                if (!serializers.TryGetValue(type, out serializer))
                    serializers[type] = serializer = new System.Xml.Serialization.XmlSerializer(type, new System.Xml.Serialization.XmlRootAttribute(type.Name));
                return serializer;
            }
        }

        private Type FindType(string name)
        {
            foreach (string ns in SerializationContext.TryOutNamespaces)
            {
                // Namespaces are tried in list order; within one, registered types win over types
                // found by full name in loaded assemblies.
                Type type = TypeProvider.FirstOrDefault(t => t.Namespace == ns && t.Name == name)
                    ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(ns + "." + name, false)).FirstOrDefault(t => t != null);
                if (type != null)
                    return type;
            }
            // As a last resort any registered type with that short name is used, whatever its
            // namespace; null makes Deserialize throw.
            return TypeProvider.FirstOrDefault(t => t.Name == name);
        }
    }
}
