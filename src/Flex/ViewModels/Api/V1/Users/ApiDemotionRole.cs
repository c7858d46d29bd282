namespace Flex.ViewModels.Api.V1.Users;

/// <summary>Roles an admin can be demoted to.</summary>
public enum ApiDemotionRole
{
    /// <summary>
    /// Manager is 0 here but 1 in ApiAssignableRole, so map between them by name, not by number.
    /// </summary>
    Manager = 0,
    User = 1
}
