// Stand-in for RemoteDeviceManager and RemoteDeviceCollection of the desktop RAPI library System.Devices
// (ActiveSync / Windows Mobile Device Center). The connected device is the local folder named by the
// environment variable RAPI_DEVICE_DIR; when it is unset or the folder is missing, no device is connected.
using System.IO;

namespace System.Devices
{
    /// <summary>Gives access to the devices connected to this computer.</summary>
    public class RemoteDeviceManager : IDisposable
    {
        private static readonly RemoteDeviceManager dflt = new RemoteDeviceManager();

        public RemoteDeviceManager()
        {
        }

        /// <summary>Shared instance; it holds nothing, so it keeps working after Dispose.</summary>
        public static RemoteDeviceManager Dflt
        {
            get { return dflt; }
        }

        public RemoteDeviceCollection Devices
        {
            get { return new RemoteDeviceCollection(); }
        }

        public void Dispose()
        {
        }
    }

    public class RemoteDeviceCollection
    {
        internal RemoteDeviceCollection()
        {
        }

        /// <summary>The connected device, or null; looked up again on every get.</summary>
        public RemoteDevice FirstConnectedDevice
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("RAPI_DEVICE_DIR");
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    return null;
                return new RemoteDevice(Path.GetFullPath(folder));
            }
        }
    }
}
