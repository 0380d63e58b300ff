/*
 * Reports whether an address falls in any prefix of two fixed tables, one per family. IPv4-mapped
 * IPv6 addresses are converted first, so the IPv4 table applies to them.
 */
using System.Net;
using System.Net.Sockets;

namespace BraviVo.Mail;

/// <summary>Blocks non-external IPv4/IPv6 space, including IPv4-mapped IPv6.</summary>
public static class MailNetworkPolicy
{
    private static readonly (byte[] network, int prefix)[] V4 =
    [
        ([0, 0, 0, 0], 8), ([10, 0, 0, 0], 8), ([100, 64, 0, 0], 10), ([127, 0, 0, 0], 8),
        ([169, 254, 0, 0], 16), ([172, 16, 0, 0], 12), ([192, 0, 0, 0], 24), ([192, 168, 0, 0], 16),
        ([198, 18, 0, 0], 15), ([224, 0, 0, 0], 3)
    ];
    private static readonly (IPAddress network, int prefix)[] V6 =
    [
        (IPAddress.IPv6Any, 128), (IPAddress.IPv6Loopback, 128), (IPAddress.Parse("fc00::"), 7), (IPAddress.Parse("fe80::"), 10),
        (IPAddress.Parse("fec0::"), 10), (IPAddress.Parse("ff00::"), 8), (IPAddress.Parse("64:ff9b::"), 96),
        (IPAddress.Parse("2002::"), 16), (IPAddress.Parse("::"), 96)
    ];

    public static bool IsPrivate(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        var bytes = address.GetAddressBytes();
        if (address.AddressFamily == AddressFamily.InterNetwork) return V4.Any(r => InPrefix(bytes, r.network, r.prefix));
        // Any family other than IPv4 or IPv6 counts as private.
        return address.AddressFamily != AddressFamily.InterNetworkV6 || V6.Any(r => InPrefix(bytes, r.network.GetAddressBytes(), r.prefix));
    }

    private static bool InPrefix(byte[] address, byte[] net, int prefix)
    {
        if (address.Length != net.Length) return false;
        for (var i = 0; i < prefix; i++)
        {
            var mask = 1 << (7 - (i % 8));
            if ((address[i / 8] & mask) != (net[i / 8] & mask)) return false;
        }
        return true;
    }
}
