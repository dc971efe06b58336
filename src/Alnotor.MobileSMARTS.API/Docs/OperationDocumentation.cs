/*
 * Specialises generic entity schemas in the Swagger document per sub-route. When an operation's
 * first tag is "Docs/X", "Tables/X" or "Plugins/X", references to the shared Document, Row or
 * ObjectWrapper definitions are rewritten to per-entity definitions such as "Document.X". Those
 * definitions are built on demand by copying the shared schema and adding fields from the
 * warehouse environment. Built schemas are cached per instance and re-added to each registry that
 * lacks them until Clear is called. The filter also makes update-bracket parameters optional and
 * drops relatedKey and some key parameters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Alnotor.Warehouse;
using Swashbuckle.Swagger;
using IOperationFilter = Swashbuckle.Swagger.IOperationFilter;

namespace Alnotor.MobileSMARTS.API.Docs
{

    public class OperationDocumentation : IOperationFilter
    {
        /// <summary>
        /// Maps the tag prefix to the shared definition it specialises; e.g. tag "Tables/Goods"
        /// turns references to "Row" into "Row.Goods".
        /// </summary>
        private static readonly Dictionary<string, string> subroutingList = new Dictionary<string, string>
        {
            {"Docs", "Document"},
            {"Tables", "Row"},
            {"Plugins", "ObjectWrapper"}
        };


        /// <summary>
        /// Cache of specialised schemas keyed by "&lt;definition&gt;.&lt;entity&gt;", kept across
        /// Apply calls until Clear empties it.
        /// </summary>
        private Dictionary<string, Schema> _schemas = new Dictionary<string, Schema>();
        public void Apply(Operation operation, SchemaRegistry schemaRegistry, System.Web.Http.Description.ApiDescription apiDescription)
        {
            if (!string.IsNullOrEmpty(operation?.operationId))
            {
                // Every parameter of operations whose id ends with BeginUpdate, EndUpdate,
                // BeginOverwrite or EndOverwrite is marked not required.
                if ((operation.operationId.EndsWith("BeginUpdate") || operation.operationId.EndsWith("EndUpdate") ||
                    operation.operationId.EndsWith("BeginOverwrite") ||
                    operation.operationId.EndsWith("EndOverwrite")) && operation.parameters != null)
                {

                    foreach (var parameter in operation.parameters)
                    {
                        parameter.required = false;
                    }
                }
            }
            foreach (var subrouting in subroutingList)
            {
                // Only the first tag is examined, and the prefix is compared ignoring case. E.g.
                // "docs/Invoice" matches "Docs", and Substring from index 5 yields the entity
                // "Invoice".
                if (null != operation.tags && operation.tags.Count > 0 && operation.tags[0].StartsWith(subrouting.Key + "/", StringComparison.OrdinalIgnoreCase))
                {
                    var entity = operation.tags[0].Substring(subrouting.Key.Length + 1);


                    if (null != operation.responses)
                    {
                        foreach (var response in operation.responses)
                        {
                            ProcessResponse(schemaRegistry, response.Value, entity, subrouting.Value, subrouting.Key);
                        }

                    }
                    if (null != operation.parameters)
                    {

                        // The index advances only when a parameter is kept, because a removal
                        // shifts the next parameter into slot i.
                        for (var i = 0; i < operation.parameters.Count;)
                        {
                            var parameter = operation.parameters[i];
                            // relatedKey is always removed. key is removed when the relative path
                            // has no "(" or ends with ")", so it survives only when a "(" appears
                            // and the path ends with something else.
                            if (parameter.name == "relatedKey" || (parameter.name == "key" && (!apiDescription.RelativePath.Contains("(") || apiDescription.RelativePath.Contains("(") && apiDescription.RelativePath.EndsWith(")") )))
                            {
                                operation.parameters.Remove(parameter);
                            }
                            else
                            {
                                ProcessParams(schemaRegistry, parameter, entity, subrouting.Value, subrouting.Key);
                                i++;
                            }
                        }

                    }

                }
            }

        }

        public void Clear()
        {
            _schemas.Clear();
        }



        private void ProcessResponse(SchemaRegistry schemaRegistry, Response response, string entityName, string oldName,
            string subrouting)
        {

            // A direct reference such as "#/definitions/Document" becomes
            // "#/definitions/Document.Invoice", and that specialised definition is created or
            // re-registered.
            if (null != response.schema && response.schema.@ref == ("#/definitions/" + oldName))
            {
                response.schema.@ref = response.schema.@ref.Replace(oldName, oldName + "." + entityName);
                CreateSchema(schemaRegistry, schemaRegistry.Definitions[oldName], entityName, oldName, subrouting);

            }

            // A list reference "ODataResponse[List[Document]]" becomes
            // "ODataResponse[List[Document.Invoice]]", and its wrapper definition is built under
            // that new name.
            if (null != response.schema && response.schema.@ref == ("#/definitions/" + "ODataResponse[List[" + oldName + "]]"))
            {
                response.schema.@ref = response.schema.@ref.Replace(oldName, oldName + "." + entityName);
                CreateListResponse(schemaRegistry, response.schema.@ref.Replace("#/definitions/", string.Empty), entityName, oldName, subrouting);

            }
        }



        private void CreateListResponse(SchemaRegistry schemaRegistry, string listname, string entityName, string oldName,
            string subrouting)
        {
            CreateSchema(schemaRegistry, schemaRegistry.Definitions[oldName], entityName, oldName, subrouting);
            if (!schemaRegistry.Definitions.ContainsKey(listname))
            {
                var properties = new Dictionary<string, Schema>();
                properties.Add("@odata.context",
                    new Schema() { type = "string" });
                properties.Add("value",
                    new Schema()
                    {
                        type = "array",
                        items = new Schema() { @ref = ("#/definitions/" + oldName + "." + entityName) }
                    });

                Schema schema = new Schema()
                {
                    type = "object",
                    properties = properties
                };

                schemaRegistry.Definitions.Add(listname, schema);
            }
        }

        /// <summary>
        /// Same rewrite as ProcessResponse applies to a direct reference, here for parameters whose
        /// schema references the shared definition.
        /// </summary>
        void ProcessParams(SchemaRegistry schemaRegistry, Parameter param, string entityName, string oldName,
            string subrouting)
        {
            if (null != param.schema && param.schema.@ref == ("#/definitions/" + oldName))
            {
                param.schema.@ref = param.schema.@ref.Replace(oldName, oldName + "." + entityName);
                CreateSchema(schemaRegistry, schemaRegistry.Definitions[oldName], entityName, oldName, subrouting);
            }

        }

        /// <summary>
        /// Builds "&lt;oldName&gt;.&lt;entityName&gt;" from the shared schema: its description, a
        /// new property map holding the same property schema objects, and a copied required list,
        /// then warehouse fields on top. A cached result is returned instead, after adding it to
        /// this registry if it is missing there.
        /// </summary>
        private Schema CreateSchema(SchemaRegistry schemaRegistry, Schema current, string entityName,
            string oldName,
            string subrouting)
        {
            if (_schemas.ContainsKey(oldName + "." + entityName))
            {
                var cached = _schemas[oldName + "." + entityName];
                if (!schemaRegistry.Definitions.ContainsKey(oldName + "." + entityName))
                {
                    schemaRegistry.Definitions.Add(oldName + "." + entityName, cached);
                }
                return cached;
            }
            if (_schemas.ContainsKey(oldName + "." + entityName))
            {
                return _schemas[oldName + "." + entityName];
            }
            var schema = new Schema();
            schema.description = current.description;
            schema.type = "object";
            schema.properties = current.properties.ToDictionary(k => k.Key, v => v.Value);

            if (null != current.required)
            {
                schema.required = current.required.Select(k => k).ToList();
            }

            Alnotor.Warehouse.FieldInfoCollection fields = null;
            // Extra fields come from the first document type found by the entity name for Docs, or
            // from the table for Tables. Plugins and any other sub-route keep only the shared
            // properties.
            switch (subrouting)
            {
                case "Docs":
                    var documentTypes = Alnotor.Warehouse.Environment.Current.DocumentTypes.FindByUni(entityName);
                    if (null != documentTypes && documentTypes.Count > 0)
                    {
                        fields = documentTypes[0].Fields;
                    }
                    break;
                case "Tables":
                    var tableInfo = Alnotor.Warehouse.Environment.Current.Tables.FindByUni(entityName);
                    if (null != tableInfo)
                    {
                        fields = tableInfo.Fields;
                    }
                    break;
            }

            if (null != fields)
            {
                foreach (var field in fields)
                {
                    if (null != field)
                    {
                        // Fields with a ValueTemplate are skipped. Others are added under a
                        // lower-first-char name, e.g. Uni "Amount" becomes "amount", unless the
                        // copied properties already hold that name.
                        if (string.IsNullOrEmpty(field.ValueTemplate))
                        {
                            var name = ToLowerFirstChar(field.Uni);
                            if (!schema.properties.ContainsKey(name))
                            {
                                var fieldSchema = schemaRegistry.GetOrRegister(field.FieldNativeType);
                                fieldSchema.description = field.Comment;
                                schema.properties.Add(name, fieldSchema);
                            }
                        }
                    }
                }
            }

            // The same key is used for the cache and the registry, so later calls for this entity
            // take the cached branch.
            _schemas.Add(oldName + "." + entityName, schema);
            schemaRegistry.Definitions.Add(oldName + "." + entityName, schema);
            return schema;

        }

        /// <summary>
        /// Lowercases the first character invariantly, e.g. "Amount" becomes "amount". A
        /// one-character string goes through culture-sensitive ToLower, and null or empty is
        /// returned unchanged.
        /// </summary>
        internal static string ToLowerFirstChar(string line)
        {
            if (!string.IsNullOrEmpty(line))
            {
                if (line.Length > 1)
                {
                    return char.ToLowerInvariant(line[0]) + line.Substring(1);
                }
                else
                {
                    return line.ToLower();
                }
            }
            else
            {
                return line;
            }

        }

    }
}
