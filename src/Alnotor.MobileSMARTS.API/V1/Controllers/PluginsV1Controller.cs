/*
 * Exposes entity groups contributed by plugins as OData resources. GetGroups walks every plugin
 * that extends the API and yields its groups, and GetGroup picks one by id. Each action delegates
 * reading, creating, replacing or deleting to that group. Results are wrapped in ObjectWrapper,
 * with the group's id field name where it is passed.
 */
using Alnotor.MobileSMARTS.API.Extensions;
using Alnotor.Warehouse;
using Alnotor.Warehouse.Plugins;
using Alnotor.Warehouse.Plugins.APIExtender;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;

namespace Alnotor.MobileSMARTS.API.V1.Controllers
{
    using Swashbuckle.Swagger.Annotations;

    [ODataRoutePrefix("Plugins")]
    public class PluginsV1Controller : ODataController
    {
        [EnableQuery]
        public IQueryable<ObjectWrapper> Get()
        {
            // The group list is rebuilt from the plugins on every call; nothing is cached.
            return GetGroups().Select(t => new ObjectWrapper(t)).AsQueryable();
        }

        [EnableQuery]
        [SwaggerResponse(HttpStatusCode.OK, null, typeof(ObjectWrapper))]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Get([FromODataUri] string key)
        {
            var res = GetGroup(key);

            if (res == null)
                return NotFound();

            return Ok(new ObjectWrapper(res));
        }

        [EnableQuery]
        public IQueryable<ObjectWrapper> GetSub([FromODataUri] string key)
        {
            var entity = GetGroup(key);
            // An unknown group yields an empty list rather than 404.
            return entity == null ? new List<ObjectWrapper>().AsQueryable() : entity.GetList().Select(t => new ObjectWrapper(t, entity.GetEntityIdFieldName())).AsQueryable();
        }

        [EnableQuery]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult GetSub([FromODataUri] string key, string relatedKey)
        {
            var group = GetGroup(key);

            if (group == null)
                return NotFound();

            var entity = group.Get(relatedKey);

            if (entity == null)
                return NotFound();

            return Ok(new ObjectWrapper(entity, group.GetEntityIdFieldName()));
        }

        [HttpPost]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Post(string key, ObjectWrapper objectWrapper)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var group = GetGroup(key);

            if (group == null)
                return NotFound();

            // A blank entity from the group is filled from the posted values. A null body passes
            // null to the group's Post, and a null result from the group is reported as 404.
            var entity = group.CreateNewEntity();
            var entityPosted = objectWrapper == null ? null : objectWrapper.GetUpdatedObject(entity, group.GetEntityIdFieldName());
            var res = group.Post(entityPosted);

            if (res == null)
                return NotFound();

            // The created entity is wrapped without the id field name, unlike the GetSub results.
            return Created(new ObjectWrapper(res));
        }


        /// <summary>
        /// Each item goes through Post, whose result, including 404 for an unknown group, is
        /// discarded. The reply is 200 whenever the model state is valid.
        /// </summary>
        public IHttpActionResult PostList(string key, IEnumerable<ObjectWrapper> value)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);


            foreach (var v in value)
            {
                Post(key, v);
            }

            return Ok();
        }

        [HttpPut]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Put([FromODataUri] string key, string relatedKey, ObjectWrapper objectWrapper)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var group = GetGroup(key);

            if (group == null)
                return NotFound();

            // The replacement is built from a fresh entity, not the stored one, before the group's
            // Put stores it under relatedKey. A null result becomes 404.
            var entity = group.CreateNewEntity();
            var res = group.Put(relatedKey, objectWrapper == null ? null: objectWrapper.GetUpdatedObject(entity, group.GetEntityIdFieldName()));

            if (res == null)
                return NotFound();

            return Updated(new ObjectWrapper(res));

        }

        [HttpDelete]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Delete([FromODataUri] string key, string relatedKey)
        {
            var group = GetGroup(key);

            if (group == null)
                return NotFound();

            // Returns 204 whenever the group exists, whether or not relatedKey matched anything in
            // it.
            group.Delete(relatedKey);
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Exact, case-sensitive match on the group id. The first matching group across all plugins
        /// wins, and null means not found.
        /// </summary>
        IApiGroup GetGroup(string groupName)
        {
            foreach (var g in GetGroups())
            {
                if (groupName == g.Id)
                    return g;
            }
            return null;
        }
        IEnumerable<IApiGroup> GetGroups()
        {
            foreach (IPlugin plugin in BaseRuntimeContext.Current.PluginManager.AllPlugins)
            {
                if (plugin is IApiExtenderPlugin)
                    foreach (IApiGroup g in ((IApiExtenderPlugin)plugin).ApiGroup)
                        yield return g;
            }
        }

    }


}
