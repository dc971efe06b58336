using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using Microsoft.AspNet.OData.Extensions;

namespace Alnotor.MobileSMARTS.API.Extensions
{
    /// <summary>
    /// Выбор контроллера с учётом версии API: к имени контроллера OData-маршрута добавляется суффикс его версии
    /// (маршрут "V1RouteVersioning" с суффиксом "V1": набор Docs обслуживает DocsV1Controller); общие контроллеры
    /// OData без версии (метаданные) остаются как есть.
    /// </summary>
    public class ODataVersionControllerSelector : DefaultHttpControllerSelector
    {
        public ODataVersionControllerSelector(HttpConfiguration configuration)
            : base(configuration)
        {
            RouteVersionSuffixMapping = new Dictionary<string, string>();
        }

        public Dictionary<string, string> RouteVersionSuffixMapping { get; private set; }

        public override string GetControllerName(HttpRequestMessage request)
        {
            string name = base.GetControllerName(request);
            string routeName = request.ODataProperties().RouteName;
            string suffix;
            if (!string.IsNullOrEmpty(name) && routeName != null && RouteVersionSuffixMapping.TryGetValue(routeName, out suffix)
                && GetControllerMapping().ContainsKey(name + suffix))
                return name + suffix;
            return name;
        }
    }
}
