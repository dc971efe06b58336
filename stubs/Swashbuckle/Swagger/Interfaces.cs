// Stand-in for Swashbuckle.Core 5.x (not served by the package registry): the extension points that the API
// implements (ISchemaFilter, IOperationFilter) or passes around (ISwaggerProvider, ModelFilterContext).
using System;
using System.Web.Http.Description;

namespace Swashbuckle.Swagger
{
    /// <summary>Changes the definition of a model type right after the registry has built it.</summary>
    public interface ISchemaFilter
    {
        void Apply(Schema schema, SchemaRegistry schemaRegistry, Type type);
    }

    /// <summary>Changes an operation after it has been built; runs once per operation and document.</summary>
    public interface IOperationFilter
    {
        void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription);
    }

    /// <summary>Builds the Swagger document of one API version.</summary>
    public interface ISwaggerProvider
    {
        SwaggerDocument GetSwagger(string rootUrl, string apiVersion);
    }

    /// <summary>Exists so that code written for Swashbuckle's model filters compiles; nothing passes one here.</summary>
    public class ModelFilterContext
    {
        public Type SystemType { get; set; }
        public SchemaRegistry SchemaRegistry { get; set; }
    }
}
