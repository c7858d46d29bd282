/*
 * Holds a string-to-nullable-integer mapping and an operation's tallies, warnings, errors and
 * added options; success means no errors.
 */
namespace Flex.Services;

public class PropertyMapping : Dictionary<string, int?>
{
}

public class AssignmentResult
{
    public int AssignedCount { get; set; }

    public int SkippedCount { get; set; }

    public List<string> Warnings { get; set; } = new();

    public List<string> Errors { get; set; } = new();

    public List<string> NewOptionsAdded { get; set; } = new();

    public bool Success => Errors.Count == 0;
}
