using Flex.Models;

namespace Flex.ViewModels.Users;

/// <summary>The catalog of access roles — built-in and custom.</summary>
public sealed record RoleSummary(
    int? Id,                  // null for built-in roles, which have no app-level id
    string Name,
    string? Description,
    bool IsBuiltIn,
    int Rank,
    IReadOnlyList<string> Permissions,
    DateTime? CreatedAt,      // null for built-in roles
    DateTime? UpdatedAt);     // null for built-in roles
