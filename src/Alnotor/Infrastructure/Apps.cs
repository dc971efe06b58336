/*
 * Holds one shared AppEdition object per edition, each wrapping only its string Id. AppType
 * separately lists the edition kinds; nothing here links an AppType to an AppEdition.
 */
namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Редакции приложения Mobile SMARTS и их идентификаторы (AppId базы).
    /// </summary>
    public static class Apps
    {
        /// <summary>
        /// Static readonly fields, so each edition is one object for the whole process.
        /// </summary>
        public static readonly AppEdition Express = new AppEdition("Express");
        public static readonly AppEdition ExpressMini = new AppEdition("ExpressMini");
        public static readonly AppEdition ExpressBase = new AppEdition("ExpressBase");
        public static readonly AppEdition ExpressAdv = new AppEdition("ExpressAdv");
        public static readonly AppEdition Retail = new AppEdition("Retail");
        public static readonly AppEdition RetailMini = new AppEdition("RetailMini");
        public static readonly AppEdition RetailBase = new AppEdition("RetailBase");
        public static readonly AppEdition RetailFull = new AppEdition("RetailFull");
        public static readonly AppEdition RetailAdv = new AppEdition("RetailAdv");
    }

    public class AppEdition
    {
        public AppEdition(string id)
        {
            Id = id;
        }

        /// <summary>
        /// Set only by the constructor, so an edition's Id never changes.
        /// </summary>
        public string Id { get; private set; }
    }

    /// <summary>Вид редакции (ключ -App установщика клиента).</summary>
    public enum AppType
    {
        Mini,
        Base,
        Full,
        Adv
    }
}
