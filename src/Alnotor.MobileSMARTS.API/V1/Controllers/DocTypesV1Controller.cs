/*
 * An OData controller that reads and edits the document types held in
 * Environment.Current.DocumentTypes. Single-item reads and the Patch, Put and Delete actions share
 * GetDocType, which looks a key up first as a name and then as a Uni. Create, bulk create, update
 * and replace all save through Environment.SetDocumentType, using a type name as the key. Delete
 * instead removes the entry from the collection directly and then calls
 * Environment.UpdateEnvironmentVersion.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Alnotor.Collections;
using Alnotor.MobileSMARTS.API.Secutity;
using Alnotor.Security;
using Alnotor.Warehouse;
using Swashbuckle.Swagger.Annotations;

namespace Alnotor.MobileSMARTS.API.V1.Controllers
{
	[ODataRoutePrefix("DocTypes")]
	public class DocTypesV1Controller : Microsoft.AspNet.OData.ODataController
	{

		[EnableQuery]
		public IQueryable<DocumentType> Get()
		{
			return Environment.Current.DocumentTypes.AsQueryable();
		}

		[SwaggerResponse(HttpStatusCode.OK, type: typeof(DocumentType))]
		[SwaggerResponseRemoveDefaults]
		[EnableQuery]
		public IHttpActionResult Get([FromODataUri] string key)
		{
			var entity = GetDocType(key);
			if (entity == null) return NotFound();

			return Ok(entity);
		}


		[HttpPost]
		[SwaggerResponse(HttpStatusCode.OK, type: typeof(DocumentType))]
		[SwaggerResponseRemoveDefaults]
		public IHttpActionResult Post(DocumentType entity)
		{
			if (!ModelState.IsValid)
				return BadRequest(ModelState);

			if (entity == null || string.IsNullOrEmpty(entity.Name))
				return BadRequest();

			Alnotor.Warehouse.Environment.SetDocumentType(entity, entity.Name);

			return Created(entity);
		}


		public IHttpActionResult PostList(IEnumerable<DocumentType> value)
		{
			if (!ModelState.IsValid)
				return BadRequest(ModelState);

			// Items are saved one by one, in order, each under its own Name, and the response is a
			// plain Ok without the saved entities.
			foreach (var item in value)
			{
				Alnotor.Warehouse.Environment.SetDocumentType(item, item.Name);
			}

			return Ok();
		}


		[HttpPatch]
		[SwaggerResponse(HttpStatusCode.NoContent)]
		[SwaggerResponseRemoveDefaults]
		public IHttpActionResult Patch([FromODataUri] string key, Delta<DocumentType> product)
		{
			if (!ModelState.IsValid)
				return BadRequest(ModelState);

			DocumentType entity = GetDocType(key);
			if (entity == null) return NotFound();

			// The delta is applied to the stored entity in place, and the save key is then read
			// from the delta's own instance rather than from entity.
			product.Patch(entity);
			Alnotor.Warehouse.Environment.SetDocumentType(entity, product.GetInstance().Name);

			return Updated(entity);
		}

		[HttpPut]
		[SwaggerResponse(HttpStatusCode.NoContent)]
		[SwaggerResponseRemoveDefaults]
		public IHttpActionResult Put([FromODataUri] string key, DocumentType update)
		{
			if (!ModelState.IsValid)
				return BadRequest(ModelState);

			// The route key is used only for the existence check and for choosing the status code.
			// The type is saved under update.Name, so a body whose name differs from the key is
			// stored under its own name.
			if (update == null || string.IsNullOrEmpty(key))
				return BadRequest();

			// This is computed before saving, because once SetDocumentType runs the lookup would
			// find the type and the response could no longer tell an update from a creation.
			var existing = GetDocType(key) != null;

			Alnotor.Warehouse.Environment.SetDocumentType(update, update.Name);

			if (existing) return Updated(update);
			return Created(update);
		}

		[HttpDelete]
		[SwaggerResponse(HttpStatusCode.NoContent)]
		[SwaggerResponseRemoveDefaults]
		public IHttpActionResult Delete([FromODataUri]string key)
		{
			var entity = GetDocType(key);
			if (entity != null)
				Environment.Current.DocumentTypes.Remove(entity);

			// The version update runs even when no type matched the key, and the response is 204
			// in both cases.
			Environment.UpdateEnvironmentVersion();

			return StatusCode(HttpStatusCode.NoContent);
		}

		#region Supporting methods ----------
		/// <summary>
		/// Returns the type whose name equals key. Failing that, it returns the first type whose
		/// Uni equals key, and null if neither matches.
		/// </summary>
		private DocumentType GetDocType(string key)
		{
			var entity = Environment.Current.DocumentTypes.FindByName(key);
			if (entity == null)
			{
				var collection = Environment.Current.DocumentTypes.FindByUni(key);
				if (collection != null && collection.Count > 0)
				{
					entity = collection[0];
				}
			}
			return entity;
		}
		#endregion

	}
}
