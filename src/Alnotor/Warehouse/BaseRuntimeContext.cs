namespace Alnotor.Warehouse
{
    /// <summary>
    /// Среда выполнения открытой базы: выгрузка товаров и таблиц порциями, плагины.
    /// </summary>
    public class BaseRuntimeContext
    {
        internal BaseRuntimeContext(string folder)
        {
            ProductBookManager = new ProductBookManager();
            TablesManager = new TablesManager();
            PluginManager = new PluginManager(folder);
        }

        /// <summary>Среда открытой базы (null, пока база не открыта).</summary>
        public static BaseRuntimeContext Current { get; internal set; }

        public ProductBookManager ProductBookManager { get; private set; }

        public TablesManager TablesManager { get; private set; }

        public PluginManager PluginManager { get; private set; }
    }
}
