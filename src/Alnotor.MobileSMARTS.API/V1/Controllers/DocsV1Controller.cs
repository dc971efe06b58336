/*
 * An OData controller for documents in DocumentStorage. A document can be addressed directly by
 * id, or nested under a document type, where key is the type's Uni and relatedKey is the document
 * id. Changes go through one static ObjectSaveScheduler shared by every request. Whole documents
 * use BeginUpdate followed by Commit, and declared items use BeginUpdate followed by Update with a
 * collection of items. Tables are edited directly on the stored document after BeginUpdate. Delete
 * and the EndUpdate action call EndUpdate. The GetDynamicProperty actions resolve a table first
 * through TableStorage's Uni-to-name mapping and then by matching a document table's Info.Uni.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Http;
using Alnotor.Collections;
using Alnotor.MobileSMARTS.API.Extensions;
using Alnotor.MobileSMARTS.API.Secutity;
using Alnotor.MobileSMARTS.API.Utils;
using Alnotor.MobileSMARTS.API.V1.Saver;
using Alnotor.MobileSMARTS.API.V1.Saver.Providers;
using Alnotor.Security;
using Alnotor.Warehouse;
using Swashbuckle.Swagger.Annotations;
using Alnotor.Warehouse.History;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;

namespace Alnotor.MobileSMARTS.API.V1.Controllers
{
    public class DocsV1Controller : ODataController
    {
        /// <summary>
        /// Static, so every controller instance and request shares this one scheduler and its
        /// per-document state. Its second type argument is the item collection type that Update
        /// accepts.
        /// </summary>
        private static ObjectSaveScheduler<Document, DocumentItemCollection> _scheduler =
            new ObjectSaveScheduler<Document, DocumentItemCollection>(new DocumentSaverSchedulerProvider());

        /// <summary>
        /// Only this collection read carries AuthorizationPermit, which limits it to the three
        /// listed role groups.
        /// </summary>
        [AuthorizationPermit(RoleUserGroup.Administrator, RoleUserGroup.Manager, RoleUserGroup.OperatingMobileUser)]
        [EnableQuery]
        public IQueryable<Document> Get()
        {
            return DocumentStorage.Documents.AsQueryable();
        }

        [SwaggerResponse(HttpStatusCode.OK, type: typeof(Document))]
        [SwaggerResponseRemoveDefaults]
        [EnableQuery]
        public IHttpActionResult Get([FromODataUri] string key)
        {
            var entity = DocumentStorage.Documents.FindById(key);
            if (entity == null) return NotFound();

            return Ok(entity);
        }

        [EnableQuery]
        public IQueryable<Document> GetSub([FromODataUri] string key)
        {
            // key is a document type Uni. An unknown type gives an empty result, not 404.
            var result = GetDocsByTypeName(key);
            
            return result.AsQueryable();
        }


        [SwaggerResponse(HttpStatusCode.OK, type: typeof(Document))]
        [SwaggerResponseRemoveDefaults]
        [EnableQuery]
        public IHttpActionResult GetSub([FromODataUri] string key, string relatedKey)
        {
            // The id is searched only among documents of that type, so an existing document of
            // another type still gives 404.
            var result = GetDocsByTypeName(key).FindById(relatedKey);
            if (result == null)
                return NotFound();

            return Ok(result);
        }

        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, type: typeof(Document))]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Post(Document document)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // A missing id is filled with a new GUID before scheduling, so the Created response
            // carries the id the document is stored under.
            if (string.IsNullOrEmpty(document.Id))
                document.Id = Guid.NewGuid().ToString();

            _scheduler.BeginUpdate(document);

            _scheduler.Commit(document);

            return Created(document);
        }

        public IHttpActionResult PostList(IEnumerable<Document> value)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // Each document goes through Post, so each one gets its own BeginUpdate/Commit. The
            // individual results are discarded, and the response is Ok with no body.
            foreach (var doc in value)
            {
                Post(doc);
            }

            return Ok();
        }

        /// <summary>
        /// The type key from the nested route is ignored, and documents are saved exactly as on the
        /// flat route.
        /// </summary>
        public IHttpActionResult PostList(string key, IEnumerable<Document> value)
        {
            return PostList(value);
        }

        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, type: typeof(Document))]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Post(string key, Document document)
        {
            return Post(document);
        }

        [HttpPut]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        public IHttpActionResult Put([FromODataUri] string key, Document document)
        {
            
            
            if (!ModelState.IsValid)
                return BadRequest(ModelState);
            
            // The URL key is used only when the body has no id. For example, PUT on Docs('A') with
            // body Id "B" schedules document B, not A.
            if (string.IsNullOrEmpty(document.Id))
                document.Id = key;
            
                _scheduler.BeginUpdate(document);

                _scheduler.Commit(document);

            return Updated(document);
        }

        [HttpPut]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Put([FromODataUri] string key, string relatedKey, Document document)
        {
            // Only relatedKey, the document id, is passed on. The type key is not checked against
            // the document's type.
            return Put(relatedKey, document);
        }

        [HttpPatch]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Patch([FromODataUri] string key, Delta<Document> document)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var entity = DocumentStorage.Documents.FindById(key);
            if (entity == null) return NotFound();

            // The delta is applied directly to the stored instance, so the changes are visible in
            // DocumentStorage before the scheduler commits.
            document.Patch(entity);

            // If the patch cleared Id, it is restored from the URL key so the commit still
            // identifies the document.
            if (string.IsNullOrEmpty(entity.Id))
                entity.Id = key;

                _scheduler.BeginUpdate(entity);

                _scheduler.Commit(entity);

            return Updated(entity);
        }

        [HttpPatch]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Patch([FromODataUri] string key, string relatedKey, Delta<Document> document)
        {
            return Patch(relatedKey, document);
        }


        [HttpDelete]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Delete([FromODataUri] string key)
        {
            var entity = DocumentStorage.Documents.FindById(key);
            if (entity != null)
            {
                // EndUpdate runs before removal so the scheduler stops handling the document.
                // Removal is then followed by a removal event that carries the key and the
                // caller's address. An unknown key still returns 204.
                _scheduler.EndUpdate(entity);
                StorageManager.Instance.DocumentStorage.RemoveDocument(entity, key);
                StorageManager.Instance.DocumentStorage.RaiseRemoveDocumentEvent(new string[] { key }, GetClientIp());
            }

            return StatusCode(HttpStatusCode.NoContent);
        }

        [HttpDelete]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Delete([FromODataUri] string key, string relatedKey)
        {
            return Delete(relatedKey);
        }

        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult EndUpdate([FromODataUri] string key)
        {
            // Lets a client close the scheduler update for a document without saving or deleting
            // it. An unknown key is ignored.
            var entity = DocumentStorage.Documents.FindById(key);
            if (entity != null)
            {
                _scheduler.EndUpdate(entity);
            }

            return StatusCode(HttpStatusCode.NoContent);
        }

        [EnableQuery]
        public IQueryable<Row> GetDynamicProperty(string key, string dynamicProperty)
        {
            var entity = DocumentStorage.Documents.FindById(key);
            if (entity == null)
                throw new HttpResponseException(HttpStatusCode.NotFound);

            // dynamicProperty may be a table name or a table Uni. For example, if TableStorage
            // maps Uni "t1" to a table named "Goods", the document table "Goods" is looked up.
            // Otherwise, "t1" is tried as a name and then matched against each document table's
            // Info.Uni.
            var tableName = dynamicProperty;
            var table = TableStorage.GetTableByUni(dynamicProperty);
            if (table != null)
            {
                tableName = table.Name;
            }

            var documentTable = entity.Tables.FindByName(tableName);
            if (documentTable == null)
            {
                foreach (DocumentTable tableItem in entity.Tables)
                {
                    if (tableItem != null && tableItem.Info != null && tableItem.Info.Uni == dynamicProperty)
                    {
                        documentTable = tableItem;
                        break;
                    }
                }
            }

            // Called on both paths, before the empty or populated rows are returned, so the
            // request is always marked with RowCollection as its return type.
            ExpandableExtension.SetOkReturnType(typeof(RowCollection), this.Request);

            if (documentTable == null)
            {
                // A document without the requested table yields an empty row set rather than 404.
                // Only a missing document gives 404.
                return (new RowCollection()).AsQueryable();
            }

            return documentTable.Rows.AsQueryable();
        }

        [EnableQuery]
        public IQueryable<Row> GetDynamicProperty(string key, string relatedKey, string dynamicProperty)
        {
            // Same resolution as the flat overload, except that the document must belong to the
            // type whose Uni is key.
            var entity = GetDocsByTypeName(key).FindById(relatedKey);
            if (entity == null)
                throw new HttpResponseException(HttpStatusCode.NotFound);

            var tableName = dynamicProperty;
            var table = TableStorage.GetTableByUni(dynamicProperty);
            if (table != null)
            {
                tableName = table.Name;
            }

            var documentTable = entity.Tables.FindByName(tableName);
            if (documentTable == null)
            {
                foreach (DocumentTable tableItem in entity.Tables)
                {
                    if (tableItem != null && tableItem.Info != null && tableItem.Info.Uni == dynamicProperty)
                    {
                        documentTable = tableItem;
                        break;
                    }
                }
            }

            ExpandableExtension.SetOkReturnType(typeof(RowCollection), this.Request);

            if (documentTable == null)
            {
                return (new RowCollection()).AsQueryable();
            }

            return documentTable.Rows.AsQueryable();
        }

        [EnableQuery]
        public IHttpActionResult GetTables([FromODataUri] string key)
        {
            var entity = DocumentStorage.Documents.FindById(key);
            if (entity == null)
                return StatusCode(HttpStatusCode.NotFound);

            // Returns the document's whole table collection, and EnableQuery applies any query
            // options to it.
            return Ok(entity.Tables);
        }

        [EnableQuery]
        public IHttpActionResult GetTables(string key, string relatedKey)
        {
            var entity = GetDocsByTypeName(key).FindById(relatedKey);
            if (entity == null)
                return StatusCode(HttpStatusCode.NotFound);

            return Ok(entity.Tables);
        }


        public IHttpActionResult PostToTables([FromODataUri] string key, [FromBody] DocumentTable documentTable)
        {
            var entity = DocumentStorage.Documents.FindById(key);
            if (entity == null)
                return StatusCode(HttpStatusCode.NotFound);

            // The update is opened before the tables are changed. A table with the same Name is
            // replaced by removal and re-adding, and otherwise the new table is added.
            _scheduler.BeginUpdate(entity);

            var old = entity.Tables.FirstOrDefault(x => x.Name == documentTable.Name);
            if (old == null)
            {
                entity.Tables.Add(documentTable);
            }
            else
            {
                entity.Tables.Remove(old);
                entity.Tables.Add(documentTable);
            }
            // Document fields are reprocessed after the table change, for this one document.
            DocumentStorage.ProcessDocumentFields(new[] { entity });

            return Ok(documentTable);
        }

        public IHttpActionResult PutToTables([FromODataUri] string key, [FromBody] DocumentTable documentTable)
        {
            var entity = DocumentStorage.Documents.FindById(key);
            if (entity == null)
                return StatusCode(HttpStatusCode.NotFound);

            // Behaves the same as PostToTables: a table is matched by Name, replaced if present
            // and added otherwise.
            _scheduler.BeginUpdate(entity);

            var old = entity.Tables.FirstOrDefault(x => x.Name == documentTable.Name);
            if (old == null)
            {
                entity.Tables.Add(documentTable);
            }
            else
            {
                entity.Tables.Remove(old);
                entity.Tables.Add(documentTable);
            }
            DocumentStorage.ProcessDocumentFields(new[] { entity });

            return Ok(documentTable);
        }

        public IHttpActionResult PatchToTables([FromODataUri] string key, [FromBody] Delta<DocumentTable> documentTable)
        {
            var entity = DocumentStorage.Documents.FindById(key);
            if (entity == null)
                return StatusCode(HttpStatusCode.NotFound);

            // The target table is chosen by the Name in the delta's instance. BeginUpdate runs
            // only after a match is found, so a 404 here opens no update.
            var old = entity.Tables.FirstOrDefault(x => x.Name == documentTable.GetInstance().Name);
            if (old == null)
            {
                return StatusCode(HttpStatusCode.NotFound);
            }

            _scheduler.BeginUpdate(entity);

            documentTable.Patch(old);
            DocumentStorage.ProcessDocumentFields(new[] { entity });

            return Ok(old);
        }

        public IHttpActionResult DeleteFromTables([FromODataUri] string key, string relatedKey)
        {
            var entity = DocumentStorage.Documents.FindById(key);
            if (entity == null)
                return StatusCode(HttpStatusCode.NotFound);
            
            _scheduler.BeginUpdate(entity);

            // Removes the first table whose Name equals relatedKey.
            entity.Tables.Remove(entity.Tables.FirstOrDefault(x => x.Name == relatedKey));

            return StatusCode(HttpStatusCode.NoContent);
        }
        
        
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, "OK", typeof(DocumentItem))]
        [SwaggerResponseRemoveDefaults]
        [EnableQuery]
        public IQueryable<DocumentItem> GetDeclaredItems([FromODataUri] string key)
        {
            // A missing document or declared-item collection returns null rather than a 404
            // result.
            var entity = DocumentStorage.Documents.FindById(key);
            if (entity == null)
                return null;

            var collection = entity.DeclaredItems;
            if (collection == null)
                return null;

            return collection.AsQueryable();
        }

        [EnableQuery]
        public IQueryable<DocumentItem> GetDeclaredItems([FromODataUri] string key, string relatedKey)
        {
            var entity = GetDocsByTypeName(key).FindById(relatedKey);
            if (entity == null)
                return null;

            var collection = entity.DeclaredItems;
            if (collection == null)
                return null;

            return collection.AsQueryable();
        }

        public IHttpActionResult PostToDeclaredItems([FromODataUri] string key,
            [FromBody] DocumentItem declaredItem)
        {
            var entity = DocumentStorage.Documents.FindById(key);
            if (entity == null)
                return StatusCode(HttpStatusCode.NotFound);

            // The single item is wrapped in a new collection and handed to the scheduler's Update
            // together with the document. It is not added to entity.DeclaredItems here.
            var items = new DocumentItemCollection();
            items.Add(declaredItem);

            _scheduler.BeginUpdate(entity);

            _scheduler.Update(entity, items);

            return Ok(declaredItem);
        }

        public IHttpActionResult PutToDeclaredItems([FromODataUri] string key, [FromBody] DocumentItem declaredItem)
        {
            var entity = DocumentStorage.Documents.FindById(key);
            if (entity == null)
                return StatusCode(HttpStatusCode.NotFound);

            var items = new DocumentItemCollection();
            items.Add(declaredItem);

            _scheduler.BeginUpdate(entity);

            _scheduler.Update(entity, items);

            return Ok(declaredItem);
        }

        public IHttpActionResult PatchToDeclaredItems([FromODataUri] string key,
            [FromBody] Delta<DocumentItem> declaredItem)
        {
            var entity = DocumentStorage.Documents.FindById(key);
            if (entity == null)
                return StatusCode(HttpStatusCode.NotFound);

            // The stored item is matched by the Uid in the delta's instance, and the patch is
            // applied to that stored item in place before it is passed to Update.
            var oldDeclaredItem = entity.DeclaredItems.FirstOrDefault(x => x.Uid == declaredItem.GetInstance().Uid);
            if (oldDeclaredItem == null)
            {
                return StatusCode(HttpStatusCode.NotFound);
            }

            _scheduler.BeginUpdate(entity);

            declaredItem.Patch(oldDeclaredItem);

            var items = new DocumentItemCollection();
            items.Add(oldDeclaredItem);

            _scheduler.Update(entity, items);

            return Ok(oldDeclaredItem);
        }

        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult DeleteFromDeclaredItems([FromODataUri] string key, string relatedKey)
        {
            var entity = DocumentStorage.Documents.FindById(key);
            if (entity == null)
                return StatusCode(HttpStatusCode.NotFound);

            _scheduler.BeginUpdate(entity);

            // The item with Uid equal to relatedKey is removed through the document itself, and
            // Update then receives an empty collection, so no items are added.
            entity.DeleteItem(entity.DeclaredItems.FirstOrDefault(x => x.Uid == relatedKey));

            _scheduler.Update(entity, new DocumentItemCollection());

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Uses the first document type whose Uni equals typeUni and filters documents by that
        /// type's name. An unknown Uni gives an empty collection, so the nested lookups end in
        /// NotFound or an empty result.
        /// </summary>
        private DocumentCollection GetDocsByTypeName(string typeUni)
        {
            var documentTypeCollection = Alnotor.Warehouse.Environment.Current.DocumentTypes.FindByUni(typeUni);
            if (documentTypeCollection != null && documentTypeCollection.Count > 0)
            {
                string docTypeName = documentTypeCollection[0].Name;
                return DocumentStorage.Documents.FindByDocumentTypeName(docTypeName);
            }

            return new DocumentCollection();
        }

        private string GetClientIp()
        {
            // Outside an HTTP context, an empty string is passed to the removal event as the
            // address.
            HttpContext context = HttpContext.Current;
            if (context != null)
            {
                return context.Request.UserHostAddressSafe();
            }
            return string.Empty;
        }
    }
}
