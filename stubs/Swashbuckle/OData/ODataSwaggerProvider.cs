// Stand-in for Swashbuckle.OData (not served by the package registry): a provider that takes the document of
// the default provider and adds the operations of every OData route of the HttpConfiguration (ApiExplorer does
// not describe OData routes). For each ODataRoute it takes the route prefix and the EDM model of the route's
// container, lists the paths the model offers — {Set}, {Set}({key}), navigation properties (when included),
// bound actions/functions, singletons, operation imports — and asks the route's own routing conventions, as
// the OData router would for a request, which controller and action would serve each HTTP method on each path.
// The controller name is resolved with the configuration's controller selector, else among the controllers of
// the assemblies resolver (Name, or Name + a version suffix such as V1). Each path+method that reaches an
// action becomes an operation: path parameters, body and query parameters from the action, the OData query
// options of [EnableQuery] GETs, responses from the return type or the model, then [SwaggerResponse]s and the
// configured operation filters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Description;
using System.Web.Http.Dispatcher;
using System.Web.Http.Routing;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;
using Microsoft.OData.Edm;
using Swashbuckle.Application;
using Swashbuckle.Swagger;
using ODataPath = Microsoft.AspNet.OData.Routing.ODataPath;

namespace Swashbuckle.OData
{
    public class ODataSwaggerProvider : ISwaggerProvider
    {
        private static readonly HttpMethod Patch = new HttpMethod("PATCH");

        private readonly ISwaggerProvider _defaultProvider;
        private readonly SwaggerDocsConfig _swaggerDocsConfig;
        private readonly HttpConfiguration _httpConfig;
        private readonly ODataSwaggerDocsConfig _config = new ODataSwaggerDocsConfig();
        private List<Type> _controllerTypes;
        private readonly Dictionary<Type, HttpControllerDescriptor> _descriptors = new Dictionary<Type, HttpControllerDescriptor>();

        public ODataSwaggerProvider(ISwaggerProvider defaultProvider, SwaggerDocsConfig swaggerDocsConfig, HttpConfiguration httpConfig)
        {
            _defaultProvider = defaultProvider;
            _swaggerDocsConfig = swaggerDocsConfig ?? throw new ArgumentNullException(nameof(swaggerDocsConfig));
            _httpConfig = httpConfig ?? throw new ArgumentNullException(nameof(httpConfig));
        }

        public ODataSwaggerProvider Configure(Action<ODataSwaggerDocsConfig> configure)
        {
            configure?.Invoke(_config);
            return this;
        }

        public SwaggerDocument GetSwagger(string rootUrl, string apiVersion)
        {
            // The generic enumeration: a hosted route collection enumerates its System.Web routes otherwise.
            var probes = _httpConfig.Routes.Where(r => r is ODataRoute).Cast<ODataRoute>()
                .Where(r => r.PathRouteConstraint?.RouteName != null)
                .Select(r => new RouteProbe(_httpConfig, r))
                .Where(p => p.Model != null)
                .ToList();
            var models = probes.Select(p => p.Model).ToList();
            // types of the OData models are described by the models in the whole document
            var generator = _defaultProvider as SwaggerGenerator;
            if (generator != null)
                generator.Models = models;
            var doc = _defaultProvider?.GetSwagger(rootUrl, apiVersion);
            var builder = new SwaggerBuilder(_httpConfig, _swaggerDocsConfig, rootUrl, apiVersion, models, doc);
            foreach (var probe in probes)
            {
                foreach (var candidate in PathCandidates.For(probe.Model, _config.NavigationProperties))
                {
                    using (var request = probe.NewRequest(candidate.Sample))
                    {
                        var path = probe.Parse(request, candidate.Sample);
                        if (path == null)
                            continue;
                        foreach (var method in candidate.Methods)
                        {
                            var match = Select(probe, request, path, method);
                            if (match != null)
                                AddOperation(builder, probe, candidate, method, match.Item1, match.Item2);
                        }
                    }
                }
            }
            return builder.Build();
        }

        // ---- routing: which action would serve this method on this path ----

