using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TelsaRel.App.Services;

/// <summary>An IPv4 address of a local adapter and the network it sits in.</summary>
public sealed record LocalIPv4Network(string AdapterName, IPAddress Address, int PrefixLength, string Cidr);

/// <summary>The local IPv4 networks of this machine's adapters, and the IPv4 CIDR arithmetic discovery works with.</summary>
public sealed class NetworkAdapterDiscoveryService
{
    /// <summary>
    /// The network a scan of "the local network" means: of an adapter that is up, not loopback or a tunnel and not
    /// self-assigned (169.254/16), one with a default gateway first, Ethernet or Wi-Fi before others.
    /// </summary>
    public LocalIPv4Network? GetPreferredIPv4Network() =>
        UpAdapters()
            .Where(adapter => adapter.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .OrderByDescending(adapter => adapter.GetIPProperties().GatewayAddresses.Any(gateway =>
                gateway.Address.AddressFamily == AddressFamily.InterNetwork && !gateway.Address.Equals(IPAddress.Any)))
            .ThenByDescending(adapter => adapter.NetworkInterfaceType is NetworkInterfaceType.Ethernet
                or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.Wireless80211)
            .SelectMany(Networks)
            .FirstOrDefault(network => network.Address.GetAddressBytes() is not [169, 254, ..]);

    /// <summary>Every IPv4 network of an adapter that is up, the loopback network included.</summary>
    internal static List<LocalIPv4Network> GetLocalIPv4Networks() => UpAdapters().SelectMany(Networks).ToList();

    /// <summary>
    /// Parses "a.b.c.d/n" (IPv4, prefix 0–32); <paramref name="network"/> is the network address and
    /// <paramref name="normalizedCidr"/> the network written as CIDR ("192.168.1.17/24" gives "192.168.1.0/24").
    /// </summary>
    public static bool TryParseCidr(string? cidr, out IPAddress network, out int prefixLength, out string normalizedCidr)
    {
        network = IPAddress.None;
        prefixLength = 0;
        normalizedCidr = "";
        // A null CIDR is parsed as empty and refused. Text with more than one slash splits into
        // three or more parts and is refused too.
        var parts = (cidr ?? "").Trim().Split('/');
        // IPAddress.TryParse also takes short forms such as "10.1" or a bare integer, so only the
        // dotted four-part form passes here. NumberStyles.None rejects a sign or spaces, so the
        // prefix is never negative.
        if (parts.Length != 2
            || parts[0].Count(character => character == '.') != 3
            || !IPAddress.TryParse(parts[0], out var address)
            || address.AddressFamily != AddressFamily.InterNetwork
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var prefix)
            || prefix > 32)
        {
            return false;
        }

        prefixLength = prefix;
        network = ToAddress(ToUInt32(address) & Mask(prefix));
        normalizedCidr = $"{network}/{prefix}";
        return true;
    }

    /// <summary>The host addresses of a subnet: all but the network and broadcast address, both of a /31, the one of a /32.</summary>
    internal static IEnumerable<IPAddress> EnumerateHosts(string cidr)
    {
        if (!TryParseCidr(cidr, out var network, out var prefix, out _))
        {
            yield break;
        }

        var first = (long)ToUInt32(network);
        var last = first + (1L << (32 - prefix)) - 1;
        // A /31 or /32 has no network or broadcast address to drop.
        if (prefix < 31)
        {
            first++;
            last--;
        }

        for (var value = first; value <= last; value++)
        {
            yield return ToAddress((uint)value);
        }
    }

    /// <summary>
    /// Host count for a prefix of 0–32, matching what EnumerateHosts yields: /24 gives 254, /31
    /// gives 2, /32 gives 1.
    /// </summary>
    internal static long CountHosts(int prefixLength) => prefixLength >= 31 ? 1L << (32 - prefixLength) : (1L << (32 - prefixLength)) - 2;

    /// <summary>Whether the subnet <paramref name="inner"/> lies wholly within <paramref name="outer"/>.</summary>
    internal static bool Contains(IPAddress outer, int outerPrefix, IPAddress inner, int innerPrefix) =>
        innerPrefix >= outerPrefix && (ToUInt32(inner) & Mask(outerPrefix)) == ToUInt32(outer);

    /// <summary>
    /// Big-endian, so the first octet is the high byte and prefix masks line up with it. Callers
    /// pass IPv4 addresses.
    /// </summary>
    internal static uint ToUInt32(IPAddress address) => BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());

    /// <summary>
    /// Inverse of ToUInt32, high byte first.
    /// </summary>
    private static IPAddress ToAddress(uint value) => new(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });

    /// <summary>
    /// Zero needs its own case because C# takes a uint shift count modulo 32, so shifting by 32
    /// would leave every bit set. For example, /24 gives 0xFFFFFF00.
    /// </summary>
    private static uint Mask(int prefixLength) => prefixLength == 0 ? 0 : uint.MaxValue << (32 - prefixLength);

    // Linux reports the loopback adapter's state as Unknown.
    private static IEnumerable<NetworkInterface> UpAdapters() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(adapter =>
            adapter.OperationalStatus == OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback);

    private static IEnumerable<LocalIPv4Network> Networks(NetworkInterface adapter) =>
        adapter.GetIPProperties().UnicastAddresses
            .Where(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork && unicast.PrefixLength is > 0 and <= 32)
            .Select(unicast => new LocalIPv4Network(
                adapter.Name,
                unicast.Address,
                unicast.PrefixLength,
                $"{ToAddress(ToUInt32(unicast.Address) & Mask(unicast.PrefixLength))}/{unicast.PrefixLength}"));
}
