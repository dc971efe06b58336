using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Alnotor
{
    /// <summary>
    /// Журнал программ: дописывает строки с отметкой времени в файл журнала (и во второй файл, если он задан).
    /// </summary>
    public static class Log
    {
        public enum LogType
        {
            Warning,
            Error,
            Info
        }

        private static readonly object sync = new object();
        private static string logFilePath;
        private static bool detailed;
        private static string levels = "All";
        private static Encoding fileEncoding = Encoding.UTF8;

        public static bool IsInitialized
        {
            get { return logFilePath != null; }
        }

        public static string SecondFilePath { get; set; }

        /// <param name="selectedLevels">"All" или перечень типов записей через запятую (Warning,Error,Info)</param>
        /// <param name="clearLog">начать файл журнала заново</param>
        public static void Initialize(string logFile, bool showDetailedLog = false, string selectedLevels = "All", bool clearLog = false, Encoding encoding = null)
        {
            lock (sync)
            {
                string folder = Path.GetDirectoryName(logFile);
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                if (clearLog && File.Exists(logFile))
                    File.Delete(logFile);
                logFilePath = logFile;
                detailed = showDetailedLog;
                levels = string.IsNullOrEmpty(selectedLevels) ? "All" : selectedLevels;
                fileEncoding = encoding ?? Encoding.UTF8;
            }
        }

        public static void Write(string message)
        {
            Write(message, LogType.Info);
        }

        public static void Write(Exception ex)
        {
            Write(null, ex, LogType.Error);
        }

        public static void Write(string message, Exception ex)
        {
            Write(message, ex, LogType.Error);
        }

        public static void Write(string message, Exception ex, LogType type)
        {
            string text = ex == null ? null : (detailed ? ex.ToString() : ex.GetType().FullName + ": " + ex.Message);
            Write(string.IsNullOrEmpty(message) ? text : (text == null ? message : message + Environment.NewLine + text), type);
        }

        public static void Write(string message, LogType type)
        {
            if (levels != "All" && !levels.Split(',', ';').Any(l => l.Trim().Equals(type.ToString(), StringComparison.OrdinalIgnoreCase)))
                return;
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, type, message, Environment.NewLine);
            lock (sync)
            {
                foreach (string file in new[] { logFilePath, SecondFilePath })
                {
                    if (file == null)
                        continue;
                    try
                    {
                        File.AppendAllText(file, line, fileEncoding);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }
    }
}
