using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alnotor.Collections;
using Alnotor.Infrastructure;
using Alnotor.Warehouse.History;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Документы открытой базы: файлы *.xml с корнем Document в папке базы (новый документ - файл "Id.xml"),
    /// в памяти - коллекция Documents.
    /// </summary>
    public class DocumentStorage
    {
        private static DocumentCollection documents = new DocumentCollection();

        /// <summary>Файл каждого загруженного или записанного документа по его Id.</summary>
        private readonly Dictionary<string, string> files = new Dictionary<string, string>();

        internal DocumentStorage(string folder)
        {
            var loaded = new DocumentCollection();
            foreach (string file in Directory.GetFiles(folder, "*.xml"))
            {
                if (Path.GetFileName(file).StartsWith("Alnotor.", StringComparison.OrdinalIgnoreCase) || StorageConnector.RootName(file) != "Document")
                    continue;
                try
                {
                    var document = (Document)AppsManager.Serializer.Deserialize(File.ReadAllText(file));
                    LinkTables(document);
                    loaded.Add(document);
                    if (document.Id != null)
                        files[document.Id] = Path.GetFileName(file);
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("Ошибка загрузки документа '{0}'", file), ex);
                }
            }
            documents = loaded;
        }

        /// <summary>Документы удалены (RaiseRemoveDocumentEvent).</summary>
        public static event EventHandler<DocumentsRemovedEventArgs> DocumentsRemoved;

        /// <summary>Документы открытой базы.</summary>
        public static DocumentCollection Documents
        {
            get { return documents; }
        }

        /// <summary>
        /// Проверка документов: документ без Id, строка плана или факта и строка таблицы без Uid получают новый Guid.
        /// </summary>
        public static void SimpleCheckDocuments(Document[] documents)
        {
            foreach (Document document in documents.Where(d => d != null))
            {
                if (string.IsNullOrEmpty(document.Id))
                    document.Id = Guid.NewGuid().ToString();
                foreach (DocumentItem item in document.DeclaredItems.Concat(document.CurrentItems).Where(i => i != null))
                {
                    if (string.IsNullOrEmpty(item.Uid))
                        item.Uid = Guid.NewGuid().ToString();
                }
                foreach (Row row in document.Tables.Where(t => t != null).SelectMany(t => t.Rows).Where(r => r != null))
                {
                    if (string.IsNullOrEmpty(row.Uid))
                        row.InternalSetUid(Guid.NewGuid().ToString());
                }
            }
        }

        /// <summary>
        /// Поля документов по их типу (DocumentTypeName): недостающие поля шапки и колонки строк добавляются со
        /// значением типа поля по умолчанию, таблицы документа получают описание из типа.
        /// </summary>
        public static void ProcessDocumentFields(Document[] documents)
        {
            foreach (Document document in documents.Where(d => d != null))
            {
                DocumentType type = Environment.Current == null ? null : Environment.Current.DocumentTypes.FindByName(document.DocumentTypeName);
                if (type == null)
                    continue;
                AddMissingFields(document, type.Fields);
                foreach (DocumentItem item in document.DeclaredItems.Concat(document.CurrentItems).Where(i => i != null))
                    AddMissingFields(item, type.Columns);
                LinkTables(document);
            }
        }

        /// <summary>
        /// Добавляет документы (документ с тем же Id заменяется) и записывает каждый в его файл.
        /// </summary>
        /// <param name="reserved">не используется</param>
        /// <param name="context">не используется</param>
        public void SetDocumentsInternal(Document[] documents, bool reserved, object context)
        {
            SimpleCheckDocuments(documents);
            foreach (Document document in documents.Where(d => d != null))
            {
                LinkTables(document);
                string xml = AppsManager.Serializer.Serialize(document);
                lock (Documents)
                {
                    Documents.AddOrReplace(document, d => d.Id == document.Id);
                    string file;
                    if (!files.TryGetValue(document.Id, out file))
                        files[document.Id] = file = StorageManager.FileNameOf(document.Id);
                    lock (StorageManager.WriteSync)
                        File.WriteAllText(StorageManager.PathOf(file), xml, new System.Text.UTF8Encoding(false));
                }
            }
        }

        /// <summary>Убирает документ (и документы с Id id) из базы и удаляет его файл.</summary>
        public void RemoveDocument(Document document, string id)
        {
            lock (Documents)
            {
                Documents.Remove(document);
                Documents.RemoveAll(d => d.Id == id);
                string file;
                if (id != null && files.TryGetValue(id, out file))
                {
                    files.Remove(id);
                    StorageManager.Delete(file);
                }
            }
        }

        /// <summary>Сообщает DocumentsRemoved, что документы ids удалены с адреса clientIp.</summary>
        public void RaiseRemoveDocumentEvent(string[] ids, string clientIp)
        {
            EventHandler<DocumentsRemovedEventArgs> removed = DocumentsRemoved;
            if (removed != null)
                removed(this, new DocumentsRemovedEventArgs(ids, clientIp));
        }

        private static void AddMissingFields(Alnotor.Data.Expandable target, FieldInfoCollection fields)
        {
            foreach (FieldInfo field in fields)
            {
                if (target.Fields.FindByFieldName(field.FieldName) == null)
                    target.Fields.Add(new Alnotor.Data.FieldValue { Name = field.FieldName, Value = field.FieldNativeType.IsValueType ? Activator.CreateInstance(field.FieldNativeType) : null });
            }
        }

        /// <summary>Таблицам документа - описания из его типа (или из таблиц конфигурации) и обратные ссылки строк.</summary>
        private static void LinkTables(Document document)
        {
            Environment environment = Environment.Current;
            DocumentType type = environment == null ? null : environment.DocumentTypes.FindByName(document.DocumentTypeName);
            foreach (DocumentTable table in document.Tables.Where(t => t != null))
            {
                DocumentTableInfo info = type == null ? null : type.Tables.FindByName(table.Name);
                if (info == null && environment != null)
                    info = environment.Tables.FindByName(table.Name);
                table.Attach(info ?? table.Info);
            }
        }
    }
}
