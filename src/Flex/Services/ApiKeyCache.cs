using Microsoft.Extensions.Caching.Memory;

namespace Flex.Services;

/// <summary>
/// Process-wide cache of validated API keys, keyed by the key's hash, so a burst of requests with
/// one key costs one database lookup. Entries live at most <see cref="Lifetime"/> and never past the
/// key's own expiry; revoking a key through <see cref="ApiKeyService"/> removes its entry at once.
/// Singleton: it holds no scoped services.
/// </summary>
public sealed class ApiKeyCache
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(1);

    /// <summary>LastUsedUtc is written at most once per this interval per key.</summary>
    public static readonly TimeSpan LastUsedStampInterval = TimeSpan.FromMinutes(1);

    private readonly IMemoryCache _cache;

    public ApiKeyCache(IMemoryCache cache)
    {
        _cache = cache;
    }

    public bool TryGet(string keyHash, out ApiKeyPrincipalInfo? info)
        => _cache.TryGetValue(EntryKey(keyHash), out info) && info is not null;

    public void Set(string keyHash, ApiKeyPrincipalInfo info, DateTime nowUtc, DateTime? keyExpiresUtc)
    {
        var until = nowUtc + Lifetime;
        if (keyExpiresUtc is { } expires && expires < until)
            until = expires;
        if (until <= nowUtc)
            return;
        _cache.Set(EntryKey(keyHash), info, new DateTimeOffset(DateTime.SpecifyKind(until, DateTimeKind.Utc)));
    }

    public void Remove(string keyHash) => _cache.Remove(EntryKey(keyHash));

    /// <summary>
    /// True when the key's last use should be written now, and records that it was; false while a
    /// stamp from the last <see cref="LastUsedStampInterval"/> stands.
    /// </summary>
    public bool ShouldStampLastUsed(int apiKeyId)
    {
        var key = "apikey-used:" + apiKeyId;
        if (_cache.TryGetValue(key, out _))
            return false;
        _cache.Set(key, true, LastUsedStampInterval);
        return true;
    }

    private static string EntryKey(string keyHash) => "apikey:" + keyHash;
}
