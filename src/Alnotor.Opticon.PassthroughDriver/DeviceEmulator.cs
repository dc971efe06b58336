using System;
using System.Collections.Generic;
using Alnotor.Opticon.PassthroughDriver.Interfaces;
using Alnotor.Warehouse;

namespace Alnotor.Opticon.PassthroughDriver
{
    /// <summary>
    /// Serves the driver's properties and methods while a terminal of the product is connected: properties the host
    /// wrote are kept, DeviceId is the connected terminal's code, other properties come from the native driver when it
    /// is loaded; each call sets ResultCode (0 - done, 1 - failed) and a function returns whether it was done.
    /// </summary>
    public class DeviceEmulator
    {
        public const string DeviceIdProperty = "DeviceId";
        public const string ResultCodeProperty = "ResultCode";
        public const string ResultDescriptionProperty = "ResultDescription";

        private static readonly DeviceEmulator _instance = new DeviceEmulator();
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private DeviceEmulator()
        {
        }

        public static DeviceEmulator Instance
        {
            get { return _instance; }
        }

        /// <summary>The native driver by name, for the properties the emulator does not hold (null - none).</summary>
        public IDirectDeviceAsseccor NativeDriver { get; set; }

        public void GetProperty(string name, ref object value)
        {
            if (string.Equals(name, DeviceIdProperty, StringComparison.OrdinalIgnoreCase))
            {
                value = new StorageConnector().GetConnectedDeviceId();
                return;
            }
            object stored;
            if (_properties.TryGetValue(name, out stored))
            {
                value = stored;
                return;
            }
            if (NativeDriver == null)
                return;
            try
            {
                value = NativeDriver.GetProp(name);
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("native property {0}: {1}", name, ex.Message));
            }
        }

        public void SetProperty(string name, ref object value)
        {
            _properties[name] = value;
        }

        public void CallProc(string name, ref Array parameters)
        {
            Done(0);
        }

        public void CallFunc(string name, ref Array parameters, ref object ret, int status)
        {
            Done(status);
            ret = status == 0;
        }

        private void Done(int status)
        {
            _properties[ResultCodeProperty] = status;
            if (status == 0)
                _properties[ResultDescriptionProperty] = "";
        }
    }
}
