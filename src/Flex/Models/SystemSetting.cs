using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// An application-wide key/value setting, not scoped to an organization.
/// </summary>
public class SystemSetting
{
    public int Id { get; set; }

    [Required]
    [StringLength(100)]
    public string SettingKey { get; set; } = string.Empty;

    public string? SettingValue { get; set; }

    [StringLength(500)]
    public string? Description { get; set; }

    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}
