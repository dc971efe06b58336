/*
 * Exposes the products of ProductsBook.Current as the OData set Products. Reads query
 * ProductsBook.Current.Products directly. Post, PostList and Put wrap the products in a
 * ProductCollection and call BeginUpdate(…, false) and then Update on one static
 * ObjectSaveScheduler keyed by typeof(ProductsBook); Delete calls Remove. The
 * BeginUpdate/EndUpdate and BeginOverwrite/EndOverwrite actions let a client bracket a series of
 * writes; the Overwrite pair differs only by passing true.
 */
using Alnotor.MobileSMARTS.API.App;
using Alnotor.MobileSMARTS.API.V1.Saver;
using Alnotor.MobileSMARTS.API.V1.Saver.Providers;
using Alnotor.MobileSMARTS.API.V1.Serializer;
using Alnotor.Pipeline;
using Alnotor.Warehouse;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Management;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using System.Net;
using Alnotor.Mobile;
using System.Web.Http.Controllers;
using System.Web.Http.Description;
using Swashbuckle.Swagger.Annotations;

namespace Alnotor.MobileSMARTS.API.V1.Controllers
{
    [ODataRoutePrefix("Products")]
    public class ProductsV1Controller : ODataController
    {
        /// <summary>
        /// Static because Web API creates a controller per request, so every request shares this
        /// one scheduler. All product writes use the single key typeof(ProductsBook).
        /// </summary>
        private static ObjectSaveScheduler<Type, ProductCollection> _scheduler
            = new ObjectSaveScheduler<Type, ProductCollection>(new ProductsSchedullerSaverProvider());
        
        [EnableQuery]
        public IQueryable<Product> Get()
        {
            return ProductsBook.Current.Products.AsQueryable();
        }
           
        [EnableQuery]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(Product))]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Get([FromODataUri]string key)
        {
            var product = ProductsBook.Current.Products.FindById(key);
            if (product == null)
            {
                return NotFound(); 
            }

            return Ok(product);
        }
           
        [HttpPost]
        [SwaggerResponse(HttpStatusCode.Created, Type = typeof(Product))]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Post(Product entity)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Existence is checked before the product is scheduled. It only chooses the reply:
            // Updated (204) for a known Id, Created (201) otherwise.
            bool exists = ProductsBook.Current.Products.FindById(entity.Id) != null;

            var entityCollection = new ProductCollection();
            entityCollection.Add(entity);
            
            // Each write calls BeginUpdate itself, so a lone Post without a prior BeginUpdate
            // action still reaches the scheduler. EndUpdate is called only from the EndUpdate and
            // EndOverwrite actions.
            _scheduler.BeginUpdate(typeof(ProductsBook), false);            
            _scheduler.Update(typeof(ProductsBook), entityCollection);

            if (exists)
            {
                return Updated(entity);
            }
            else
            {
                return Created(entity);
            }
        }
                      
        /// <summary>
        /// The whole list goes to the scheduler as one collection and the reply is 200 with no
        /// body.
        /// </summary>
        public IHttpActionResult PostList(IEnumerable<Product> value)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var entityCollection = new ProductCollection();
            foreach (var item in value)
            {
                entityCollection.Add(item);
            }

            _scheduler.BeginUpdate(typeof(ProductsBook), false);
            _scheduler.Update(typeof(ProductsBook), entityCollection);

            return Ok();
        }
       
        [HttpPut]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Put([FromODataUri] String key, Product update)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The key in the address wins over any Id in the body, so a PUT cannot move a product
            // to another Id.
            update.Id = key;
            bool exists = ProductsBook.Current.Products.FindById(key) != null;

            var entityCollection = new ProductCollection();
            entityCollection.Add(update);

            _scheduler.BeginUpdate(typeof(ProductsBook), false);
            _scheduler.Update(typeof(ProductsBook), entityCollection);

            if (exists)
            {
                return Updated(update);
            }
            else
            {
                return Created(update);
            }
        }      
        
        [HttpDelete]
        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult Delete([FromODataUri] String key)
        {
            // An unknown key still answers 204, so repeating a delete gives the same reply.
            var product = ProductsBook.Current.Products.FindById(key);
            if (product != null)
            {
                _scheduler.Remove(typeof(ProductsBook), new ProductCollection { product });
            }
            return StatusCode(HttpStatusCode.NoContent);
        }

        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult EndUpdate()
        {
            // Passing false closes the bracket opened by BeginUpdate; EndOverwrite passes true for
            // the bracket opened by BeginOverwrite.
            _scheduler.EndUpdate(typeof(ProductsBook), false);
            return StatusCode(HttpStatusCode.NoContent);
        }

        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult BeginUpdate()
        {
            _scheduler.BeginUpdate(typeof(ProductsBook), false);
            return StatusCode(HttpStatusCode.NoContent);
        }

        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult EndOverwrite()
        {
            _scheduler.EndUpdate(typeof(ProductsBook), true);
            return StatusCode(HttpStatusCode.NoContent);
        }


        [SwaggerResponse(HttpStatusCode.NoContent)]
        [SwaggerResponseRemoveDefaults]
        public IHttpActionResult BeginOverwrite()
        {
            // Same call as BeginUpdate but with true, the only difference between the two actions.
            _scheduler.BeginUpdate(typeof(ProductsBook), true);
            return StatusCode(HttpStatusCode.NoContent);
        }
    }

}
