/*
 * Builds and caches the OData entity data model that the API serves, and rebuilds it only after
 * the warehouse environment reports a configuration change or update. Init hooks a static handler
 * that sets a shared dirty flag. GetModel checks that flag, calls the caller's callback, and then
 * registers fixed entity sets plus one set per table, per non-virtual document type and per plugin
 * API group. The finished model goes into a static field shared by every instance. The flag starts
 * true, so the first GetModel call always builds.
 */
using System;
using System.Collections.Generic;
using Alnotor.MobileSMARTS.API.Extensions;
using Alnotor.MobileSMARTS.API.V1.Saver;
using Alnotor.Warehouse;
using Alnotor.Warehouse.Main;
using Alnotor.Warehouse.Plugins;
using Alnotor.Warehouse.Plugins.APIExtender;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Formatter.Deserialization;
using Microsoft.AspNet.OData.Formatter.Serialization;
using Microsoft.AspNet.OData.Routing;

namespace Alnotor.MobileSMARTS.API.V1
{
    internal class ModelBuilder
    {
        /// <summary>
        /// Set by either environment event and cleared only after a build succeeds, so a build that
        /// throws leaves it true and the next call retries.
        /// </summary>
        private static bool _isModelCahnged = true;
        /// <summary>
        /// Static, so the cache survives when WebApiConfig.Register creates a new ModelBuilder.
        /// </summary>
        private static IEdmModel _model;

        public void Init()
        {
            Alnotor.Common.AssemblyCommonPathResolver.Register();

            // Removing before adding keeps repeated Init calls from attaching the handler twice;
            // removing a handler that was never attached does nothing.
            Warehouse.Environment.ConfigurationChanged -= Environment_ConfigurationChanged;
            Warehouse.Environment.ConfigurationChanged += Environment_ConfigurationChanged;
            Warehouse.Environment.OnEnvironmentUpdated -= Environment_ConfigurationChanged;
            Warehouse.Environment.OnEnvironmentUpdated += Environment_ConfigurationChanged;
        }

        /// <summary>
        /// Only marks the model stale; the costly rebuild waits until the next GetModel call.
        /// </summary>
        private static void Environment_ConfigurationChanged(object sender, EventArgs e)
        {
            _isModelCahnged = true;
        }

