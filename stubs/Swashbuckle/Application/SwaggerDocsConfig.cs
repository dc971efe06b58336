// Stand-in for Swashbuckle.Core 5.x (not served by the package registry): the options of
// config.EnableSwagger(c => …) that the API sets — versions and their titles, XML comment files, operation and
// schema filters, grouping (tags), root URL, obsolete properties and a custom provider.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using Swashbuckle.Swagger;

namespace Swashbuckle.Application
{
    public class SwaggerDocsConfig
    {
        private Func<ApiDescription, string, bool> _versionSupportResolver;
        private readonly VersionInfoBuilder _versions = new VersionInfoBuilder();
        private readonly List<string> _xmlCommentsPaths = new List<string>();
        private readonly List<Func<IOperationFilter>> _operationFilters = new List<Func<IOperationFilter>>();
        private readonly List<Func<ISchemaFilter>> _schemaFilters = new List<Func<ISchemaFilter>>();
        private Func<ApiDescription, string> _groupingKeySelector;
        private Func<HttpRequestMessage, string> _rootUrlResolver;
        private bool _ignoreObsoleteProperties;
        private Func<ISwaggerProvider, ISwaggerProvider> _customProviderFactory;

        /// <summary>Declares the versions (and their titles); a description belongs to a version when the
        /// resolver says so.</summary>
        public void MultipleApiVersions(Func<ApiDescription, string, bool> versionSupportResolver, Action<VersionInfoBuilder> configure)
        {
            _versionSupportResolver = versionSupportResolver;
            configure?.Invoke(_versions);
        }

        /// <summary>Adds an XML documentation file; a missing file is skipped when the document is built.</summary>
        public void IncludeXmlComments(string filePath) => _xmlCommentsPaths.Add(filePath);

        public void OperationFilter(Func<IOperationFilter> factory)
        {
            if (factory != null) _operationFilters.Add(factory);
        }

        /// <summary>The first tag of each operation; the controller name by default.</summary>
        public void GroupActionsBy(Func<ApiDescription, string> keySelector) => _groupingKeySelector = keySelector;

        /// <summary>Gives "host" and "basePath"; by default the request's scheme, authority and virtual path root.</summary>
        public void RootUrl(Func<HttpRequestMessage, string> rootUrlResolver) => _rootUrlResolver = rootUrlResolver;

        public void SchemaFilter<TFilter>() where TFilter : ISchemaFilter, new() => _schemaFilters.Add(() => new TFilter());

        public void IgnoreObsoleteProperties() => _ignoreObsoleteProperties = true;

        /// <summary>Lets another provider (e.g. Swashbuckle.OData's) wrap the default one.</summary>
        public void CustomProvider(Func<ISwaggerProvider, ISwaggerProvider> customProviderFactory) => _customProviderFactory = customProviderFactory;

        // ---- used by the handlers and providers ----

        internal IDictionary<string, Info> Versions
        {
            get
            {
                if (_versions.Infos.Count == 0)
                    _versions.Version("v1", "API");
                return _versions.Infos;
            }
        }

        internal bool SupportsVersion(ApiDescription description, string apiVersion)
            => _versionSupportResolver == null || _versionSupportResolver(description, apiVersion);

        internal string GroupingKey(ApiDescription description)
            => _groupingKeySelector != null ? _groupingKeySelector(description) : description.ActionDescriptor?.ControllerDescriptor?.ControllerName;

        internal string ResolveRootUrl(HttpRequestMessage request)
        {
            if (_rootUrlResolver != null)
                return _rootUrlResolver(request);
            var root = request.GetRequestContext()?.VirtualPathRoot ?? request.GetConfiguration()?.VirtualPathRoot ?? "/";
            return (request.RequestUri.GetLeftPart(UriPartial.Authority) + "/" + root.Trim('/')).TrimEnd('/');
        }

        internal IList<IOperationFilter> CreateOperationFilters() => _operationFilters.Select(f => f()).Where(f => f != null).ToList();

        internal SchemaSettings CreateSchemaSettings(HttpConfiguration httpConfig)
        {
            return new SchemaSettings
            {
                ContractResolver = httpConfig?.Formatters.JsonFormatter?.SerializerSettings?.ContractResolver
                    ?? new Newtonsoft.Json.Serialization.DefaultContractResolver(),
                SchemaFilters = _schemaFilters.Select(f => f()).Where(f => f != null).ToList(),
                IgnoreObsoleteProperties = _ignoreObsoleteProperties,
                Xml = new XmlComments(_xmlCommentsPaths),
            };
        }

        internal ISwaggerProvider GetSwaggerProvider(HttpConfiguration httpConfig)
        {
            ISwaggerProvider provider = new SwaggerGenerator(httpConfig, this);
            return _customProviderFactory != null ? _customProviderFactory(provider) : provider;
        }
    }

    /// <summary>Collects the versions given to MultipleApiVersions.</summary>
    public class VersionInfoBuilder
    {
        internal readonly Dictionary<string, Info> Infos = new Dictionary<string, Info>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Declares a version and its title; the returned info can still be changed.</summary>
        public Info Version(string version, string title)
        {
            var info = new Info { version = version, title = title };
            Infos[version] = info;
            return info;
        }
    }
}
