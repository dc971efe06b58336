using System.Collections.Generic;

namespace Alnotor.Warehouse.Plugins.APIExtender
{
    /// <summary>
    /// Группа объектов плагина в API: список, чтение, создание, замена и удаление объектов по коду.
    /// </summary>
    public interface IApiGroup
    {
        string Id { get; }

        IEnumerable<object> GetList();

        /// <summary>Имя свойства объекта, которое служит его кодом.</summary>
        string GetEntityIdFieldName();

        object Get(string id);

        /// <summary>Новый пустой объект группы (его заполняют присланными значениями).</summary>
        object CreateNewEntity();

        object Post(object entity);

        object Put(string id, object entity);

        void Delete(string id);
    }
}
