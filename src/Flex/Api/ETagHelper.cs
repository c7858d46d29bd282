using System.Security.Cryptography;
using System.Text.Json;

namespace Flex.Api;

/// <summary>
/// ETags for the read endpoints. One shape because a GET is read-only — there is no HTTP
/// 412 on this side.
/// </summary>
/// <remarks>
/// The tag is <see langword="W/"/> (weak), which it must stay while the body is
/// <i>serialized</i> — what ships is not always byte-for-byte what was hashed, and strong
/// validators promise byte-identity (RFC 9110 §8.8.1).
/// </remarks>
public static class ETagHelper
{
    /// <summary>
    /// A single options instance is shared by every call, and changing these options changes every
    /// tag.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Compute(object dto)
    {
        // Serialize the DTO itself, not an entity: the tag tracks what the caller receives,
        // and hashing the model would make the contract depend on EF's materialiser.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(dto, dto.GetType(), Json);
        // The hash covers only the serialized bytes, so two DTOs that serialize identically get
        // the same tag.
        byte[] hash = SHA256.HashData(bytes);

        // The first 16 bytes is plenty — this detects an edit, not forgery.
        return "W/\"" + Convert.ToHexString(hash, 0, 16).ToLowerInvariant() + "\"";
    }

    /// <summary>
    /// True when <paramref name="ifNoneMatch"/> already holds this representation — the
    /// caller answers 304 and the body is not resent.
    /// </summary>
    public static bool Matches(string? ifNoneMatch, string etag)
    {
        if (string.IsNullOrWhiteSpace(ifNoneMatch))
            return false;

        string bare = Strip(etag);
        foreach (string candidate in ifNoneMatch.Split(','))
        {
            string tag = candidate.Trim();
            // "*" matches any current representation.
            if (tag == "*")
                return true;
            // Comparison ignores the W/ prefix and the quotes, which makes it a weak comparison.
            if (string.Equals(Strip(tag), bare, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    // A client may send "W/\"abc\"" or "\"abc\"" for the same representation.
    private static string Strip(string tag)
    {
        string t = tag.Trim();
        // The prefix is matched case-insensitively, so "w/" is stripped as well.
        if (t.StartsWith("W/", StringComparison.OrdinalIgnoreCase))
            t = t[2..];
        return t.Trim('"');
    }
}
