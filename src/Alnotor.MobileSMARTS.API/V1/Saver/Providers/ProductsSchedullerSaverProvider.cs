/*
 * Treats the whole product catalog as one scheduled entity. The constant id makes every change
 * share one upload session, opened in BeginUpdate and closed in EndUpdate, so Commit has nothing
 * to do.
 */
using Alnotor.Warehouse;
using System;

namespace Alnotor.MobileSMARTS.API.V1.Saver.Providers
{
    class ProductsSchedullerSaverProvider : IObjectSaverSchedulerProvider<Type, ProductCollection>
    {
        public void BeginUpdate(Type obj, bool overwrite)
        {
            BaseRuntimeContext.Current.ProductBookManager.BeginUpload("", overwrite, true, true);
        }

        public void Commit(Type obj)
        {
        }

        public void EndUpdate(Type obj, bool overwrite)
        {
            BaseRuntimeContext.Current.ProductBookManager.EndUpload("", overwrite, true);
        }

        public void Update(Type obj, ProductCollection collection)
        {
            BaseRuntimeContext.Current.ProductBookManager.Upload("", collection);
        }

        public string GetId(Type obj)
        {
            return "ProductBook";
        }

        public int GetTimeOut()
        {
            return 10000;
        }

        /// <summary>
        /// Unlike Update, removal is persisted at once rather than left to the scheduler. A null or
        /// empty collection does nothing.
        /// </summary>
        public void Remove(Type obj, ProductCollection collection)
        {
            if (collection == null || collection.Count == 0)
                return;

            foreach (Product product in collection)
                ProductsBook.RemoveProductWithoutSaving(ProductsBook.Current.Products.FindById(product.Id));

            ProductsBook.Persist();
        }
    }
}
