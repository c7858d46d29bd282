namespace Flex.Services;

/// <summary>
/// Cache of an organization's active module keys, used by <see cref="IModuleService"/>.
/// </summary>
public interface IModuleCache
{
    /// <summary>
    /// Keys are plain strings, so every caller must build them identically.
    /// </summary>
    bool TryGet(string key, out IReadOnlySet<string>? value);
    void Set(string key, IReadOnlySet<string> value);
    void Remove(string key);
}
