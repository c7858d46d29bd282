using System;
using System.Collections.Generic;

namespace Flex.ViewModels.Items;

/// <summary>
/// What a call site wants from a code lookup: which kind wins an ambiguous
/// collision, and which barcode type to search.
/// </summary>
public class BarcodeLookupOptions
{
    /// <summary>Which kind wins an ambiguous collision.</summary>
    public BarcodePreference Prefer { get; set; }

    /// <summary>"Name" or "AlternativeKey"; null searches every column.</summary>
    public string? Type { get; set; }

    /// <summary>Default options.</summary>
    public static BarcodeLookupOptions Default => new();

    /// <summary>
    /// Prefers counted product.
    /// </summary>
    public static BarcodeLookupOptions Product => new() { Prefer = BarcodePreference.Product };
}

/// <summary>One entity a code matched, in enough detail for the caller to act.</summary>
public class BarcodeCandidate
{
    /// <summary>
    /// Single copies this Kind onto the result and uses it to decide whether Id becomes ItemId or
    /// ItemTemplateId.
    /// </summary>
    public BarcodeMatchKind Kind { get; set; }
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string BarcodeType { get; set; } = string.Empty;
    public bool IsPrimary { get; set; }
}

/// <summary>
/// The result of resolving one scanned code for one call site.
/// Exactly one of <see cref="ItemId"/> and <see cref="ItemTemplateId"/> is
/// set when <see cref="Kind"/> is a single match. <see cref="Candidates"/>
/// is always populated for an ambiguity.
/// </summary>
public class BarcodeLookupResult
{
    /// <summary>The code that was looked up, as entered.</summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>Outcome.</summary>
    public BarcodeMatchKind Kind { get; set; }

    /// <summary>Set when <see cref="Kind"/> is <see cref="BarcodeMatchKind.Item"/>.</summary>
    public int? ItemId { get; set; }

    /// <summary>Set when <see cref="Kind"/> is <see cref="BarcodeMatchKind.ItemTemplate"/>.</summary>
    public int? ItemTemplateId { get; set; }

    /// <summary>Display name of the matched entity; null unless a single match.</summary>
    public string? Name { get; set; }

    /// <summary>Barcode type of the matched string; null unless a single match.</summary>
    public string? MatchedType { get; set; }

    /// <summary>Every entity the code matched. One element for a clean
    /// single, several for an ambiguity, none for <c>None</c>.</summary>
    public List<BarcodeCandidate> Candidates { get; set; } = new();

    /// <summary>True when a single entity was found.</summary>
    public bool Found => Kind is BarcodeMatchKind.Item or BarcodeMatchKind.ItemTemplate;

    /// <summary>
    /// Only Kind and Code are set. The ids, Name and MatchedType stay null, Candidates is empty,
    /// and Found is false.
    /// </summary>
    public static BarcodeLookupResult NotFound(string code) =>
        new()
        {
            Kind = BarcodeMatchKind.None,
            Code = code
        };

    /// <summary>
    /// Id lands in ItemId or ItemTemplateId according to match.Kind. If that Kind is neither Item
    /// nor ItemTemplate, both ids stay null while Name and MatchedType are still copied. Candidates
    /// always holds just this match.
    /// </summary>
    public static BarcodeLookupResult Single(string code, BarcodeCandidate match) =>
        new()
        {
            Kind = match.Kind,
            Code = code,
            ItemId = match.Kind == BarcodeMatchKind.Item ? match.Id : null,
            ItemTemplateId = match.Kind == BarcodeMatchKind.ItemTemplate ? match.Id : null,
            Name = match.Name,
            MatchedType = match.BarcodeType,
            Candidates = new List<BarcodeCandidate> { match }
        };

    /// <summary>
    /// Candidates is the passed list itself, so later changes to that list show through here. The
    /// single-match fields stay null and Found is false.
    /// </summary>
    public static BarcodeLookupResult FromAmbiguous(string code, List<BarcodeCandidate> candidates) =>
        new()
        {
            Kind = BarcodeMatchKind.Ambiguous,
            Code = code,
            Candidates = candidates
        };
}
