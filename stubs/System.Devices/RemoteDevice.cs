// Stand-in for RemoteDevice of the desktop RAPI library System.Devices: a Windows CE device reached through
// ActiveSync. Here the device is a local folder; device paths (\Application\x.exe, separators \ or /) map
// into it. The running processes are listed in <folder>/.processes and DLL calls logged in <folder>/.invocations.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Devices
{
    public partial class RemoteDevice : IDisposable
    {
        private const string ProcessesFile = ".processes";
        private const string InvocationsFile = ".invocations";
        private const string RegistryFile = ".registry";

        private readonly string folder;

        internal RemoteDevice(string folder)
        {
            this.folder = folder;
        }

        /// <summary>The local folder behind the device.</summary>
        public string DeviceFolder
        {
            get { return folder; }
        }

        public bool DeviceFileExists(string devicePath)
        {
            string path = Map(devicePath);
            return File.Exists(path) || Directory.Exists(path);
        }

        public bool DeviceDirectoryExists(string devicePath)
        {
            return Directory.Exists(Map(devicePath));
        }

        public string[] EnumFiles(string deviceFolder, string mask)
        {
            return Enumerate(deviceFolder, mask, false);
        }

        public string[] EnumDirectories(string deviceFolder, string mask)
        {
            return Enumerate(deviceFolder, mask, true);
        }

        public long GetDeviceFileSize(string devicePath)
        {
            string path = Map(devicePath);
            if (!File.Exists(path))
                throw new FileNotFoundException("File not found on the device: " + devicePath, devicePath);
            return new FileInfo(path).Length;
        }

        public DateTime GetLastWriteTimeUtc(string devicePath)
        {
            string path = Map(devicePath);
            if (File.Exists(path))
                return File.GetLastWriteTimeUtc(path);
            if (Directory.Exists(path))
                return Directory.GetLastWriteTimeUtc(path);
            throw new FileNotFoundException("File not found on the device: " + devicePath, devicePath);
        }

        public void CopyFileToDevice(string localFile, string devicePath, bool overwrite)
        {
            if (!File.Exists(localFile))
                throw new FileNotFoundException("Local file not found: " + localFile, localFile);
            File.Copy(localFile, Map(devicePath), overwrite);
        }

        public void CopyFileFromDevice(string localFile, string devicePath, bool overwrite)
        {
            string path = Map(devicePath);
            if (!File.Exists(path))
                throw new FileNotFoundException("File not found on the device: " + devicePath, devicePath);
            File.Copy(path, localFile, overwrite);
        }

        public void CopyFile(string deviceFrom, string deviceTo, bool overwrite)
        {
            string from = Map(deviceFrom);
            if (!File.Exists(from))
                throw new FileNotFoundException("File not found on the device: " + deviceFrom, deviceFrom);
            File.Copy(from, Map(deviceTo), overwrite);
        }

        public void CreateDirectory(string devicePath)
        {
            Directory.CreateDirectory(Map(devicePath));
        }

        public void DeleteDeviceFile(string devicePath)
        {
            string path = Map(devicePath);
            if (!File.Exists(path))
                throw new FileNotFoundException("File not found on the device: " + devicePath, devicePath);
            File.Delete(path);
        }

        public void DeleteDeviceDirectory(string devicePath, bool recursive)
        {
            Directory.Delete(Map(devicePath), recursive);
        }

        /// <summary>Starts a program on the device: it is added to the device's list of running processes.</summary>
        public void CreateProcess(string applicationName, string commandLine, ProcessCreationFlags flags, bool waitForExit, string currentDirectory)
        {
            string path = Map(applicationName);
            if (!File.Exists(path))
                throw new FileNotFoundException("Program not found on the device: " + applicationName, applicationName);
            // The RAPI class starts the program on the device. Here nothing runs: commandLine,
            // flags, waitForExit and currentDirectory are ignored, and only the exe file name is
            // appended to the process list, so GetProcessNames reports it until Invoke of ITReboot
            // empties the list.
            File.AppendAllText(Path.Combine(folder, ProcessesFile), Path.GetFileName(path) + "\n");
        }

        /// <summary>Exe file names of the processes running on the device.</summary>
        public string[] GetProcessNames()
        {
            string file = Path.Combine(folder, ProcessesFile);
            if (!File.Exists(file))
                return new string[0];
            return File.ReadAllLines(file).Where(line => line.Trim().Length > 0).Select(line => line.Trim()).ToArray();
        }

        /// <summary>Runs a function of a DLL on the device; the call is logged and "ITReboot" restarts the device.</summary>
        public object Invoke(string dllPath, string functionName)
        {
            if (!File.Exists(Map(dllPath)))
                throw new FileNotFoundException("DLL not found on the device: " + dllPath, dllPath);
            File.AppendAllText(Path.Combine(folder, InvocationsFile), dllPath + "|" + functionName + "\n");
            if (functionName == "ITReboot")
                File.WriteAllText(Path.Combine(folder, ProcessesFile), "");
            return null;
        }

        public DeviceRegistryKey DeviceRegistryClassesRoot
        {
            get { return new DeviceRegistryKey(this, "HKEY_CLASSES_ROOT"); }
        }

        public DeviceRegistryKey DeviceRegistryCurrentUser
        {
            get { return new DeviceRegistryKey(this, "HKEY_CURRENT_USER"); }
        }

        public DeviceRegistryKey DeviceRegistryLocalMachine
        {
            get { return new DeviceRegistryKey(this, "HKEY_LOCAL_MACHINE"); }
        }

        public DeviceRegistryKey DeviceRegistryUsers
        {
            get { return new DeviceRegistryKey(this, "HKEY_USERS"); }
        }

        public void Dispose()
        {
        }

        /// <summary>Maps a device path (separators \ or /) to the local path inside the device folder.</summary>
        private string Map(string devicePath)
        {
            if (devicePath == null)
                throw new ArgumentNullException("devicePath");
            string relative = devicePath.Replace('\\', '/').TrimStart('/');
            if (relative.Split('/').Any(part => part == ".."))
                throw new IOException("Device path leaves the device: " + devicePath);
            return relative.Length == 0 ? folder : Path.Combine(folder, relative);
        }

        private string[] Enumerate(string deviceFolder, string mask, bool directories)
        {
            string path = Map(deviceFolder);
            if (!Directory.Exists(path))
                return new string[0];
            if (string.IsNullOrEmpty(mask) || mask == "*.*")
                mask = "*";
            var pattern = new Regex("^" + Regex.Escape(mask)
                .Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            bool isRoot = path == folder;
            var result = new List<string>();
            IEnumerable<string> entries = directories ? Directory.GetDirectories(path) : Directory.GetFiles(path);
            foreach (string entry in entries.OrderBy(e => e, StringComparer.OrdinalIgnoreCase))
            {
                string name = Path.GetFileName(entry);
                if (isRoot && !directories && (name == ProcessesFile || name == InvocationsFile || name == RegistryFile))
                    continue;
                if (pattern.IsMatch(name))
                    result.Add(Path.Combine(deviceFolder, name));
            }
            return result.ToArray();
        }
    }
}
