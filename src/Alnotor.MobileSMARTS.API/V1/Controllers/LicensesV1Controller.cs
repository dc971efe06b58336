/*
 * Exposes the licences as the OData set Licenses. Licences are read afresh through
 * LicenseManager.LoadLicenses from the licence folder and the platform licence folder on every
 * request, and a single licence is addressed by its FilePath.
 */
using Alnotor.Licensing;
using Alnotor.MobileSMARTS.API.App;
using Alnotor.Warehouse.Main;
using Microsoft.OData.Edm;
using Newtonsoft.Json;
using Swashbuckle.OData;
using Swashbuckle.Swagger.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;

namespace Alnotor.MobileSMARTS.API.V1.Controllers
{
    [ODataRoutePrefix("Licenses")]
    public class LicensesV1Controller : ODataController
    {
        [EnableQuery]
        public IQueryable<LicensingInfo> Get()
        {
            try
            {
                // Nothing is cached, so licence files added or removed on disk show up on the next
                // request.
                return LicenseManager.LoadLicenses(
                    AppInstance.Folders.LicenseFolder,
                    AppInstance.Folders.PlatformLicenseDir).AsQueryable();
            }
            catch
            {
                // Any exception while loading turns into an empty set rather than an error reply.
                return new List<LicensingInfo>().AsQueryable();
            }
        }
        
        [EnableQuery]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(LicensingInfo))]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Get([FromODataUri] string key)
        {
            LicensingInfo entity = null;
            try
            {
                // The key must equal FilePath exactly, with ordinal, case-sensitive string
                // equality.
                entity = LicenseManager.LoadLicenses(
                    AppInstance.Folders.LicenseFolder,
                    AppInstance.Folders.PlatformLicenseDir).FirstOrDefault(x => x.FilePath == key);
            }
            catch { }            
            
            // A load failure is swallowed above and leaves entity null, so it answers 404, the
            // same as an unknown path.
            if (entity == null)
            {
                return NotFound();
            }
            return Ok(entity);
        }

        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(LicensingInfo))]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Post(LicensingInfo entity)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            return Created(entity);
        }

        public IHttpActionResult PostList(IEnumerable<LicensingInfo> value)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            return Ok();
        }

        [HttpPut]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Put([FromODataUri] String key, LicensingInfo update)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            return Updated(update);
        }

        [HttpDelete]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Delete([FromODataUri] String key)
        {
            return StatusCode(HttpStatusCode.NoContent);
        }
    }
}