        /// <summary>
        /// Generates a metadata model for Web API using OData V4 CBA.
        /// </summary>
        /// <returns>The metadata model.</returns>
        public IEdmModel GetModel(Action onChanged)
        {
            if (_isModelCahnged)
            {
                // Runs before the rebuild so callers can drop state derived from the old model;
                // WebApiConfig passes OnModelChanged here.
                if (onChanged != null)
                    onChanged();

                ODataConventionModelBuilder builder = new ODataConventionModelBuilder();
                builder.EntitySet<UserGroup>("UserGroups");

                // Users are keyed by Id, and Fields and WarehouseIdsString are left out of the
                // model.
                var users = builder.EntitySet<User>("Users").EntityType.HasKey(p => p.Id);
                users.Ignore(p => p.Fields);
                users.Ignore(p => p.WarehouseIdsString);

                var warehouses = builder.EntitySet<Warehouse.Warehouse>("Warehouses").EntityType.HasKey(p => p.Id);

                var devices = builder.EntitySet<DeviceInfo>("Devices").EntityType.HasKey(p => p.DeviceId);
                devices.Ignore(p => p.Fields);
                devices.Ignore(p => p.Document);

                // Licenses are keyed by their file path rather than by a numeric id.
                var licenses = builder.EntitySet<Licensing.LicensingInfo>("Licenses").EntityType.HasKey(p => p.FilePath);

                // No explicit key is set here, so key discovery is left to the convention builder.
                var products = builder.EntitySet<Product>("Products").EntityType;
                products.Ignore(p => p.Fields);
                // These actions are bound to the whole Products collection, not to a single
                // product; GroupByNameOfEntitySet strips these four names when grouping
                // operations.
                products.Collection.Action("BeginOverwrite");
                products.Collection.Action("EndOverwrite");
                products.Collection.Action("BeginUpdate");
                products.Collection.Action("EndUpdate");

                var tablesInfo = builder.EntitySet<DocumentTableInfo>("TablesInfo").EntityType;
                tablesInfo.HasKey(p => p.Name).Ignore(p => p.Fields);

                // Rows from every table share this general set, keyed by Uid.
                var tables = builder.EntitySet<Row>("Tables").EntityType;
                tables.HasKey(p => p.Uid);
                tables.Ignore(p => p.Fields);
                tables.Ignore(p => p.DocumentTable);
                tables.Collection.Action("BeginOverwrite");
                tables.Collection.Action("EndOverwrite");
                tables.Collection.Action("BeginUpdate");
                tables.Collection.Action("EndUpdate");

                // Adds one extra Row set per table, named with a slash, for example a table whose
                // Uni is Cells gives "Tables/Cells"; this loop has no try/catch, so a failure here
                // aborts the whole build.
                foreach (var table in Warehouse.Environment.Current.Tables)
                    builder.EntitySet<Row>("Tables/" + table.Uni);

                var docTypes =
                    builder.EntitySet<DocumentType>("DocTypes").EntityType.HasKey(p => p.Uni);
                docTypes.Ignore(p => p.DefaultMainButtonHeight);
                docTypes.Ignore(p => p.Actions);
                docTypes.Ignore(p => p.ItemFormat);

                var docItems = builder.EntitySet<DocumentItem>("DocumentItem");
                docItems.EntityType.Ignore(p => p.Fields);
                docItems.EntityType.HasKey(p => p.Uid);
                docItems.EntityType.Ignore(p => p.Lines);

                var docs =
                    builder.EntitySet<Document>("Docs").EntityType;
                docs.Ignore(p => p.Fields);
                docs.Action("EndUpdate");

                // Virtual document types get no set, and a failure on one type is logged and
                // skipped so the remaining types are still registered.
                foreach (DocumentType documentType in Warehouse.Environment.Current.DocumentTypes)
                {
                    if (!documentType.Virtual)
                    {
                        try
                        {
                            builder.EntitySet<Document>("Docs/" + documentType.Uni).EntityType.Ignore(p => p.Fields);
                        }
                        catch (Exception e)
                        {
                            Log.Write("Ошибка добавления типа документа в Api!", e);
                        }
                    }
                }

                // DocumentTable and Cell are entity types with no set of their own, and Packing is
                // a complex type.
                builder.EntityType<DocumentTable>().HasKey(p => p.Name);
                builder.ComplexType<Packing>().Ignore(p => p.Fields);

                var cell = builder.EntityType<Cell>();
                cell.Ignore(p => p.Fields);
                cell.HasKey(p => p.Id);

                {
                    // Add registered connector extensions
                    bool hasApiGroups = false;
                    // Only plugins that implement IApiExtenderPlugin contribute, with one
                    // ObjectWrapper set named "Plugins/<group Id>" per group.
                    foreach (object plugin in BaseRuntimeContext.Current.PluginManager.AllPlugins)
                    {
                        if (plugin is IApiExtenderPlugin)
                        {
                            foreach (IApiGroup apiGroup in ((IApiExtenderPlugin)plugin).ApiGroup)
                            {
                                try
                                {
                                    builder.EntitySet<ObjectWrapper>("Plugins/" + apiGroup.Id);
                                    hasApiGroups = true;
                                }
                                catch (Exception e)
                                {
                                    Log.Write("Ошибка добавления расширения коннектора для api: " + plugin + " - " + apiGroup.Id, e);
                                }
                            }
                        }
                    }

                    // The parent "Plugins" set, keyed by Id, is added only if at least one group
                    // set was registered.
                    if (hasApiGroups)
                    {
                        var plugins = builder.EntitySet<ObjectWrapper>("Plugins");
                        plugins.EntityType.HasKey(t => t.Id);
                    }
                }

                // Property names are exposed in lower camel case, for example DeviceId becomes
                // deviceId.
                builder.EnableLowerCamelCase();
                _model = builder.GetEdmModel();
                _isModelCahnged = false;
            }

            // Between changes, every call returns the same cached instance.
            return _model;
        }
    }
}
