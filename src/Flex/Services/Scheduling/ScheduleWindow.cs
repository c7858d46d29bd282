using System;
using System.Globalization;

namespace Flex.Services.Scheduling;

/// <summary>
/// The single place that decides how long a scheduled job runs and how that reads.
///
/// A scheduled job's time is a *window*: a start plus a whole number of minutes. When no duration is set, the
/// window is two hours long. This class holds everything a caller needs. It builds a start from a date and a time
/// of day, works out and checks a duration, and formats the result.
///
/// All values here are moments on the organisation's local clock and carry <see cref="DateTimeKind.Unspecified"/>.
/// </summary>
public static class ScheduleWindow
{
    /// <summary>The shortest window a job can have — a job can't be scheduled "at" a time, it occupies a span.</summary>
    public const int MinMinutes = 15;

    /// <summary>
    /// The ceiling: thirty-one days. Stopping here is also what keeps
    /// <see cref="EarliestOverlappingStart"/>'s lookback true.
    /// </summary>
    public const int MaxMinutes = 44_640;

    /// <summary>
    /// The value that means no default window has been set. It lies outside the allowed bounds, so
    /// <see cref="ConfiguredDefaultWindowMinutes"/> reads it as no value and <see cref="DefaultWindowMinutes"/>
    /// falls back to two hours.
    /// </summary>
    public const int UnsetDefaultWindowMinutes = 0;

    /// <summary>
    /// These messages repeat MinMinutes and MaxMinutes in words; 44,640 is 31 × 1,440. Changing a
    /// bound means changing its text too.
    /// </summary>
    public const string EndNotAfterStartError = "The end time must be after the start time.";
    public const string TooShortError = "An arrival window must be at least 15 minutes long.";
    public const string TooLongError = "A scheduled window can't be longer than 31 days.";

    /// <summary>
    /// The mark between the two ends of a window: an en dash with a space on either side.
    /// </summary>
    public const string RangeSeparator = " – ";

    /// <summary>
    /// The stored default window length when it lies within <see cref="MinMinutes"/> and <see cref="MaxMinutes"/>;
    /// otherwise null.
    /// </summary>
    public static int? ConfiguredDefaultWindowMinutes(int? stored)
        => stored is >= MinMinutes and <= MaxMinutes ? stored : null;

    /// <summary>
    /// The window length a caller should use when the user hasn't picked an end time: the organisation's configured
    /// default if there is one, else two hours.
    /// </summary>
    public static int DefaultWindowMinutes(int? organizationDefault)
        => organizationDefault is >= MinMinutes and <= MaxMinutes ? organizationDefault.Value : 120;

    /// <summary>
    /// Whether an organisation setting the user typed in is usable, checked against the same bounds as a window.
    /// Returns the error message, or null when the value is usable or missing.
    /// </summary>
    public static string? ValidateDefaultWindowMinutes(int? minutes)
        => minutes is { } value
            ? value < MinMinutes ? TooShortError
            : value > MaxMinutes ? TooLongError
            : null
            : null;

    /// <summary>The minutes between <paramref name="start"/> and <paramref name="end"/>.</summary>
    public static bool TryGetDurationMinutes(DateTime start, DateTime end, out int minutes, out string error)
    {
        // On failure the minutes are always zero.
        minutes = 0;
        if (end <= start)
        {
            error = EndNotAfterStartError;
            return false;
        }

        // Rounding is to the nearest whole minute with halves going up, so 14.5 minutes becomes 15
        // and passes, while 14 minutes 29 seconds becomes 14 and fails.
        var whole = (int)Math.Round((end - start).TotalMinutes, MidpointRounding.AwayFromZero);
        error = whole < MinMinutes ? TooShortError : whole > MaxMinutes ? TooLongError : null;
        if (error is not null)
        {
            return false;
        }
        minutes = whole;
        return true;
    }

