using System.Net;
using System.Net.Sockets;

namespace Flex.Services;

/// <summary>
/// One entry of an API key's optional IP allow list: a single address, or a CIDR range such as
/// 10.0.0.0/8 or 2001:db8::/32.
/// </summary>
public sealed class ApiKeyIpRange
{
    private ApiKeyIpRange(byte[] network, int prefixLength, AddressFamily family)
    {
        _network = network;
        PrefixLength = prefixLength;
        Family = family;
    }

    private readonly byte[] _network;

    public AddressFamily Family { get; }
    public int PrefixLength { get; }

    public override string ToString()
    {
        var address = new IPAddress(_network).ToString();
        var fullLength = Family == AddressFamily.InterNetwork ? 32 : 128;
        // A full-length prefix is left out, and the text still parses back to the same range.
        return PrefixLength == fullLength ? address : $"{address}/{PrefixLength}";
    }

    /// <summary>
    /// Parses "1.2.3.4" or "1.2.3.0/24" (likewise IPv6). Host bits beyond the prefix are masked off.
    /// </summary>
    public static bool TryParse(string? text, out ApiKeyIpRange? range)
    {
        range = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text.Trim();

        var slash = text.IndexOf('/');
        var addressPart = slash < 0 ? text : text[..slash];
        // Addresses with a zone index are refused.
        if (addressPart.Contains('%') || !IPAddress.TryParse(addressPart, out var parsed)) return false;

        if (parsed.AddressFamily == AddressFamily.InterNetwork)
        {
            // Dotted-quad only, octet by octet, with no octal-looking leading zeros.
            var octets = addressPart.Split('.');
            // Only four decimal octets of one to three digits are accepted, so an entry cannot be
            // read in a shortened or non-decimal form.
            if (octets.Length != 4 || octets.Any(o => o.Length is 0 or > 3 ||
                (o.Length > 1 && o[0] == '0') || !o.All(char.IsAsciiDigit))) return false;
        }

        // Read before Normalize, because Normalize removes the mapping. Mapped input is written in
        // IPv6 form, so its prefix may go up to 128.
        var mapped = parsed.IsIPv4MappedToIPv6;
        parsed = Normalize(parsed);
        if (parsed.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)) return false;

        var maxPrefix = mapped ? 128 : parsed.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        var prefix = maxPrefix;
        if (slash >= 0)
        {
            // Strict digits only: no sign, no whitespace, nothing culture-dependent.
            var digits = text[(slash + 1)..];
            // Capping at three digits keeps int.TryParse from overflowing.
            if (digits.Length == 0 || digits.Length > 3 || !digits.All(char.IsAsciiDigit) ||
                !int.TryParse(digits, out prefix) || prefix < 0 || prefix > maxPrefix) return false;
        }

        if (mapped)
        {
            if (prefix < 96) return false;
            prefix -= 96;
        }

        range = new ApiKeyIpRange(Mask(parsed.GetAddressBytes(), prefix), prefix, parsed.AddressFamily);
        return true;
    }

    /// <summary>True when the address falls inside this range. Family mismatches never do.</summary>
    public bool Contains(IPAddress? address)
    {
        if (address is null) return false;
        address = Normalize(address);
        if (address.AddressFamily != Family) return false;
        return Mask(address.GetAddressBytes(), PrefixLength).AsSpan().SequenceEqual(_network);
    }

    private static IPAddress Normalize(IPAddress address) =>
        address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    private static byte[] Mask(byte[] bytes, int prefix)
    {
        var out_ = (byte[])bytes.Clone();
        for (var i = 0; i < out_.Length; i++)
        {
            // This counts the prefix bits that fall in byte i. For prefix 20: bytes 0–1 keep 8
            // bits (0xFF), byte 2 keeps 4 (0xF0), and byte 3 keeps 0, since 0xFF << 8 truncates to
            // 0.
            var keep = Math.Clamp(prefix - i * 8, 0, 8);
            out_[i] &= (byte)(0xFF << (8 - keep));
        }
        return out_;
    }
}

/// <summary>
/// Normalization and membership for the comma/semicolon/whitespace separated list an API key stores. An
/// empty list leaves the key unrestricted; a non-empty list that parses to nothing matches nothing
/// rather than becoming accidentally unrestricted.
/// </summary>
public static class ApiKeyIpAllowList
{
    public const int MaxEntries = 50;
    public const int MaxStoredLength = 2000;
    private static readonly char[] Separators = { ',', ';', ' ', '\t', '\r', '\n' };

    /// <summary>
    /// Normalizes the submitted list ("192.168.1.5/32,2001:db8::1" → "192.168.1.5, 2001:db8::1"),
    /// dropping duplicates.
    /// </summary>
    public static bool TryNormalize(string? input, out string? stored, out string? error)
    {
        stored = null;
        error = null;
        var tokens = (input ?? string.Empty)
            .Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Empty input succeeds with a null stored value, which leaves the key unrestricted.
        if (tokens.Length == 0) return true;

        var normalized = new List<string>();
        var bad = new List<string>();
        foreach (var token in tokens)
        {
            if (ApiKeyIpRange.TryParse(token, out var range))
            {
                var text = range!.ToString();
                if (!normalized.Contains(text, StringComparer.OrdinalIgnoreCase)) normalized.Add(text);
            }
            else bad.Add(token.Length > 60 ? token[..60] + "…" : token);
        }

        if (bad.Count > 0)
        {
            error = "Not an IP address or CIDR range: " + string.Join(", ", bad.Take(5))
                + (bad.Count > 5 ? ", …" : "") + ".";
            return false;
        }
        // The limit counts entries after duplicates are removed.
        if (normalized.Count > MaxEntries)
        {
            error = $"An API key can have at most {MaxEntries} allowed IP entries.";
            return false;
        }

        stored = string.Join(", ", normalized);
        if (stored.Length > MaxStoredLength)
        {
            error = "The allowed IP list is too long.";
            stored = null;
            return false;
        }
        return true;
    }

    /// <summary>Parsed ranges; unparseable entries are skipped, and a list with none left matches nothing.</summary>
    public static IReadOnlyList<ApiKeyIpRange> Parse(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return Array.Empty<ApiKeyIpRange>();
        var ranges = new List<ApiKeyIpRange>();
        foreach (var token in stored.Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (ApiKeyIpRange.TryParse(token, out var range)) ranges.Add(range!);
        return ranges.Count > 0 ? ranges : new[] { MatchNothing };
    }

    /// <summary>The stored entries, one per token.</summary>
    public static IReadOnlyList<string> Split(string? stored) =>
        string.IsNullOrWhiteSpace(stored)
            ? Array.Empty<string>()
            : stored.Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// False when the caller is outside the key's allow list. An empty list never restricts (the
    /// default); one that parsed to nothing restricts to nothing.
    /// </summary>
    public static bool IsAllowed(IReadOnlyList<ApiKeyIpRange> ranges, IPAddress? address)
    {
        if (ranges.Count == 0) return true;
        foreach (var range in ranges)
            if (range.Contains(address)) return true;
        return false;
    }

    /// <summary>
    /// A single-address range at :: keeps the list non-empty, so IsAllowed runs the membership test
    /// instead of treating the key as unrestricted.
    /// </summary>
    private static readonly ApiKeyIpRange MatchNothing = CreateMatchNothing();
    private static ApiKeyIpRange CreateMatchNothing()
    {
        ApiKeyIpRange.TryParse("::/128", out var range);
        return range!;
    }
}
