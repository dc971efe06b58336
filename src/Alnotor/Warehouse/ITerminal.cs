using System;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Подключённый терминал сбора данных: его код и файловая система.
    /// </summary>
    public interface ITerminal : IDisposable
    {
        string GetDeviceId();

        void Connect();

        string[] EnumFiles(string folder, string mask);

        string[] EnumDirectories(string folder, string mask);

        long GetDeviceFileSize(string fileName);

        /// <summary>Время последней записи файла на терминале, UTC.</summary>
        DateTime GetLastWriteTime(string fileName);

        void CopyFileFromDevice(string localFile, string remoteFile, bool overwrite);

        void CopyFileToDevice(string localFile, string remoteFile, bool overwrite);

        /// <summary>Существует ли на терминале файл или папка.</summary>
        bool DeviceFileExists(string path);

        bool DeviceDirectoryExists(string path);

        void CreateDeviceDirectory(string path);

        void DeleteDeviceFile(string path);

        void DeleteDeviceDirectory(string path, bool recursive);
    }

    public class ProcessInfo
    {
        public string ExeFile { get; set; }
    }
}
