namespace Alnotor.Warehouse
{
    /// <summary>
    /// Метка сборки модели склада: по ней сериализатор находит все типы модели.
    /// </summary>
    public class WarehouseModelReference
    {
    }
}
