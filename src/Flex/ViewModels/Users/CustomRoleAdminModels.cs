using Flex.Models;

namespace Flex.ViewModels.Users;

/// <summary>
/// Inputs for creating/renaming/editing a <see cref="CustomRole"/>.
/// </summary>
public sealed class CustomRoleWriteRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public IReadOnlyList<string>? Permissions { get; set; }
}

/// <summary>
/// Result of a custom-role save. <see cref="Errors"/> are propertyName ->
/// message pairs.
/// </summary>
public sealed class CustomRoleWriteResult
{
    public CustomRoleWriteOutcome Outcome { get; init; }
    public string? Message { get; init; }
    public CustomRole? Role { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a result with no validation errors never exposes null.
    /// </summary>
    public IReadOnlyList<(string Property, string Message)> Errors { get; init; } =
        Array.Empty<(string Property, string Message)>();
}

/// <summary>
/// Result of deleting a custom role, including how many users are assigned to it.
/// </summary>
public sealed class CustomRoleDeleteResult
{
    public CustomRoleDeleteOutcome Outcome { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Stays 0 unless the deleting code sets it.
    /// </summary>
    public int AssignedUserCount { get; init; }
    public CustomRole? Role { get; init; }
}
