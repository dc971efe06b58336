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

        private static void Netsh(string arguments)
        {
            var info = new ProcessStartInfo("netsh", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            try
            {
                using (var process = Process.Start(info))
                {
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                Log.Write("netsh " + arguments, ex);
            }
        }
    }
}
