using System;
using Alnotor.Warehouse;

namespace Alnotor.Opticon.PassthroughDriver
{
    /// <summary>
    /// Whether a terminal of the product is connected (Windows Mobile through ActiveSync or Android with the client);
    /// checked once, on the first call that needs it. While one is, the host's calls are served by the emulator.
    /// </summary>
    public class DevicesManager
    {
        public readonly Lazy<bool> gotMobileSmartsDevice;

        public DevicesManager(RequestBrocker owner)
        {
            gotMobileSmartsDevice = new Lazy<bool>(() =>
            {
                bool found = ProductTerminalConnected();
                Log.Write(found ? "Mobile SMARTS terminal connected: emulation mode" : "no Mobile SMARTS terminal: transparent mode");
                if (found)
                    DeviceEmulator.Instance.NativeDriver = owner;
                return found;
            });
        }

        /// <summary>A Windows Mobile terminal (ActiveSync) or an Android device with the client is connected now.</summary>
        public static bool ProductTerminalConnected()
        {
            return Terminal.CanConnect() || AndroidDevice.DeviceWithMobileSMARTSConnected();
        }
    }
}
