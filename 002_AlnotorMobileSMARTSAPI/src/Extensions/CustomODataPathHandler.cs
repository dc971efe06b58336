using System;
using System.Web.OData;
using System.Web.OData.Routing;
using System.Web.OData.Routing.Template;

namespace Alnotor.MobileSMARTS.API.Extensions
{
    public class CustomODataPathHandler : DefaultODataPathHandler
    {
        public override ODataPath Parse(string serviceRoot, string odataPath, IServiceProvider requestContainer)
        {
            try
            {
                return base.Parse(serviceRoot, odataPath, requestContainer);
            }catch (Exception)
            {
                var tmp = odataPath.Split('$');
                var  prepatch = tmp[0].Replace("(", "('").Replace(")","')").Replace("(''", "('").Replace("'')", "')" );
                return base.Parse(serviceRoot, odataPath.Replace(tmp[0], prepatch), requestContainer);
            }
        }
    }

    
}
