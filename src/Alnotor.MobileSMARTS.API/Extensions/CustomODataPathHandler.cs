/*
 * Parses OData request paths in two stages. A sub-set cast like "Docs/Incoming" is first rewritten
 * to the element type's full name so the base parser accepts it. If parsing still fails, bare keys
 * before the first '$' are wrapped in quotes and the path is parsed again. The resulting type
 * segment is then renamed back to the sub-set name.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using TypeSegment = Microsoft.OData.UriParser.TypeSegment;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNet.OData.Routing.Template;

namespace Alnotor.MobileSMARTS.API.Extensions
{
    public class CustomODataPathHandler : DefaultODataPathHandler
    {
        public override ODataPath Parse(string serviceRoot, string odataPath, IServiceProvider requestContainer)
        {
            string subSet = QualifySubSetCast(ref odataPath, requestContainer.GetRequiredService<IEdmModel>());
            try
            {
                // The path is already qualified here, and subSet is null when no sub-set matched.
                return WithSubSet(base.Parse(serviceRoot, odataPath, requestContainer), subSet);
            }catch (Exception)
            {
                // Only text before the first '$' is patched, so query options are left untouched.
                var parts = odataPath.Split('$');
                // For example, "Docs(abc)" becomes "Docs('abc')", and an already quoted
                // "Docs('abc')" first becomes "Docs(''abc'')" and is then collapsed back to
                // "Docs('abc')".
                var  prepatch = parts[0].Replace("(", "('").Replace(")","')").Replace("(''", "('").Replace("'')", "')" );
                // If this second parse also throws, the exception propagates to the caller.
                return WithSubSet(base.Parse(serviceRoot, odataPath.Replace(parts[0], prepatch), requestContainer), subSet);
            }
        }

        /// <summary>
        /// Подмножество "Набор/Имя" (Docs/Incoming, Tables/Prices, Plugins/Group): ODataLib разбирает приведение типа только
        /// по полному имени, поэтому имя заменяется полным именем типа элементов подмножества; возвращается само имя.
        /// </summary>
        private static string QualifySubSetCast(ref string odataPath, IEdmModel model)
        {
            // For "/Docs/Incoming(1)", group 1 is "Docs" and group 2 is "Incoming". Because the
            // second group excludes '.', an already qualified cast does not match.
            Match match = Regex.Match(odataPath, @"^/?([^/(?$]+)/([^/(?$.]+)");
            if (!match.Success)
                return null;
            IEdmEntitySet subSet = model.EntityContainer.EntitySets().FirstOrDefault(s =>
                string.Equals(s.Name, match.Groups[1].Value + "/" + match.Groups[2].Value, StringComparison.OrdinalIgnoreCase));
            if (subSet == null)
                return null;
            // Only the second segment's text is swapped for the type's full name, and the key and
            // the rest of the path stay as they were.
            odataPath = odataPath.Substring(0, match.Groups[2].Index) + subSet.EntityType().FullTypeName() + odataPath.Substring(match.Groups[2].Index + match.Groups[2].Length);
            // Returns the name part in the model's casing, not the request's.
            return subSet.Name.Split('/')[1];
        }

        /// <summary>Приведение типа в разобранном пути называется именем подмножества, как его ждёт SubRoutingConvention.</summary>
        private static ODataPath WithSubSet(ODataPath path, string subSet)
        {
            // This only applies when the second segment was parsed as a type cast.
            if (subSet != null && path.Segments.Count > 1 && path.Segments[1] is TypeSegment)
                path.Segments[1].Identifier = subSet;
            return path;
        }
    }

    
}
