namespace Flex.ViewModels.Settings;

// The result of a schedule-row write (save config or queue a manual run).
// Keyed validation errors ride along too so the page can mark specific fields
// without a second round-trip.
public sealed record ExportScheduleResult(
    bool Succeeded,
    string Message,
    IReadOnlyDictionary<string, string> Errors)
{
    /// <summary>
    /// Errors is always an empty map, never null, so the page can read it without a check.
    /// </summary>
    public static ExportScheduleResult Ok(string message)
        => new(true, message, new Dictionary<string, string>());

    /// <summary>
    /// A null errors argument becomes an empty map.
    /// </summary>
    public static ExportScheduleResult Fail(
        string message,
        IReadOnlyDictionary<string, string>? errors = null)
        => new(false, message, errors ?? new Dictionary<string, string>());
}
