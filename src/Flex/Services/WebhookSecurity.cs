using System.Net;
using System.Net.Sockets;

namespace Flex.Services;

/// <summary>
/// Where Flex may send outbound requests to addresses a tenant chose (webhook callbacks, export
/// destinations): public https endpoints only, never this machine or a private, link-local or
/// otherwise non-public network.
/// </summary>
public static class WebhookSecurity
{
    /// <summary>
    /// True for an address that is not a public internet address: unspecified, loopback, private
    /// (10/8, 172.16/12, 192.168/16), carrier-grade NAT (100.64/10), link-local (169.254/16,
    /// fe80::/10), IPv6 unique-local (fc00::/7), multicast and broadcast. IPv4-mapped IPv6
    /// addresses are judged as their IPv4 address.
    /// </summary>
    public static bool IsBlockedAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        if (IPAddress.IsLoopback(address)
            || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)
            || address.Equals(IPAddress.Broadcast))
            return true;

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return b[0] == 0
                || b[0] == 10
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || b[0] >= 224;
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var b = address.GetAddressBytes();
            return address.IsIPv6LinkLocal
                || address.IsIPv6SiteLocal
                || address.IsIPv6Multicast
                || (b[0] & 0xFE) == 0xFC;
        }

        return true;
    }

    /// <summary>
    /// True when <paramref name="url"/> is an absolute https URL whose host is not this machine or
    /// a non-public address literal; otherwise false with the reason in <paramref name="error"/>.
    /// </summary>
    public static bool IsValidSubscriptionUrl(string? url, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            error = "Enter a valid https URL.";
            return false;
        }

        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            error = "The URL must use https.";
            return false;
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            error = "The URL must not contain a user name or password.";
            return false;
        }

        var host = uri.IdnHost.Trim('[', ']');
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
            || (IPAddress.TryParse(host, out var ip) && IsBlockedAddress(ip)))
        {
            error = "The URL must point to a public server, not a private or local network address.";
            return false;
        }

        return true;
    }
}
