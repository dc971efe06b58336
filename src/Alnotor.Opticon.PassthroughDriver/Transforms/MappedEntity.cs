namespace Alnotor.Opticon.PassthroughDriver.Transforms
{
    /// <summary>What a column of the driver's table holds.</summary>
    public enum MappedEntity
    {
        None,
        Barcode,
        ProductName,
        Quantity,
        Price
    }
}
