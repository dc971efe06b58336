using System;
using System.Collections.Generic;
using Alnotor.Pipeline;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Выгрузка строк в таблицы открытой базы порциями: BeginUpload, Upload и Remove (сколько угодно раз), EndUpload.
    /// Строки собираются по таблицам (по имени) и в конце заменяют строки таблицы целиком (overwrite) или сливаются
    /// с ними по Uid.
    /// </summary>
    public class TablesManager
    {
        private readonly Dictionary<string, UploadSession<Row>> sessions = new Dictionary<string, UploadSession<Row>>();

        internal TablesManager()
        {
        }

        /// <summary>Начинает выгрузку в таблицу; если она уже начата, собранное сохраняется, а overwrite добавляется к ней.</summary>
        /// <param name="option1">не используется</param>
        /// <param name="option2">не используется</param>
        public void BeginUpload(string table, bool overwrite, bool option1, bool option2)
        {
            lock (sessions)
            {
                UploadSession<Row> session;
                if (sessions.TryGetValue(table, out session))
                    session.Overwrite |= overwrite;
                else
                    sessions[table] = new UploadSession<Row>(r => r.Uid, overwrite);
            }
        }

        /// <summary>
        /// Добавляет строки в выгрузку (строка без Uid получает новый Guid); без начатой выгрузки строки сразу сливаются
        /// с таблицей и она сохраняется.
        /// </summary>
        public void Upload(string table, RowCollection rows)
        {
            foreach (Row row in rows)
            {
                if (string.IsNullOrEmpty(row.Uid))
                    row.InternalSetUid(Guid.NewGuid().ToString());
            }
            if (!Collect(table, session => rows.ForEach(session.Add)))
            {
                BeginUpload(table, false, false, false);
                Upload(table, rows);
                EndUpload(table, false, true);
            }
        }

        /// <summary>Удаляет строки с кодами uids; без начатой выгрузки - сразу, с сохранением таблицы.</summary>
        public void Remove(string table, string[] uids)
        {
            if (!Collect(table, session => Array.ForEach(uids, session.Remove)))
            {
                BeginUpload(table, false, false, false);
                Remove(table, uids);
                EndUpload(table, false, true);
            }
        }

        /// <summary>
        /// Заканчивает выгрузку: собранные строки заменяют строки таблицы (overwrite при начале или здесь) или
        /// сливаются с ними по Uid; таблицы нет - она создаётся; при persist таблица сохраняется. Без начатой
        /// выгрузки ничего не делает.
        /// </summary>
        public void EndUpload(string table, bool overwrite, bool persist)
        {
            UploadSession<Row> session;
            lock (sessions)
            {
                if (!sessions.TryGetValue(table, out session))
                    return;
                sessions.Remove(table);
            }
            session.Overwrite |= overwrite;
            DocumentTable documentTable = TableStorage.FindByName(table) ?? new DocumentTable { Name = table };
            lock (documentTable)
            {
                session.ApplyTo(documentTable.Rows);
                if (persist)
                    TableStorage.SetTable(documentTable);
                else
                    TableStorage.Put(documentTable);
            }
        }

        private bool Collect(string table, Action<UploadSession<Row>> collect)
        {
            lock (sessions)
            {
                UploadSession<Row> session;
                if (!sessions.TryGetValue(table, out session))
                    return false;
                collect(session);
                return true;
            }
        }
    }
}
