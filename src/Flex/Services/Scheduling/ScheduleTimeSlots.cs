using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Flex.Services.Scheduling;

/// <summary>
/// A sub-window within a calendar day, e.g. 08:00–12:00.
/// </summary>
/// <remarks>
/// A value type: two slots covering the same span are interchangeable, which is what makes the
/// <c>Contains</c> duplicate check below work.
/// </remarks>
public readonly record struct ScheduleTimeSlot(TimeSpan Start, TimeSpan End)
{
    /// <summary>Minutes from <see cref="Start"/> to <see cref="End"/>.</summary>
    public int DurationMinutes => (int)(End - Start).TotalMinutes;

    /// <summary>
    /// Zero-padded 24-hour clock, the canonical form used in the stored string.
    /// </summary>
    public string StartText => ScheduleTimeSlots.Clock(Start);
    public string EndText => ScheduleTimeSlots.Clock(End);

    /// <summary>Display label for the slot's time range.</summary>
    public string Label => ScheduleWindow.FormatTimeRange(DateTime.MinValue.Date + Start, DurationMinutes);

    /// <summary>
    /// This is the stored form, for example "08:00-12:00". Format writes it and TryParse reads it
    /// back.
    /// </summary>
    public override string ToString() => StartText + "-" + EndText;
}

/// <summary>
/// Parsing and validation for additional time slots configured on a schedule type.
/// </summary>
public static class ScheduleTimeSlots
{
    /// <summary>Longest stored time slot list allowed.</summary>
    public const int MaxLength = 500;

    /// <summary>The most slots a type may carry.</summary>
    public const int MaxSlots = 12;

    /// <summary>
    /// Both '\r' and '\n' split lines, so CRLF lists work. RemoveEmptyEntries drops the empty piece
    /// between them and any trailing comma.
    /// </summary>
    private static readonly char[] ListSeparators = [',', ';', '\n', '\r'];

    /// <summary>
    /// Splits "08:00-12:00,13:00-16:00" into its slots. Sorted by start then end so two types with the same
    /// slots but different typing order serialise identically.
    /// </summary>
    public static bool TryParse(
        string? text,
        out IReadOnlyList<ScheduleTimeSlot> slots,
        out string? error)
    {
        // Outputs are set first, so every failure returns an empty list along with its error.
        slots = Array.Empty<ScheduleTimeSlot>();
        error = null;

        // Null, empty and whitespace-only text all parse to zero slots. Normalize turns that into
        // null.
        if (string.IsNullOrWhiteSpace(text))
            return true;   // no extra slots — the daily window is the whole story

        var parsed = new List<ScheduleTimeSlot>();
        foreach (var raw in text.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // En and em dashes are accepted even though the stored form is "-".
            var parts = raw.Replace('–', '-').Replace('—', '-').Split('-', StringSplitOptions.TrimEntries);
            // Exactly one dash is allowed: "08:00-12:00-13:00" splits into 3 parts and is
            // rejected.
            if (parts.Length != 2 || !TryParseClock(parts[0], out var start) || !TryParseClock(parts[1], out var end))
            {
                error = $"\"{raw}\" isn't a time slot. Use 24-hour times like 08:00-12:00.";
                return false;
            }

            // Zero-length and reversed slots are rejected outright.
            if (end <= start)
            {
                error = $"In \"{raw}\" the end time must be after the start time (slots can't run past midnight).";
                return false;
            }

            // Minimum length is 15 minutes: 08:00-08:10 fails and 08:00-08:15 passes.
            if (end - start < TimeSpan.FromMinutes(15))
            {
                error = $"\"{raw}\" is shorter than {15} minutes.";
                return false;
            }

            var slot = new ScheduleTimeSlot(start, end);
            // Only exact repeats are caught. Overlapping slots such as 08:00-12:00 and 10:00-14:00
            // both pass.
            if (parsed.Contains(slot))
            {
                error = $"\"{slot}\" is listed twice.";
                return false;
            }

            parsed.Add(slot);
        }

        // The count is checked only after every entry parses, so a syntax error is reported ahead
        // of this one. Thirteen slots fail.
        if (parsed.Count > MaxSlots)
        {
            error = $"Up to {MaxSlots} time slots are allowed.";
            return false;
        }

        slots = parsed.OrderBy(s => s.Start).ThenBy(s => s.End).ToList();
        return true;
    }

    /// <summary>Null when <paramref name="text"/> is acceptable as a schedule type's TimeSlots value, else a human-readable reason.</summary>
    public static string? Validate(string? text)
    {
        if (!TryParse(text, out var slots, out var error))
            return error;

        // Length is measured on the canonical form, so extra whitespace in the input never counts
        // against it.
        return Format(slots).Length > MaxLength
            ? $"The time slot list is longer than {MaxLength} characters."
            : null;
    }

    /// <summary>
    /// The canonical string for storage — same meaning, no incidental whitespace or ordering — or null when
    /// empty. Throws on an unparseable value.
    /// </summary>
    public static string? Normalize(string? text)
    {
        // The message matches the one Validate returns for the same text.
        if (!TryParse(text, out var slots, out var error))
            throw new FormatException(error);
        return slots.Count == 0 ? null : Format(slots);
    }

    /// <summary>
    /// Parsed slots, or an empty list when the value cannot be parsed.
    /// </summary>
    public static IReadOnlyList<ScheduleTimeSlot> ParseOrEmpty(string? text) =>
        TryParse(text, out var slots, out _) ? slots : Array.Empty<ScheduleTimeSlot>();

    /// <summary>
    /// No sorting or checking is done here, so slots are joined in the order given.
    /// </summary>
    public static string Format(IEnumerable<ScheduleTimeSlot> slots) =>
        string.Join(",", slots.Select(s => s.ToString()));

    /// <summary>Zero-padded clock text.</summary>
    internal static string Clock(TimeSpan t) => $"{(int)t.TotalHours:00}:{t.Minutes:00}";

    /// <summary>
    /// Strict 24-hour clock time — one or two hour digits and exactly two minute digits, hours 00–23,
    /// minutes 00–59.
    /// </summary>
    private static bool TryParseClock(string s, out TimeSpan time)
    {
        time = default;
        var p = s.Split(':');
        // "8:00" is accepted, while "800", "08:0" and "008:00" are rejected.
        if (p.Length != 2 || p[0].Length is < 1 or > 2 || p[1].Length != 2)
            return false;

        // NumberStyles.None rejects signs and spaces. "24:00" fails, so the latest time is 23:59.
        if (!int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out var h) ||
            !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out var m) ||
            h > 23 || m > 59)
            return false;

        time = new TimeSpan(h, m, 0);
        return true;
    }
}
