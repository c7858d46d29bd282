namespace Flex.ViewModels.Api.V1.Users;

/// <summary>Roles that can be assigned through the admin API.</summary>
public enum ApiAssignableRole
{
    /// <summary>
    /// OrganizationAdmin is 0, so an unset role reads as OrganizationAdmin.
    /// </summary>
    OrganizationAdmin = 0,
    Manager = 1,
    User = 2
}
