using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels;

/// <summary>One row of the roles page: a built-in role (no id) or one of the organization's custom roles.</summary>
public class RoleViewModel
{
    public int? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public List<string> Permissions { get; set; } = new();
    public bool IsBuiltIn { get; set; }
    public int? OrganizationId { get; set; }
}

/// <summary>A permission offered on the role form: its stored name (Id), its label and whether it is ticked.</summary>
public class CheckboxItem
{
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    public bool IsChecked { get; set; }
}

public class CreateRoleViewModel
{
    [Required]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    [StringLength(500)]
    public string? Description { get; set; }

    public List<CheckboxItem> AvailablePermissions { get; set; } = new();
}

public class EditRoleViewModel
{
    public int Id { get; set; }

    [Required]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    [StringLength(500)]
    public string? Description { get; set; }

    public List<CheckboxItem> AvailablePermissions { get; set; } = new();
}

/// <summary>The organization's active users, each ticked when it holds the custom role.</summary>
public class AssignUsersToRoleViewModel
{
    public int RoleId { get; set; }
    public string? RoleName { get; set; }
    public List<UserRoleAssignment> Users { get; set; } = new();
}

public class UserRoleAssignment
{
    public string UserId { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public bool IsAssigned { get; set; }
}