        private Tuple<HttpActionDescriptor, IDictionary<string, object>> Select(RouteProbe probe, HttpRequestMessage request, ODataPath path, HttpMethod method)
        {
            request.Method = method;
            request.ODataProperties().Path = path;
            request.ODataProperties().RoutingConventionsStore.Clear();
            var routeData = new HttpRouteData(probe.Route, new HttpRouteValueDictionary { { ODataRouteConstants.ODataPath, path.ToString() } });
            request.SetRouteData(routeData);
            request.SetRequestContext(new HttpRequestContext { Configuration = _httpConfig, RouteData = routeData, VirtualPathRoot = "/" });
            try
            {
                var conventions = request.GetRoutingConventions()?.ToList();
                if (conventions == null) return null;
                string controllerName = null;
                foreach (var convention in conventions)
                    if ((controllerName = convention.SelectController(path, request)) != null)
                        break;
                if (controllerName == null) return null;
                var controller = FindController(probe, request, routeData, controllerName);
                if (controller == null) return null;

                var context = new HttpControllerContext(_httpConfig, routeData, request) { ControllerDescriptor = controller };
                var actionMap = controller.Configuration.Services.GetActionSelector().GetActionMapping(controller);
                string actionName = null;
                foreach (var convention in conventions)
                    if ((actionName = convention.SelectAction(path, context, actionMap)) != null)
                        break;
                if (actionName == null) return null;
                var action = BestOverload(actionMap[actionName].Where(a => a.SupportedHttpMethods.Contains(method)), routeData.Values);
                return action == null ? null : Tuple.Create(action, (IDictionary<string, object>)new Dictionary<string, object>(routeData.Values, StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                return null; // a path that the conventions cannot route is not documented
            }
        }

        private HttpControllerDescriptor FindController(RouteProbe probe, HttpRequestMessage request, IHttpRouteData routeData, string name)
        {
            try
            {
                routeData.Values[ODataRouteConstants.Controller] = name;
                var found = _httpConfig.Services.GetHttpControllerSelector().SelectController(request);
                if (found != null) return found;
            }
            catch (Exception)
            {
                // not known under that name: look among the assemblies
            }
            finally
            {
                routeData.Values.Remove(ODataRouteConstants.Controller);
            }

            if (_controllerTypes == null)
            {
                var resolver = _config.AssembliesResolver ?? _httpConfig.Services.GetAssembliesResolver();
                _controllerTypes = resolver.GetAssemblies().Where(a => a != null && !a.IsDynamic).SelectMany(LoadableTypes)
                    .Where(t => t != null && t.IsClass && t.IsPublic && !t.IsAbstract && typeof(IHttpController).IsAssignableFrom(t)
                                && t.Name.EndsWith("Controller", StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            var exact = _controllerTypes.FirstOrDefault(t => string.Equals(t.Name, name + "Controller", StringComparison.OrdinalIgnoreCase));
            var type = exact;
            if (type == null)
            {
                var versioned = new Regex("^" + Regex.Escape(name) + @"(V\d+(_\d+)?)Controller$", RegexOptions.IgnoreCase);
                var candidates = _controllerTypes.Where(t => versioned.IsMatch(t.Name)).ToList();
                var routeVersion = probe.Route.RoutePrefix?.Split('/').LastOrDefault(s => Regex.IsMatch(s, @"^[vV]\d+$"));
                type = candidates.FirstOrDefault(t => routeVersion != null
                           && string.Equals(versioned.Match(t.Name).Groups[1].Value, routeVersion, StringComparison.OrdinalIgnoreCase))
                       ?? candidates.FirstOrDefault();
            }
            if (type == null) return null;
            HttpControllerDescriptor descriptor;
            if (!_descriptors.TryGetValue(type, out descriptor))
                _descriptors[type] = descriptor = new HttpControllerDescriptor(_httpConfig, type.Name.Substring(0, type.Name.Length - "Controller".Length), type);
            return descriptor;
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
            catch (Exception) { return Enumerable.Empty<Type>(); }
        }

        /// <summary>As the OData action selector: among overloads, those whose simple parameters are all bound from
        /// the route (or optional) win, then the one that binds the most.</summary>
        private static HttpActionDescriptor BestOverload(IEnumerable<HttpActionDescriptor> actions, IDictionary<string, object> routeValues)
        {
            return actions
                .Select(a =>
                {
                    int bound = 0, missing = 0;
                    foreach (var p in a.GetParameters())
                    {
                        if (routeValues.Keys.Any(k => string.Equals(k, p.ParameterName, StringComparison.OrdinalIgnoreCase))) bound++;
                        else if (!p.IsOptional && !IsInfrastructure(p.ParameterType) && SchemaRegistry.IsSimple(p.ParameterType)) missing++;
                    }
                    return new { a, bound, missing };
                })
                .OrderBy(x => x.missing).ThenByDescending(x => x.bound)
                .Select(x => x.a)
                .FirstOrDefault();
        }

        private static bool IsInfrastructure(Type type)
            => typeof(ODataQueryOptions).IsAssignableFrom(type) || type == typeof(CancellationToken) || type == typeof(HttpRequestMessage) || type == typeof(ODataPath);

        // ---- the operation ----

        private void AddOperation(SwaggerBuilder builder, RouteProbe probe, PathCandidate candidate, HttpMethod method,
            HttpActionDescriptor action, IDictionary<string, object> routeValues)
        {
            var prefix = (probe.Route.RoutePrefix ?? "").Trim('/');
            var description = new ApiDescription
            {
                HttpMethod = method,
                RelativePath = (prefix.Length > 0 ? prefix + "/" : "") + candidate.Template,
                ActionDescriptor = action,
                Route = probe.Route,
            };
            if (!builder.Supports(description))
                return;

            var op = builder.NewOperation(description, candidate.OperationIdPrefix);
            description.Documentation = op.summary;
            foreach (var pathParam in candidate.PathParameters)
            {
                var p = SwaggerBuilder.SimpleParameter(pathParam.Item1, "path", pathParam.Item2, true, builder.ParamDescription(action, pathParam.Item1));
                op.parameters.Add(p);
            }
            var hasBody = method == HttpMethod.Post || method == HttpMethod.Put || method == Patch;
            foreach (var pd in action.GetParameters())
            {
                var type = pd.ParameterType;
                if (IsInfrastructure(type))
                    continue;
                if (routeValues.ContainsKey(pd.ParameterName))
                {
                    // bound from the URL by the router: a path parameter above, or fixed by the path itself
                    description.ParameterDescriptions.Add(new ApiParameterDescription { Name = pd.ParameterName, ParameterDescriptor = pd, Source = ApiParameterSource.FromUri });
                    continue;
                }
                var doc = builder.ParamDescription(action, pd.ParameterName);
                if (SchemaRegistry.IsSimple(type) && !pd.GetCustomAttributes<FromBodyAttribute>().Any())
                {
                    op.parameters.Add(SwaggerBuilder.SimpleParameter(pd.ParameterName, "query", type, !pd.IsOptional, doc));
                    description.ParameterDescriptions.Add(new ApiParameterDescription { Name = pd.ParameterName, ParameterDescriptor = pd, Source = ApiParameterSource.FromUri, Documentation = doc });
                }
                else if (hasBody)
                {
                    op.parameters.Add(new Parameter { name = pd.ParameterName, @in = "body", required = !pd.IsOptional, description = doc, schema = builder.Registry.GetOrRegister(type) });
                    description.ParameterDescriptions.Add(new ApiParameterDescription { Name = pd.ParameterName, ParameterDescriptor = pd, Source = ApiParameterSource.FromBody, Documentation = doc });
                }
            }
            if (method == HttpMethod.Get && (action.GetCustomAttributes<EnableQueryAttribute>().Any()
                                              || action.ControllerDescriptor.GetCustomAttributes<EnableQueryAttribute>().Any()
                                              || action.GetParameters().Any(p => typeof(ODataQueryOptions).IsAssignableFrom(p.ParameterType))))
                AddQueryOptions(op, candidate.IsCollection);

            builder.SetResponses(op, action, DefaultResponses(builder, probe.Model, candidate, method, action));
            builder.Add(method.Method, description, op);
        }

        private static void AddQueryOptions(Operation op, bool collection)
        {
            if (collection)
            {
                op.parameters.Add(new Parameter { name = "$filter", @in = "query", required = false, type = "string", description = "Filters the results, e.g. name eq 'x'." });
                op.parameters.Add(new Parameter { name = "$orderby", @in = "query", required = false, type = "string", description = "Orders the results, e.g. name desc." });
                op.parameters.Add(new Parameter { name = "$top", @in = "query", required = false, type = "integer", format = "int32", description = "Returns at most this many results." });
                op.parameters.Add(new Parameter { name = "$skip", @in = "query", required = false, type = "integer", format = "int32", description = "Skips this many results." });
                op.parameters.Add(new Parameter { name = "$count", @in = "query", required = false, type = "boolean", description = "Adds the total count (@odata.count)." });
            }
            op.parameters.Add(new Parameter { name = "$select", @in = "query", required = false, type = "string", description = "Comma-separated properties to return." });
            op.parameters.Add(new Parameter { name = "$expand", @in = "query", required = false, type = "string", description = "Comma-separated navigation properties to expand." });
        }

        /// <summary>From the action's return type when it has one (collections as OData collection answers), else
        /// from the model: GET gives the path's type, POST to a collection 201 with the entity, PUT, PATCH and
        /// DELETE 204, operations 200.</summary>
        private static IDictionary<string, Response> DefaultResponses(SwaggerBuilder builder, IEdmModel model, PathCandidate candidate, HttpMethod method, HttpActionDescriptor action)
        {
            var responses = new Dictionary<string, Response>();
            var returnType = action.ReturnType;
            if (returnType == null || returnType == typeof(void))
            {
                responses["204"] = SwaggerBuilder.NewResponse(204);
                return responses;
            }
            returnType = SchemaRegistry.Unwrap(returnType);
            if (!typeof(IHttpActionResult).IsAssignableFrom(returnType) && !typeof(HttpResponseMessage).IsAssignableFrom(returnType))
            {
                var item = SchemaRegistry.IsSimple(returnType) ? null : SchemaRegistry.ElementType(returnType);
                responses["200"] = SwaggerBuilder.NewResponse(200, item != null
                    ? builder.Registry.GetOrRegisterODataCollection(item)
                    : builder.Registry.GetOrRegister(returnType));
                return responses;
            }

            var clr = candidate.ElementType != null ? model.GetAnnotationValue<ClrTypeAnnotation>(candidate.ElementType)?.ClrType : null;
            if (candidate.IsOperation)
                responses["200"] = SwaggerBuilder.NewResponse(200);
            else if (method == HttpMethod.Get)
                responses["200"] = SwaggerBuilder.NewResponse(200, clr == null ? null
                    : candidate.IsCollection ? builder.Registry.GetOrRegisterODataCollection(clr) : builder.Registry.GetOrRegister(clr));
            else if (method == HttpMethod.Post && candidate.IsCollection)
                responses["201"] = SwaggerBuilder.NewResponse(201, clr == null ? null : builder.Registry.GetOrRegister(clr));
            else
                responses["204"] = SwaggerBuilder.NewResponse(204);
            return responses;
        }
    }

    /// <summary>One OData route: its model, path handler and a way to make requests the conventions accept.</summary>
    internal class RouteProbe
    {
        private readonly HttpConfiguration _httpConfig;

        public RouteProbe(HttpConfiguration httpConfig, ODataRoute route)
        {
            _httpConfig = httpConfig;
            Route = route;
            var prefix = (route.RoutePrefix ?? "").Trim('/');
            ServiceRoot = "http://localhost/" + (prefix.Length > 0 ? prefix + "/" : "");
            try
            {
                using (var request = NewRequest(""))
                    Model = request.GetModel();
            }
            catch (Exception)
            {
                Model = null; // a route whose container cannot be built is left out
            }
        }

        public ODataRoute Route { get; private set; }
        public string ServiceRoot { get; private set; }
        public IEdmModel Model { get; private set; }

        public ProbeRequest NewRequest(string odataPath)
        {
            var request = new ProbeRequest(HttpMethod.Get, new Uri(ServiceRoot + odataPath));
            request.SetConfiguration(_httpConfig);
            request.ODataProperties().RouteName = Route.PathRouteConstraint.RouteName;
            request.CreateRequestContainer(Route.PathRouteConstraint.RouteName);
            return request;
        }

        public ODataPath Parse(HttpRequestMessage request, string odataPath)
        {
            try
            {
                var container = request.GetRequestContainer();
                return request.GetPathHandler().Parse(ServiceRoot, odataPath, container);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>A request that drops its OData container when disposed.</summary>
    internal class ProbeRequest : HttpRequestMessage
    {
        public ProbeRequest(HttpMethod method, Uri uri) : base(method, uri) { }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { this.DeleteRequestContainer(true); } catch (Exception) { }
            }
            base.Dispose(disposing);
        }
    }
}
