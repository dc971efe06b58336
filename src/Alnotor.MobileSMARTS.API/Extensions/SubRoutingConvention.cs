/*
 * Routes OData requests whose path puts a type cast after the entity set, e.g. Docs/<type>('id'),
 * and requests to navigation collections under an entity. SelectController picks the controller
 * named by the entity set, but only for cast paths. SelectAction maps the path template and HTTP
 * method to an action name, storing the cast type's identifier, the entity key, any nested key and
 * any dynamic property name under Key, RelatedKey and DynamicProperty. SubNavigation builds names
 * such as GetTables, while EntitySetAction reads a POST body to choose PostList. Returning null
 * leaves the request to other conventions.
 */
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Controllers;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using ODataPath = Microsoft.AspNet.OData.Routing.ODataPath;
using Microsoft.AspNet.OData.Routing.Conventions;

namespace Alnotor.MobileSMARTS.API.Extensions
{
    public class SubRoutingConvention : IODataRoutingConvention
    {


        public string SelectController(ODataPath odataPath, HttpRequestMessage request)
        {
            // Only the two cast templates are claimed; the first segment is the entity set, whose
            // identifier names the controller.
            if (odataPath.PathTemplate == "~/entityset/cast" || odataPath.PathTemplate == "~/entityset/cast/key")
            {
                return odataPath.Segments.First().Identifier;
            }

            return null;
        }

