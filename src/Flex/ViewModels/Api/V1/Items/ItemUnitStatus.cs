namespace Flex.ViewModels.Api.V1.Items;

/// <summary>Where a tracked unit stands.</summary>
public enum ItemUnitStatus
{
    /// <summary>
    /// The numbers are explicit, so reordering the members keeps each one's value.
    /// </summary>
    Available = 0,
    InTransit = 1,
    AtJobSite = 2,
    InBundle = 3
}
