// Stand-in for Swashbuckle.Core 5.x (not served by the package registry): the Swagger 2.0 document model.
// As in Swashbuckle 5 the members are public lower-case fields named after the Swagger fields, which the API's
// filters (Docs/OperationDocumentation.cs, Docs/ModelDocumentation.cs) read and change; `@ref` is written as
// "$ref" and `@in` as "in". Null members are left out of the JSON.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Swashbuckle.Swagger
{
    /// <summary>The whole Swagger 2.0 document served at swagger/docs/{apiVersion}.</summary>
    public class SwaggerDocument
    {
        public string swagger = "2.0";
        public Info info;
        public string host;
        public string basePath;
        public IList<string> schemes;
        public IList<string> consumes;
        public IList<string> produces;
        public IDictionary<string, PathItem> paths;
        public IDictionary<string, Schema> definitions;
    }

    /// <summary>The document's "info" object.</summary>
    public class Info
    {
        public string version;
        public string title;
        public string description;
    }

    /// <summary>The operations of one path, by HTTP method.</summary>
    public class PathItem
    {
        public Operation get;
        public Operation put;
        public Operation post;
        public Operation delete;
        public Operation options;
        public Operation head;
        public Operation patch;
    }

    /// <summary>One operation (HTTP method + path).</summary>
    public class Operation
    {
        public IList<string> tags;
        public string summary;
        public string description;
        public string operationId;
        public IList<string> consumes;
        public IList<string> produces;
        public IList<Parameter> parameters;
        public IDictionary<string, Response> responses;
        public bool? deprecated;
    }

    /// <summary>A parameter of an operation: in "path", "query", "header" or "body" (then with a schema).</summary>
    public class Parameter
    {
        public string name;
        [JsonProperty("in")] public string @in;
        public string description;
        public bool? required;
        public Schema schema;
        public string type;
        public string format;
        public Schema items;
        [JsonProperty("enum")] public IList<object> @enum;
    }

    /// <summary>One response of an operation, by status code.</summary>
    public class Response
    {
        public string description;
        public Schema schema;
    }

    /// <summary>A JSON schema: an inline type, an array, an object with properties, or a reference ("$ref").</summary>
    public class Schema
    {
        [JsonProperty("$ref")] public string @ref;
        public string title;
        public string description;
        public string type;
        public string format;
        public IList<string> required;
        public Schema items;
        public IDictionary<string, Schema> properties;
        public Schema additionalProperties;
        public bool? readOnly;
        [JsonProperty("enum")] public IList<object> @enum;
    }
}
