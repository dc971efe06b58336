// Stand-in for Swashbuckle.Core 5.x (not served by the package registry): config.EnableSwagger(…) maps the
// route swagger/docs/{apiVersion} (the Swagger 2.0 JSON of that version) and .EnableSwaggerUi(…) maps
// swagger/ui/index (a plain HTML list of the operations, rendered on the server, no external assets) and the
// shortcut "swagger" that redirects to it.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using Swashbuckle.Swagger;

namespace Swashbuckle.Application
{
    public static class HttpConfigurationExtensions
    {
        internal const string DocsRouteTemplate = "swagger/docs/{apiVersion}";

        /// <summary>
        /// Only the default docs route template is offered here; Swashbuckle also has an overload
        /// of EnableSwagger that takes a custom route template.
        /// </summary>
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, Action<SwaggerDocsConfig> configure = null)
        {
            if (httpConfig == null) throw new ArgumentNullException(nameof(httpConfig));
            var config = new SwaggerDocsConfig();
            configure?.Invoke(config);
            httpConfig.Routes.MapHttpRoute(
                "swagger_docs" + DocsRouteTemplate, DocsRouteTemplate, null,
                new { apiVersion = @".+" }, new SwaggerDocsHandler(httpConfig, config));
            return new SwaggerEnabledConfiguration(httpConfig, config);
        }
    }

    /// <summary>What EnableSwagger returns, to chain EnableSwaggerUi.</summary>
    public class SwaggerEnabledConfiguration
    {
        private readonly HttpConfiguration _httpConfig;
        private readonly SwaggerDocsConfig _docsConfig;

        internal SwaggerEnabledConfiguration(HttpConfiguration httpConfig, SwaggerDocsConfig docsConfig)
        {
            _httpConfig = httpConfig;
            _docsConfig = docsConfig;
        }

        /// <summary>
        /// The UI route template is fixed here; Swashbuckle also offers an overload that takes one.
        /// </summary>
        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure = null)
        {
            var uiConfig = new SwaggerUiConfig();
            configure?.Invoke(uiConfig);
            _httpConfig.Routes.MapHttpRoute(
                "swagger_uiswagger/ui/{*assetPath}", "swagger/ui/{*assetPath}", null, null,
                new SwaggerUiHandler(_httpConfig, _docsConfig, uiConfig));
            _httpConfig.Routes.MapHttpRoute(
                "swagger_ui_shortcut", "swagger", null, null, new RedirectHandler("swagger/ui/index"));
        }
    }

    /// <summary>The options of EnableSwaggerUi. The page has no validator badge, so DisableValidator only
    /// records the wish.</summary>
    public class SwaggerUiConfig
    {
        internal bool ValidatorDisabled { get; private set; }

        public void DisableValidator() => ValidatorDisabled = true;
    }

    internal class SwaggerDocsHandler : HttpMessageHandler
    {
        private readonly HttpConfiguration _httpConfig;
        private readonly SwaggerDocsConfig _config;

        public SwaggerDocsHandler(HttpConfiguration httpConfig, SwaggerDocsConfig config)
        {
            _httpConfig = httpConfig;
            _config = config;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var version = request.GetRouteData()?.Values["apiVersion"] as string;
            if (version == null || !_config.Versions.ContainsKey(version))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound)
                {
                    RequestMessage = request,
                    Content = new StringContent("Unknown API version: " + version, Encoding.UTF8, "text/plain"),
                });
            var doc = Generate(_httpConfig, _config, request, version);
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                RequestMessage = request,
                Content = new StringContent(Serialize(doc), Encoding.UTF8, "application/json"),
            };
            return Task.FromResult(response);
        }

        internal static SwaggerDocument Generate(HttpConfiguration httpConfig, SwaggerDocsConfig config, HttpRequestMessage request, string version)
        {
            var rootUrl = config.ResolveRootUrl(request);
            return config.GetSwaggerProvider(httpConfig).GetSwagger(rootUrl, version);
        }

        internal static string Serialize(SwaggerDocument doc)
        {
            // an operation without parameters is written without the member
            foreach (var op in (doc.paths ?? new System.Collections.Generic.Dictionary<string, PathItem>()).Values.SelectMany(SwaggerBuilder.Operations))
                if (op.parameters != null && op.parameters.Count == 0)
                    op.parameters = null;
            return JsonConvert.SerializeObject(doc, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.Indented,
            });
        }
    }

    internal class RedirectHandler : HttpMessageHandler
    {
        private readonly string _target;

        public RedirectHandler(string target) { _target = target; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var root = request.GetRequestContext()?.VirtualPathRoot ?? "/";
            var response = new HttpResponseMessage(HttpStatusCode.Redirect) { RequestMessage = request };
            response.Headers.Location = new Uri(request.RequestUri, root.TrimEnd('/') + "/" + _target);
            return Task.FromResult(response);
        }
    }
}
