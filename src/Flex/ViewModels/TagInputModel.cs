using Flex.ViewModels.Tags;

namespace Flex.ViewModels;

/// <summary>
/// View model for the shared <c>_TagInput</c> partial: an editable pill list of tags with an
/// add combobox, posting the current tag names through hidden inputs.
/// </summary>
public class TagInputModel
{
    /// <summary>Hidden-input field name for the posted tag names. Default <c>TagNames</c>.</summary>
    public string FieldName { get; set; } = "TagNames";

    /// <summary>Current, ordered tag set (empty when creating a fresh object).</summary>
    public IReadOnlyList<TagChip> Tags { get; set; } = Array.Empty<TagChip>();

    /// <summary>When true, the add-combobox may create a brand-new tag.</summary>
    public bool AllowCreate { get; set; }

    /// <summary>Optional URL the tag set is posted to as it is edited.</summary>
    public string? AutosaveUrl { get; set; }

    /// <summary>Placeholder shown in the empty add-combobox.</summary>
    public string Placeholder { get; set; } = "Add tags…";

    /// <summary>Disable all editing (e.g. a read-only detail render).</summary>
    public bool ReadOnly { get; set; }
}
