/*
 * Exposes the user groups held in Authorization.Current.Groups as an OData entity set under the
 * UserGroups prefix. Every write action changes that in-memory collection first and then calls
 * Authorization.Persist once. Post, PostList and Put share an add-or-update rule keyed by group
 * Id: an unknown Id stores the incoming object itself, and a known Id copies the fields listed in
 * UpdateEntity onto the stored group. Patch applies only the properties sent in the request.
 */
using Alnotor.Security;
using Alnotor.Warehouse;
using Authorization = Alnotor.Warehouse.Authorization;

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
    [ODataRoutePrefix("UserGroups")]
    public class UserGroupsV1Controller : ODataController
    {
        // GET: odata/UserGroups
        [EnableQuery]
        public IQueryable<UserGroup> Get()
        {
            return Authorization.Current.Groups.AsQueryable();
        }

        [EnableQuery]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(HttpStatusCode.OK, "OK", typeof(UserGroup))]
        [Swashbuckle.Swagger.Annotations.SwaggerResponseRemoveDefaults]
        public IHttpActionResult Get([FromODataUri] string key)
        {
            var find = Authorization.Current.Groups.FindById(key);
            if (find != null)
            {
                return Ok(find);
            }
            else
            {
                return NotFound();
            }
        }

        // GET: odata/UserGroups(5)/Users
        [HttpGet]
        [EnableQuery]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(HttpStatusCode.OK, "OK", typeof(User))]
        [Swashbuckle.Swagger.Annotations.SwaggerResponseRemoveDefaults]
        public IQueryable<User> GetUsers([FromODataUri] string key)
        {
            var find = Authorization.Current.Groups.FindById(key);
            // An unknown key throws here instead of returning NotFound as the single-group Get
            // does, so the client receives an error response rather than a 404.
            if (find == null)
                throw new Exception("Not Found");

            return find.Users.AsQueryable();
        }

        // POST: odata/UserGroups
        [HttpPost]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(HttpStatusCode.OK, "OK", typeof(UserGroup))]
        [Swashbuckle.Swagger.Annotations.SwaggerResponseRemoveDefaults]
        public IHttpActionResult Post(UserGroup entity)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // The response carries the request body object; when the Id already existed, that
            // object was only a source of values and the stored group is a different instance.
            AddOrUpdate(entity);
            Authorization.Persist();
            return Created(entity);
        }

        public IHttpActionResult PostList(IEnumerable<UserGroup> value)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Items are applied in order, so a later item with the same Id overwrites the fields
            // set by an earlier one. Persist runs once after the loop, so an exception partway
            // leaves earlier items changed in memory without this call saving them.
            foreach (var item in value)
            {
                AddOrUpdate(item);
            }
            Authorization.Persist();
            return Ok();
        }

        private void AddOrUpdate(UserGroup entity)
        {
            var found = Authorization.Current.Groups.FindById(entity.Id);
            if (found == null)
            {
                Authorization.Current.Groups.Add(entity);
                return;
            }
            UpdateEntity(found, entity);
        }

        // PUT: odata/UserGroups(5)
        [HttpPut]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(HttpStatusCode.NoContent)]
        [Swashbuckle.Swagger.Annotations.SwaggerResponseRemoveDefaults]
        public IHttpActionResult Put([FromODataUri] string key, UserGroup update)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // The URL key overrides any Id in the body, and because UpdateEntity also copies Id,
            // the stored group keeps the key as its Id.
            update.Id = key;
            var found = Authorization.Current.Groups.FindById(key);
            if (found == null)
            {
                Authorization.Current.Groups.Add(update);
            }
            else
            {
                UpdateEntity(found, update);
            }
            Authorization.Persist();
            // found is null only when update was just added, so this returns whichever instance is
            // now stored.
            return Updated(found ?? update);
        }
        // PATCH: odata/UserGroups(5)
        [HttpPatch]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(HttpStatusCode.NoContent)]
        [Swashbuckle.Swagger.Annotations.SwaggerResponseRemoveDefaults]
        public IHttpActionResult Patch([FromODataUri] string key, Delta<UserGroup> product)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var entity = Authorization.Current.Groups.FindById(key);

            if (entity == null)
            {
                return NotFound();
            }

            // Delta.Patch copies only the properties present in the request, while Put overwrites
            // the whole set in UpdateEntity.
            product.Patch(entity);
            Authorization.Persist();
            return Updated(entity);
        }


        // DELETE: odata/UserGroups(5)
        [HttpDelete]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(HttpStatusCode.NoContent)]
        [Swashbuckle.Swagger.Annotations.SwaggerResponseRemoveDefaults]
        public IHttpActionResult Delete([FromODataUri] string key)
        {
            Authorization.Current.Groups.Remove(Authorization.Current.Groups.FindById(key));
            Authorization.Persist();
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Copies only these seven properties; everything else on the stored group, including its
        /// Users, stays as it was. A null on either side makes this a no-op.
        /// </summary>
        private void UpdateEntity(UserGroup toUpdate, UserGroup entity)
        {
            if (toUpdate != null && entity != null)
            {
                toUpdate.Id = entity.Id;
                toUpdate.Name = entity.Name;
                toUpdate.BatchMode = entity.BatchMode;
                toUpdate.OnFinishHandlerName = entity.OnFinishHandlerName;
                toUpdate.OnStartHandlerName = entity.OnStartHandlerName;
                toUpdate.Role = entity.Role;
                toUpdate.ServerSideInventory = entity.ServerSideInventory;
            }
        }

    }
}