    /// <summary>
    /// Resolves the duration to save from what a caller was given. An end time wins and is converted here.
    /// Without an end time, the given duration is kept as it is.
    /// </summary>
    public static bool TryResolveDuration(DateTime start, DateTime? end, int? durationMinutes, out int? resolvedMinutes, out string? error)
    {
        // Without an end time the given duration is returned unchecked. Null, zero or
        // out-of-bounds values pass through as they are.
        resolvedMinutes = durationMinutes;
        error = null;
        if (end is null)
        {
            return true;
        }

        if (!TryGetDurationMinutes(start, end.Value, out var minutes, out error))
        {
            // On failure the result is null, not the given duration, so a bad end time never
            // leaves a stale duration behind.
            resolvedMinutes = null;
            return false;
        }

        resolvedMinutes = minutes;
        return true;
    }

    /// <summary>
    /// The start and the duration that a day, a start time of day, an optional end day and an optional end time
    /// add up to.
    ///
    /// The start is built with <see cref="DateTime.SpecifyKind(DateTime, DateTimeKind)"/> and
    /// <see cref="DateTimeKind.Unspecified"/>, because it is a moment on the organisation's clock. It is not the
    /// server's local time and not UTC.
    /// </summary>
    public static bool TryCombine(DateTime day, TimeSpan startTime, DateTime? endDay, TimeSpan? endTime, out DateTime start, out int? durationMinutes, out string? error)
    {
        // The start is assigned before any check so the out value is set on every return. When the
        // method returns false it has not been validated.
        start = DateTime.SpecifyKind(day.Date + startTime, DateTimeKind.Unspecified);
        durationMinutes = null;
        error = null;

        // The range is half-open: 24:00 is rejected as a start time because it belongs to the next
        // day.
        if (startTime < TimeSpan.Zero || startTime >= TimeSpan.FromDays(1))
        {
            error = "The start time isn't a valid time of day.";
            return false;
        }

        if (endTime is null)
        {
            return true;
        }

        // Unlike the start, the end may equal a full day, so an end of 24:00 on Mar 5 becomes Mar
        // 6 00:00 and a window can close exactly at the next midnight.
        if (endTime.Value < TimeSpan.Zero || endTime.Value > TimeSpan.FromDays(1))
        {
            error = "The end time isn't a valid time of day.";
            return false;
        }

        // Without an end day the end falls on the start's day, so an end time before the start
        // time fails rather than rolling into the next day. DateTime comparison and subtraction
        // use ticks only, so the end's kind does not affect the duration.
        var end = endDay.GetValueOrDefault(day).Date + endTime.Value;
        if (!TryGetDurationMinutes(start, end, out var minutes, out error))
        {
            return false;
        }

        durationMinutes = minutes;
        return true;
    }

    /// <inheritdoc cref="TryCombine(DateTime, TimeSpan, DateTime?, TimeSpan?, out DateTime, out int?, out string?)"/>
    public static bool TryCombine(DateTime day, TimeSpan startTime, TimeSpan? endTime, out DateTime start, out int? durationMinutes, out string? error)
        => TryCombine(day, startTime, endDay: null, endTime, out start, out durationMinutes, out error);

    /// <summary>
    /// The earliest start that could still overlap a range beginning at <paramref name="rangeStart"/>. A job may
    /// have started up to <see cref="MaxMinutes"/> earlier and still be running into the range. A bounded query
    /// therefore moves its lower bound back by this much and works out the real end afterwards.
    /// </summary>
    public static DateTime EarliestOverlappingStart(DateTime rangeStart)
        => rangeStart.AddMinutes(-MaxMinutes);

    /// <summary>
    /// How a window reads inside the day <paramref name="day"/>. A window that starts and ends on that day shows
    /// only its times. A window that ends exactly at the following midnight counts as the same day. Any other
    /// window gets the full label with its start day.
    /// </summary>
    public static string FormatForDay(DateTime start, int? durationMinutes, DateTime day)
    {
        var end = EndOf(start, durationMinutes);

        // Both ends must be checked. A window that starts the day before and ends on this day
        // still gets the full label.
        if (start.Date == day.Date && (end.Date == day.Date || IsMidnightEndOfSameDay(start, end)))
        {
            return FormatTimeRange(start, durationMinutes);
        }

        return Format(start, durationMinutes);
    }

