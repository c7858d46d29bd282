using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// A user's saved settings for one report, keyed by ReportKey.
/// </summary>
public class UserReportPreference
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }

    [Required]
    public string UserId { get; set; } = string.Empty;

    [Required]
    [StringLength(100)]
    public string ReportKey { get; set; } = string.Empty;

    /// <summary>The report's saved settings as JSON.</summary>
    public string SettingsJson { get; set; } = "{}";

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
