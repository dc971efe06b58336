/*
 * Turns XML into nested string-keyed dictionaries, lists and trimmed strings. ParseXML loads the
 * XML, gives the root element an empty dictionary and passes both to Parse. Parse recurses through
 * the child elements and stores each result in its parent through AddProperty.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml;
using System.Linq;

namespace Alnotor.XmlExtension
{
    using Dictionary = Dictionary<string, object>;
    public static class XmlToDynamic
    {
        /// <summary>
        /// Key under which an element's text is stored when the element also has attributes.
        /// </summary>
        public const string ElementText = "___content";

        public static void Parse(object parent, XElement node)
        {
            if (node.HasElements)
            {
                // Only the first child's name is counted. If it repeats, every child goes into a
                // list keyed by that name, whatever the child's own name, and this node's
                // attributes are dropped: <a><b/><b/><c/></a> gives {a: {b: ["", "", ""]}}.
                if (node.Elements(node.Elements().First().Name.LocalName).Count() > 1)
                {
                    var item = new Dictionary();
                    var list = new List<object>();
                    foreach (var element in node.Elements())
                        Parse(list, element);

                    AddProperty(item, node.Elements().First().Name.LocalName, list);

                    AddProperty(parent, node.Name.ToString(), item);
                }
                else
                {
                    var item = new Dictionary();
                    foreach (var attribute in node.Attributes())
                        AddProperty(item, attribute.Name.ToString(), attribute.Value.Trim());

                    //element
                    foreach (var element in node.Elements())
                        Parse(item, element);

                    // Children with the same name overwrite one another here, so the last sibling
                    // wins.
                    AddProperty(parent, node.Name.ToString(), item);
                }
            }
            else if (node.HasAttributes)
            {
                var item = new Dictionary();
                foreach (var attribute in node.Attributes())
                    AddProperty(item, attribute.Name.ToString(), attribute.Value.Trim());

                // Text is kept only when it is non-empty, so a leaf with only attributes gets no
                // content key.
                if (!string.IsNullOrEmpty(node.Value))
                    AddProperty(item, XmlToDynamic.ElementText, node.Value.Trim());

                AddProperty(parent, node.Name.ToString(), item);
            }
            else
                AddProperty(parent, node.Name.ToString(), node.Value.Trim());
        }

        private static void AddProperty(object parent, string name, object value)
        {
            // List parents take values by position, so the name is ignored for list items.
            if (parent is List<object>)
                (parent as List<object>).Add(value);
            else
                (parent as IDictionary<string, object>)[name] = value;
        }

        /// <summary>
        /// Parses the XML.
        /// </summary>
        /// <param name="text">The XML.</param>
        /// <returns></returns>
        public static Dictionary ParseXML(this string text)
        {
            XDocument xml = XDocument.Parse(text);

            var dict = new Dictionary();

            Parse(dict, xml.Elements().First());

            // The result has a single key, the root element's name.
            return dict;
        }

        public static Dictionary ParseXML(this Stream stream)
        {
            using (XmlReader reader = XmlReader.Create(stream))
            {

                XDocument xml = XDocument.Load(reader);

                Dictionary dict = new Dictionary();

                Parse(dict, xml.Elements().First());

                return dict;
            }
        }
    }
}
