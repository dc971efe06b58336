using System.Collections.Generic;
using Alnotor.Pipeline;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Выгрузка товаров в справочник открытой базы порциями: BeginUpload, Upload (сколько угодно раз), EndUpload.
    /// Товары собираются и в конце заменяют справочник целиком (overwrite) или сливаются с ним по Id.
    /// Выгрузки различаются именем (справочник один, API выгружает под именем "").
    /// </summary>
    public class ProductBookManager
    {
        private readonly Dictionary<string, UploadSession<Product>> sessions = new Dictionary<string, UploadSession<Product>>();

        internal ProductBookManager()
        {
        }

        /// <summary>Начинает выгрузку; если она уже начата, собранное сохраняется, а overwrite добавляется к ней.</summary>
        /// <param name="option1">не используется</param>
        /// <param name="option2">не используется</param>
        public void BeginUpload(string name, bool overwrite, bool option1, bool option2)
        {
            lock (sessions)
            {
                UploadSession<Product> session;
                if (sessions.TryGetValue(name ?? "", out session))
                    session.Overwrite |= overwrite;
                else
                    sessions[name ?? ""] = new UploadSession<Product>(p => p.Id, overwrite);
            }
        }

        /// <summary>Добавляет товары в выгрузку; без начатой выгрузки товары сразу сливаются со справочником и он сохраняется.</summary>
        public void Upload(string name, ProductCollection products)
        {
            bool started;
            lock (sessions)
            {
                UploadSession<Product> session;
                started = sessions.TryGetValue(name ?? "", out session);
                if (started)
                {
                    foreach (Product product in products)
                        session.Add(product);
                }
            }
            if (!started)
            {
                BeginUpload(name, false, false, false);
                Upload(name, products);
                EndUpload(name, false, true);
            }
        }

        /// <summary>Убирает товар из начатых выгрузок, чтобы их окончание не вернуло удалённый товар.</summary>
        internal void Forget(string productId)
        {
            lock (sessions)
            {
                foreach (UploadSession<Product> session in sessions.Values)
                    session.Remove(productId);
            }
        }

        /// <summary>
        /// Заканчивает выгрузку: собранные товары заменяют справочник (overwrite при начале или здесь) или сливаются
        /// с ним по Id; при persist справочник сохраняется. Без начатой выгрузки ничего не делает.
        /// </summary>
        public void EndUpload(string name, bool overwrite, bool persist)
        {
            UploadSession<Product> session;
            lock (sessions)
            {
                if (!sessions.TryGetValue(name ?? "", out session))
                    return;
                sessions.Remove(name ?? "");
            }
            session.Overwrite |= overwrite;
            ProductsBook book = ProductsBook.Current;
            lock (book)
                session.ApplyTo(book.Products);
            if (persist)
                ProductsBook.Persist();
        }
    }
}
