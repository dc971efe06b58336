// Stand-in for Swashbuckle.Core 5.x (not served by the package registry): the default provider. It documents
// what Web API's ApiExplorer describes (conventional and attribute routes; OData routes are left to
// Swashbuckle.OData's provider): one operation per description, parameters from their source (path, query,
// body), a 200 response with the schema of the return type (204 for void) unless [SwaggerResponse…] says
// otherwise.
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData.Routing;
using Swashbuckle.Application;

namespace Swashbuckle.Swagger
{
    /// <summary>
    /// Builds the document from ApiExplorer's descriptions, skipping those on OData routes, those
    /// without an action and those the builder does not support. A parameter goes to the body, to
    /// the path when {name} or {*name} appears in the template (ignoring case), to the query when
    /// it is simple, or else becomes one optional query parameter per writable simple property. The
    /// default response is 204 for void or unknown types, a bare 200 for action results and
    /// response messages, and otherwise 200 with the registered schema.
    /// </summary>
    internal class SwaggerGenerator : ISwaggerProvider
    {
        private readonly HttpConfiguration _httpConfig;
        private readonly SwaggerDocsConfig _config;

        public SwaggerGenerator(HttpConfiguration httpConfig, SwaggerDocsConfig config)
        {
            _httpConfig = httpConfig;
            _config = config;
        }

        /// <summary>EDM models whose types are described by the model (set by the OData provider).</summary>
        internal System.Collections.Generic.IList<Microsoft.OData.Edm.IEdmModel> Models { get; set; }

        public SwaggerDocument GetSwagger(string rootUrl, string apiVersion)
        {
            var builder = new SwaggerBuilder(_httpConfig, _config, rootUrl, apiVersion, Models);
            var explorer = _httpConfig.Services.GetApiExplorer();
            foreach (var description in explorer.ApiDescriptions)
            {
                if (description.Route is ODataRoute || description.ActionDescriptor == null || !builder.Supports(description))
                    continue;
                var action = description.ActionDescriptor;
                var op = builder.NewOperation(description, action.ControllerDescriptor.ControllerName);
                var template = description.RelativePath.Split('?')[0];
                foreach (var pd in description.ParameterDescriptions)
                {
                    var type = pd.ParameterDescriptor?.ParameterType;
                    if (type == null || pd.Source == ApiParameterSource.Unknown)
                        continue;
                    var doc = pd.Documentation ?? builder.ParamDescription(action, pd.Name);
                    var optional = pd.ParameterDescriptor.IsOptional;
                    if (pd.Source == ApiParameterSource.FromBody)
                        op.parameters.Add(new Parameter { name = pd.Name, @in = "body", required = !optional, description = doc, schema = builder.Registry.GetOrRegister(type) });
                    else if (template.IndexOf("{" + pd.Name + "}", StringComparison.OrdinalIgnoreCase) >= 0
                             || template.IndexOf("{*" + pd.Name + "}", StringComparison.OrdinalIgnoreCase) >= 0)
                        op.parameters.Add(SwaggerBuilder.SimpleParameter(pd.Name, "path", type, true, doc));
                    else if (SchemaRegistry.IsSimple(type))
                        op.parameters.Add(SwaggerBuilder.SimpleParameter(pd.Name, "query", type, !optional, doc));
                    else
                        foreach (var property in type.GetProperties().Where(p => p.CanWrite && SchemaRegistry.IsSimple(p.PropertyType)))
                            op.parameters.Add(SwaggerBuilder.SimpleParameter(property.Name, "query", property.PropertyType, false));
                }

                var responseType = description.ResponseDescription?.ResponseType ?? description.ResponseDescription?.DeclaredType;
                var defaults = new System.Collections.Generic.Dictionary<string, Response>();
                if (responseType == null || responseType == typeof(void))
                    defaults["204"] = SwaggerBuilder.NewResponse(204);
                else if (typeof(IHttpActionResult).IsAssignableFrom(responseType) || typeof(HttpResponseMessage).IsAssignableFrom(responseType))
                    defaults["200"] = SwaggerBuilder.NewResponse(200);
                else
                    defaults["200"] = SwaggerBuilder.NewResponse(200, builder.Registry.GetOrRegister(responseType));
                builder.SetResponses(op, action, defaults);
                builder.Add(description.HttpMethod.Method, description, op);
            }
            return builder.Build();
        }
    }
}
