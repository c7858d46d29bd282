/*
 * Module pricing tiers numbered explicitly: Included zero, AddOn one, Enterprise two.
 */
namespace Flex.Modules;

public enum ModulePricingTier
{
    Included = 0,
    AddOn = 1,
    Enterprise = 2,
}
