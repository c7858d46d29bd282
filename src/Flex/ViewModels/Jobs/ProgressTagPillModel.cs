namespace Flex.ViewModels.Jobs;

/// <summary>
/// One pill for the shared job-tag-strip partial — the tag's name and color,
/// and whether to render it small. Page-only (Jobs/Details), so it lives apart
/// from BusinessConnectionView.
/// </summary>
public sealed record ProgressTagPillModel(string Name, string ColorHex, bool Small = false);
