using System;
using System.Diagnostics;

namespace Alnotor.Common
{
    /// <summary>
    /// Входящие правила брандмауэра Windows для серверов Mobile SMARTS, через "netsh advfirewall firewall":
    /// одно именованное правило на сервер и порт.
    /// </summary>
    public static class FirewallHelper
    {
        public static void AllowForMainServer(string port)
        {
            AddRule(MainServerRule(port), "TCP", port, null);
        }

        public static void AllowForDataServer(string port, string exePath)
        {
            AddRule(DataServerRule(port), "TCP", port, exePath);
        }

        public static void AllowForPrintServer(string port, string portUdp)
        {
            string name = PrintServerRule(port);
            AddRule(name, "TCP", port, null);
            Netsh(string.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow protocol=UDP localport={1} enable=yes", name, portUdp));
        }

        public static void RemoveForDataServer(string port)
        {
            DeleteRule(DataServerRule(port));
        }

        public static void RemoveForPrintServer(string port)
        {
            DeleteRule(PrintServerRule(port));
        }

        /// <summary>
        /// Есть ли входящее правило с этим именем для этого порта. "show rule" завершается с ненулевым кодом,
        /// если правил с таким именем нет; порт ищется в выводе как отдельное число (одно имя может быть у правил
        /// нескольких портов). Если netsh не запускается, бросает исключение.
        /// </summary>
        public static bool HasRule(string name, string port)
        {
            string output;
            if (RunNetsh(string.Format("advfirewall firewall show rule name=\"{0}\" dir=in", name), out output) != 0)
                return false;
            // Строка вида "LocalPort:   10501" (или список "80,10501"); название строки зависит от языка Windows.
            string pattern = @"^[^:\r\n]*:[ \t]*(\d+,)*" + System.Text.RegularExpressions.Regex.Escape(port.Trim()) + @"(,\d+)*[ \t]*\r?$";
            return System.Text.RegularExpressions.Regex.IsMatch(output, pattern, System.Text.RegularExpressions.RegexOptions.Multiline);
        }

        /// <summary>
        /// Добавляет разрешающее входящее TCP-правило с этим именем для порта, не трогая другие правила с тем же
        /// именем. Бросает исключение, если netsh не запустился или вернул ошибку.
        /// </summary>
        public static void AllowPort(string name, string port)
        {
            string output;
            if (RunNetsh(string.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow protocol=TCP localport={1} enable=yes", name, port), out output) != 0)
                throw new InvalidOperationException("netsh: " + output.Trim());
        }

        private static string MainServerRule(string port)
        {
            return "MobileSMARTS_Main_" + port;
        }

        private static string DataServerRule(string port)
        {
            return "MobileSMARTS_DataServer_" + port;
        }

        private static string PrintServerRule(string port)
        {
            return "MobileSMARTS_PrintServer_" + port;
        }

        // Правило с тем же именем сначала удаляется, чтобы повторный вызов не плодил копии.
        private static void AddRule(string name, string protocol, string port, string exePath)
        {
            DeleteRule(name);
            string program = string.IsNullOrEmpty(exePath) ? "" : string.Format(" program=\"{0}\"", exePath);
            Netsh(string.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow protocol={1} localport={2}{3} enable=yes", name, protocol, port, program));
        }

        private static void DeleteRule(string name)
        {
            Netsh(string.Format("advfirewall firewall delete rule name=\"{0}\"", name));
        }

        // Also runs the http.sys SSL binding commands of CertMainModule.
        internal static int RunNetsh(string arguments, out string output)
        {
            var info = new ProcessStartInfo("netsh", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(info))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static void Netsh(string arguments)
        {
            try
            {
                string output;
                RunNetsh(arguments, out output);
            }
            catch (Exception ex)
            {
                Log.Write("netsh " + arguments, ex);
            }
        }
    }
}
