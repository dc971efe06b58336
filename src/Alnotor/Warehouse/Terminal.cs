/*
 * Wraps one Windows CE device reached through RAPI behind ITerminal. Connect picks the first
 * connected device and keeps it in a field. Every other instance member forwards to that device,
 * so each relies on an earlier successful Connect. Dispose releases the device. The static checks
 * open their own short-lived device manager and keep nothing.
 */
using System;
using System.Devices;
using System.IO;
using System.Linq;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Терминал Windows CE / Windows Mobile, подключённый через ActiveSync или Центр устройств Windows Mobile (RAPI).
    /// </summary>
    public class Terminal : ITerminal
    {
        private RemoteDevice device;

        /// <summary>
        /// Opens a device manager only for this query and disposes it straight after. Returns true
        /// when at least one device is connected.
        /// </summary>
        public static bool CanConnect()
        {
            using (var manager = new RemoteDeviceManager())
                return manager.Devices.FirstConnectedDevice != null;
        }

        /// <summary>
        /// Queries the device manager again on every read, because it only calls CanConnect.
        /// </summary>
        public static bool DevicePresent
        {
            get { return CanConnect(); }
        }

        public void Connect()
        {
            // Releases any device held from an earlier connection before taking a new one, so
            // calling Connect twice leaves no previous handle open.
            Dispose();
            // The manager is disposed once the device is taken; only the device object is kept.
            using (var manager = new RemoteDeviceManager())
                device = manager.Devices.FirstConnectedDevice;
            if (device == null)
                throw new IOException("Терминал не подключен.");
        }

        /// <summary>
        /// Код устройства, который клиент Mobile SMARTS записывает в реестр терминала; пустая строка, если его там нет.
        /// </summary>
        public string GetDeviceId()
        {
            // Returns an empty string when the key is absent, when the value is absent, or when
            // the value is not a string. The key is disposed after reading.
            using (var key = device.DeviceRegistryLocalMachine.OpenSubKey("SOFTWARE\\Apps\\Alnotor MobileSMARTS"))
                return key == null ? "" : key.GetValue("DeviceId", "") as string ?? "";
        }

        public object OpenRegistryLMSubKey(string subKey)
        {
            return device.DeviceRegistryLocalMachine.OpenSubKey(subKey);
        }

        public object GetRegistryKeyValue(object key, string name, string defaultValue)
        {
            // key must be the object returned by OpenRegistryLMSubKey; any other object fails this
            // cast.
            return ((RemoteDevice.DeviceRegistryKey)key).GetValue(name, defaultValue);
        }

        public ProcessInfo[] GetProcessInfo()
        {
            // Only the executable name is filled in for each process.
            return device.GetProcessNames().Select(name => new ProcessInfo { ExeFile = name }).ToArray();
        }

        public void RunProcess(string exePath, string args)
        {
            device.CreateProcess(exePath, args, ProcessCreationFlags.None, false, null);
        }

        public string[] EnumFiles(string folder, string mask)
        {
            return device.EnumFiles(folder, mask);
        }

        public string[] EnumDirectories(string folder, string mask)
        {
            return device.EnumDirectories(folder, mask);
        }

        public long GetDeviceFileSize(string fileName)
        {
            return device.GetDeviceFileSize(fileName);
        }

        public DateTime GetLastWriteTime(string fileName)
        {
            // The time returned is UTC.
            return device.GetLastWriteTimeUtc(fileName);
        }

        public void CopyFileFromDevice(string localFile, string remoteFile, bool overwrite)
        {
            device.CopyFileFromDevice(localFile, remoteFile, overwrite);
        }

        public void CopyFileToDevice(string localFile, string remoteFile, bool overwrite)
        {
            device.CopyFileToDevice(localFile, remoteFile, overwrite);
        }

        public bool DeviceFileExists(string path)
        {
            return device.DeviceFileExists(path);
        }

        public bool DeviceDirectoryExists(string path)
        {
            return device.DeviceDirectoryExists(path);
        }

        public void CreateDeviceDirectory(string path)
        {
            device.CreateDirectory(path);
        }

        public void DeleteDeviceFile(string path)
        {
            device.DeleteDeviceFile(path);
        }

        public void DeleteDeviceDirectory(string path, bool recursive)
        {
            device.DeleteDeviceDirectory(path, recursive);
        }

        public void Dispose()
        {
            // Setting the field to null makes a second call harmless, which Connect depends on.
            if (device != null)
            {
                device.Dispose();
                device = null;
            }
        }
    }
}
