/*
 * Lists every IPv4 unicast address of this computer's network interfaces as one NetworkAdapter per
 * address, so an interface with two IPv4 addresses appears twice under the same Name. With
 * onlyActive, interfaces whose status is not Up are skipped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Сетевой адрес IPv4 этого компьютера.
    /// </summary>
    public class NetworkAdapter
    {
        public string Name { get; private set; }

        public string IPAddress { get; private set; }

        /// <param name="onlyActive">только работающие адаптеры</param>
        public static IEnumerable<NetworkAdapter> GetNetworkAdapters(bool onlyActive)
        {
            // ToList runs the query now, so the returned list does not query the interfaces again
            // when enumerated.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => !onlyActive || n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => new NetworkAdapter { Name = n.Name, IPAddress = a.Address.ToString() }))
                .ToList();
        }
    }
}
