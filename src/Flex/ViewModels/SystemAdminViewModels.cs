using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.ViewModels;

/// <summary>One local user on the SystemAdmin user list.</summary>
public class SystemAdminUserViewModel
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public int OrganizationId { get; set; }
    public string OrganizationName { get; set; } = "";
    public bool IsActive { get; set; }
    public List<string> Roles { get; set; } = new();
    public Guid SyncId { get; set; }
}

/// <summary>The SystemAdmin start page: every local user, the organizations and the roles.</summary>
public class SystemAdminIndexViewModel
{
    public List<SystemAdminUserViewModel> Users { get; set; } = new();
    public List<Organization> Organizations { get; set; } = new();
    public List<string> AvailableRoles { get; set; } = new();
}

/// <summary>An organization as the sync server lists it, identified by its SyncId.</summary>
public class RemoteOrganizationOption
{
    public Guid SyncId { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>A user created on the sync server, in an organization the server knows.</summary>
public class SystemAdminCreateUserViewModel
{
    [Required, EmailAddress]
    public string Email { get; set; } = "";

    [Required, Display(Name = "First name")]
    public string FirstName { get; set; } = "";

    [Required, Display(Name = "Last name")]
    public string LastName { get; set; } = "";

    [Required, DataType(DataType.Password)]
    public string Password { get; set; } = "";

    [Required, Display(Name = "Role")]
    public string SelectedRole { get; set; } = FlexRoles.User;

    [Required, Display(Name = "Organization")]
    public Guid OrganizationSyncId { get; set; }

    [Display(Name = "Email the credentials")]
    public bool SendCredentialsEmail { get; set; }

    /// <summary>Where the credentials go instead of the new user's own address, when set.</summary>
    [EmailAddress, Display(Name = "Send credentials to")]
    public string? CredentialsEmailOverride { get; set; }

    public List<RemoteOrganizationOption>? Organizations { get; set; } = new();
    public List<string> AvailableRoles { get; set; } = new();
}

/// <summary>A local user's name, organization, state and role, changed on the server first.</summary>
public class SystemAdminEditUserViewModel
{
    public string Id { get; set; } = "";
    public string? Email { get; set; }

    [Display(Name = "First name")]
    public string? FirstName { get; set; }

    [Display(Name = "Last name")]
    public string? LastName { get; set; }

    [Display(Name = "Organization")]
    public int OrganizationId { get; set; }

    [Display(Name = "Active")]
    public bool IsActive { get; set; }

    public string? CurrentRole { get; set; }

    [Required, Display(Name = "Role")]
    public string SelectedRole { get; set; } = "";

    public List<Organization> Organizations { get; set; } = new();
    public List<string> AvailableRoles { get; set; } = new();
}

/// <summary>An organization created on the sync server.</summary>
public class SystemAdminCreateOrganizationViewModel
{
    [Required, StringLength(200)]
    public string Name { get; set; } = "";
}

/// <summary>The devices registered with the sync server.</summary>
public class SystemAdminDevicesViewModel
{
    public List<Organization> Organizations { get; set; } = new();
    public List<RegisteredDeviceViewModel> Devices { get; set; } = new();

    /// <summary>False when the server could not be asked at all.</summary>
    public bool ServerAvailable { get; set; } = true;
    public string? ErrorMessage { get; set; }
}

/// <summary>One device registered with the sync server.</summary>
public class RegisteredDeviceViewModel
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string DeviceType { get; set; } = "";
    public int OrganizationId { get; set; }
    public string OrganizationName { get; set; } = "";
    public DateTime RegisteredAt { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public DateTime? TokenExpires { get; set; }
    public bool IsActive { get; set; }
    public string? LastSyncStatus { get; set; }
    public string? AppVersion { get; set; }
    public DateTime? LastSuccessfulSyncAt { get; set; }
    public string? LastSyncError { get; set; }
    public int LastSyncSkippedEntities { get; set; }
}

/// <summary>The sync server's status as this device sees it, with the local pending count.</summary>
public class SyncStatusViewModel
{
    public bool IsConnected { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ServerVersion { get; set; }
    public DateTime? ServerTimeUtc { get; set; }
    public DateTime? LastLocalSyncUtc { get; set; }
    public int PendingPullCount { get; set; }
    public int PendingPushCount { get; set; }
    public Dictionary<string, int> EntityCounts { get; set; } = new();
}

/// <summary>An organization's data browser: the tables offered for one organization.</summary>
public class OrganizationDataViewModel
{
    public int OrganizationId { get; set; }
    public string OrganizationName { get; set; } = "";
    public Guid OrganizationSyncId { get; set; }
    public List<string> SyncableTables { get; set; } = new();
}

/// <summary>The local and server copies of an organization's tables side by side.</summary>
public class CompareOrganizationDataViewModel : OrganizationDataViewModel
{
}
