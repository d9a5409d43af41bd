using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Settlings.Transport.Nat;

/// <summary>This machine's IPv4 addresses and the routers in front of them, as the network cards
/// report them.</summary>
public static class NatAddresses
{
    /// <summary>The local address the system would send from towards that address and port; null
    /// when there is no route. A UDP connect sends nothing, it only picks the route.</summary>
    public static IPAddress? LocalTowards(IPAddress remote, int port)
    {
        try
        {
            using var socket = new Socket(remote.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(remote, port);
            return (socket.LocalEndPoint as IPEndPoint)?.Address;
        }
        catch (SocketException)
        {
            return null;
        }
    }

    /// <summary>The IPv4 gateways of the network cards that are up.</summary>
    public static List<IPAddress> Gateways() =>
        Up().SelectMany(card => card.GetIPProperties().GatewayAddresses)
            .Select(gateway => gateway.Address)
            .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(IPAddress.Any))
            .Distinct()
            .ToList();

    /// <summary>The IPv4 addresses of the network cards that are up, loopback left out.</summary>
    public static List<IPAddress> Local() =>
        Up().SelectMany(card => card.GetIPProperties().UnicastAddresses)
            .Select(unicast => unicast.Address)
            .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
            .Distinct()
            .ToList();

    /// <summary>An address from the private ranges (10/8, 172.16/12, 192.168/16), which only
    /// reaches machines on the same network.</summary>
    public static bool IsPrivate(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        var bytes = address.GetAddressBytes();
        return bytes[0] == 10
            || bytes[0] == 172 && (bytes[1] & 0xF0) == 16
            || bytes[0] == 192 && bytes[1] == 168;
    }

    private static IEnumerable<NetworkInterface> Up() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(card => card.OperationalStatus == OperationalStatus.Up
                           && card.NetworkInterfaceType != NetworkInterfaceType.Loopback);
}
