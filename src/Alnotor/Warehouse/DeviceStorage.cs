using Alnotor.Data;
using Alnotor.Mobile;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Устройства (терминалы), зарегистрированные в открытой базе: файл Alnotor.Warehouse.Devices.xml.
    /// </summary>
    public static class DeviceStorage
    {
        internal const string DevicesFileName = "Alnotor.Warehouse.Devices.xml";

        private static DeviceInfoCollection devices = new DeviceInfoCollection();

        public static DeviceInfoCollection Devices
        {
            get { return devices; }
        }

        /// <summary>Записывает устройства открытой базы в их файл.</summary>
        public static void Persist()
        {
            DeviceInfoCollection current = devices;
            lock (current)
                StorageManager.Save(current, DevicesFileName);
        }

        internal static void Load()
        {
            devices = StorageManager.Load<DeviceInfoCollection>(DevicesFileName) ?? new DeviceInfoCollection();
        }
    }

    /// <summary>
    /// Устройство (терминал): код устройства, его дополнительные поля и документ, с которым оно работает.
    /// </summary>
    public class DeviceInfo : Expandable
    {
        public string DeviceId { get; set; }

        public Document Document { get; set; }
    }
}
