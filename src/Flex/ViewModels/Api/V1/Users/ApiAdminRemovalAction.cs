namespace Flex.ViewModels.Api.V1.Users;

/// <summary>What removing an admin does to the account.</summary>
public enum ApiAdminRemovalAction
{
    /// <summary>
    /// Demote is 0, so an unset field reads as Demote.
    /// </summary>
    Demote = 0,
    Deactivate = 1
}
