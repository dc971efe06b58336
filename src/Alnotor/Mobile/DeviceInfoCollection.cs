using System.Collections.Generic;
using System.Linq;
using Alnotor.Warehouse;

namespace Alnotor.Mobile
{
    /// <summary>
    /// Устройства (терминалы) базы.
    /// </summary>
    public class DeviceInfoCollection : List<DeviceInfo>
    {
        public DeviceInfo FindByDeviceId(string deviceId)
        {
            return this.FirstOrDefault(d => d.DeviceId == deviceId);
        }
    }
}