        /// <summary>
        /// The checks run in order and the first match wins: GET on cast paths, navigation endings
        /// for other methods, other methods on cast paths, dynamic properties, bound actions, and
        /// finally POST to an entity set.
        /// </summary>
        public string SelectAction(ODataPath odataPath, HttpControllerContext controllerContext, ILookup<string, HttpActionDescriptor> actionMap)
        {
            if (controllerContext.Request.Method == HttpMethod.Get)
            {
                if (odataPath.PathTemplate == "~/entityset/cast")
                {
                    // Segments[1] is the cast segment; its identifier goes under Key, so GetSub
                    // receives the subtype name rather than an entity key.
                    var entityTypeSegment = odataPath.Segments[1];
                    controllerContext.RouteData.Values[ODataRouteConstants.Key] = entityTypeSegment.Identifier;
                    return "GetSub";

                }
                if (odataPath.PathTemplate == "~/entityset/cast/key")
                {
                    // Only the first value of the key segment is stored, under RelatedKey; further
                    // values of a composite key are not passed on.
                    if (odataPath.Segments[2] is KeySegment && ((KeySegment)odataPath.Segments[2]).Keys.Any())
                    {
                        var firstKey = ((KeySegment)odataPath.Segments[2]).Keys.ToArray()[0];
                        controllerContext.RouteData.Values[ODataRouteConstants.RelatedKey] = firstKey.Value;
                    }

                    controllerContext.RouteData.Values[ODataRouteConstants.Key] = odataPath.Segments[1].Identifier;
                    return "GetSub";
                }
                if (odataPath.PathTemplate == "~/entityset/cast/key/navigation")
                {
                    return SubNavigation(odataPath, controllerContext, actionMap);
                }

            }
            else if (odataPath.PathTemplate.EndsWith("/key/navigation", StringComparison.Ordinal) || odataPath.PathTemplate.EndsWith("/key/navigation/key", StringComparison.Ordinal))
            {
                // Коллекция сущности (Docs('id')/Tables, Docs/<uni>('id')/DeclaredItems('uid')): только действие коллекции, не самой сущности.
                return SubNavigation(odataPath, controllerContext, actionMap);
            }
            else if (odataPath.PathTemplate == "~/entityset/cast" || odataPath.PathTemplate == "~/entityset/cast/key")
            {
                // Non-GET cast paths fill route values as the GET branch does, then the HTTP
                // method picks a navigation action or, failing that, a default name.
                if (odataPath.PathTemplate == "~/entityset/cast")
                {
                    if (odataPath.Segments.Count > 1)
                    {
                        var entityTypeSegment = odataPath.Segments[1];
                        controllerContext.RouteData.Values[ODataRouteConstants.Key] = entityTypeSegment.Identifier;
                    }
                }
                else if (odataPath.PathTemplate == "~/entityset/cast/key")
                {


                    if (odataPath.Segments[2] is KeySegment && ((KeySegment)odataPath.Segments[2]).Keys.Any())
                    {
                        var firstKey = ((KeySegment)odataPath.Segments[2]).Keys.ToArray()[0];
                        controllerContext.RouteData.Values[ODataRouteConstants.RelatedKey] = firstKey.Value;
                    }

                    controllerContext.RouteData.Values[ODataRouteConstants.Key] = odataPath.Segments[1].Identifier;


                }


                if (controllerContext.Request.Method == HttpMethod.Post)
                {
                    // Without a navigation action, POST falls back to EntitySetAction with default
                    // "Post", which returns "PostList" for a {"value":[ body.
                    return SubNavigation(odataPath, controllerContext, actionMap) ?? EntitySetAction(odataPath, controllerContext, "Post");

                }
                if (controllerContext.Request.Method == HttpMethod.Put)
                {
                    return SubNavigation(odataPath, controllerContext, actionMap) ?? "Put";
                }

                if (controllerContext.Request.Method == HttpMethod.Delete)
                {
                    return SubNavigation(odataPath, controllerContext, actionMap) ?? "Delete";
                }

                // PATCH is matched by its uppercase method name.
                if (controllerContext.Request.Method.Method.ToUpperInvariant() == "PATCH")
                {
                    return SubNavigation(odataPath, controllerContext, actionMap) ?? "Patch";

                }

            }

            // The action name is prefix plus "DynamicProperty", e.g. GET gives
            // "GetDynamicProperty" and PUT gives "PutToDynamicProperty". For an unlisted method
            // the null prefix concatenates as empty, giving "DynamicProperty".
            if (odataPath.PathTemplate == "~/entityset/key/dynamicproperty" || odataPath.PathTemplate == "~/entityset/cast/key/dynamicproperty")
            {
                if (odataPath.PathTemplate == "~/entityset/cast/key/dynamicproperty")
                {


                    // In the cast form, Key holds the type identifier, RelatedKey the entity key
                    // and Segments[3] the property name.
                    if (odataPath.Segments[2] is KeySegment && ((KeySegment)odataPath.Segments[2]).Keys.Any())
                    {
                        var firstKey = ((KeySegment)odataPath.Segments[2]).Keys.ToArray()[0];
                        controllerContext.RouteData.Values[ODataRouteConstants.RelatedKey] = firstKey.Value;
                    }

                    controllerContext.RouteData.Values[ODataRouteConstants.Key] = odataPath.Segments[1].Identifier;
                    controllerContext.RouteData.Values[ODataRouteConstants.DynamicProperty] = odataPath.Segments[3].Identifier;


                }
                else
                {
                    // In the plain form, the entity key itself goes under Key and Segments[2] is
                    // the property name.
                    if (odataPath.Segments[1] is KeySegment && ((KeySegment)odataPath.Segments[1]).Keys.Any())
                    {
                        var firstKey = ((KeySegment)odataPath.Segments[1]).Keys.ToArray()[0];
                        controllerContext.RouteData.Values[ODataRouteConstants.Key] = firstKey.Value;
                    }

                    controllerContext.RouteData.Values[ODataRouteConstants.DynamicProperty] = odataPath.Segments[2].Identifier;
                }
                return GetActionMethodPrefix(controllerContext.Request.Method) + "DynamicProperty";

            }

            // For bound actions on a cast entity the roles swap relative to GetSub: Key gets the
            // entity key and RelatedKey the type identifier. The operation segment's identifier is
            // the action name.
            if (odataPath.PathTemplate == "~/entityset/cast/key/action" && controllerContext.Request.Method == HttpMethod.Post)
            {
                var operationSegment = odataPath.Segments.Last() as OperationSegment;
                if (null != operationSegment)
                {
                    if (odataPath.Segments[2] is KeySegment && ((KeySegment)odataPath.Segments[2]).Keys.Any())
                    {
                        var firstKey = ((KeySegment)odataPath.Segments[2]).Keys.ToArray()[0];
                        controllerContext.RouteData.Values[ODataRouteConstants.Key] = firstKey.Value;
                    }

                    controllerContext.RouteData.Values[ODataRouteConstants.RelatedKey] = odataPath.Segments[1].Identifier;
                    return operationSegment.Identifier;
                }

            }
            // Bound action on the cast collection itself: only the type identifier is stored,
            // under Key.
            if (odataPath.PathTemplate == "~/entityset/cast/action" && controllerContext.Request.Method == HttpMethod.Post)
            {
                var operationSegment = odataPath.Segments.Last() as OperationSegment;
                if (null != operationSegment)
                {
                    controllerContext.RouteData.Values[ODataRouteConstants.Key] = odataPath.Segments[1].Identifier;
                    return operationSegment.Identifier;
                }

            }


            // POST to an entity set picks an action only when EntitySetAction recognises a list
            // body; otherwise null.
            if (odataPath.PathTemplate == "~/entityset" || odataPath.PathTemplate == "~/entityset/cast")
            {
                if (controllerContext.Request.Method == HttpMethod.Post)
                {
                    return EntitySetAction(odataPath, controllerContext);
                }
            }





            return null;
        }

