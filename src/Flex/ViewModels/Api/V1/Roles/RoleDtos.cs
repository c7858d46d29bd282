using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Api.V1.Roles;

/// <summary>
/// One role a member can hold: a built-in role (no id, no dates) or one of the organization's custom roles.
/// </summary>
public sealed class RoleDto
{
    public int? Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public bool IsBuiltIn { get; init; }
    /// <summary>Standard rank of a built-in role; 0 for a custom role.</summary>
    public int Rank { get; init; }
    public IReadOnlyList<string> Permissions { get; init; } = Array.Empty<string>();
    public DateTime? CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }
}

/// <summary>
/// Body of POST and PATCH /api/v1/roles: only the fields sent change on a PATCH; the service checks them.
/// </summary>
public sealed class CustomRoleWriteApiRequest
{
    [StringLength(50)]
    public string? Name { get; set; }
    [StringLength(200)]
    public string? Description { get; set; }
    public IReadOnlyList<string>? Permissions { get; set; }
}
