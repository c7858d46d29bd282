namespace Flex.ViewModels.Api.V1.Users;

/// <summary>The state of an admin removal request.</summary>
public enum ApiAdminRemovalStatus
{
    /// <summary>
    /// Pending is 0, so an unset status reads as Pending.
    /// </summary>
    Pending = 0,
    Approved = 1,
    Contested = 2,
    Cancelled = 3,
    Applied = 4
}
