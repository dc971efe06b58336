using System;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNet.OData.Routing.Template;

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
