/*
 * Adds or removes firewall rules through FirewallHelper, chosen by the first command-line
 * argument, "allow" or "remove"; later positional arguments give the port, executable path, UDP
 * port or a "printserver" flag, and too few arguments do nothing.
 */
using System;
using System.Linq;

using Alnotor.Common;

namespace FirewallUtil
{
    class Program
    {
        static void Main(String[] args)
        {
            if ((args != null) && (args.Count() > 0)) 
            {
                var cnt = args.Count();
                string command = args[0];
                if (command == "allow")
                {
                    string port = null;
                    string exePath = null;
                    if (cnt >= 3)
                    {
                        port = args[1];
                        exePath = args[2];
                        FirewallHelper.AllowForDataServer(port, exePath);
                    }
                    // With four arguments, the print-server rule is also added, reusing args[1] as
                    // the port and args[3] as the UDP port.
                    if (cnt == 4)
                    {
                        string portUdp = args[3];
                        FirewallHelper.AllowForPrintServer(port, portUdp);
                    }
                }
                if (command == "remove")
                {
                    string port = null;
                    if (cnt >= 2)
                    {
                        port = args[1];
                        FirewallHelper.RemoveForDataServer(port);
                    }
                    // Only an exact third argument "printserver" also removes the print-server
                    // rule.
                    if ((cnt == 3) && (args[2] == "printserver"))
                    {
                        FirewallHelper.RemoveForPrintServer(port);
                    }
                }
            }
        }
    }
}
