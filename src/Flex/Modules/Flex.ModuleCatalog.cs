/*
 * Keeps the fixed lists of modules and industries the app offers, plus lookup helpers over them.
 * Modules and industries refer to each other by key: a module lists recommended industry keys and
 * prerequisite module keys, an industry lists default module keys, and as listed here each of
 * these matches a Key in the lists. Lookups ignore case and return the first match.
 */
namespace Flex.Modules;

public static class ModuleCatalog
{
    /// <summary>
    /// All four modules are AddOn tier, so each is optional; text-messaging and google-lsa-leads
    /// are flagged coming soon, which leaves scheduling and ai-assistant as the only ones whose
    /// CanActivate is true. Text-messaging depends on scheduling, and ai-assistant recommends no
    /// industry and is the only module with RequiresDataProcessingAck set.
    /// </summary>
    public static readonly IReadOnlyList<FlexModule> Modules = new[]
    {
        new FlexModule(
            Key: "scheduling",
            Name: "Scheduling",
            Description: "Plan jobs on a calendar and dispatch board: schedule dates and crews, track estimated vs. scheduled work, auto-transition jobs into In Progress, and open jobs directly from the calendar.",
            Icon: "fa-calendar-alt",
            PricingTier: ModulePricingTier.AddOn,
            MonthlyPrice: 49m,
            RecommendedIndustries: new[] { "door-distribution", "site-solutions", "construction", "field-service" },
            DependsOn: Array.Empty<string>()),
        new FlexModule(
            Key: "text-messaging",
            Name: "Text Messaging",
            Description: "Keep customers in the loop by text. Technicians tap \"I'm on my way\" on a scheduled job and the customer gets an automated message with the crew's ETA; appointment reminders and completion notices follow.",
            Icon: "fa-sms",
            PricingTier: ModulePricingTier.AddOn,
            MonthlyPrice: 0m,
            RecommendedIndustries: new[] { "site-solutions", "construction", "field-service" },
            DependsOn: new[] { "scheduling" },
            IsComingSoon: true),
        new FlexModule(
            Key: "ai-assistant",
            Name: "AI Assistant",
            Description: "An in-app assistant that answers questions about your business and does the busy work for you — no API keys to manage, no setup. Ask it to find a customer's open invoices, draft a purchase order, or summarize the day; it works with your data and confirms before making any change. Includes $35 of usage a month ($1 during the free trial); top up any time.",
            Icon: "fa-wand-magic-sparkles",
            PricingTier: ModulePricingTier.AddOn,
            MonthlyPrice: 70m,
            RecommendedIndustries: Array.Empty<string>(),
            DependsOn: Array.Empty<string>(),
            IsComingSoon: false,
            RequiresDataProcessingAck: true),
        new FlexModule(
            Key: "google-lsa-leads",
            Name: "Google LSA Leads",
            Description: "Get your Google Local Services Ads leads (calls, messages and bookings) in Flex within minutes. Triage them in a lead inbox and turn a good lead into a customer and a draft job in one click, so you can see which jobs your ad spend brought in.",
            Icon: "fa-bullhorn",
            PricingTier: ModulePricingTier.AddOn,
            MonthlyPrice: 0m,
            RecommendedIndustries: new[] { "field-service", "construction", "site-solutions" },
            DependsOn: Array.Empty<string>(),
            IsComingSoon: true)
    };

    /// <summary>
    /// Four of the six industries default to the scheduling module, while general and retail
    /// default to none; these keys are the values used in the modules' RecommendedIndustries.
    /// </summary>
    public static readonly IReadOnlyList<FlexIndustry> Industries = new[]
    {
        new FlexIndustry(
            Key: "general",
            Name: "General",
            Description: "Inventory, jobs and invoicing with no industry-specific defaults.",
            Icon: "fa-boxes",
            DefaultModules: Array.Empty<string>()),
        new FlexIndustry(
            Key: "door-distribution",
            Name: "Door & Hardware Distribution",
            Description: "Door, frame and hardware distributors with scheduled deliveries and installs.",
            Icon: "fa-door-open",
            DefaultModules: new[] { "scheduling" }),
        new FlexIndustry(
            Key: "site-solutions",
            Name: "Site Solutions",
            Description: "Site services with crews dispatched to scheduled jobs.",
            Icon: "fa-hard-hat",
            DefaultModules: new[] { "scheduling" }),
        new FlexIndustry(
            Key: "construction",
            Name: "Construction",
            Description: "Contractors managing materials and scheduled job phases.",
            Icon: "fa-tools",
            DefaultModules: new[] { "scheduling" }),
        new FlexIndustry(
            Key: "field-service",
            Name: "Field Service",
            Description: "Service businesses dispatching technicians to appointments.",
            Icon: "fa-truck",
            DefaultModules: new[] { "scheduling" }),
        new FlexIndustry(
            Key: "retail",
            Name: "Retail / Wholesale",
            Description: "Stock, sales orders and purchasing without job scheduling.",
            Icon: "fa-store",
            DefaultModules: Array.Empty<string>())
    };

    /// <summary>
    /// A null or empty key returns null without searching; otherwise keys are compared ordinally
    /// ignoring case, so FindModule("Scheduling") returns the scheduling entry, and with duplicate
    /// keys only the first could ever be found.
    /// </summary>
    public static FlexModule? FindModule(string? key) =>
        string.IsNullOrEmpty(key)
            ? null
            : Modules.FirstOrDefault(m => string.Equals(m.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Follows the same rules as FindModule: null or empty gives null, and FindIndustry("RETAIL")
    /// returns the Retail / Wholesale entry.
    /// </summary>
    public static FlexIndustry? FindIndustry(string? key) =>
        string.IsNullOrEmpty(key)
            ? null
            : Industries.FirstOrDefault(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True only for a non-empty key that matches a module ignoring case; IsComingSoon is not
    /// checked, so text-messaging counts as known.
    /// </summary>
    public static bool IsKnownModule(string? key) => FindModule(key) is not null;
}
