namespace Alnotor.Warehouse.Plugins
{
    /// <summary>
    /// Плагин базы: открытый неабстрактный класс из сборки папки Plugins базы, создаётся при открытии базы.
    /// </summary>
    public interface IPlugin
    {
    }
}
