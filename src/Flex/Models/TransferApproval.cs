/*
 * Approval record for one location transfer, holding who requested it, who decided it, when each
 * happened, the outcome and the transfer's total value. Status starts at Pending, and ApprovalDate
 * and RejectionReason are nullable so an undecided request can leave them empty.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

public class TransferApproval : ISyncable
{
    public int Id { get; set; }
    [Required]
    public int LocationTransferLogId { get; set; }

    /// <summary>
    /// Refers to the same transfer as LocationTransferLogId, but by its sync GUID instead of the
    /// local integer key.
    /// </summary>
    public Guid? TransferSyncId { get; set; } // For sync compatibility
    public LocationTransferLog? Transfer { get; set; }
    public string? RequesterId { get; set; } // ApplicationUser ID
    public ApplicationUser? Requester { get; set; }
    public string? ApproverId { get; set; } // ApplicationUser ID
    public ApplicationUser? Approver { get; set; }
    public DateTime RequestedDate { get; set; } // When approval was requested
    public DateTime? ApprovalDate { get; set; }
    public ApprovalStatus Status { get; set; } = ApprovalStatus.Pending;
    public string? RejectionReason { get; set; }
    [Required]
    public decimal TransferValue { get; set; } // Total value of items being transferred
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    // V2 Sync Properties
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
