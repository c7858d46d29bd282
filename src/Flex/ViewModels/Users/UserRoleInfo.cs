namespace Flex.ViewModels.Users;

/// <summary>
/// How a user's access to the application is defined. At most one built-in role — seeded from the
/// ASP.NET Core Identity role system — plus any number of custom access roles.
/// </summary>
public sealed record UserRoleInfo(
    string Role,
    IReadOnlyList<int> CustomRoleIds,
    IReadOnlyList<string> Permissions);
