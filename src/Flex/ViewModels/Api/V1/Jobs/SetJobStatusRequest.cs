/*
 * Validated request bodies for changing a job's status, rescheduling it and cancelling it. Each
 * takes an optional note or reason of up to 1000 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Api.V1.Jobs;

public sealed class SetJobStatusRequest
{
    /// <summary>
    /// Status can be given by id or by key, and validation requires neither.
    /// </summary>
    public int? StatusId { get; set; }
    [StringLength(100)]
    public string? StatusKey { get; set; }
    [StringLength(1000)]
    public string? Note { get; set; }
}

public sealed class RescheduleJobRequest
{
    /// <summary>
    /// Start is nullable so that Required can reject a body that omits it; End stays optional.
    /// </summary>
    [Required]
    public DateTime? Start { get; set; }
    public DateTime? End { get; set; }
    [StringLength(1000)]
    public string? Note { get; set; }
}

public sealed class CancelJobRequest
{
    [StringLength(1000)]
    public string? Reason { get; set; }
    public bool IssueStoreCredit { get; set; }
}
