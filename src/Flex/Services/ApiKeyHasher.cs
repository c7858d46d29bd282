using System.Security.Cryptography;
using System.Text;

namespace Flex.Services;

/// <summary>
/// The stored form of an API key secret: the SHA-256 of the full raw key as lowercase hex. The raw
/// key is never stored, so a lost key cannot be shown again.
/// </summary>
public static class ApiKeyHasher
{
    public static string Hash(string plaintext)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(plaintext)));

    /// <summary>True when the raw key hashes to the stored hash; compared in constant time.</summary>
    public static bool Verify(string plaintext, string storedHash)
        => CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Hash(plaintext)),
            Encoding.ASCII.GetBytes((storedHash ?? string.Empty).ToLowerInvariant()));
}
