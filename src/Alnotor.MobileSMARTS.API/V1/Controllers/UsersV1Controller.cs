/*
 * Exposes the users in Authorization.Current.Users as an OData entity set under the Users prefix,
 * with read, create, bulk-create, replace, patch and delete actions, each write ending with
 * Authorization.Persist. Every add or update path runs NormalizeEntity on the stored user after
 * changing it. That step fills in a missing Id and turns a plain password or barcode into an MD5
 * hash before saving. Put and Patch then force the Id to the URL key.
 */
using Alnotor.Collections;
using Alnotor.MobileSMARTS.API.Extensions;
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
    [ODataRoutePrefix("Users")]
    public class UsersV1Controller : ODataController
    {
        // GET: odata/Users
        [EnableQuery]
        public IQueryable<User> Get()
        {
            return Authorization.Current.Users.AsQueryable();
        }

        [EnableQuery]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(HttpStatusCode.OK, "OK", typeof(User))]
        [Swashbuckle.Swagger.Annotations.SwaggerResponseRemoveDefaults]
        public IHttpActionResult Get([FromODataUri] string key)
        {
            var find = Authorization.Current.Users.FindById(key);
            if (find == null)
            {
                return NotFound();
            }
            else
            {
                return Ok(find);
            }
        }

        // POST: odata/Users
        [HttpPost]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(HttpStatusCode.OK, "OK", typeof(User))]
        [Swashbuckle.Swagger.Annotations.SwaggerResponseRemoveDefaults]
        public IHttpActionResult Post(User entity)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // Created returns the stored, already normalized instance, so the response shows the
            // hashed password and barcode rather than the submitted text.
            var found = AddOrUpdate(entity);

            Authorization.Persist();
            return Created(found);
        }

        /// <summary>
        /// An existing user is updated through the UpdateEntity extension and stays the same
        /// instance, while a new one is the caller's object. Either way the stored object is
        /// normalized before it is returned.
        /// </summary>
        private User AddOrUpdate(User entity)
        {
            var found = Authorization.Current.Users.FindById(entity.Id);
            if (found != null)
            {
                found.UpdateEntity(entity);
            }
            else
            {
                Authorization.Current.Users.Add(entity);
            found = entity;
            }
            NormalizeEntity(found);
            return found;
        }

        public IHttpActionResult PostList(IEnumerable<User> value)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Persist runs once after all items, and duplicate Ids in the list are applied in
            // order to the same stored user.
            foreach (var item in value)
            {
                AddOrUpdate(item);
            }
            Authorization.Persist();
            return Ok();
        }




        // PUT: odata/Users(5)
        [HttpPut]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(HttpStatusCode.NoContent)]
        [Swashbuckle.Swagger.Annotations.SwaggerResponseRemoveDefaults]
        public IHttpActionResult Put([FromODataUri] string key, User update)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            var found = Authorization.Current.Users.FindById(key);
            if (found != null)
            {
                found.UpdateEntity(update);
            }
            else
            {
                Authorization.Current.Users.Add(update);
                found = update;
            }
            NormalizeEntity(found);
            // Normalization runs before this check, so a body with an empty Id first gets a
            // generated Guid, which this assignment then replaces with the key.
            if (key != found.Id)
            {
                found.Id = key;
            }

            Authorization.Persist();
            return Updated(found);
        }
        // PATCH: odata/Users(5)
        [HttpPatch]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(HttpStatusCode.NoContent)]
        [Swashbuckle.Swagger.Annotations.SwaggerResponseRemoveDefaults]
        public IHttpActionResult Patch([FromODataUri] string key, Delta<User> entity)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var found = Authorization.Current.Users.FindById(key);

            if (found == null)
            {
                return NotFound();
            }

            // The patched user is normalized again, so a password sent as plain text in the delta
            // is hashed before saving.
            entity.Patch(found);
            NormalizeEntity(found);
            if(key!=found.Id)
            {
                found.Id = key;
            }
            Authorization.Persist();
            return Updated(found);
        }

        // DELETE: odata/Users(5)
        [HttpDelete]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(HttpStatusCode.NoContent)]
        [Swashbuckle.Swagger.Annotations.SwaggerResponseRemoveDefaults]
        public IHttpActionResult Delete([FromODataUri] string key)
        {
            Authorization.Current.Users.Remove(Authorization.Current.Users.FindById(key));
            Authorization.Persist();
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Values that IsMD5String already accepts are kept, so saving a stored user again does not
        /// hash twice. For example, a password 1234 is stored as its MD5 string, and a second save
        /// leaves that string unchanged.
        /// </summary>
        private void NormalizeEntity(User entity)
        {
            if(String.IsNullOrEmpty(entity.Id))
            {
                entity.Id = Guid.NewGuid().ToString();
            }
            if(!MD5.IsMD5String(entity.Password))
            {
                entity.Password =  MD5.ComputeMD5HashFromString(entity.Password);
            }
            if(!MD5.IsMD5String(entity.Barcode))
            {
                entity.Barcode = MD5.ComputeMD5HashFromString(entity.Barcode) ;
            }
        }
    }
}
