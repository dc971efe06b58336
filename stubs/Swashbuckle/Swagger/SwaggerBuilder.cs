// Stand-in for Swashbuckle.Core 5.x (not served by the package registry): the part shared by the default
// provider and the OData provider. It collects operations (each with the ApiDescription it came from), fills in
// what the configuration asks for (tags from GroupActionsBy, XML summaries, [SwaggerResponse] responses), runs
// every operation filter on each operation, and assembles the document (info of the version; host, basePath
// and schemes from the root URL; paths ordered by first tag, then path; definitions from the registry).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Description;
using Microsoft.OData.Edm;
using Swashbuckle.Application;
using Swashbuckle.Swagger.Annotations;

namespace Swashbuckle.Swagger
{
    internal class SwaggerBuilder
    {
        private static readonly string[] MethodOrder = { "get", "put", "post", "delete", "options", "head", "patch" };

        private readonly SwaggerDocsConfig _config;
        private readonly string _rootUrl;
        private readonly string _apiVersion;
        private readonly SwaggerDocument _existing;
        private readonly List<Tuple<string, string, Operation, ApiDescription>> _entries = new List<Tuple<string, string, Operation, ApiDescription>>();
        private readonly HashSet<string> _operationIds = new HashSet<string>(StringComparer.Ordinal);

        public SwaggerBuilder(HttpConfiguration httpConfig, SwaggerDocsConfig config, string rootUrl, string apiVersion,
            IList<IEdmModel> models = null, SwaggerDocument existing = null)
        {
            _config = config;
            _rootUrl = rootUrl;
            _apiVersion = apiVersion;
            _existing = existing;
            var settings = config.CreateSchemaSettings(httpConfig);
            if (models != null) settings.Models = models;
            Xml = settings.Xml;
            Registry = new SchemaRegistry(settings, existing?.definitions);
            foreach (var op in (existing?.paths?.Values ?? Enumerable.Empty<PathItem>()).SelectMany(Operations))
                if (op.operationId != null) _operationIds.Add(op.operationId);
        }

        public SchemaRegistry Registry { get; private set; }
        public XmlComments Xml { get; private set; }

        public bool Supports(ApiDescription description) => _config.SupportsVersion(description, _apiVersion);

        /// <summary>A new operation for an action: tags, operationId (made unique by a number before the action
        /// name), XML summary and remarks, deprecated for [Obsolete] actions.</summary>
        public Operation NewOperation(ApiDescription description, string idPrefix)
        {
            var action = description.ActionDescriptor;
            var method = (action as ReflectedHttpActionDescriptor)?.MethodInfo;
            var tag = _config.GroupingKey(description);
            // This stub always produces only "application/json", and consumes starts empty.
            // Swashbuckle 5 fills both lists from the media types that the configured formatters
            // support, such as JSON and XML.
            return new Operation
            {
                tags = tag != null ? new List<string> { tag } : new List<string>(),
                summary = Xml?.MethodSummary(method),
                description = Xml?.MethodRemarks(method),
                operationId = UniqueOperationId(idPrefix, action?.ActionName ?? "Action"),
                consumes = new List<string>(),
                produces = new List<string> { "application/json" },
                parameters = new List<Parameter>(),
                responses = new Dictionary<string, Response>(),
                deprecated = method != null && method.IsDefined(typeof(ObsoleteAttribute), true) ? true : (bool?)null,
            };
        }

        private string UniqueOperationId(string prefix, string actionName)
        {
            prefix = string.IsNullOrEmpty(prefix) ? "" : prefix + "_";
            var id = prefix + actionName;
            for (var n = 2; !_operationIds.Add(id); n++)
                id = prefix + n + "_" + actionName;
            return id;
        }

        public string ParamDescription(HttpActionDescriptor action, string name)
            => Xml?.ParamDescription((action as ReflectedHttpActionDescriptor)?.MethodInfo, name);

        /// <summary>The responses: the defaults unless [SwaggerResponseRemoveDefaults], then one per
        /// [SwaggerResponse] of the controller and the action (the action's win for the same code).</summary>
        public void SetResponses(Operation operation, HttpActionDescriptor action, IDictionary<string, Response> defaults)
        {
            var removeDefaults = action.GetCustomAttributes<SwaggerResponseRemoveDefaultsAttribute>().Any()
                || action.ControllerDescriptor.GetCustomAttributes<SwaggerResponseRemoveDefaultsAttribute>().Any();
            operation.responses = removeDefaults ? new Dictionary<string, Response>() : new Dictionary<string, Response>(defaults);
            var attributes = action.ControllerDescriptor.GetCustomAttributes<SwaggerResponseAttribute>()
                .Concat(action.GetCustomAttributes<SwaggerResponseAttribute>());
            foreach (var attribute in attributes)
            {
                operation.responses[attribute.StatusCode.ToString()] = new Response
                {
                    description = attribute.Description ?? StatusText(attribute.StatusCode),
                    schema = Registry.GetOrRegister(attribute.Type),
                };
            }
        }

