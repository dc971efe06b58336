/*
 * Serves the device registry over OData. Reads query DeviceStorage.Devices directly, and every
 * write changes that collection in place and then calls DeviceStorage.Persist. Devices are matched
 * by DeviceId; create, bulk create and replace all remove any existing entry before adding the new
 * object.
 */
using Alnotor.Warehouse;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;


namespace Alnotor.MobileSMARTS.API.V1.Controllers
{
    using Swashbuckle.Swagger.Annotations;

    [ODataRoutePrefix("Devices")]
    public class DevicesV1Controller : ODataController
    {
        [EnableQuery]
        public IQueryable<DeviceInfo> Get()
        {
            // EnableQuery applies the request's OData options, such as filter and top, to this
            // queryable.
            return DeviceStorage.Devices.AsQueryable();
        }

        [EnableQuery]
        [SwaggerResponse(HttpStatusCode.OK, null, typeof(DeviceInfo))]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Get([FromODataUri] string key)
        {
            var res = DeviceStorage.Devices.FindByDeviceId(key);

            if (res == null)
                return NotFound();

            return Ok(res);
        }

        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, null, typeof(DeviceInfo))]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Post(DeviceInfo entity)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // Posting an existing DeviceId replaces that device instead of failing.
            AddOrUpdateEntity(entity);

            DeviceStorage.Persist();

            return Created(entity);
        }


        /// <summary>
        /// Persists once after all items. If two items share a DeviceId, the later one replaces the
        /// earlier: items A, B, A leave the second A and B.
        /// </summary>
        public IHttpActionResult PostList(IEnumerable<DeviceInfo> value)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            foreach (var v in value)
            {
                AddOrUpdateEntity(v);
            }

            DeviceStorage.Persist();

            return Ok();
        }

        private void AddOrUpdateEntity(DeviceInfo entity)
        {
            var existing = DeviceStorage.Devices.FindByDeviceId(entity.DeviceId);
            if (existing != null)
            {
                DeviceStorage.Devices.Remove(existing);
            }
            DeviceStorage.Devices.Add(entity);
        }

        [HttpPatch]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Patch([FromODataUri] string key, Delta<DeviceInfo> product)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var device = DeviceStorage.Devices.FindByDeviceId(key);
            if (device == null)
                return NotFound();

            // Only the properties sent in the request change on the stored device, which is
            // updated in place.
            product.Patch(device);

            DeviceStorage.Persist();

            return Updated(device);
        }


        [HttpPut]
        [SwaggerResponse(HttpStatusCode.OK, null, typeof(DeviceInfo))]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Put([FromODataUri] string key, DeviceInfo update)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // Works as an upsert: an unknown key simply adds the body. The body's own DeviceId is
            // stored as sent, not checked against key.
            var existing = DeviceStorage.Devices.FindByDeviceId(key);
            if (existing != null)
            {
                DeviceStorage.Devices.Remove(existing);
            }
            AddOrUpdateEntity(update);

            DeviceStorage.Persist();

            return Updated(update);
        }

        [HttpDelete]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Delete([FromODataUri] string key)
        {
            // Returns 204 even for an unknown key. Storage is persisted only when something was
            // removed.
            var existing = DeviceStorage.Devices.FindByDeviceId(key);
            if (existing != null)
            {
                DeviceStorage.Devices.Remove(existing);
                DeviceStorage.Persist();
            }

            return StatusCode(HttpStatusCode.NoContent);
        }

    }
}
