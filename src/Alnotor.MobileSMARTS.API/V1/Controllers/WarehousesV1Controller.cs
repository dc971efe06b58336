/*
 * Exposes the warehouses in Environment.Current.Warehouses as an OData entity set under the
 * Warehouses prefix. Its read, create, bulk-create, replace, patch and delete actions change the
 * in-memory collection and then call Environment.Persist. Post, PostList and Put use an
 * add-or-update rule keyed by Id. When the warehouse already exists, UpdateEntity copies its
 * scalar fields and merges its Cells by cell Id. After a replace, the stored warehouse therefore
 * holds exactly the submitted cells, while reusing the stored cell objects that match.
 */
using Alnotor.Collections;
using Alnotor.MobileSMARTS.API.Extensions;
using Alnotor.Warehouse;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Routing;


namespace Alnotor.MobileSMARTS.API.V1.Controllers
{
    using Environment = Alnotor.Warehouse.Environment;
    using Warehouse = Alnotor.Warehouse.Warehouse;

    [ODataRoutePrefix("Warehouses")]
    public class WarehousesV1Controller : ODataController
    {
        // GET: odata/Warehouses
        [EnableQuery]
        public IQueryable<Warehouse> Get()
        {
            return Environment.Current.Warehouses.AsQueryable();
        }

        [EnableQuery]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(HttpStatusCode.OK, "OK", typeof(Warehouse))]
		        [Swashbuckle.Swagger.Annotations.SwaggerResponseRemoveDefaults]
        public IHttpActionResult Get([FromODataUri] string key)
        {
            var find = Environment.Current.Warehouses.FindById(key);
            if (find == null)
            {
                return NotFound();
            }
            else
            {
                return Ok(find);
            }
        }

        // POST: odata/Warehouses
        [HttpPost]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(HttpStatusCode.OK, "OK", typeof(Warehouse))]
		        [Swashbuckle.Swagger.Annotations.SwaggerResponseRemoveDefaults]
        public IHttpActionResult Post(Warehouse entity)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            AddOrUpdate(entity);
            Environment.Persist();
            // The response is the request body, which is not the stored instance when an existing
            // warehouse was updated.
            return Created(entity);
        }

        public IHttpActionResult PostList(IEnumerable<Warehouse> value)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            foreach (var item in value)
            {
                // Items are applied in order with a single Persist at the end, so a repeated Id in
                // the list is merged twice into the same stored warehouse.
                AddOrUpdate(item);
            }
            Environment.Persist();
            return Ok();
        }


        private void AddOrUpdate(Warehouse entity)
        {
            var found = Environment.Current.Warehouses.FindById(entity.Id);
            if (found == null)
            {
                Environment.Current.Warehouses.Add(entity);
                return;
            }
            UpdateEntity(found, entity);
        }


        // PUT: odata/Warehouses(5)
        [HttpPut]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(HttpStatusCode.NoContent)]
		        [Swashbuckle.Swagger.Annotations.SwaggerResponseRemoveDefaults]
        public IHttpActionResult Put([FromODataUri] string key, Warehouse update)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // The URL key overrides the body Id before the lookup, and UpdateEntity then copies it
            // onto the stored warehouse.
            update.Id = key;
            var found = Environment.Current.Warehouses.FindById(key);
            if (found == null)
            {
                Environment.Current.Warehouses.Add(update);
            }
            else
            {
                UpdateEntity(found, update);
            }
            Environment.Persist();
            return Updated(found ?? update);
        }
        // PATCH: odata/Warehouses(5)
        [HttpPatch]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(HttpStatusCode.NoContent)]
		        [Swashbuckle.Swagger.Annotations.SwaggerResponseRemoveDefaults]
        public IHttpActionResult Patch([FromODataUri] string key, Delta<Warehouse> product)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var entity = Environment.Current.Warehouses.FindById(key);

            if (entity == null)
            {
                return NotFound();
            }

            // This does not go through UpdateEntity, so there is no cell-by-cell merge as in Put.
            product.Patch(entity);
            Environment.Persist();
            return Updated(entity);
        }


        // DELETE: odata/Warehouses(5)
        [HttpDelete]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(HttpStatusCode.NoContent)]
		        [Swashbuckle.Swagger.Annotations.SwaggerResponseRemoveDefaults]
        public IHttpActionResult Delete([FromODataUri] string key)
        {
            Environment.Current.Warehouses.Remove(Environment.Current.Warehouses.FindById(key));
            Environment.Persist();
            return StatusCode(HttpStatusCode.NoContent);
        }

        private void UpdateEntity(Warehouse toUpdate, Warehouse entity)
        {
            if (toUpdate != null && entity != null)
            {
                toUpdate.Id = entity.Id;
                toUpdate.Name = entity.Name;
                toUpdate.StorageId = entity.StorageId;
                // First pass: each submitted cell updates the stored cell with the same Id through
                // its UpdateEntity extension, or is added when none matches. Iterating a snapshot
                // of the submitted cells lets this loop add to the stored collection.
                foreach (var cell in entity.Cells.ToArray())
                {
                    var find = false;
                    foreach (var updCell in toUpdate.Cells)
                    {
                        // Only the first stored cell with a matching Id is updated.
                        if (updCell.Id == cell.Id)
                        {
                            updCell.UpdateEntity(cell);
                            find = true;
                            break;
                        }
                    }
                    if (!find)
                        toUpdate.Cells.Add(cell);
                }

                // Second pass: stored cells whose Id no longer appears among the submitted cells
                // are removed, and the snapshot allows removal inside the loop. Example: stored A
                // and B with submitted B and C gives B updated, C added and A removed, leaving B
                // and C.
                foreach (var updCell in toUpdate.Cells.ToArray())
                {
                    var find = false;
                    foreach (var cell in entity.Cells)
                    {
                        if (cell.Id == updCell.Id)
                        {
                            find = true;
                            break;
                        }
                    }
                    if (!find)
                        toUpdate.Cells.Remove(updCell);
                }

            }
        }

    }
}