        public static string StatusText(int code)
            => Enum.IsDefined(typeof(HttpStatusCode), code) ? ((HttpStatusCode)code).ToString() : code.ToString();

        public static Response NewResponse(int code, Schema schema = null) => new Response { description = StatusText(code), schema = schema };

        /// <summary>A path, query or header parameter of a simple type.</summary>
        public static Parameter SimpleParameter(string name, string @in, Type type, bool required, string description = null)
        {
            var p = new Parameter { name = name, @in = @in, required = required, description = description };
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t.IsEnum)
            {
                p.type = "string";
                p.@enum = Enum.GetNames(t).Cast<object>().ToList();
            }
            else
            {
                var s = SchemaRegistry.PrimitiveSchema(t) ?? new Schema { type = "string" };
                p.type = s.type;
                p.format = s.format;
            }
            return p;
        }

        public void Add(string httpMethod, ApiDescription description, Operation operation)
        {
            // This stub adds "application/json" to consumes only when a body parameter exists, and
            // sets consumes to null otherwise. Swashbuckle 5 lists the request formatters' media
            // types for the operation instead.
            if (operation.parameters.Any(p => p.@in == "body") && operation.consumes.Count == 0)
                operation.consumes.Add("application/json");
            if (operation.consumes.Count == 0) operation.consumes = null;
            _entries.Add(Tuple.Create(httpMethod.ToLowerInvariant(), "/" + description.RelativePath.Split('?')[0], operation, description));
        }

        public SwaggerDocument Build()
        {
            var filters = _config.CreateOperationFilters();
            foreach (var entry in _entries)
                foreach (var filter in filters)
                    filter.Apply(entry.Item3, Registry, entry.Item4);

            var doc = _existing ?? new SwaggerDocument();
            Info info;
            _config.Versions.TryGetValue(_apiVersion, out info);
            doc.info = new Info { version = _apiVersion, title = info?.title, description = info?.description };
            Uri root;
            if (Uri.TryCreate(_rootUrl, UriKind.Absolute, out root))
            {
                doc.host = root.Authority;
                doc.basePath = root.AbsolutePath.TrimEnd('/');
                if (doc.basePath.Length == 0) doc.basePath = "/";
                doc.schemes = new List<string> { root.Scheme };
            }

            var paths = doc.paths != null ? new Dictionary<string, PathItem>(doc.paths) : new Dictionary<string, PathItem>();
            var ordered = _entries
                .OrderBy(e => e.Item3.tags?.FirstOrDefault() ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Item2, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => Array.IndexOf(MethodOrder, e.Item1));
            foreach (var entry in ordered)
            {
                PathItem item;
                if (!paths.TryGetValue(entry.Item2, out item))
                    paths[entry.Item2] = item = new PathItem();
                SetOperation(item, entry.Item1, entry.Item3);
            }
            doc.paths = paths;
            doc.definitions = Registry.Definitions;
            return doc;
        }

        private static void SetOperation(PathItem item, string method, Operation op)
        {
            switch (method)
            {
                case "get": item.get = op; break;
                case "put": item.put = op; break;
                case "post": item.post = op; break;
                case "delete": item.delete = op; break;
                case "options": item.options = op; break;
                case "head": item.head = op; break;
                case "patch": item.patch = op; break;
            }
        }

        public static IEnumerable<Operation> Operations(PathItem item) => OperationsByMethod(item).Select(p => p.Value);

        public static IEnumerable<KeyValuePair<string, Operation>> OperationsByMethod(PathItem item)
        {
            var all = new[]
            {
                new KeyValuePair<string, Operation>("get", item.get), new KeyValuePair<string, Operation>("put", item.put),
                new KeyValuePair<string, Operation>("post", item.post), new KeyValuePair<string, Operation>("delete", item.delete),
                new KeyValuePair<string, Operation>("options", item.options), new KeyValuePair<string, Operation>("head", item.head),
                new KeyValuePair<string, Operation>("patch", item.patch),
            };
            return all.Where(p => p.Value != null);
        }
    }
}
