/*
 * Lists the machine's IPv4 addresses from interfaces that are up and not loopback.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ElsaNix.Web.API.Structure;

public static class LanAddresses
{
    /// <summary>
    /// Addresses of operational, non-loopback interfaces, those with an IPv4 gateway first.
    /// </summary>
    public static List<IPAddress> IPv4()
    {
        List<(IPAddress Ip, bool Private)> found = [];
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                     n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            var props = nic.GetIPProperties();
            // isPrivate is true when the interface has an IPv4 gateway other than 0.0.0.0.
            var isPrivate = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
            foreach (var ip in props.UnicastAddresses.Select(a => a.Address)
                         .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a) && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal)))
            {
                // An address already found on another interface is not added twice.
                if (!found.Any(f => f.Ip.Equals(ip)))
                {
                    found.Add((ip, isPrivate));
                }
            }
        }

        // false sorts before true, so gateway interfaces come first. The sort is stable, so
        // discovery order is kept within each group.
        return found.OrderBy(f => !f.Private).Select(f => f.Ip).ToList();
    }
}
