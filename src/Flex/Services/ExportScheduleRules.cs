using Flex.Models;

namespace Flex.Services;

/// <summary>
/// The arithmetic behind a scheduled export, kept free of the database,
/// the clock and the hosted service so every edge case can be tested
/// directly.
///
/// Everything is in UTC.
/// </summary>
public static class ExportScheduleRules
{
    /// <summary>
    /// How long a produced download link stays live. A week covers a
    /// finance team's normal processing lag over a weekend; the file is
    /// removed when the link lapses or an admin revokes it.
    /// </summary>
    public static readonly TimeSpan DownloadLinkLifetime = TimeSpan.FromDays(7);

    /// <summary>
    /// A run that started this long ago with no completion time is
    /// treated as having died rather than as still in flight. Without
    /// this an abnormal termination leaves the schedule wedged forever,
    /// because nothing else would ever clear the flag.
    /// </summary>
    public static readonly TimeSpan StaleRunAfter = TimeSpan.FromHours(6);

    /// <summary>
    /// The first moment, strictly after <paramref name="afterUtc"/>, that
    /// a schedule of this kind should run at <paramref name="hourUtc"/>.
    ///
    /// "After" rather than "at or after": the caller uses it to compute
    /// the <i>next</i> occurrence once a run has happened, and a run that
    /// finished exactly on the hour must not be scheduled for the same
    /// instant again.
    /// </summary>
    public static DateTime NextRunAfter(ExportScheduleFrequency frequency,
        int hourUtc, DayOfWeek weeklyDay, DateTime afterUtc)
    {
        if (hourUtc is < 0 or > 23)
            throw new ArgumentOutOfRangeException(nameof(hourUtc));

        // This only relabels the kind and never converts. A local time passed in is read as if it
        // were already UTC.
        var after = DateTime.SpecifyKind(afterUtc, DateTimeKind.Utc);
        // This is the run hour on the same calendar day. For a daily run at hour 6, an after time
        // of 05:59 gives 06:00 that day, and 06:00 gives 06:00 the next day.
        var candidate = after.Date.AddHours(hourUtc);

        if (frequency == ExportScheduleFrequency.Weekly)
        {
            // Forward to the configured weekday. Daily has no such step,
            // so the two can never disagree about which day a run lands
            // on.
            var advance = ((int)weeklyDay - (int)candidate.DayOfWeek + 7) % 7;
            // Days forward to the configured weekday. From a Friday to a Monday this is (1 - 5 +
            // 7) % 7 = 3.
            candidate = candidate.AddDays(advance);
            // If it is already the configured weekday but that hour has passed, the run moves to
            // the same weekday next week.
            if (candidate <= after) candidate = candidate.AddDays(7);
        }
        else if (candidate <= after)
        {
            candidate = candidate.AddDays(1);
        }

        return candidate;
    }

    /// <summary>
    /// True when a schedule should start a run now: it is not already
    /// running, and either an admin asked for one or it is enabled and
    /// its time has come.
    /// </summary>
    public static bool IsDue(OrganizationExportSchedule schedule,
        DateTime nowUtc)
    {
        // This is checked first, so an admin's run request cannot start a second run on top of one
        // in flight.
        if (IsRunning(schedule, nowUtc)) return false;

        // A requested run goes ahead even when the schedule is disabled.
        if (schedule.RunRequestedUtc is not null) return true;

        return schedule.IsEnabled && schedule.NextRunUtc is not null &&
               schedule.NextRunUtc <= nowUtc;
    }

    /// <summary>
    /// True while a run is underway: started but not finished, and not
    /// so old that it must have died. The guard against a schedule
    /// firing on top of itself when one run outlasts the gap to the
    /// next.
    /// </summary>
    public static bool IsRunning(OrganizationExportSchedule schedule,
        DateTime nowUtc)
    {
        if (schedule.LastRunStartedUtc is not { } started) return false;

        // A completion time earlier than the start belongs to the previous run, so the current run
        // is still unfinished.
        var unfinished = schedule.LastRunCompletedUtc is null ||
                         schedule.LastRunCompletedUtc < started;

        // A run started at 00:00 with no completion stops counting as running at 06:00.
        return unfinished && nowUtc - started < StaleRunAfter;
    }
}
