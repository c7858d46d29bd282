using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;

namespace Flex.Models;

/// <summary>
/// An organization's own role: a named set of permissions, stored as a JSON array in
/// PermissionsJson and read through Permissions.
/// </summary>
public class CustomRole : ISyncable
{
    public int Id { get; set; }

    [Required]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    [StringLength(500)]
    public string Description { get; set; } = string.Empty;

    public int OrganizationId { get; set; }
    public virtual Organization? Organization { get; set; }

    public string PermissionsJson { get; set; } = "[]";

    /// <summary>
    /// The permission names; reading parses PermissionsJson, assigning rewrites it.
    /// </summary>
    [NotMapped]
    public List<string> Permissions
    {
        get => string.IsNullOrWhiteSpace(PermissionsJson)
            ? new List<string>()
            : JsonSerializer.Deserialize<List<string>>(PermissionsJson) ?? new List<string>();
        set => PermissionsJson = JsonSerializer.Serialize(value ?? new List<string>());
    }

    public string? CreatedById { get; set; }
    public virtual ApplicationUser? CreatedBy { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    [Timestamp]
    public byte[]? RowVersion { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
