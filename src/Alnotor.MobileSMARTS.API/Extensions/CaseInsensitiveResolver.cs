using System.Linq;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Alnotor.MobileSMARTS.API.Extensions
{
    public class CaseInsensitiveResolver : UnqualifiedODataUriResolver
    {
        public override bool EnableCaseInsensitive { get { return true; } set { } }
        public override IEdmSchemaType ResolveType(IEdmModel model, string typeName)
        {
            var find = base.ResolveType(model, typeName) ?? base.ResolveType(model, "Default." + typeName);

            if (find == null)
            {
                //Для Upload надо получить Upload.Fields
                foreach (var item in model.EntityContainer.Elements)
                {
                    var es = (EdmEntitySet)item;
                    if (es.Name.Contains('/'))
                    {
                        try
                        {
                            string[] spSS = es.Name.Split('/');
                            if (spSS.Length > 1)
                            {
                                if (spSS[1] == typeName)
                                {
                                    find = base.ResolveType(model, es.Type.AsElementType().FullTypeName());
                                }
                            }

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
