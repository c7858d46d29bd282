namespace Flex.ViewModels.Jobs;

/// <summary>
/// One paintable field of the job-detail tag UI plus its color — just enough for a
/// shared partial to render the matching <c>ProgressTags.RestyleAll()</c> targets
/// (<c>data-custom-color</c> on a label, <c>data-custom-border</c> on an input).
/// Page-only (Jobs/Details), so it lives apart from BusinessConnectionView.
/// </summary>
public sealed record ProgressTagColorFieldModel(string FieldName, string FieldId, string Value);
