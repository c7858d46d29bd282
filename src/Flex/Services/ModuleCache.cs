using Microsoft.Extensions.Caching.Memory;

namespace Flex.Services;

/// <summary>
/// <see cref="IModuleCache"/> over the process memory cache. An entry lives at most
/// <see cref="Lifetime"/>, so a module whose paid term runs out (DeactivatedUtc passing) drops out
/// without any command removing the entry. Singleton.
/// </summary>
public sealed class ModuleCache : IModuleCache
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    private readonly IMemoryCache _cache;

    public ModuleCache(IMemoryCache cache)
    {
        _cache = cache;
    }

    public bool TryGet(string key, out IReadOnlySet<string>? value)
        => _cache.TryGetValue(key, out value) && value is not null;

    public void Set(string key, IReadOnlySet<string> value) => _cache.Set(key, value, Lifetime);

    public void Remove(string key) => _cache.Remove(key);
}
