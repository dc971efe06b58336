using System.Collections.Generic;

namespace Alnotor.DataCollection.DataAccess
{
    /// <summary>
    /// Общие настройки сериализации: пространства имён, в которых ищется тип по имени корневого элемента XML.
    /// </summary>
    public static class SerializationContext
    {
        public static readonly List<string> TryOutNamespaces = new List<string>();
    }
}
