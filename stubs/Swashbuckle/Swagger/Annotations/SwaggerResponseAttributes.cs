// Stand-in for Swashbuckle.Core 5.x (not served by the package registry): the attributes that declare the
// responses of an action. Every [SwaggerResponse] on the action (or its controller) becomes an entry of the
// operation's "responses" (schema from Type); [SwaggerResponseRemoveDefaults] drops the response that would
// otherwise be derived from the action's return type.
using System;
using System.Net;

namespace Swashbuckle.Swagger.Annotations
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public class SwaggerResponseAttribute : Attribute
    {
        /// <summary>Forms used: (code), (code, "OK", typeof(T)), (code, null, typeof(T)), (code, type: typeof(T)),
        /// and (code) { Type = typeof(T) }.</summary>
        public SwaggerResponseAttribute(HttpStatusCode statusCode, string description = null, Type type = null)
        {
            StatusCode = (int)statusCode;
            Description = description;
            Type = type;
        }

        public int StatusCode { get; private set; }
        public string Description { get; set; }
        public Type Type { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false)]
    public class SwaggerResponseRemoveDefaultsAttribute : Attribute
    {
    }
}
