/*
 * Tunes how Web API OData reads and writes entities for this API. The resource serializer drops
 * properties marked OUTPUT_DISABLED and hands the rest to ApiFieldNames.ToApi. The resource
 * deserializer first runs ApiFieldNames.FromApi on the whole incoming resource, then lets the base
 * apply each property, skipping ones marked INPUT_DISABLED. The resource-set deserializer reads a
 * list body into a List of the action parameter's element type, reading every item with the same
 * resource rules. ExpandableExtension stores an action's reply type in the request's property bag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Alnotor.MobileSMARTS.API.V1.Serializer;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Formatter.Deserialization;
using Microsoft.AspNet.OData.Formatter.Serialization;
using Microsoft.OData;
using Microsoft.OData.Edm;
using NonSerializable = Alnotor.Common.API.ApiNonSerializableAttribute.ApiNonSerializableType;

namespace Alnotor.MobileSMARTS.API.Extensions
{
    /// <summary>
    /// Выдача сущностей: без свойств, закрытых для выдачи ([ApiNonSerializable(OUTPUT_DISABLED)]), поля - под именами API.
    /// </summary>
    public class MSODataResourceSerializer : ODataResourceSerializer
    {
        public MSODataResourceSerializer(ODataSerializerProvider serializerProvider)
            : base(serializerProvider)
        {
        }

        /// <summary>
        /// The base builds the resource first, so only properties it already selected are filtered
        /// here. A null resource, or one with no instance behind it, is returned unchanged.
        /// </summary>
        public override ODataResource CreateResource(SelectExpandNode selectExpandNode, ResourceContext resourceContext)
        {
            ODataResource resource = base.CreateResource(selectExpandNode, resourceContext);
            if (resource != null && resourceContext.ResourceInstance != null)
            {
                var type = resourceContext.ResourceInstance.GetType();
                // The attribute check uses the runtime type of the instance, so a subclass's own
                // markings count, not only those of the declared EDM type.
                resource.Properties = resource.Properties.Where(p => !ApiNonSerializable.Is(type, p.Name, NonSerializable.OUTPUT_DISABLED)).ToList();
                // Renaming runs after filtering, so ApiFieldNames.ToApi only sees the properties
                // that will be sent.
                ApiFieldNames.ToApi(resource, resourceContext);
            }
            return resource;
        }
    }

    /// <summary>
    /// Приём сущностей: свойства, закрытые для приёма ([ApiNonSerializable(INPUT_DISABLED)]), не заполняются; поля,
    /// названные именами API, хранятся под именами полей.
    /// </summary>
    public class MSODataResourceDeserializer : ODataResourceDeserializer
    {
        public MSODataResourceDeserializer(ODataDeserializerProvider deserializerProvider)
            : base(deserializerProvider)
        {
        }

        public override void ApplyStructuralProperty(object resource, ODataProperty structuralProperty, Microsoft.OData.Edm.IEdmStructuredTypeReference structuredType, ODataDeserializerContext readContext)
        {
            // A PATCH body arrives as an IDelta, whose runtime type is not the entity type, so the
            // INPUT_DISABLED check is skipped and every property goes on to the base.
            object instance = resource is IDelta ? null : resource;
            if (instance != null && ApiNonSerializable.Is(instance.GetType(), structuralProperty.Name, NonSerializable.INPUT_DISABLED))
                return;
            base.ApplyStructuralProperty(resource, structuralProperty, structuredType, readContext);
        }

        public override void ApplyStructuralProperties(object resource, ODataResourceWrapper resourceWrapper, IEdmStructuredTypeReference structuredType, ODataDeserializerContext readContext)
        {
            // FromApi runs before the base applies the properties one by one through
            // ApplyStructuralProperty above. By the time that check runs, API names have already
            // been turned back into field names.
            ApiFieldNames.FromApi(resourceWrapper.ResourceBase, structuredType.StructuredDefinition(), readContext);
            base.ApplyStructuralProperties(resource, resourceWrapper, structuredType, readContext);
        }
    }

    /// <summary>
    /// Приём списка сущностей ({"value":[...]}) в POST на набор (PostList): тип элементов берётся из параметра
    /// действия, каждая сущность читается теми же правилами, что и одна.
    /// </summary>
    public class MSODataResourceSetDeserializer : ODataResourceSetDeserializer
    {
        public MSODataResourceSetDeserializer(ODataDeserializerProvider deserializerProvider)
            : base(deserializerProvider)
        {
        }

        public override object Read(ODataMessageReader messageReader, Type type, ODataDeserializerContext readContext)
        {
            // Takes the element type from an array or from the first generic argument. Example: a
            // PostList(IEnumerable<Product> value) parameter gives Product; a type with neither
            // gives null and falls back to the base reader.
            Type elementType = type.IsArray ? type.GetElementType() : type.GetGenericArguments().FirstOrDefault();
            // The EDM type is looked up by the CLR full name, so only element types declared in
            // the model under that same name take this path.
            var entityType = elementType == null ? null : readContext.Model.FindDeclaredType(elementType.FullName) as IEdmEntityType;
            if (entityType == null)
                return base.Read(messageReader, type, readContext);
            ODataReader reader = messageReader.CreateODataResourceSetReader(readContext.Path.NavigationSource as IEdmEntitySetBase, entityType);
            var resourceSet = (ODataResourceSetWrapper)reader.ReadResourceOrResourceSet();
            var collectionType = new EdmCollectionTypeReference(new EdmCollectionType(new EdmEntityTypeReference(entityType, false)));
            // Items are copied into a List of the element type built by reflection, so the result
            // can bind to an IEnumerable<T> action parameter, while ReadInline itself returns an
            // untyped sequence.
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
            foreach (object item in (IEnumerable)ReadInline(resourceSet, collectionType, readContext))
                list.Add(item);
            return list;
        }
    }

    public static class ExpandableExtension
    {
        /// <summary>
        /// Request-property key under which SetOkReturnType stores the type.
        /// </summary>
        public const string OkReturnTypeKey = "Alnotor.OkReturnType";

        /// <summary>
        /// Запоминает в запросе тип, которым отвечает действие (для описания и выдачи динамических свойств).
        /// </summary>
        public static void SetOkReturnType(System.Type type, HttpRequestMessage request)
        {
            // A later call on the same request overwrites the earlier type.
            request.Properties[OkReturnTypeKey] = type;
        }
    }
}
