namespace Flex.Modules;

/// <summary>
/// A single add-on module: a direct route plus job/nav surfacing and scheduling dependencies. This is the
/// code catalog — entitlement is stored on Organization.EnabledModulesJson (managed in /SuperAdmin).
/// </summary>
public class FlexModule
{
    /// <summary>
    /// Every argument is stored as given with no null or key validation, so catalog entries must
    /// supply non-null lists; an empty array means "none".
    /// </summary>
    public FlexModule(string key, string name, string description, string iconClass, ModulePricingTier tier,
        decimal monthlyPrice, IReadOnlyList<string> recommendedFor, IReadOnlyList<string> requires,
        bool adminOptional)
    {
        // Properties are get-only, so a module cannot change after the static catalog is built.
        Key = key; Name = name; Description = description; IconClass = iconClass; Tier = tier;
        MonthlyPrice = monthlyPrice; RecommendedFor = recommendedFor; Requires = requires;
        // When false, the module has no per-organization off switch for the owner or editor.
        AdminOptional = adminOptional;
    }

    /// <summary>Stable machine key, e.g. "scheduling". Stored on orgs and used in module-root mappings.</summary>
    public string Key { get; }
    /// <summary>Display name, e.g. "Scheduling".</summary>
    public string Name { get; }
    /// <summary>One-line description shown on the upgrade/request page and in /SuperAdmin/Packages.</summary>
    public string Description { get; }
    /// <summary>Font Awesome icon class used in the nav bar and quote-request section.</summary>
    public string IconClass { get; }
    /// <summary>Base package this add-on is offered to (same meaning as the /signup/package tier key).</summary>
    public ModulePricingTier Tier { get; }
    /// <summary>Display price only — no Stripe Price ID exists yet, so price-specific orders fall back to a paid quote.</summary>
    public decimal MonthlyPrice { get; }
    /// <summary>Industry keys where this module is pre-checked on the request form (defaults, never forced).</summary>
    public IReadOnlyList<string> RecommendedFor { get; }
    /// <summary>Module keys this module hard-depends on (Scheduling requires none).</summary>
    public IReadOnlyList<string> Requires { get; }
    /// <summary>True when the org owner/editor can turn this module off for their organization. The route
    /// itself stays enabled for everyone else.</summary>
    public bool AdminOptional { get; }
}

/// <summary>
/// A preset module bundle biasing the request form toward the organization's vertical. Purely a default —
/// nothing here gives or locks a feature.
/// </summary>
public class FlexIndustry
{
    /// <summary>
    /// Like FlexModule, stores arguments unchecked; the RecommendedModules keys are expected to
    /// name entries in ModuleCatalog.Modules.
    /// </summary>
    public FlexIndustry(string key, string name, string description, string iconClass,
        IReadOnlyList<string> recommendedModules)
    {
        Key = key; Name = name; Description = description; IconClass = iconClass;
        RecommendedModules = recommendedModules;
    }

    /// <summary>Stable machine key, e.g. "site-solutions". Stored on Organization.Industry.</summary>
    public string Key { get; }
    /// <summary>Display name, e.g. "Site Solutions".</summary>
    public string Name { get; }
    /// <summary>
    /// Shown on the request form beside the industry name.
    /// </summary>
    public string Description { get; }
    /// <summary>
    /// Font Awesome class for the industry chip.
    /// </summary>
    public string IconClass { get; }
    /// <summary>Module keys this industry pre-checks on the request form.</summary>
    public IReadOnlyList<string> RecommendedModules { get; }
}
