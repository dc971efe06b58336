/*
 * Lets the scheduler batch table row changes. Each table, keyed by its name, gets its own upload
 * session in the tables manager. Rows are uploaded or removed by Uid as changes arrive, and
 * EndUpdate closes the session, so Commit is empty.
 */
using Alnotor.Warehouse;
using System.Collections.Generic;
using System.Linq;

namespace Alnotor.MobileSMARTS.API.V1.Saver.Providers
{
    class TableSaverSchedulerProvider : IObjectSaverSchedulerProvider<DocumentTable, RowCollection>
    {
        public void BeginUpdate(DocumentTable obj, bool overwrite)
        {
            BaseRuntimeContext.Current.TablesManager.BeginUpload(obj.Name, overwrite, true, true);
        }

        public void Commit(DocumentTable obj)
        {

        }

        public void EndUpdate(DocumentTable obj, bool overwrite)
        {
            BaseRuntimeContext.Current.TablesManager.EndUpload(obj.Name, overwrite, true);
        }

        public void Update(DocumentTable obj, RowCollection collection)
        {
            BaseRuntimeContext.Current.TablesManager.Upload(obj.Name, collection);
        }

        /// <summary>
        /// Tables match by Name, so two table objects with one name share an entry.
        /// </summary>
        public string GetId(DocumentTable obj)
        {
            if (obj == null)
                return "";
            return obj.Name;
        }

        public int GetTimeOut()
        {
            return 10000;
        }

        public void Remove(DocumentTable obj, RowCollection collection)
        {
            BaseRuntimeContext.Current.TablesManager.Remove(obj.Name, collection.Select(x => x.Uid).ToArray());
        }
    }
}
