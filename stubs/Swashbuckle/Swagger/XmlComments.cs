// Stand-in for Swashbuckle.Core 5.x (not served by the package registry): reads the compiler's XML
// documentation files named by IncludeXmlComments(path) — <summary>, <remarks> and <param> of types, members and
// methods. A file that does not exist or cannot be read is skipped silently.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Swashbuckle.Swagger
{
    internal class XmlComments
    {
        private readonly Dictionary<string, XElement> _members = new Dictionary<string, XElement>(StringComparer.Ordinal);

        public XmlComments(IEnumerable<string> paths)
        {
            foreach (var path in paths ?? Enumerable.Empty<string>())
            {
                try
                {
                    // A path that is empty or names no file is passed over here, unlike
                    // Swashbuckle 5, where a documentation file that does not exist makes
                    // generating the document fail with an exception.
                    if (string.IsNullOrEmpty(path) || !File.Exists(path))
                        continue;
                    var doc = XDocument.Load(path);
                    foreach (var member in doc.Descendants("member"))
                    {
                        var name = (string)member.Attribute("name");
                        if (!string.IsNullOrEmpty(name))
                            _members[name] = member;
                    }
                }
                catch (Exception)
                {
                    // an unreadable documentation file only means fewer descriptions
                }
            }
        }

        public string TypeSummary(Type type) => Text(Member("T:" + TypeName(type)), "summary");

        public string MemberSummary(MemberInfo member)
        {
            if (member == null || member.DeclaringType == null) return null;
            var prefix = member is PropertyInfo ? "P:" : member is FieldInfo ? "F:" : null;
            return prefix == null ? null : Text(Member(prefix + TypeName(member.DeclaringType) + "." + member.Name), "summary");
        }

        public string MethodSummary(MethodInfo method) => Text(Member(MethodId(method)), "summary");

        public string MethodRemarks(MethodInfo method) => Text(Member(MethodId(method)), "remarks");

        public string ParamDescription(MethodInfo method, string parameterName)
        {
            var member = Member(MethodId(method));
            var param = member?.Elements("param").FirstOrDefault(p => (string)p.Attribute("name") == parameterName);
            return Render(param);
        }

        private XElement Member(string id)
        {
            XElement e;
            return id != null && _members.TryGetValue(id, out e) ? e : null;
        }

        private static string Text(XElement member, string tag) => Render(member?.Element(tag));

        private static string Render(XElement element)
        {
            if (element == null) return null;
            var sb = new StringBuilder();
            foreach (var node in element.Nodes())
            {
                if (node is XText t)
                    sb.Append(t.Value);
                else if (node is XElement e)
                {
                    var cref = (string)e.Attribute("cref") ?? (string)e.Attribute("name") ?? (string)e.Attribute("langword");
                    if (cref != null && !e.Nodes().Any())
                    {
                        var i = cref.IndexOf(':');
                        if (i >= 0) cref = cref.Substring(i + 1);
                        sb.Append(cref.Split('.').Last());
                    }
                    else
                        sb.Append(Render(e));
                    if (e.Name.LocalName == "para" || e.Name.LocalName == "br") sb.Append(' ');
                }
            }
            var text = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
            return text.Length == 0 ? null : text;
        }

        private static string MethodId(MethodInfo method)
        {
            if (method == null || method.DeclaringType == null) return null;
            var declaring = method.IsGenericMethod ? method.GetGenericMethodDefinition() : method;
            var ps = declaring.GetParameters();
            var id = "M:" + TypeName(method.DeclaringType) + "." + method.Name;
            if (method.IsGenericMethod) id += "``" + method.GetGenericArguments().Length;
            if (ps.Length > 0) id += "(" + string.Join(",", ps.Select(p => ParamTypeName(p.ParameterType))) + ")";
            return id;
        }

        private static string TypeName(Type type)
        {
            if (type.IsGenericType && !type.IsGenericTypeDefinition) type = type.GetGenericTypeDefinition();
            return (type.FullName ?? (type.Namespace + "." + type.Name)).Replace('+', '.');
        }

        private static string ParamTypeName(Type type)
        {
            if (type.IsByRef) return ParamTypeName(type.GetElementType()) + "@";
            if (type.IsArray) return ParamTypeName(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
            if (type.IsGenericParameter)
                return (type.DeclaringMethod != null ? "``" : "`") + type.GenericParameterPosition;
            if (type.IsGenericType)
            {
                var def = type.GetGenericTypeDefinition();
                var name = TypeName(def);
                var tick = name.IndexOf('`');
                if (tick >= 0) name = name.Substring(0, tick);
                return name + "{" + string.Join(",", type.GetGenericArguments().Select(ParamTypeName)) + "}";
            }
            return TypeName(type);
        }
    }
}
