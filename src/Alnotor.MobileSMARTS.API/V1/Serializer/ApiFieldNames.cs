using System;
using System.Collections.Generic;
using System.Linq;
using Alnotor.MobileSMARTS.API.Docs;
using Alnotor.Warehouse;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Formatter.Deserialization;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Environment = Alnotor.Warehouse.Environment;
using ODataPath = Microsoft.AspNet.OData.Routing.ODataPath;

namespace Alnotor.MobileSMARTS.API.V1.Serializer
{
    /// <summary>
    /// Поля документов (поля типа), строк документов (колонки типа) и строк таблиц (поля описания таблицы) в API
    /// называются так, как их называет описание Swagger (OperationDocumentation: универсальное имя с маленькой буквы),
    /// а хранятся под именем поля.
    /// </summary>
    internal static class ApiFieldNames
    {
        private const string DocumentTypeKey = "Alnotor.ApiFieldNames.DocumentType";
        private const string TableInfoKey = "Alnotor.ApiFieldNames.TableInfo";

        /// <summary>Выдача: поля экземпляра под именами API.</summary>
        public static void ToApi(ODataResource resource, ResourceContext context)
        {
            FieldInfoCollection fields = null;
            if (context.ResourceInstance is Document document)
                fields = TypeOf(document)?.Fields;
            else if (context.ResourceInstance is DocumentItem)
                fields = TypeOf(context.SerializerContext.ExpandedResource?.ResourceInstance as Document ?? DocumentOf(context.SerializerContext.Path))?.Columns;
            else if (context.ResourceInstance is Row row)
                fields = row.DocumentTable?.Info?.Fields;
            Rename(resource, context.StructuredType, fields, f => f.FieldName, ApiName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Приём: поля, названные именами API, получают имена полей. Тип документа - из тела, иначе из пути (документ по
        /// ключу или подмножество Docs/&lt;Uni&gt;); строки и таблицы внутри документа берут поля из его типа, строки
        /// внутри таблицы - из её описания (запоминается в запросе), строки Tables/&lt;Uni&gt; - из описания таблицы.
        /// </summary>
        public static void FromApi(ODataResourceBase resource, IEdmStructuredType type, ODataDeserializerContext context)
        {
            IDictionary<string, object> request = context.Request.Properties;
            string typeName = type.FullTypeName();
            FieldInfoCollection fields = null;
            if (typeName == typeof(Document).FullName)
            {
                string name = Value(resource, "documentTypeName") ?? DocumentOf(context.Path)?.DocumentTypeName;
                DocumentType documentType = name != null ? Environment.Current.DocumentTypes.FindByName(name)
                    : Environment.Current.DocumentTypes.FindByUni(SubSetOf(context.Path)).FirstOrDefault();
                request[DocumentTypeKey] = documentType;
                fields = documentType?.Fields;
            }
            else if (typeName == typeof(DocumentItem).FullName)
                fields = RequestDocumentType(request, context.Path)?.Columns;
            else if (typeName == typeof(DocumentTable).FullName)
            {
                string name = Value(resource, "name");
                request[TableInfoKey] = RequestDocumentType(request, context.Path)?.Tables.FindByName(name) ?? Environment.Current.Tables.FindByName(name);
            }
            else if (typeName == typeof(Row).FullName)
            {
                object info;
                fields = (request.TryGetValue(TableInfoKey, out info) ? (DocumentTableInfo)info : Environment.Current.Tables.FindByUni(SubSetOf(context.Path)))?.Fields;
            }
            Rename(resource, type, fields, ApiName, f => f.FieldName, StringComparison.OrdinalIgnoreCase);
        }

        private static string ApiName(FieldInfo field)
        {
            return OperationDocumentation.ToLowerFirstChar(field.Uni);
        }

        /// <summary>Переименовывает динамические свойства (объявленные свойства типа остаются как есть).</summary>
        private static void Rename(ODataResourceBase resource, IEdmStructuredType type, FieldInfoCollection fields, Func<FieldInfo, string> from, Func<FieldInfo, string> to, StringComparison comparison)
        {
            if (fields == null || resource?.Properties == null)
                return;
            foreach (ODataProperty property in resource.Properties.Where(p => type.FindProperty(p.Name) == null))
            {
                FieldInfo field = fields.FirstOrDefault(f => f != null && string.Equals(from(f), property.Name, comparison));
                if (field != null)
                    property.Name = to(field);
            }
        }

        private static string Value(ODataResourceBase resource, string property)
        {
            return resource.Properties?.FirstOrDefault(p => p.Name == property)?.Value as string;
        }

        private static DocumentType TypeOf(Document document)
        {
            // При $select выдаётся копия документа только с выбранными свойствами: тип - по документу базы с тем же Id.
            if (document != null && document.DocumentTypeName == null)
                document = DocumentStorage.Documents.FindById(document.Id);
            return document == null ? null : Environment.Current.DocumentTypes.FindByName(document.DocumentTypeName);
        }

        /// <summary>Тип документа, прочитанного в этом запросе раньше (внешнего), иначе - документа из пути.</summary>
        private static DocumentType RequestDocumentType(IDictionary<string, object> request, ODataPath path)
        {
            object documentType;
            return request.TryGetValue(DocumentTypeKey, out documentType) ? (DocumentType)documentType : TypeOf(DocumentOf(path));
        }

        /// <summary>Документ по первому ключу пути Docs('id')/… или Docs/&lt;Uni&gt;('id')/….</summary>
        private static Document DocumentOf(ODataPath path)
        {
            if (path == null || !(path.Segments.FirstOrDefault() is EntitySetSegment set) || set.EntitySet.Name != "Docs")
                return null;
            KeySegment key = path.Segments.OfType<KeySegment>().FirstOrDefault();
            return key == null ? null : DocumentStorage.Documents.FindById(key.Keys.First().Value as string);
        }

        /// <summary>Имя подмножества пути (Docs/&lt;Uni&gt;, Tables/&lt;Uni&gt;); "" - его нет.</summary>
        private static string SubSetOf(ODataPath path)
        {
            return path != null && path.Segments.Count > 1 && path.Segments[1] is TypeSegment ? path.Segments[1].Identifier : "";
        }
    }
}
