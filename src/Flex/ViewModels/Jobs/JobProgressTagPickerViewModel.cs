namespace Flex.ViewModels.Jobs;

/// <summary>
/// What the row-level progress quick-edit tag picker dialog renders.
/// <see cref="CurrentTagId"/> is null when the row has no tag yet — the create path,
/// which sends the selection through <c>POST .../progress-events</c>; set, the
/// ambient-tag change path through <c>POST .../progress-events/{id}/tag</c>.
/// </summary>
public class JobProgressTagPickerViewModel
{
    public int JobId { get; set; }

    public int? CurrentTagId { get; set; }
    public string? CurrentTagName { get; set; }
    public string? CurrentTagColor { get; set; }

    /// <summary>
    /// False when the caller may not change this type's tag (a follower's input, or no
    /// owner list) — the dialog then shows the tag as plain text instead of a picker.
    /// </summary>
    public bool CanChange { get; set; }

    /// <summary>True when there is at least one type group to choose from, or the row already has a tag.</summary>
    public bool HasTags => Groups.Count > 0 || CurrentTagId.HasValue;

    /// <summary>
    /// HasTags reads Groups.Count, so Groups must stay non-null; with the empty default, HasTags
    /// depends only on CurrentTagId until groups are added.
    /// </summary>
    public List<JobProgressTagGroup> Groups { get; set; } = [];
}
