using Flex.Models;

namespace Flex.ViewModels.Tags;

/// <summary>The slimmest tag shape — id/name/color, nothing else.</summary>
public sealed record TagChip(int Id, string Name, string ColorHex);

/// <summary>A tag with its usage counts — for the tags screen.</summary>
public sealed record TagUsage(
    int Id,
    string Name,
    string ColorHex,
    bool IsActive,
    int CustomerCount,
    int JobCount);

/// <summary>Outcome of a tag mutation.</summary>
public sealed class TagWriteResult
{
    public TagWriteOutcome Outcome { get; init; }
    public Tag? Tag { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Derived from Outcome alone; Tag and Message play no part.
    /// </summary>
    public bool Succeeded => Outcome == TagWriteOutcome.Success;

    /// <summary>
    /// The message is optional here, unlike Fail, where it is required.
    /// </summary>
    public static TagWriteResult Ok(Tag tag, string? message = null) =>
        new() { Outcome = TagWriteOutcome.Success, Tag = tag, Message = message };

    /// <summary>
    /// Tag stays null, so a failed result never carries a tag.
    /// </summary>
    public static TagWriteResult Fail(TagWriteOutcome outcome, string message) =>
        new() { Outcome = outcome, Message = message };
}

/// <summary>Outcome of replacing a customer's tag set.</summary>
public sealed class TagSetResult
{
    public TagSetOutcome Outcome { get; init; }
    /// <summary>
    /// Only Outcome decides success; the lists below default to empty arrays rather than null.
    /// </summary>
    public bool Succeeded => Outcome == TagSetOutcome.Success;

    /// <summary>The customer's tags after the change.</summary>
    public IReadOnlyList<TagChip> Tags { get; init; } = Array.Empty<TagChip>();

    /// <summary>Names that were new and created during the save.</summary>
    public IReadOnlyList<string> Created { get; init; } = Array.Empty<string>();

    /// <summary>Names skipped with a reason.</summary>
    public IReadOnlyList<(string Name, string Reason)> Rejected { get; init; } =
        Array.Empty<(string, string)>();
}
