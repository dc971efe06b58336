/*
 * Manages the document table descriptions (DocumentTableInfo) held in
 * Warehouse.Environment.Current.Tables, exposed as the OData set TablesInfo. A key is matched by
 * table name first and by Uni second. Post and Put change a known table in place, copying
 * properties with UpdateEntity, and add an unknown one. Every change ends with
 * UpdateEnvironmentVersion(true). Delete also drops the table's stored rows through
 * TablesV1Controller.GetTable and TableStorage.RemoveTable.
 */
using Alnotor.MobileSMARTS.API.App;
using Alnotor.MobileSMARTS.API.V1.Saver;
using Alnotor.MobileSMARTS.API.V1.Saver.Providers;
using Alnotor.Warehouse;
using Newtonsoft.Json;
using Swashbuckle.Swagger.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;

namespace Alnotor.MobileSMARTS.API.V1.Controllers
{
    [ODataRoutePrefix("TablesInfo")]
    public class TablesInfoV1Controller : ODataController
    {
        [EnableQuery]
        public IQueryable<DocumentTableInfo> Get()
        {
            return Warehouse.Environment.Current.Tables.AsQueryable();
        }

        [EnableQuery]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(DocumentTableInfo))]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Get([FromODataUri] string key)
        {
            var entity = FindTable(key);
            if (entity == null)
            {
                return NotFound();
            }

            return Ok(entity);
        }

        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(DocumentTableInfo))]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Post(DocumentTableInfo entity)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // The body's Name is the key here, so a table whose name changes is added as a new
            // entry rather than matched.
            var table = FindTable(entity.Name);
            if (table != null)
            {
                UpdateEntity(table, entity);
            }
            else
            {
                Warehouse.Environment.Current.Tables.Add(entity);
            }
            // Raised after every successful change, including in-place updates, so any change to
            // the table list bumps the environment version.
            Warehouse.Environment.UpdateEnvironmentVersion(true);
            // Created is returned whether the table was added or updated.
            return Created(entity);
        }

        public IHttpActionResult PostList(IEnumerable<DocumentTableInfo> value)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // ModelState is checked once for the whole list. Each item then goes through Post, so
            // the environment version is raised once per item and Post's results are discarded.
            foreach (var item in value)
            {
                Post(item);
            }
            return Ok();
        }

        [HttpPut]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Put([FromODataUri] string key, DocumentTableInfo update)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // Unlike Post, the address key decides the match, so an update may also rename the
            // stored table to update.Name.
            var table = FindTable(key);
            if (table != null)
            {
                UpdateEntity(table, update);
            }
            else
            {
                Warehouse.Environment.Current.Tables.Add(update);
            }

            Warehouse.Environment.UpdateEnvironmentVersion(true);
            return Updated(update);
        }

        [HttpPatch]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Patch([FromODataUri] string key, Delta<DocumentTableInfo> utable)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            var table = FindTable(key);

            if (table == null)
            {
                return NotFound();
            }
            // Only properties present in the request body are applied to the stored table; a
            // missing key answers 404 and nothing is added.
            utable.Patch(table);

            Warehouse.Environment.UpdateEnvironmentVersion(true);

            return Updated(table);
        }

        [HttpDelete]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Delete([FromODataUri] string key)
        {
            var table = FindTable(key);
            if (table != null)
            {
                try
                {
                    // createIfNotExist is false so a table with no stored rows is not created just
                    // to be removed. Any exception here is ignored, and the description is still
                    // removed below.
                    var tableData = TablesV1Controller.GetTable(table.Name, false);
                    if (tableData != null)
                    {
                        TableStorage.RemoveTable(tableData);
                    }
                }
                catch { }

                Warehouse.Environment.Current.Tables.Remove(table);
                Warehouse.Environment.UpdateEnvironmentVersion(true);
            }
            return StatusCode(HttpStatusCode.NoContent);
        }

        private void UpdateEntity(DocumentTableInfo toUpdate, DocumentTableInfo entity)
        {
            if (toUpdate != null && entity != null)
            {
                var props = toUpdate.GetType().GetProperties();
                foreach (var p in props)
                {
                    // GetProperties returns public properties only, but SetMethod also returns a
                    // non-public setter, so such properties are copied too. Null values overwrite
                    // existing ones.
                    if (p.SetMethod != null)
                    {
                        // The source property is looked up on the incoming object's runtime type
                        // by the same name.
                        p.SetValue(toUpdate, entity.GetType().GetProperty(p.Name).GetValue(entity));
                    }
                }
            }
        }

        private DocumentTableInfo FindTable(string key)
        {
            // A name match wins over a Uni match when the key fits both.
            var table = Warehouse.Environment.Current.Tables.FindByName(key);
            if (table == null)
            {
                table = Warehouse.Environment.Current.Tables.FindByUni(key);
            }
            return table;
        }
    }
}
