/*
 * Exposes the rows of each document table as a sub-collection of the OData set Tables, addressed
 * by table key and row Uid. Stored tables are found through TableStorage.GetTableByUni; GetTable
 * creates an empty stored table when only its description exists in Warehouse.Environment. Writes
 * go through one static ObjectSaveScheduler keyed by the DocumentTable instance, so each table has
 * its own key, and every row write calls BeginUpdate(table, false) before Update or Remove. The
 * Begin/End Update and Overwrite actions bracket a batch for one table. Post and PostList give
 * rows without a Uid a new GUID string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Alnotor.MobileSMARTS.API.App;
using Alnotor.MobileSMARTS.API.V1.Saver;
using Alnotor.MobileSMARTS.API.V1.Saver.Providers;
using Alnotor.Warehouse;
using Swashbuckle.Swagger.Annotations;
using System.Net;
using Newtonsoft.Json;

namespace Alnotor.MobileSMARTS.API.V1.Controllers
{
    [ODataRoutePrefix("Tables")]
    public class TablesV1Controller : ODataController
    {
        /// <summary>
        /// Static because a controller is created per request. The scheduler is shared by all
        /// requests and keyed per table object, so the same instance from TableStorage must be
        /// passed for a table's brackets to match.
        /// </summary>
        private static ObjectSaveScheduler<DocumentTable, RowCollection> _scheduler
            = new ObjectSaveScheduler<DocumentTable, RowCollection>(new TableSaverSchedulerProvider());
        
        [EnableQuery]
        public IQueryable<Row> GetSub([FromODataUri]string key)
        {
            // An unknown table gives an empty set, not 404; this lookup never creates a table.
            var table = TableStorage.GetTableByUni(key);
            if (table == null)
            {
                return new List < Warehouse.Row>().AsQueryable();
            }
            else
            {
                return  table.Rows.AsQueryable<Row>();
            }                
        }

        [EnableQuery]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(Row))]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult GetSub([FromODataUri] string key, string relatedKey)
        {
            // The null-conditional makes an unknown table and an unknown row both answer 404.
            var row = TableStorage.GetTableByUni(key)?.Rows.FindByUid(relatedKey);

            if(row == null)
            {
                return NotFound();
            }
            return Ok(row);
           
        }
        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(Row))]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Post(string key, Row row)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // GetTable creates the stored table on first write if its description exists.
            var table = GetTable(key);

            // A row without a Uid gets a fresh GUID string here so it can later be found by
            // FindByUid.
            if (String.IsNullOrEmpty(row.Uid))
            {
                row.InternalSetUid(Guid.NewGuid().ToString());
            }

            _scheduler.BeginUpdate(table, false);
            var rowCollection = new RowCollection() { row };
            // The collection is tied to the table description before Update, so the scheduler
            // receives the table's info with the rows.
            rowCollection.SetDocumentTableInfo(GetTableInfo(key));
            _scheduler.Update(table, rowCollection);

            return Created(row);
        }

        public IHttpActionResult PostList(string key, IEnumerable<Row> value)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var table = GetTable(key);

            // All rows go to the scheduler in one collection, with Uids filled in first; the reply
            // is 200 with no body.
            var rowCollection = new RowCollection();
            foreach (var row in value)
            {
                if (String.IsNullOrEmpty(row.Uid))
                {
                    row.InternalSetUid(Guid.NewGuid().ToString());
                }
                rowCollection.Add(row);
            }
            rowCollection.SetDocumentTableInfo(GetTableInfo(key));
            _scheduler.BeginUpdate(table, false);
            _scheduler.Update(table, rowCollection);

            return Ok();
        }

        [HttpPatch]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Patch([FromODataUri]string key, string relatedKey, Delta<Warehouse.Row> row)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var table = GetTable(key);
            if (table == null)
                return NotFound();

            var sourceRow = table.Rows.FindByUid(relatedKey);
            if (sourceRow == null)
            {
                return NotFound();
            }

            // The bracket is opened before the stored row is changed in place by Delta.Patch.
            _scheduler.BeginUpdate(table, false);

            // Only properties present in the PATCH body are copied onto the stored row object
            // itself.
            row.Patch(sourceRow);

            // If the row's Uid is empty after patching, it gets relatedKey so it stays addressable
            // by the key it was patched under.
            if (String.IsNullOrEmpty(sourceRow.Uid))
            {
                sourceRow.InternalSetUid(relatedKey);
            }

            var toUpdateCollection = new RowCollection();
            toUpdateCollection.Add(sourceRow);
            toUpdateCollection.SetDocumentTableInfo(GetTableInfo(key));
            _scheduler.Update(table, toUpdateCollection);

            return Updated(sourceRow);
        }
        
        [HttpPut]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Put([FromODataUri]string key, string relatedKey, Row row)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }


            var table = GetTable(key);
            if (table == null)
                return NotFound();

            // The old row is removed from table.Rows at once, before the scheduler is called; the
            // new row then goes through Update. An unknown relatedKey simply adds the row.
            var currentElement = table.Rows.FindByUid(relatedKey);
            if (currentElement != null)
            {
                table.Rows.Remove(currentElement);
            }

            // The address key overrides the body's Uid. Example: PUT …/Rows('a') with Uid "b"
            // stores the row as "a".
            if(row.Uid != relatedKey)
            {
                row.InternalSetUid(relatedKey);
            } 
            
            _scheduler.BeginUpdate(table, false);
            // Unlike Post and Patch, this collection gets no SetDocumentTableInfo call before
            // Update.
            _scheduler.Update(table, new RowCollection()  { row });

            return Updated(row);
        }

        
        [HttpDelete]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Delete([FromODataUri]string key, string relatedKey)
        {
            var table = GetTable(key);
            if (table != null)
            {
                var rowToRemove = table.Rows.FindByUid(relatedKey);
                if (rowToRemove != null)
                {
                    // A missing table or row leaves the scheduler untouched and still answers 204.
                    _scheduler.BeginUpdate(table, false);
                    _scheduler.Remove(table, new RowCollection() { rowToRemove });
                }
            }
            return StatusCode(HttpStatusCode.NoContent);
        }

        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult EndUpdate([FromODataUri]string key)
        {
            // GetTable with its default creates the stored table if only its description exists,
            // so this key resolves to the same instance as the writes.
            var table = GetTable(key);
            if (table != null)
            {
                _scheduler.EndUpdate(table, false);
            }
            return StatusCode(HttpStatusCode.NoContent);

        }

        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult BeginUpdate([FromODataUri]string key)
        {
            var table = GetTable(key);
            if (table != null)
            {
                _scheduler.BeginUpdate(table, false);
            }
            return StatusCode(HttpStatusCode.NoContent);
        }

        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult EndOverwrite([FromODataUri]string key)
        {
            var table = GetTable(key);
            if (table != null)
            {
                _scheduler.EndUpdate(table, true);
            }
            return StatusCode(HttpStatusCode.NoContent);
        }

        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult BeginOverwrite([FromODataUri]string key)
        {
            var table = GetTable(key);
            if (table != null)
            {
                // Only the true flag differs from BeginUpdate; EndOverwrite passes true to close
                // it.
                _scheduler.BeginUpdate(table, true);
            }

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Returns the stored table for name, matched by Uni. When none is stored and
        /// createIfNotExist is true, a description found by Uni causes a new empty DocumentTable to
        /// be created and registered. If neither exists, or creation is off, null is returned.
        /// </summary>
        internal static DocumentTable GetTable(string name, bool createIfNotExist = true)
        {
            var table = TableStorage.GetTableByUni(name);
            if (table == null)
            {
                var tableInfo = GetTableInfo(name);
                if (tableInfo != null && createIfNotExist)
                {
                    table = new DocumentTable();
                    // The new table takes the description's Name, not the key passed in, so a
                    // table looked up by Uni is stored under its real name.
                    table.Name = tableInfo.Name;
                    TableStorage.SetTable(table);
                }
            }
            return table;
        }

        internal static DocumentTableInfo GetTableInfo(string name)
        {
            return Warehouse.Environment.Current.Tables.FindByUni(name);
        }
    }
}
