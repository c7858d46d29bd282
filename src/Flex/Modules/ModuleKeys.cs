/*
 * Holds fixed string keys for industries and modules, and an enum of module pricing tiers.
 */
namespace Flex.Modules
{
    public static class IndustryKeys
    {
        public const string General = "general";
        public const string DoorDistribution = "door-distribution";
        public const string SiteSolutions = "site-solutions";
        public const string Construction = "construction";
        public const string FieldService = "field-service";
        public const string Retail = "retail";
    }

    public static class ModuleKeys
    {
        public const string Scheduling = "scheduling";
        public const string TextMessaging = "text-messaging";
        public const string Assistant = "ai-assistant";
        public const string GoogleLsaLeads = "google-lsa-leads";
    }

    /// <summary>
    /// Each tier has an explicit number, so adding or reordering members leaves existing values
    /// unchanged; Included is the zero default.
    /// </summary>
    public enum ModulePricingTier
    {
        Included = 0,
        AddOn = 1,
        Enterprise = 2
    }
}
