using System.Globalization;
using System.Text.Json;

namespace Flex.Services.Automations;

/// <summary>
/// Evaluates a rule's conditions against a trigger payload. Kept pure and dependency-free so it is
/// trivially unit-testable and so a malformed rule can't take the trigger point down with it.
///
/// <para>The format is a deliberately small <em>all-of</em> list — every condition must hold — which
/// covers the common automation shape ("install job created in Dallas", "total &gt; 5000", "status
/// becomes Cancelled") without the cost of a rule engine.</para>
///
/// <code language="json">{ "all": [ { "field": "zip", "op": "eq", "value": "60610" } ] }</code>
///
/// <para>Operators: <c>eq</c>, <c>ne</c>, <c>gt</c>, <c>gte</c>, <c>lt</c>, <c>lte</c>, <c>contains</c>,
/// <c>exists</c>. Numeric operators compare numerically when both sides are numeric (so <c>"5000"</c>
/// and <c>5000</c> are interchangeable); <c>eq</c>/<c>ne</c> fall back to a case-insensitive string
/// comparison and <c>contains</c> is a case-insensitive substring test. An absent field fails every
/// operator except <c>ne</c> and <c>exists: false</c>.</para>
/// </summary>
public static class ConditionEvaluator
{
    /// <summary>True when every condition holds (an empty/absent list matches everything).</summary>
    /// <exception cref="FormatException">The conditions JSON is malformed.</exception>
    public static bool Matches(string? conditionsJson, JsonElement payload)
    {
        // Null or blank matches everything, and so does {"all":[]}.
        if (string.IsNullOrWhiteSpace(conditionsJson)) return true;

        JsonElement root;
        try
        {
            // Clone so the element outlives the parsed document's using-scope.
            using var doc = JsonDocument.Parse(conditionsJson);
            root = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            // Parse errors are rethrown as FormatException so malformed conditions surface as a
            // single exception type.
            throw new FormatException("Automation conditions are not valid JSON.", ex);
        }

        // Rejects a bare array or an object without an "all" array, e.g. [{"field":"x"}].
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("all", out var all) || all.ValueKind != JsonValueKind.Array)
            throw new FormatException("Automation conditions must be of the form { \"all\": [ … ] }.");

        foreach (var condition in all.EnumerateArray())
        {
            // Stops at the first false condition, so a malformed entry after it is never examined
            // and does not throw.
            if (!EvaluateOne(condition, payload)) return false;
        }

        return true;
    }

    private static bool EvaluateOne(JsonElement cond, JsonElement payload)
    {
        if (cond.ValueKind != JsonValueKind.Object) throw new FormatException("Each automation condition must be an object.");

        var field = cond.TryGetProperty("field", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null;
        var op = cond.TryGetProperty("op", out var o) && o.ValueKind == JsonValueKind.String ? o.GetString() : null;
        if (string.IsNullOrWhiteSpace(field) || string.IsNullOrWhiteSpace(op))
            throw new FormatException("An automation condition needs a 'field' and an 'op'.");

        // A missing "value" leaves expected Undefined. It then reads as an empty string and is
        // never numeric.
        cond.TryGetProperty("value", out var expected);

        var present = TryGetField(payload, field!, out var actual);

        // Operators are case-insensitive, so "EQ" and "eq" behave the same.
        switch (op.ToLowerInvariant())
        {
            case "exists":
                // Only a literal JSON false inverts the test. The string "false", 0 or a missing
                // value still require the field.
                return expected.ValueKind == JsonValueKind.False ? !present : present;

            case "eq":
                // Numeric when both sides parse, so "5000.00" equals 5000. Otherwise the sides are
                // compared as strings.
                return present && Compare(actual, expected) == 0;
            case "ne":
                return !present || Compare(actual, expected) != 0;

            // A non-numeric side makes these operators false rather than throwing, e.g. total
            // "n/a".
            case "gt": return present && TryNumeric(actual, expected, out var gt) && gt > 0;
            case "gte": return present && TryNumeric(actual, expected, out var gte) && gte >= 0;
            case "lt": return present && TryNumeric(actual, expected, out var lt) && lt < 0;
            case "lte": return present && TryNumeric(actual, expected, out var lte) && lte <= 0;

            case "contains":
                // An empty or missing value matches any present field. Numbers are tested by raw
                // text, so 5000 contains "00".
                return present && AsString(actual).Contains(AsString(expected), StringComparison.OrdinalIgnoreCase);

            default:
                // Throws, so the collector skips the whole rule and logs it.
                throw new FormatException($"Unknown automation condition operator '{op}'.");
        }
    }

    /// <summary>
    /// Resolves <paramref name="field"/> as a top-level property of the payload object. Built-in
    /// payloads are flat (entity + a named handful). A null value counts as absent.
    /// </summary>
    private static bool TryGetField(JsonElement payload, string field, out JsonElement value)
    {
        value = default;
        if (payload.ValueKind != JsonValueKind.Object) return false;

        if (!payload.TryGetProperty(field, out value)) return false;
        // An explicit null counts as absent, so ne matches it and eq does not.
        return value.ValueKind != JsonValueKind.Null && value.ValueKind != JsonValueKind.Undefined;
    }

    // ---- Comparison helpers ----------------------------------------------------------------

    private static int Compare(JsonElement actual, JsonElement expected)
    {
        if (TryToDecimal(actual, out var a) && TryToDecimal(expected, out var b)) return a.CompareTo(b);
        // Ordinal, case-insensitive fallback, e.g. true equals "TRUE".
        return string.Compare(AsString(actual), AsString(expected), StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryNumeric(JsonElement actual, JsonElement expected, out int comparison)
    {
        comparison = 0;
        if (TryToDecimal(actual, out var a) && TryToDecimal(expected, out var b))
        {
            comparison = a.CompareTo(b);
            return true;
        }
        return false;
    }

    /// <summary>Numeric read of either a JSON number or a numeric string.</summary>
    private static bool TryToDecimal(JsonElement e, out decimal value)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Number:
                // Fails for numbers outside decimal's range, e.g. 1e30, which then fall back to
                // string comparison.
                return e.TryGetDecimal(out value);
            case JsonValueKind.String:
                // NumberStyles.Any accepts thousands separators and parentheses with the invariant
                // culture, e.g. "5,000" is 5000 and "(5)" is -5.
                return decimal.TryParse(e.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
            default:
                value = default;
                return false;
        }
    }

    /// <summary>
    /// Numbers keep their raw text, so as strings "5.0" and "5" differ. Compare tries the numeric
    /// path first.
    /// </summary>
    private static string AsString(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString() ?? string.Empty,
        JsonValueKind.Number => e.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Undefined or JsonValueKind.Null => string.Empty,
        _ => e.GetRawText(),
    };
}
