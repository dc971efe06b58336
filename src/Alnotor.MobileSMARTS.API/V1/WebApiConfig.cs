/*
 * Configures the versioned OData endpoint under "api/v1" and its Swagger documentation on the
 * global Web API configuration. InitApi installs a version-aware controller selector and then
 * calls Register. Register wires in the model builder, JSON settings, routing conventions, custom
 * serializers and the route whose model comes from ModelBuilder.GetModel for each request scope.
 * Swagger gets a single version, XML docs from the bin folder, grouping by entity set, and a root
 * URL rebuilt from proxy headers. The static operation filter is cleared whenever the model is
 * rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Dispatcher;
using Microsoft.AspNet.OData.Formatter;
using System.Net.Http.Formatting;
using System.Reflection;
using Alnotor.MobileSMARTS.API.Docs;
using Alnotor.MobileSMARTS.API.Extensions;
using Alnotor.MobileSMARTS.API.V1;
using Alnotor.MobileSMARTS.API.V1.Saver;
using Alnotor.Warehouse;
using Alnotor.Warehouse.Main;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Newtonsoft.Json;
using Swashbuckle.Application;
using Swashbuckle.OData;
using Swashbuckle.Swagger;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Batch;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Formatter.Deserialization;
using Microsoft.AspNet.OData.Formatter.Serialization;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNet.OData.Routing.Conventions;

namespace Alnotor.MobileSMARTS.API.V1
{
    /// <summary>
    /// OData-api config.
    /// </summary>
    public static class WebApiConfig
    {
        /// <summary>
        /// Shared with Swagger through the OperationFilter lambda, so clearing it in OnModelChanged
        /// affects the documentation that is generated next.
        /// </summary>
        private static Docs.OperationDocumentation _operationFilter;
        /// <summary>
        /// Held statically so the route's model factory can call GetModel on every request scope.
        /// </summary>
        private static ModelBuilder _builder;
        /// <summary>
        /// Also used by GroupByNameOfEntitySet, which skips its length plus the following slash (7
        /// characters) in relative paths.
        /// </summary>
        private const string ApiPrefix = "api/v1";

        /// <summary>
        /// Api init.
        /// </summary>
        public static void InitApi()
        {
            // Any setup failure is logged instead of rethrown, so the host keeps running without
            // the API.
            try
            {
                HttpConfiguration config = GlobalConfiguration.Configuration;
                config.AddODataQueryFilter();

                // The selector must be replaced before Register, because Register looks it up to
                // add the route suffix mapping.
                var controllerSelector = new Extensions.ODataVersionControllerSelector(config);
                config.Services.Replace(typeof(IHttpControllerSelector), controllerSelector);

                Register(config);
                // Completes the configuration after every registration above.
                config.EnsureInitialized();
            }
            catch (Exception e)
            {
                Log.Write("ApiInit faild", e);
            }
        }

        public static void Register(HttpConfiguration config)
        {
            _operationFilter = new OperationDocumentation();
            _builder = new ModelBuilder();

            // Hooks the environment events before GetModel is first called.
            _builder.Init();
            InitFormatter(config);

            // SubRoutingConvention goes in at index 0, so it is tried before the default and
            // attribute conventions.
            IList<IODataRoutingConvention> routes = ODataRoutingConventions.CreateDefaultWithAttributeRouting("V1RouteVersioning", config);
            routes.Insert(0, new SubRoutingConvention());

            // Created once and handed to the route below as a singleton. That route registers the
            // model as a Scoped service, so GetModel runs for each request scope and returns the
            // cached model unless a change has flagged a rebuild.
            DefaultODataBatchHandler batchHandler = new DefaultODataBatchHandler(GlobalConfiguration.DefaultServer);

            // Sends full exception details to every client.
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always;

            // multiple API version
            config.MapODataServiceRoute("V1RouteVersioning", ApiPrefix, builder => builder.AddService(ServiceLifetime.Scoped, sp => _builder.GetModel(OnModelChanged))
                .AddService<IEnumerable<IODataRoutingConvention>>(ServiceLifetime.Singleton, sp => routes)
                .AddService<ODataResourceDeserializer, MSODataResourceDeserializer>(ServiceLifetime.Singleton)
                .AddService<ODataResourceSetDeserializer, MSODataResourceSetDeserializer>(ServiceLifetime.Singleton)
                .AddService<UriPathParser, SubRoutingPathParser>(ServiceLifetime.Scoped)
                .AddService<IODataPathHandler, CustomODataPathHandler>(ServiceLifetime.Singleton)
                .AddService<ODataUriResolver, CaseInsensitiveResolver>(ServiceLifetime.Singleton)
                .AddService<ODataResourceSerializer, MSODataResourceSerializer>(ServiceLifetime.Singleton)
                .AddService(ServiceLifetime.Singleton, typeof(ODataBatchHandler), sp => batchHandler)
                );

            // Enables $count, $filter, $orderby, $expand and $select for all entity sets, and
            // MaxTop(null) leaves $top without a limit.
            config.Count().Filter().OrderBy().Expand().Select().MaxTop(null);

            // The cast gives null if Register runs without InitApi's selector replacement, and in
            // that case the mapping is skipped.
            var controllerSelector = config.Services.GetService(typeof(IHttpControllerSelector)) as Extensions.ODataVersionControllerSelector;
            if (controllerSelector != null)
                controllerSelector.RouteVersionSuffixMapping.Add("V1RouteVersioning", "V1");

            string appName = Warehouse.Main.AppInstance.AppName;
            
            config.EnableSwagger(c =>
            {
                // Every action description is accepted for "v1", which is the only version
                // declared here.
                c.MultipleApiVersions((apiDesc, targetApiVersion) => ResolveVersionSupportByRouteConstraint(apiDesc, targetApiVersion),
                    (vc) =>
                    {
                        vc.Version("v1", appName + " API");
                    });

                // The XML doc files are expected at "<base directory>/bin/<assembly name>.XML",
                // one for this assembly and one for the assembly that holds Document.
                string rootFolder = AppDomain.CurrentDomain.BaseDirectory;
                string mainXmlFilePath = Assembly.GetExecutingAssembly().GetName().Name + ".XML";
                string warehouseCoreXmlFilePath = typeof(Document).Assembly.GetName().Name + ".XML";

                string mainXMLPath = Path.Combine(rootFolder, "bin", mainXmlFilePath);
                string warehouseCoreXMLPath = Path.Combine(rootFolder, "bin", warehouseCoreXmlFilePath);
                
                c.IncludeXmlComments(mainXMLPath); // XML docs!
                c.IncludeXmlComments(warehouseCoreXMLPath);

                // Returns the same static instance each time, so OnModelChanged can clear what it
                // has accumulated.
                c.OperationFilter(() => _operationFilter);
                c.GroupActionsBy(GroupByNameOfEntitySet);
                c.RootUrl((HttpRequestMessage request) => RootUrlResolver(request));

                c.SchemaFilter<ModelDocumentation>();
                c.IgnoreObsoleteProperties();

                // Wraps the default provider so OData routes and navigation properties appear in
                // Swagger.
                c.CustomProvider((defaultProvider) => new ODataSwaggerProvider(defaultProvider, c, GlobalConfiguration.Configuration)
                    .Configure(odataConfig =>
                    {
                        odataConfig.IncludeNavigationProperties();
                        odataConfig.SetAssembliesResolver(new DefaultAssembliesResolver());
                    }));
            }).EnableSwaggerUi(conf => conf.DisableValidator());
        }

        /// <summary>
        /// Passed to GetModel and run just before each model rebuild.
        /// </summary>
        private static void OnModelChanged()
        {
            if (_operationFilter != null)
                _operationFilter.Clear();
        }

        private static string RootUrlResolver(HttpRequestMessage request)
        {
            string forwardedHost = GetHeaderValue(request, "X-Forwarded-Host");
            string uriScheme = GetHeaderValue(request, "X-Forwarded-Proto") ?? request.RequestUri.Scheme;
            string uriHost = forwardedHost ?? request.RequestUri.Host;

            // The header may list several ports, and only the first one is used, so "443, 80"
            // becomes "443".
            string headerPort = GetHeaderValue(request, "X-Forwarded-Port")?.Split(',')[0].Trim();
            if (headerPort == null)
                headerPort = request.RequestUri.Port.ToString(CultureInfo.InvariantCulture);
            string uriPort = headerPort;

            // The Host header is consulted only when no forwarded host was sent, and its port then
            // overrides the forwarded port. A value with more than one colon splits into more than
            // two parts and is ignored.
            if (string.IsNullOrEmpty(forwardedHost))
            {
                string hostHeadervalue = request.Headers.Host;
                if (!string.IsNullOrEmpty(hostHeadervalue) && hostHeadervalue.Contains(":"))
                {
                    string[] hostParts = hostHeadervalue.Split(':');
                    if (hostParts.Length == 2)
                    {
                        uriHost = hostParts[0];
                        uriPort = hostParts[1];
                    }
                }

            }
            string uriPrefix = GetHeaderValue(request, "X-Forwarded-Prefix") ?? string.Empty;
            string virtualPathRoot = request.GetConfiguration().VirtualPathRoot;

            var builder = new UriBuilder(uriScheme, uriHost, int.TryParse(uriPort, out int port) ? port : request.RequestUri.Port, uriPrefix + virtualPathRoot);
            return builder.Uri.AbsoluteUri.TrimEnd('/');
        }

        private static void InitFormatter(HttpConfiguration config)
        {
            var jsonFormatter = config.Formatters.JsonFormatter;
            if (jsonFormatter != null)
            {
                var jsonSerializerSettings = jsonFormatter.SerializerSettings;
                if (jsonSerializerSettings != null)
                {
                    var jsonContractResolver = jsonSerializerSettings.ContractResolver as JsonContractResolver;
                    if (jsonContractResolver != null)
                    {
                        // Types that implement ISerializable are serialized as plain objects
                        // instead of through that interface.
                        jsonContractResolver.IgnoreSerializableInterface = true;
                    }
                }
            }
        }
        /// <summary>
        /// group api metods by EntotyName and SubPath (Version 21.3)
        /// </summary>
        /// <param name="description"></param>
        /// <returns>EnitySetName[/SubThreePath] or default value</returns>
        private static string GroupByNameOfEntitySet(ApiDescription description)
        {
            // Defaults to the controller name; when no slash follows the prefix, a trailing "V1"
            // is removed, so ProductsV1 becomes Products.
            string value = description.ActionDescriptor.ControllerDescriptor.ControllerName;

            // enter to path nodes
            int offset = ApiPrefix.Length + 1;
            // For "api/v1/Docs/EndUpdate()", the last '(' is at index 21, which gives
            // "Docs/EndUpdate". For "api/v1/Products/BeginOverwrite" there is no '(', so the text
            // after the prefix is cut at its last slash, giving "Products".
            if(description.RelativePath.IndexOf("/", offset) > 0)
            {
                // "/EndUpdate()";
                int endIndexEntitySet = description.RelativePath.LastIndexOf("(");
                if (endIndexEntitySet > 0)
                {
                    value = description.RelativePath.Substring(offset, endIndexEntitySet - offset);
                }
                else
                {
                    value = description.RelativePath.Substring(offset);
                    if (value.EndsWith("EndUpdate") || value.EndsWith("BeginUpdate") || value.EndsWith("BeginOverwrite") || value.EndsWith("EndOverwrite"))
                    {
                        int slashIndex = value.LastIndexOf("/");
                        if (slashIndex > 0)
                            value = value.Substring(0, slashIndex);
                    }
                }
            }
            else if (value.EndsWith("V1"))
                value = value.Substring(0, value.Length - 2);

            return value;
        }

        /// <summary>
        /// Returns null when the header is absent, and only the first value when there are several.
        /// </summary>
        private static string GetHeaderValue(HttpRequestMessage request, string headerName)
        {
            IEnumerable<string> headerValues;
            if (!request.Headers.TryGetValues(headerName, out headerValues))
            {
                return null;
            }
            return headerValues.FirstOrDefault();
        }

        private static bool ResolveVersionSupportByRouteConstraint(ApiDescription apiDesc, string targetApiVersion)
        {
            // The comparison is case-sensitive, so only the exact name "v1" declared above
            // matches.
            if (targetApiVersion.Equals("v1"))
                return true;

            return false;
        }
    }
}
