namespace Flex.Helpers;

/// <summary>
/// Edit-distance string comparison for fuzzy name matching.
/// </summary>
public static class StringSimilarity
{
    /// <summary>The number of single-character inserts, deletes or substitutions between a and b.</summary>
    public static int LevenshteinDistance(string? a, string? b)
    {
        a ??= string.Empty;
        b ??= string.Empty;
        var previous = Enumerable.Range(0, b.Length + 1).ToArray();
        for (int i = 1; i <= a.Length; i++)
        {
            var current = new int[b.Length + 1];
            current[0] = i;
            for (int j = 1; j <= b.Length; j++)
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            previous = current;
        }
        return previous[b.Length];
    }

    /// <summary>1 for equal strings down to 0 for wholly different ones: 1 - distance / longer length.</summary>
    public static double Similarity(string? a, string? b)
    {
        int longer = Math.Max(a?.Length ?? 0, b?.Length ?? 0);
        return longer == 0 ? 1.0 : 1.0 - (double)LevenshteinDistance(a, b) / longer;
    }
}
