using System.Collections.Generic;

namespace Alnotor.Warehouse.Plugins.APIExtender
{
    /// <summary>
    /// Плагин, добавляющий в API сервера группы объектов.
    /// </summary>
    public interface IApiExtenderPlugin : IPlugin
    {
        IEnumerable<IApiGroup> ApiGroup { get; }
    }
}
