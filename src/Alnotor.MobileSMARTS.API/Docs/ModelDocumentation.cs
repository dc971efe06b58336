/*
 * Adjusts the Swagger schema of any type whose full name contains "Alnotor", based on
 * ApiNonSerializableAttribute on the type's properties. Each marked property is matched to a
 * schema property by name, ignoring case. The match is then removed (OUTPUT_DISABLED), flagged
 * read-only (OUTPUT_READONLY) or given a "(write only) " description prefix (INPUT_DISABLED).
 */
using System;
using System.Linq;
using System.Reflection;
using Alnotor.Common.API;
using Swashbuckle.Swagger;

namespace Alnotor.MobileSMARTS.API.Docs
{
    public class ModelDocumentation : ISchemaFilter
    {
        /// <summary>
        /// Empty overload that leaves the model unchanged; all adjustment happens in the overload
        /// that takes a SchemaRegistry and a Type.
        /// </summary>
        public void Apply(Schema model, ModelFilterContext context)
        {
        }

        public void Apply(Schema schema, SchemaRegistry schemaRegistry, Type type)
        {
            // Without a type or a property map there is nothing to match attributes against.
            if (type == null || null == schema?.properties)
            {
                return;
            }

            if (!type.FullName.Contains("Alnotor"))
            {
                return;
            }

            var properties = type.GetProperties();
            foreach (var prop in properties)
            {
                var attributes = prop.GetCustomAttributes(typeof(ApiNonSerializableAttribute), true);
                if (attributes != null)
                {
                    foreach (var attribute in attributes)
                    {
                        if (attributes[0] is ApiNonSerializableAttribute att)
                        {
                            // Ignoring case lets a CLR property "Name" match the schema key
                            // "name". With no match, FirstOrDefault yields a default pair whose
                            // Key is null, and the IsNullOrEmpty checks below treat that as "not
                            // present".
                            var property = schema.properties.FirstOrDefault(x =>
                                x.Key.Equals(prop.Name, StringComparison.OrdinalIgnoreCase));
                            switch (att.NonSerializableType)
                            {
                                case ApiNonSerializableAttribute.ApiNonSerializableType.OUTPUT_DISABLED:
                                    if (!string.IsNullOrEmpty(property.Key))
                                    {
                                        schema.properties.Remove(property);
                                    }

                                    break;
                                case ApiNonSerializableAttribute.ApiNonSerializableType.OUTPUT_READONLY:
                                    if (!string.IsNullOrEmpty(property.Key))
                                    {
                                        property.Value.readOnly = true;
                                    }

                                    break;
                                case ApiNonSerializableAttribute.ApiNonSerializableType.INPUT_DISABLED:
                                    if (string.IsNullOrEmpty(property.Key))
                                    {
                                        // No schema property carries this name, so the inner loop
                                        // moves on to the next attribute.
                                        continue;
                                    }

                                    property.Value.description = "(write only) " + property.Value.description;

                                    break;
                            }
                        }
                    }
                }
            }

        }
    }
}
