namespace Flex.Services;

/// <summary>Pricing state of a line: whether it is manual, configured, its tier and member pricing.</summary>
public class LinePricingStatus
{
    /// <summary>
    /// Each flag is set independently; this class keeps no rule between them.
    /// </summary>
    public bool IsManual { get; set; }
    public bool IsConfigured { get; set; }
    public string? TierLabel { get; set; }

    /// <summary>The customer gets the member price.</summary>
    public bool IsMemberPrice { get; set; }
}
