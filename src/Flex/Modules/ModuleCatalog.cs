namespace Flex.Modules;

/// <summary>
/// Code-defined catalog of optional add-on modules and industry presets. Sits exactly like a lower-tier
/// section: one route, one nav link, and a section mapping in OrganizationAccessService that surfaces it on
/// jobs/nav — but gates at the ROUTE rather than the whole section, because scheduling is consumed both as
/// its own big section (apps/scheduling) and folded into door-distribution jobs.
/// </summary>
public static class ModuleCatalog
{
    /// <summary>The add-on modules, in display order.</summary>
    public static readonly IReadOnlyList<FlexModule> Modules = new FlexModule[]
    {
        new(
            key: "scheduling",
            name: "Scheduling",
            description: "Plan jobs on a calendar and dispatch board: schedule dates and crews, track estimated vs. scheduled work, auto-transition jobs into In Progress, and open jobs directly from the calendar.",
            iconClass: "fa-calendar-alt",
            tier: ModulePricingTier.AddOn,
            monthlyPrice: 49m,
            recommendedFor: new[] { "door-distribution", "site-solutions", "construction", "field-service" },
            requires: Array.Empty<string>(),
            adminOptional: false
        ),
        new(
            key: "text-messaging",
            name: "Text Messaging",
            description: "Keep customers in the loop by text. Technicians tap \"I'm on my way\" on a scheduled job and the customer gets an automated message with the crew's ETA; appointment reminders and completion notices follow.",
            iconClass: "fa-sms",
            tier: ModulePricingTier.AddOn,
            monthlyPrice: 0m,
            recommendedFor: new[] { "site-solutions", "construction", "field-service" },
            requires: new[] { "scheduling" },
            adminOptional: true
        )
    };

    /// <summary>
    /// Industry presets for the request form. "Pre-selected" does not mean "locked in": an org sees every
    /// module (premium locked behind an upgrade), the chip merely changes which ones it ticks on arrival,
    /// and "general" anyone can request. Must stay aligned with the seeded Industry entity, per
    /// the catalog-alignment rule. The key is stored on Organization.Industry as-is.
    /// </summary>
    public static readonly IReadOnlyList<FlexIndustry> Industries = new FlexIndustry[]
    {
        new(
            key: "general",
            name: "General",
            description: "Inventory, jobs and invoicing with no industry-specific defaults.",
            iconClass: "fa-boxes",
            recommendedModules: Array.Empty<string>()
        ),
        new(
            key: "door-distribution",
            name: "Door & Hardware Distribution",
            description: "Door, frame and hardware distributors with scheduled deliveries and installs.",
            iconClass: "fa-door-open",
            recommendedModules: new[] { "scheduling" }
        ),
        new(
            key: "site-solutions",
            name: "Site Solutions",
            description: "Site services with crews dispatched to scheduled jobs.",
            iconClass: "fa-hard-hat",
            recommendedModules: new[] { "scheduling" }
        ),
        new(
            key: "construction",
            name: "Construction",
            description: "Contractors managing materials and scheduled job phases.",
            iconClass: "fa-tools",
            recommendedModules: new[] { "scheduling" }
        ),
        new(
            key: "field-service",
            name: "Field Service",
            description: "Service businesses dispatching technicians to appointments.",
            iconClass: "fa-truck",
            recommendedModules: new[] { "scheduling" }
        ),
        new(
            key: "retail",
            name: "Retail / Wholesale",
            description: "Stock, sales orders and purchasing without job scheduling.",
            iconClass: "fa-store",
            recommendedModules: Array.Empty<string>()
        )
    };

    /// <summary>Finds a module by key, or null when the key is unknown.</summary>
    public static FlexModule? FindModule(string? key)
    {
        // A null or empty key returns null before any comparison, so callers never match an entry
        // on an empty string.
        if (string.IsNullOrEmpty(key)) return null;
        // The match ignores case, so "Scheduling" and "scheduling" find the same module; if keys
        // were duplicated, the first in display order would win.
        return Modules.FirstOrDefault(m => string.Equals(m.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Finds an industry preset by key, or null when the key is unknown.</summary>
    public static FlexIndustry? FindIndustry(string? key)
    {
        // Same null/empty short-circuit as FindModule.
        if (string.IsNullOrEmpty(key)) return null;
        // Case-insensitive, so an Organization.Industry value stored with different casing still
        // resolves.
        return Industries.FirstOrDefault(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True when the key names a real module - guards against typos in route mappings.</summary>
    public static bool IsKnownModule(string? key) => FindModule(key) != null;
}
