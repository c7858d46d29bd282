using System.Text.RegularExpressions;

namespace Flex.Services.Assistant.Tools;

/// <summary>
/// Splits a natural-language search query into terms the name-matching tools can AND together.
/// </summary>
/// <remarks>
/// Splitting the query lets "metal door" find "Metal Door Frame - 3ft x 6.8ft".
///
/// Terms are lower-cased and singularised.
/// </remarks>
internal static class AssistantSearch
{
    /// <summary>How many terms a query may be broken into - past a handful a query is a sentence.</summary>
    public const int MaxWords = 6;

    private static readonly Regex NonWord = new(@"[^\p{L}\p{N}]+", RegexOptions.CultureInvariant);

    public static List<string> Terms(string? query)
    {
        var terms = new List<string>();
        // Lower-casing before the split means "Door" and "door" become the same term.
        foreach (var raw in NonWord.Split((query ?? string.Empty).ToLowerInvariant()))
        {
            if (raw.Length == 0) continue;
            // A lone letter is noise ("a", "x") and matches far too much.
            if (raw.Length == 1 && !char.IsDigit(raw[0])) continue;

            var term = Singular(raw);
            // Duplicates are dropped after singularising, so "door doors" yields one term.
            if (!terms.Contains(term)) terms.Add(term);
            // The cap counts distinct terms, and words after the sixth kept term are ignored.
            if (terms.Count == MaxWords) break;
        }
        return terms;
    }

    /// <summary>"cups" -> "cup", "boxes" -> "box", "classes" -> "class", "glass" stays put.</summary>
    private static string Singular(string w)
    {
        // Words of three letters or fewer, like "bus" and "gas", and words ending in -ss, -us or
        // -is are returned unchanged.
        if (w.Length <= 3 || !w.EndsWith('s') || w.EndsWith("ss") || w.EndsWith("us") || w.EndsWith("is"))
            return w;

        if (w.EndsWith("ches") || w.EndsWith("shes") || w.EndsWith("xes") || w.EndsWith("sses"))
            return w[..^2];
        if (w.EndsWith("ies") && w.Length - 3 >= 4)
            return w[..^3];
        return w[..^1];
    }
}
