/*
 * Caches a short and full text pair built on first request: a lock with a second null check inside
 * keeps concurrent callers from building twice, and later reads skip the lock.
 */
namespace Flex.Api.Docs;

#region DocsCache

public sealed record LlmsTexts(string Short, string Full);

public sealed class LlmsTextCache
{
    private readonly object _gate = new();
    private LlmsTexts? _texts;

    public LlmsTexts GetOrBuild(Func<LlmsTexts> build)
    {
        LlmsTexts? current = _texts;
        if (current is not null)
            return current;

        lock (_gate)
        {
            LlmsTexts? doubleChecked = _texts;
            if (doubleChecked is null)
                _texts = doubleChecked = build();
            return doubleChecked;
        }
    }
}

#endregion
