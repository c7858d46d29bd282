namespace Flex.Models;

/// <summary>
/// Settings for sub-unit set-up: the sub-unit name suggestions offered when a parent item is split,
/// a JSON array of patterns where {{parent}} is the parent item's name and {{unit}} its unit
/// (e.g. ["{{parent}} - {{unit}}"]).
/// </summary>
public class SubUnitConfig
{
    public int Id { get; set; }
    public string Suggestions { get; set; } = "[]";
}
