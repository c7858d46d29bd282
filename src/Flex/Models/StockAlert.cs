namespace Flex.Models;

/// <summary>
/// Raised when an item template's stock falls to its threshold, for all locations or one.
/// </summary>
public class StockAlert : ISyncable
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }

    public int ItemTemplateId { get; set; }
    public virtual ItemTemplate ItemTemplate { get; set; } = null!;

    public int? LocationId { get; set; }
    public virtual Location? Location { get; set; }

    public int CurrentStock { get; set; }
    public int ThresholdLevel { get; set; }

    public StockAlertStatus Status { get; set; } = StockAlertStatus.Active;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>When and by whom (user name) the alert was acknowledged or dismissed.</summary>
    public DateTime? AcknowledgedAt { get; set; }
    public string? AcknowledgedBy { get; set; }

    public string? Notes { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
