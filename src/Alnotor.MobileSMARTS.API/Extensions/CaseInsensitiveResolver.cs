/*
 * Resolves OData type names without case sensitivity or a namespace. It tries the name as given,
 * then with a "Default." prefix, and finally looks for an entity set named "Set/Name" whose part
 * after the slash equals the name, resolving that set's element type instead.
 */
using System.Linq;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Alnotor.MobileSMARTS.API.Extensions
{
    public class CaseInsensitiveResolver : UnqualifiedODataUriResolver
    {
        /// <summary>
        /// The setter ignores assigned values, so case-insensitive matching stays on whatever the
        /// configuration sets.
        /// </summary>
        public override bool EnableCaseInsensitive { get { return true; } set { } }
        public override IEdmSchemaType ResolveType(IEdmModel model, string typeName)
        {
            // For "Incoming", the lookups are "Incoming" and then "Default.Incoming".
            var find = base.ResolveType(model, typeName) ?? base.ResolveType(model, "Default." + typeName);

            if (find == null)
            {
                //Для Upload надо получить Upload.Fields
                foreach (var item in model.EntityContainer.Elements)
                {
                    var entitySet = (EdmEntitySet)item;
                    if (entitySet.Name.Contains('/'))
                    {
                        try
                        {
                            // For a set named "Docs/Incoming", nameParts is ["Docs", "Incoming"],
                            // and the match against typeName uses ordinal, case-sensitive
                            // equality.
                            string[] nameParts = entitySet.Name.Split('/');
                            if (nameParts.Length > 1)
                            {
                                if (nameParts[1] == typeName)
                                {
                                    find = base.ResolveType(model, entitySet.Type.AsElementType().FullTypeName());
                                }
                            }

                            // The first matching set wins, and an exception while handling one set
                            // is swallowed so the loop moves on.
                            if (find != null)
                                break;
                        }
                        catch
                        {

                        }
                    }
                }
            }
            return find;
        }
    }
}
