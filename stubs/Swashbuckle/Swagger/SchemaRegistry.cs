// Stand-in for Swashbuckle.Core 5.x (not served by the package registry): turns CLR types into Swagger
// schemas. Primitive types become inline schemas (type/format), enums strings with their names, dictionaries
// objects with additionalProperties, collections arrays with items; every other type is registered once in
// Definitions under its short name (List[Row] style for generics) and referred to by "$ref". A type that the
// OData model of the API knows is described by that model (its property names, e.g. lower camel case, and the
// properties it ignores; keys are required); other types by the JSON formatter's contract (JsonProperty names,
// JsonIgnore, Required). Every schema filter runs on each new definition, right after it is built.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.OData.Edm;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Swashbuckle.Swagger
{
    public class SchemaRegistry
    {
        private readonly SchemaSettings _settings;
        private readonly Dictionary<Type, string> _names = new Dictionary<Type, string>();
        private Dictionary<Type, Tuple<IEdmModel, IEdmStructuredType>> _edmTypes;

        internal SchemaRegistry(SchemaSettings settings, IDictionary<string, Schema> definitions = null)
        {
            _settings = settings ?? new SchemaSettings();
            Definitions = definitions ?? new Dictionary<string, Schema>();
        }

        /// <summary>The "definitions" of the document, by name.</summary>
        public IDictionary<string, Schema> Definitions { get; private set; }

        /// <summary>A new schema for <paramref name="type"/>: inline for primitives and collections, else a
        /// "$ref" to its definition, which is built (and filtered) the first time.</summary>
        public Schema GetOrRegister(Type type)
        {
            if (type == null || type == typeof(void))
                return null;
            type = Unwrap(type);

            var primitive = PrimitiveSchema(type);
            if (primitive != null)
                return primitive;
            // This stub always describes an enum as a string listing its names. Swashbuckle 5 does
            // that only when DescribeAllEnumsAsStrings is set or a StringEnumConverter applies;
            // otherwise it gives an integer schema whose enum holds the numeric values.
            if (type.IsEnum)
                return new Schema { type = "string", @enum = Enum.GetNames(type).Cast<object>().ToList() };
            if (type == typeof(object) || typeof(Delegate).IsAssignableFrom(type))
                return new Schema { type = "object" };

            if (!IsModelType(type))
            {
                var valueType = DictionaryValueType(type);
                if (valueType != null)
                    return new Schema { type = "object", additionalProperties = GetOrRegister(valueType) };
                var itemType = ElementType(type);
                if (itemType != null)
                    return new Schema { type = "array", items = GetOrRegister(itemType) };
            }

            var name = DefinitionName(type);
            if (!Definitions.ContainsKey(name))
            {
                var definition = new Schema { type = "object", properties = new Dictionary<string, Schema>() };
                Definitions[name] = definition; // first, so that recursive types refer to it
                FillDefinition(definition, type);
                foreach (var filter in _settings.SchemaFilters)
                    filter.Apply(definition, this, type);
            }
            return new Schema { @ref = "#/definitions/" + name };
        }

        /// <summary>The OData answer for a collection: {"@odata.context": string, "value": [T]}, registered as
        /// "ODataResponse[List[T]]".</summary>
        internal Schema GetOrRegisterODataCollection(Type elementType)
        {
            elementType = Unwrap(elementType);
            var items = GetOrRegister(elementType);
            var name = "ODataResponse[List[" + FriendlyName(elementType) + "]]";
            if (!Definitions.ContainsKey(name))
            {
                Definitions[name] = new Schema
                {
                    type = "object",
                    properties = new Dictionary<string, Schema>
                    {
                        { "@odata.context", new Schema { type = "string" } },
                        { "value", new Schema { type = "array", items = items } },
                    },
                };
            }
            return new Schema { @ref = "#/definitions/" + name };
        }

        // ---- types ----

        internal static Type Unwrap(Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null) return underlying;
            if (type.IsGenericType)
            {
                var def = type.GetGenericTypeDefinition();
                if (def == typeof(Delta<>) || def == typeof(SingleResult<>) || def.FullName == "System.Threading.Tasks.Task`1")
                    return Unwrap(type.GetGenericArguments()[0]);
            }
            return type;
        }

        /// <summary>Type and format of a primitive, or null.</summary>
        internal static Schema PrimitiveSchema(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(char) || type == typeof(TimeSpan) || type == typeof(TimeOfDay))
                return new Schema { type = "string" };
            if (type == typeof(bool)) return new Schema { type = "boolean" };
            if (type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort) || type == typeof(int))
                return new Schema { type = "integer", format = "int32" };
            if (type == typeof(uint) || type == typeof(long) || type == typeof(ulong))
                return new Schema { type = "integer", format = "int64" };
            if (type == typeof(float)) return new Schema { type = "number", format = "float" };
            if (type == typeof(double) || type == typeof(decimal)) return new Schema { type = "number", format = "double" };
            if (type == typeof(DateTime) || type == typeof(DateTimeOffset)) return new Schema { type = "string", format = "date-time" };
            if (type == typeof(Date)) return new Schema { type = "string", format = "date" };
            if (type == typeof(Guid)) return new Schema { type = "string", format = "uuid" };
            if (type == typeof(Uri)) return new Schema { type = "string", format = "uri" };
            if (type == typeof(byte[])) return new Schema { type = "string", format = "byte" };
            return null;
        }

        internal static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return PrimitiveSchema(type) != null || type.IsEnum;
        }

        /// <summary>The item type of an array or IEnumerable (object for a non-generic one), or null.</summary>
        internal static Type ElementType(Type type)
        {
            if (type == typeof(string) || type == typeof(byte[])) return null;
            if (type.IsArray) return type.GetElementType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                return type.GetGenericArguments()[0];
            var generic = type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            if (generic != null) return generic.GetGenericArguments()[0];
            return typeof(IEnumerable).IsAssignableFrom(type) ? typeof(object) : null;
        }

        private static Type DictionaryValueType(Type type)
        {
            var candidates = new[] { type }.Concat(type.GetInterfaces());
            var dict = candidates.FirstOrDefault(i => i.IsGenericType && (i.GetGenericTypeDefinition() == typeof(IDictionary<,>) || i.GetGenericTypeDefinition() == typeof(IReadOnlyDictionary<,>)));
            if (dict != null) return dict.GetGenericArguments()[1];
            return typeof(IDictionary).IsAssignableFrom(type) ? typeof(object) : null;
        }

        internal static string FriendlyName(Type type)
        {
            if (type.IsArray) return "Array[" + FriendlyName(type.GetElementType()) + "]";
            if (!type.IsGenericType) return type.Name;
            var name = type.Name;
            var tick = name.IndexOf('`');
            if (tick >= 0) name = name.Substring(0, tick);
            return name + "[" + string.Join(",", type.GetGenericArguments().Select(FriendlyName)) + "]";
        }

        private string DefinitionName(Type type)
        {
            string name;
            if (_names.TryGetValue(type, out name)) return name;
            name = FriendlyName(type);
            // When two types share a short name, this stub quietly qualifies the later one with
            // its namespace, so the first type keeps "Row" and the second becomes
            // "Some.Namespace.Row". Swashbuckle 5 throws a "Conflicting schemaIds" exception in
            // that case unless UseFullTypeNameInSchemaIds is configured.
            if (_names.ContainsValue(name))
                name = ((type.Namespace ?? "") + "." + name).TrimStart('.');
            _names[type] = name;
            return name;
        }

        // ---- definitions ----

        private bool IsModelType(Type type) => EdmType(type) != null;

        private Tuple<IEdmModel, IEdmStructuredType> EdmType(Type type)
        {
            if (_edmTypes == null)
            {
                _edmTypes = new Dictionary<Type, Tuple<IEdmModel, IEdmStructuredType>>();
                foreach (var model in _settings.Models)
                {
                    foreach (var edmType in model.SchemaElements.OfType<IEdmStructuredType>())
                    {
                        var clr = model.GetAnnotationValue<ClrTypeAnnotation>(edmType)?.ClrType;
                        if (clr != null && !_edmTypes.ContainsKey(clr))
                            _edmTypes[clr] = Tuple.Create(model, edmType);
                    }
                }
            }
            Tuple<IEdmModel, IEdmStructuredType> found;
            return _edmTypes.TryGetValue(type, out found) ? found : null;
        }

        private void FillDefinition(Schema definition, Type type)
        {
            definition.description = _settings.Xml?.TypeSummary(type);
            var required = new List<string>();
            var edm = EdmType(type);
            if (edm != null)
            {
                var model = edm.Item1;
                var keys = new HashSet<string>((edm.Item2 as IEdmEntityType)?.Key().Select(k => k.Name) ?? Enumerable.Empty<string>());
                foreach (var property in edm.Item2.Properties())
                {
                    var clrProperty = model.GetAnnotationValue<ClrPropertyInfoAnnotation>(property)?.ClrPropertyInfo
                        ?? type.GetProperty(property.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (clrProperty == null || Skip(clrProperty))
                        continue;
                    AddProperty(definition, property.Name, clrProperty.PropertyType, clrProperty);
                    if (keys.Contains(property.Name) || clrProperty.IsDefined(typeof(RequiredAttribute), true))
                        required.Add(property.Name);
                }
            }
            else
            {
                var contract = _settings.ContractResolver.ResolveContract(type) as JsonObjectContract;
                if (contract != null)
                {
                    foreach (var property in contract.Properties)
                    {
                        if (property.Ignored || !property.Readable && !property.Writable)
                            continue;
                        var member = type.GetMember(property.UnderlyingName, BindingFlags.Public | BindingFlags.Instance).FirstOrDefault();
                        if (member != null && Skip(member))
                            continue;
                        AddProperty(definition, property.PropertyName, property.PropertyType, member);
                        if (property.Required == Required.Always || property.Required == Required.AllowNull
                            || member != null && member.IsDefined(typeof(RequiredAttribute), true))
                            required.Add(property.PropertyName);
                    }
                }
            }
            if (required.Count > 0)
                definition.required = required;
        }

        private bool Skip(MemberInfo member) => _settings.IgnoreObsoleteProperties && member.IsDefined(typeof(ObsoleteAttribute), true);

        private void AddProperty(Schema definition, string name, Type propertyType, MemberInfo member)
        {
            var schema = GetOrRegister(propertyType) ?? new Schema { type = "object" };
            var description = member != null ? _settings.Xml?.MemberSummary(member) : null;
            if (description != null)
                schema.description = description;
            definition.properties[name] = schema;
        }
    }

    /// <summary>What a registry needs to know from the configuration.</summary>
    internal class SchemaSettings
    {
        public IContractResolver ContractResolver = new DefaultContractResolver();
        public IList<ISchemaFilter> SchemaFilters = new List<ISchemaFilter>();
        public bool IgnoreObsoleteProperties;
        public XmlComments Xml;
        public IList<IEdmModel> Models = new List<IEdmModel>();
    }
}