        /// <summary>
        /// Returns "PostList" when a POST to an entity set carries a body whose first 100
        /// characters, with CR, LF, spaces and tabs removed, start with {"value":[. E.g. "{ "value"
        /// : [ {...} ] }" qualifies. Any other body, a non-entity-set first segment or any
        /// exception returns defaultAction.
        /// </summary>
        private string EntitySetAction(ODataPath odataPath, HttpControllerContext controllerContext, string defaultAction = null)
        {
            if (controllerContext.Request.Method == HttpMethod.Post)
            {
                if (odataPath.Segments.First() is EntitySetSegment entitySetSegment)
                {
                    try
                    {
                        if (controllerContext.Request.Content != null)
                        {
                            // The body is read synchronously by blocking on the task.
                            var content = controllerContext.Request.Content.ReadAsStringAsync().Result;
                            if (!string.IsNullOrEmpty(content) && content.Substring(0, Math.Min(100,content.Length)).Replace("\r", "").Replace("\n", "").Replace(" ", "")
                                    .Replace("\t", "")
                                    .StartsWith("{\"value\":["))
                            {
                                return "PostList";
                            }
                        }
                    }
                    catch
                    {
                        return defaultAction;
                    }

                }
            }

            return defaultAction;
        }


        /// <summary>
        /// Maps the HTTP method to the action-name prefix, e.g. DELETE to "DeleteFrom", giving
        /// "DeleteFromTables". Methods not listed give null.
        /// </summary>
        private static string GetActionMethodPrefix(HttpMethod method)
        {
            switch (method.Method.ToUpperInvariant())
            {
                case "GET": return "Get";
                case "POST": return "PostTo";
                case "PUT": return "PutTo";
                case "PATCH": return "PatchTo";
                case "DELETE": return "DeleteFrom";

                default: return null;
            }
        }

        private string SubNavigation(ODataPath odataPath, System.Web.Http.Controllers.HttpControllerContext controllerContext, ILookup<string, HttpActionDescriptor> actionMap)
        {
            // The navigation is the last segment, or the one before it when a key or $count
            // follows, e.g. .../DeclaredItems('uid').
            var navigationPropertySegment = (odataPath.Segments.Last() as NavigationPropertySegment ??
                                             odataPath.Segments[odataPath.Segments.Count - 2] as
                                                 NavigationPropertySegment);
            if (null == navigationPropertySegment)
            {
                return null;
            }


            var property = navigationPropertySegment.NavigationProperty;
            var declaringEntityType = property.DeclaringType as IEdmEntityType;
            // POST is only routed to collection-valued navigations.
            if (property.TargetMultiplicity() != EdmMultiplicity.Many && controllerContext.Request.Method == HttpMethod.Post)
            {
                return null;
            }

            // A trailing $count is only routed for GET.
            if (odataPath.Segments.Last() is CountSegment && controllerContext.Request.Method != HttpMethod.Get)
            {
                return null;
            }
            if (null != declaringEntityType)
            {
                var prefixName = GetActionMethodPrefix(controllerContext.Request.Method) + property.Name;
                if (null != prefixName)
                {
                    // The lookup returns an empty sequence for an unknown name, so actions is
                    // empty rather than null when no action has this name.
                    var actions = actionMap[prefixName];
                    if (odataPath.PathTemplate.StartsWith("~/entityset/cast/key", StringComparison.Ordinal))
                    {

                        // On cast paths Segments[2] is the entity key by template; its first value
                        // becomes Key before the GET-specific rearrangement below.
                        var firstKey = ((KeySegment)odataPath.Segments[2]).Keys.ToArray()[0].Value;
                        controllerContext.RouteData.Values[ODataRouteConstants.Key] = firstKey;


                        // relatedKey у Get-действий подмножества - ключ сущности, у DeleteFrom… - ключ в коллекции.
                        if (actions != null && controllerContext.Request.Method == HttpMethod.Get)
                        {

                            foreach (var action in actions)
                            {
                                foreach (var parameter in action.GetParameters())
                                {
                                    if ("relatedKey" == parameter.ParameterName)
                                    {
                                        controllerContext.RouteData.Values[ODataRouteConstants.RelatedKey] = firstKey;
                                        controllerContext.RouteData.Values[ODataRouteConstants.Key] = odataPath.Segments[1].Identifier;
                                    }
                                }
                            }
                        }

                    }
                    else if (odataPath.Segments[1] is KeySegment keySegment)
                    {
                        // Plain path such as Docs('id')/Tables: the entity key comes from
                        // Segments[1].
                        controllerContext.RouteData.Values[ODataRouteConstants.Key] = keySegment.Keys.First().Value;
                    }

                    // A trailing key, e.g. 'uid' in .../DeclaredItems('uid'), goes under
                    // RelatedKey and replaces any value set above.
                    if (odataPath.Segments.Last() is KeySegment relatedKeySegment)
                    {
                        controllerContext.RouteData.Values[ODataRouteConstants.RelatedKey] = relatedKeySegment.Keys.First().Value;
                    }

                    // Returns the real name of the first action registered under the prefix name,
                    // or the prefix name itself when none is registered.
                    var subNavAction = actions?.FirstOrDefault()?.ActionName;
                    return subNavAction ?? prefixName;

                }

            }
            return null;
        }
    }
}
