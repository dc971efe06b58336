/*
 * Adapts documents to the save scheduler. A document's Id keys its entry, and item changes are
 * merged into it at once. The document is flagged as updating while scheduled, and the scheduler
 * saves it through document storage after 10 s without further changes.
 */
using Alnotor.Warehouse;
using System;
using System.Linq;

namespace Alnotor.MobileSMARTS.API.V1.Saver.Providers
{
    class DocumentSaverSchedulerProvider : IObjectSaverSchedulerProvider<Document, DocumentItemCollection>
    {
        public void BeginUpdate(Document obj, bool overwrite)
        {
            obj.SetUpdatingState(true);
        }

        /// <summary>
        /// A failed save is logged and swallowed, so one bad document does not stop a scheduler
        /// pass.
        /// </summary>
        public void Commit(Document obj)
        {
            try
            {
                StorageManager.Instance.DocumentStorage.SetDocumentsInternal(new[] { obj }, false, null);
            }
            catch (Exception exc)
            {
                Log.Write("DocumentSaveScheduler fail to save Doc -" + obj?.Id, exc);
            }

        }

        public void EndUpdate(Document obj, bool overwrite)
        {
            obj.SetUpdatingState(false);
        }

        public string GetId(Document obj)
        {
            if (obj == null)
                return "";
            return obj.Id;
        }

        public int GetTimeOut()
        {
            return 10000;
        }

        public void Remove(Document obj, DocumentItemCollection collection)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Merges by Uid: an item whose Uid is already declared replaces the old one, so resending
        /// an item does not duplicate it. The document is then checked and its fields processed.
        /// </summary>
        public void Update(Document obj, DocumentItemCollection collection)
        {
            foreach (DocumentItem item in collection)
            {
                var last = obj.DeclaredItems.FirstOrDefault(x => x.Uid == item.Uid);
                if (last == null)
                {
                    obj.DeclaredItems.Add(item);
                }
                else
                {
                    obj.DeleteItem(last);
                    obj.DeclaredItems.Add(item);
                }
            }
            DocumentStorage.SimpleCheckDocuments(new[] { obj });
            DocumentStorage.ProcessDocumentFields(new[] { obj });

        }
    }
}
