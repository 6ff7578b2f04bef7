using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace Fenvator.Launcher;

/// <summary>
/// The game server's address, from the FenvatorGameServer metadata: an IP address, or a name that
/// is resolved when it is used.
/// </summary>
internal static class ConnectionAddress
{
    internal static readonly string UnresolvedName = typeof(ConnectionAddress).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(attribute => attribute.Key == "FenvatorGameServer").Value ?? "";

    /// <summary>
    /// The address is IPAddress.None itself when the server is a name, so callers may compare it
    /// by reference.
    /// </summary>
    internal static readonly IReadOnlyDictionary<ServerProfile, IPEndPoint> Endpoints =
        new[] { ServerProfile.Live, ServerProfile.Test }.ToDictionary(profile => profile, profile =>
            new IPEndPoint(IPAddress.TryParse(UnresolvedName, out var address) ? address : IPAddress.None, profile.Port));

    /// <summary>
    /// Loopback and any-address results are left out by the caller. A fixed address must be the
    /// only answer; a name may resolve only to public unicast addresses.
    /// </summary>
    internal static bool TrustedResolution(IPAddress expected, IEnumerable<IPAddress> resolved)
        => expected.Equals(IPAddress.None)
            ? resolved.All(IsPublicUnicast)
            : resolved.All(expected.Equals);

    private static bool IsPublicUnicast(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // Global unicast is 2000::/3; link-local, site-local, unique-local and multicast fall
            // outside it.
            return (address.GetAddressBytes()[0] & 0xE0) == 0x20 && !address.IsIPv6Teredo;
        }
        var bytes = address.GetAddressBytes();
        return bytes[0] switch
        {
            0 or 10 or 127 or >= 224 => false,
            100 => bytes[1] is < 64 or > 127,
            169 => bytes[1] != 254,
            172 => bytes[1] is < 16 or > 31,
            192 => bytes[1] != 168 && !(bytes[1] == 0 && bytes[2] is 0 or 2),
            198 => bytes[1] is not (18 or 19) && !(bytes[1] == 51 && bytes[2] == 100),
            203 => !(bytes[1] == 0 && bytes[2] == 113),
            _ => true
        };
    }
}
