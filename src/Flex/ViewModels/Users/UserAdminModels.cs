using Flex.Models;

namespace Flex.ViewModels.Users;

/// <summary>
/// Creates a user inside the calling organization. The password is optional.
/// </summary>
public sealed class CreateOrgUserRequest
{
    public string? Email { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Password { get; set; }

    public string? Role { get; set; }

    /// <summary>Custom role id to assign to the new user.</summary>
    public int? CustomRoleId { get; set; }
}

public sealed class UpdateOrgUserRequest
{
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Role { get; set; }
    public bool? IsActive { get; set; }

    /// <summary>
    /// When non-null, the custom roles the user should be linked to.
    /// </summary>
    public IReadOnlyList<int>? CustomRoleIds { get; set; }
}

public sealed class UserAdminResult
{
    public UserAdminOutcome Outcome { get; init; }
    public string? Message { get; init; }
    public string? Field { get; init; }
    public ApplicationUser? User { get; init; }

    public bool RemoteOnly { get; init; }

    public bool Succeeded => Outcome == UserAdminOutcome.Success;

    /// <summary>
    /// Ok always sets the Success outcome, so Succeeded is true. User may still be null when no
    /// user is passed.
    /// </summary>
    public static UserAdminResult Ok(string message, ApplicationUser? user = null) =>
        new() { Outcome = UserAdminOutcome.Success, Message = message, User = user };

    /// <summary>
    /// Fail leaves User null and RemoteOnly false.
    /// </summary>
    public static UserAdminResult Fail(
        UserAdminOutcome outcome,
        string message,
        string? field = null) =>
        new() { Outcome = outcome, Message = message, Field = field };
}
