/*
 * Industry identifiers as lowercase, hyphen-separated string constants, such as door-distribution,
 * fixed at compile time.
 */
namespace Flex.Modules;

public static class IndustryKeys
{
    public const string General = "general";
    public const string DoorDistribution = "door-distribution";
    public const string SiteSolutions = "site-solutions";
    public const string Construction = "construction";
    public const string FieldService = "field-service";
    public const string Retail = "retail";
}
