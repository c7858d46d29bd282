using System;
using System.Collections.Generic;
using System.Linq;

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
    bool IsComingSoon = false)
{
    // Is this module optional (purchasable) vs bundled free in every plan?
    public bool IsOptional => PricingTier != ModulePricingTier.IncludedInAllPlans;

    // Can this be activated right now? (Coming Soon modules can't)
    public bool CanActivate => IsOptional && !IsComingSoon;

    /// <summary>
    /// Industry keys are compared with exact, case-sensitive equality; null or empty never matches.
    /// </summary>
    public bool IsRecommendedFor(string industry) =>
        !string.IsNullOrEmpty(industry) && RecommendedIndustries.Contains(industry);
}
