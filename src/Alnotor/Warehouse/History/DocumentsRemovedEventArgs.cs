using System;

namespace Alnotor.Warehouse.History
{
    /// <summary>
    /// Удаление документов: их коды и адрес клиента, который их удалил.
    /// </summary>
    public class DocumentsRemovedEventArgs : EventArgs
    {
        public DocumentsRemovedEventArgs(string[] ids, string clientIp)
        {
            Ids = ids;
            ClientIp = clientIp;
        }

        public string[] Ids { get; private set; }

        public string ClientIp { get; private set; }
    }
}
