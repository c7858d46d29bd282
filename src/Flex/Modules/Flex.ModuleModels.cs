/*
 * Defines the immutable records for a catalog module and an industry, with flags derived from a
 * module's tier and coming-soon state that say whether it is optional and whether it can be turned
 * on.
 */
namespace Flex.Modules;

public sealed record FlexModule(
    string Key,
    string Name,
    string Description,
    string Icon,
    ModulePricingTier PricingTier,
    decimal MonthlyPrice,
    IReadOnlyList<string> RecommendedIndustries,
    IReadOnlyList<string> DependsOn,
    bool IsComingSoon = false,
    bool RequiresDataProcessingAck = false)
{
    public bool IsOptional => PricingTier != ModulePricingTier.Included;

    public bool CanActivate => IsOptional && !IsComingSoon;

    /// <summary>
    /// Null or empty gives false; unlike the catalog lookups, Contains here is case-sensitive, so
    /// "Construction" does not match "construction".
    /// </summary>
    public bool IsRecommendedFor(string industry) =>
        !string.IsNullOrEmpty(industry) && RecommendedIndustries.Contains(industry);
}

public sealed record FlexIndustry(
    string Key,
    string Name,
    string Description,
    string Icon,
    IReadOnlyList<string> DefaultModules);
