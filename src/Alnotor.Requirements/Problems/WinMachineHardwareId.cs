using System;
using System.IO;
using System.Management;

namespace Alnotor.Requirements.Problems
{
    /// <summary>
    /// Machine identifier: the UUID of Win32_ComputerSystemProduct read through WMI.
    /// Off Windows, where WMI does not exist, /etc/machine-id is used when present.
    /// </summary>
    public static class WinMachineHardwareId
    {
        private const string MachineIdFile = "/etc/machine-id";

        public static string Value()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    foreach (ManagementBaseObject item in searcher.Get())
                    {
                        var uuid = item["UUID"] as string;
                        if (!string.IsNullOrEmpty(uuid))
                            return uuid.Trim();
                    }
                }
                throw new InvalidOperationException("WMI не вернул идентификатор компьютера.");
            }
            catch (Exception) when (Environment.OSVersion.Platform != PlatformID.Win32NT && File.Exists(MachineIdFile))
            {
                return File.ReadAllText(MachineIdFile).Trim();
            }
        }
    }
}
