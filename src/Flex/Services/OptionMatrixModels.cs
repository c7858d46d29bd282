/*
 * Plain data holders for template generation: a result counting created, skipped and restored
 * items with their names and errors, a preview splitting names into new, existing and deactivated
 * groups, and an integer-keyed map of integer lists.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public class GenerationResult
{
    public int CreatedCount { get; set; }
    public int SkippedCount { get; set; }
    public int RestoredCount { get; set; }
    public List<ItemTemplate> CreatedItems { get; set; } = new();
    public List<string> SkippedNames { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    /// <summary>
    /// Depends only on Errors, so a run that skips everything and creates nothing still reports
    /// success.
    /// </summary>
    public bool Success => Errors.Count == 0;
}

public class GenerationPreview
{
    public int NewCount { get; set; }
    public int ExistingCount { get; set; }
    public int DeactivatedCount { get; set; }
    /// <summary>
    /// Sums the three counts without looking at the name lists; counts 2, 3 and 1 give 6 whatever
    /// the lists hold.
    /// </summary>
    public int TotalCombinations => NewCount + ExistingCount + DeactivatedCount;
    public List<string> NewItemNames { get; set; } = new();
    public List<string> ExistingItemNames { get; set; } = new();
    public List<string> DeactivatedItemNames { get; set; } = new();
}

/// <summary>
/// Adds no members; every key maps to a list of ints.
/// </summary>
public class OptionSelection : Dictionary<int, List<int>>
{
}
