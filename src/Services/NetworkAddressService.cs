using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace JaldeNo.Services;

public sealed record NetworkInterfaceOption(string Id, string DisplayName);

/// <summary>
/// Finds the IPv4 address under which other devices on the local network reach this machine.
/// </summary>
public static class NetworkAddressService
{
    public static IEnumerable<NetworkInterfaceOption> GetAvailableIpv4Interfaces() =>
        Ipv4Interfaces().Select(item => new NetworkInterfaceOption(item.Id, $"{item.Name} ({item.Address})"));

    /// <summary>
    /// An empty or unknown id (e.g. an adapter that was removed) gives the first available address.
    /// </summary>
    public static IPAddress? SelectLocalIpv4Address(string networkInterfaceId)
    {
        var interfaces = Ipv4Interfaces().ToList();
        return interfaces
            .Where(item => string.Equals(item.Id, networkInterfaceId, StringComparison.OrdinalIgnoreCase))
            .Concat(interfaces)
            .Select(item => item.Address)
            .FirstOrDefault();
    }

    private static IEnumerable<(string Id, string Name, IPAddress Address)> Ipv4Interfaces() =>
        (from adapter in NetworkInterface.GetAllNetworkInterfaces()
         where adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback
         from unicast in adapter.GetIPProperties().UnicastAddresses
         where unicast.Address.AddressFamily == AddressFamily.InterNetwork
         select (adapter.Id, adapter.Name, unicast.Address)).DistinctBy(item => item.Id);
}
