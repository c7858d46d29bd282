namespace Flex.Services;

/// <summary>
/// Outcome of propagating an organization's name into its persisted default daily tasks and
/// standup templates. Populated even on failure (<see cref="ErrorMessage"/>) so a caller can
/// tell the admin exactly what happened instead of swallowing the exception.
/// </summary>
public class NamePropagationResult
{
    /// <summary>True when propagation completed (even with zero updates); false when it aborted on an error.</summary>
    public bool Success { get; set; } = true;

    /// <summary>Number of persisted rows actually renamed.</summary>
    public int UpdatedCount { get; set; }

    /// <summary>Number of candidate rows skipped because their name intentionally does not reference the org (manual-rename semantics).</summary>
    public int SkippedCount { get; set; }

    /// <summary>A caller-facing reason when <see cref="Success"/> is false (the primary organization save itself still succeeded).</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// The "old name" token that the updated rows used to refer to before the rename (the
    /// matched legacy template prefix, org name, or legacy code), for the success message, e.g.
    /// "[Old Org] Daily …" -> "[New Org] Daily …", "Worklog Review: Old Org" -> "Worklog Review: New Org".
    /// </summary>
    public List<string> UpdatedNames { get; set; } = new();

    /// <summary>The skipped rows' current names, so the UI can explain why some defaults weren't updated.</summary>
    public List<string> SkippedNames { get; set; } = new();
}
