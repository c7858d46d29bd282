namespace Flex.Services;

/// <summary>
/// Result of a reprice: every line that changed (by id) and whether the job was frozen.
/// </summary>
public class RepriceResult
{
    public List<int> ChangedJobItemIds { get; } = new();
    /// <summary>
    /// This count is derived from ChangedJobItemIds, so it always equals the number of ids added.
    /// </summary>
    public int LinesRepriced => ChangedJobItemIds.Count;
    public bool Frozen { get; set; }
}