    /// <summary>
    /// Whether a window overlaps the range from <paramref name="rangeStart"/> to <paramref name="rangeEnd"/>. A
    /// start without a duration counts as the two-hour window that <see cref="EndOf"/> gives it.
    /// </summary>
    public static bool Overlaps(DateTime start, int? durationMinutes, DateTime rangeStart, DateTime rangeEnd)
        => start < rangeEnd && EndOf(start, durationMinutes) > rangeStart;

    /// <summary>
    /// Where a window with this duration ends, e.g. 30 minutes after a half-hour window opens. A start without a
    /// positive duration ends two hours later.
    /// </summary>
    public static DateTime EndOf(DateTime start, int? durationMinutes)
        => start.AddMinutes(durationMinutes is > 0 ? durationMinutes.Value : DefaultWindowMinutes(null));

    /// <summary>
    /// How a window's times read: <c>"10:00 AM – 11:30 AM"</c>. When the window ends on a later day, the end
    /// carries its day: <c>"10:00 PM – Fri Mar 6, 1:30 AM"</c>. An end exactly at the next midnight doesn't count
    /// as a later day.
    ///
    /// The start's day is not part of this text. <see cref="Format(DateTime, int?, bool)"/> is the full label that
    /// includes it.
    /// </summary>
    public static string FormatTimeRange(DateTime start, int? durationMinutes)
    {
        var end = EndOf(start, durationMinutes);
        // A 10:00 PM start with 120 minutes ends at next-day midnight and reads "10:00 PM – 12:00
        // AM", not with Friday's date.
        var endText = end.Date == start.Date || IsMidnightEndOfSameDay(start, end)
            ? Time(end)
            : $"{Day(end)}, {Time(end)}";
        return $"{Time(start)}{RangeSeparator}{endText}";
    }

    /// <summary>
    /// <c>"Thu Mar 5, 2:00 PM – 3:00 PM"</c> — the range with the start's day in front, using the same pieces as
    /// <see cref="FormatTimeRange"/>.
    ///
    /// <paramref name="includeYear"/> puts the start's year after the day: <c>"Thu Mar 5, 2026, 2:00 PM – 3:00 PM"</c>.
    /// </summary>
    public static string Format(DateTime start, int? durationMinutes, bool includeYear = false)
    {
        // The year comes from the start only, even when the window ends in the next year.
        var label = $"{Day(start)}{(includeYear ? $", {start.ToString("yyyy", Culture)}" : string.Empty)}, {FormatTimeRange(start, durationMinutes)}";

        return label;
    }

    /// <inheritdoc cref="Format(DateTime, int?, bool)"/>
    public static string Format(DateTime? start, int? durationMinutes, string none = "Not scheduled", bool includeYear = false)
        => start is { } value
            ? Format(value, durationMinutes, includeYear)
            : none;

    /// <summary>Minutes as <c>"45 min"</c>, <c>"2 hr"</c> or <c>"1 hr 45 min"</c>.</summary>
    public static string FormatDuration(int minutes)
    {
        // Zero minutes reads "0 min". Exactly 120 reads "2 hr", and 105 reads "1 hr 45 min".
        var hours = minutes / 60;
        var remainder = minutes % 60;
        if (hours == 0)
        {
            return $"{remainder} min";
        }

        return remainder == 0 ? $"{hours} hr" : $"{hours} hr {remainder} min";
    }

    private static bool IsMidnightEndOfSameDay(DateTime start, DateTime end)
        // A window that ends exactly at midnight must not look like it spans two days.
        => end.TimeOfDay == TimeSpan.Zero && end.Date == start.Date.AddDays(1);

    // Invariant culture, so labels read the same on every machine.
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>The day part of a window's label, e.g. <c>"Thu Mar 5"</c>.</summary>
    private static string Day(DateTime d) => d.ToString("ddd MMM d", Culture);

    /// <summary>
    /// Under the invariant culture "tt" gives AM or PM, and "h" has no leading zero, so 9:05 reads
    /// "9:05 AM".
    /// </summary>
    private static string Time(DateTime d) => d.ToString("h:mm tt", Culture);
}
