namespace Flex.Models;

/// <summary>
/// A saved copy of a job's pre-inspection at one moment.
/// </summary>
public class JobEstimatePreInspectionSnapshot : ISyncable
{
    public int Id { get; set; }

    public int JobInspectionId { get; set; }
    public virtual JobEstimatePreInspection JobInspection { get; set; } = null!;

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
