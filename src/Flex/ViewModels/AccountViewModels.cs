using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels
{
    /// <summary>Account/Register: an organization admin creates a user in their organization.</summary>
    public class RegisterViewModel
    {
        [Required]
        [EmailAddress]
        public string Email { get; set; } = null!;

        public string? FirstName { get; set; }
        public string? LastName { get; set; }

        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; } = null!;

        /// <summary>A built-in role name, or a custom role's "&lt;name&gt; (Custom)"; null means User.</summary>
        public string? SelectedRole { get; set; }

        /// <summary>Set by the controller to the current user's organization.</summary>
        public int OrganizationId { get; set; }
    }

    /// <summary>Account/DeviceRegistration: the key that binds this install to the sync server.</summary>
    public class DeviceRegistrationViewModel
    {
        [Required]
        public string RegistrationKey { get; set; } = null!;
    }

    /// <summary>Account/RequestAccess: a visitor asks their organization's administrator for an account.</summary>
    public class RequestAccessViewModel
    {
        [Required]
        public string FirstName { get; set; } = null!;

        [Required]
        public string LastName { get; set; } = null!;

        [Required]
        [EmailAddress]
        public string Email { get; set; } = null!;

        [Required]
        public string OrganizationName { get; set; } = null!;

        public string? Message { get; set; }
    }

    /// <summary>Account/UserList: the organization's users and, on a connected device, pending access requests.</summary>
    public class UserListPageViewModel
    {
        public List<UserListViewModel> Users { get; set; } = new();
        public List<AccessRequestViewModel> AccessRequests { get; set; } = new();

        /// <summary>True when the remote server answered, so users are managed there.</summary>
        public bool RemoteBacked { get; set; }
        public string? RemoteError { get; set; }

        /// <summary>Roles the current user may hand out: (role name, display name).</summary>
        public List<(string Name, string DisplayName)> AssignableRoles { get; set; } = new();
    }

    /// <summary>One row of the user list.</summary>
    public class UserListViewModel
    {
        /// <summary>Null for a remote account with no local row on this device yet.</summary>
        public string? Id { get; set; }
        public string? Email { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? OrganizationName { get; set; }
        public bool IsActive { get; set; }

        /// <summary>Display names of the roles, comma separated.</summary>
        public string Roles { get; set; } = string.Empty;
        public List<string> RolesList { get; set; } = new();
        public List<string> Permissions { get; set; } = new();

        public bool IsOnThisDevice { get; set; }
        public bool IsRemote { get; set; }
        public int RoleRank { get; set; }
        public bool CanManage { get; set; }
    }

    /// <summary>A pending access request, read from the remote server.</summary>
    public class AccessRequestViewModel
    {
        public int Id { get; set; }
        public string? Email { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? OrganizationName { get; set; }
        public string? Message { get; set; }
        public string? DeviceName { get; set; }
        public DateTime RequestedAt { get; set; }
        public bool MatchedByDevice { get; set; }
    }

    /// <summary>Account/EditRoles: the built-in and custom roles a user holds.</summary>
    public class EditUserRolesViewModel
    {
        public string UserId { get; set; } = null!;
        public string UserEmail { get; set; } = null!;
        public string UserFullName { get; set; } = string.Empty;
        public List<RoleSelection> Roles { get; set; } = new();
    }

    /// <summary>One role checkbox on the role editor.</summary>
    public class RoleSelection
    {
        public string RoleName { get; set; } = null!;

        /// <summary>The custom role's id; null for a built-in role.</summary>
        public int? RoleId { get; set; }

        /// <summary>The Identity role name of a custom role ("CustomRole_&lt;id&gt;").</summary>
        public string? IdentityRoleName { get; set; }
        public bool IsSelected { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsBuiltIn { get; set; }
    }

    /// <summary>Account/Settings: the signed-in user's name, email and password.</summary>
    public class UserSettingsViewModel
    {
        public string? FirstName { get; set; }
        public string? LastName { get; set; }

        [Required]
        [EmailAddress]
        public string Email { get; set; } = null!;

        [DataType(DataType.Password)]
        public string? CurrentPassword { get; set; }

        [DataType(DataType.Password)]
        public string? NewPassword { get; set; }

        /// <summary>Display only; not posted back.</summary>
        public string? OrganizationName { get; set; }

        /// <summary>Display only; not posted back.</summary>
        public List<string> Roles { get; set; } = new();
    }
}
