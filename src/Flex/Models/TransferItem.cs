using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// One line of a transfer. The flags and audit stamps below track its progress and its co-pack or
/// untracked variants.
/// </summary>
[Table("TransferItems")]
public class TransferItem
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Real Item PK. For untracked rows (Sell Package flow) this is 0 and the
    /// matching TemplateId is non-null. Check IsUntracked to branch.
    /// </summary>
    public int ItemId { get; set; }
    /// <summary>
    /// Lines are deleted together with their transfer.
    /// </summary>
    public int TransferId { get; set; }

    /// <summary>
    /// The ID of the Store that owns this transfer-ready item at the time of transfer.
    /// Populated during approval and used to synchronize ownership across store lines.
    /// </summary>
    public int? StoreId { get; set; }

    /// <summary>
    /// Drives the partial unique indexes: an item may be on only one active line at a time, and
    /// each transfer may have only one active ordinary line.
    /// </summary>
    public bool IsActive { get; set; } = true;

    // If item was returned to origin without being delivered, this points to the JobItem that consumed it
    public int? JobItemId { get; set; }

    /// <summary>
    /// True for Sell-Package untracked lines: fungible, non-barcoded,
    /// no per-unit property values. Decremented from
    /// ItemTemplate.TrackedQuantity at transfer Complete.
    /// </summary>
    public bool IsUntracked { get; set; } = false;

    // ===== Third-party co-packing fields =====

    public string? RefillReplacementClass
    {
        // The mapping caps this at 100 characters, and nothing on the property itself does.
        get; set;
    }

    /// <summary>
    /// Deleting the template clears this link.
    /// </summary>
    public int? RefillReplacementTemplateId { get; set; }

    /// <summary>
    /// Only indexed. No foreign key enforces this id.
    /// </summary>
    public int? RefillReplacementCoreItemId { get; set; }

    /// <summary>
    /// The ThirdPartyOrder (PO) this line was approved alongside. For a core
    /// line this is the same PO as its decoration lines (one shipment carries
    /// both, per the co-pack flow); for a refill load it's the PO the refill
    /// package will feed into and get capped against. Null for ordinary
    /// non-third-party transfer lines.
    /// </summary>
    public int? MyThirdPartyOrderId { get; set; }

    /// <summary>
    /// True for a row the transfer EXPECTS to get back from the third-party
    /// partner rather than send them: unused decoration items after a
    /// refill-vs-new decision (Sent → ReadyForPickup), or leftover refill
    /// loads returned at balance time (Sent → from the partner → back home).
    /// IsActive stays true while it's still away with the partner, and flips
    /// to false only on actual physical return. The one-active-per-transfer
    /// unique index excludes these (see TransferItemConfiguration) exactly
    /// like the co-pack placeholder rows it sits alongside.
    /// </summary>
    public bool IsRefillLoad { get; set; } = false;

    /// <summary>
    /// True when this line's stock already lives at the destination (or at the
    /// PO's RefillMergeLocation for a refill load) BEFORE the transfer is even
    /// approved — the partner received what we sent and is exchanging it
    /// directly, so there is NO physical move to record here. Approving the
    /// transfer does nothing to this line's Item: IsActive stays false, the
    /// Item row itself can stay exactly as it is (e.g. already delivered, or
    /// already marked Reserved, like the core job item co-pack self-repack
    /// uses elsewhere), and nothing's released until the PO completes. Distinct
    /// from ReceivedAtRepackApprovedByUserId (WAS set, which DOES move the
    /// Item) and ReturnedToOwnerApprovedByUserId (matches at completion, but
    /// only after the move_to_repack step).
    /// </summary>
    public bool CustomerSupplied { get; set; } = false;

    // ===== Status Tracking =====
    [StringLength(20)]
    public string ItemStatus { get; set; } = "Pending";
    // "Pending"              = waiting for transfer pickup
    // "Sent"                 = transfer departed, item in transit
    // "UnusedPendingReturn"  = (zero-by-default clip) unused tail reclaimed at job completion
    //                          via the UnusedReclamation sweep, now waiting for this transfer's
    //                          Sent stamp to be approved back. That Sent stamp is this same
    //                          UnusedReclamation transfer's OWN ReturnedToOwner RequestedDate
    //                          (Variant B) — the item never physically left.
    // "Delivered"            = customer took the item
    // "Returned"             = returned to origin without customer receiving it
    //                          (snapshot of the item's status right before release —
    //                           preserves provenance for the vanish reservation)
    // "Unused"               = the core item a completed co-pack decoration job placed but
    //                          never used (onto an idle decoration machine in the same office,
    //                          or any other no-op completion);
    //                          left here physically (still Reserved) rather than travelling
    //                          back to origin, released later by the 30-day
    //                          ThirdPartyCoPackItemRollupService rollup.

    // ===== Job Link =====
    public int? VanishReservationJobItemId { get; set; }

    // ===== Audit Trail - Requests =====
    // Transfer request audit
    public DateTime? SentRequestedDate { get; set; }
    /// <summary>
    /// The Requested* dates are paired with user ids. These are request stamps, not proof of
    /// approval.
    /// </summary>
    public DateTime? ReceivedAtDestinationRequestedDate { get; set; }
    [StringLength(450)]
    public string? SentRequestedByUserId { get; set; }
    public virtual ApplicationUser? SentRequestedByUser { get; set; }
    [StringLength(450)]
    public string? ReceivedAtDestinationRequestedByUserId { get; set; }
    public virtual ApplicationUser? ReceivedAtDestinationRequestedByUser { get; set; }
    /// <summary>
    /// Capped at 500 characters.
    /// </summary>
    [StringLength(500)]
    public string? TransferRejectionReason { get; set; }

    // Refill-load DISPATCH audit — kept separate from the overall Sent request
    // above so a refill load's own receipt at the partner (a SECOND ReceivedAt
    // request, type refill_load_received, below) can't be confused for this
    // being approved.
    public DateTime? RefillLoadRequestedDate { get; set; }
    /// <summary>
    /// The user who requested the refill-load dispatch. It is separate from SentRequestedByUserId.
    /// </summary>
    [StringLength(450)]
    public string? RefillLoadRequestedByUserId { get; set; }
    public virtual ApplicationUser? RefillLoadRequestedByUser { get; set; }

    // The co-pack job (customer-supplied core) whose approval created this
    // line. Set to the core job (not the decoration one) for a whole
    // customer-supplied transfer — the receiving done-panel reads
    // ParentJob.EstimatedSuppliedPackageQuantity, which is where decoration
    // creation cost is computed and the ONE place the anchor quantity
    // actually lives now. This used to anchor to the first decoration job
    // specifically because that number used to live on the DecorationJob
    // main row itself; it moved to JobAssignmentItem.CorePackPickQuantity
    // long ago, and this link no longer anchors anything.
    public int? ParentJobForCustomerPackageId { get; set; }

    // Navigation properties
    [ForeignKey("ItemId")]
    public virtual Item Item { get; set; } = null!;
    /// <summary>
    /// Lines are deleted with their transfer.
    /// </summary>
    [ForeignKey("TransferId")]
    public virtual Transfer Transfer { get; set; } = null!;
    /// <summary>
    /// Deleting the job item is refused while lines still reference it.
    /// </summary>
    [ForeignKey("JobItemId")]
    public virtual JobItem? JobItem { get; set; }
    [ForeignKey("RefillReplacementTemplateId")]
    public virtual ItemTemplate? RefillReplacementTemplate { get; set; }
    /// <summary>
    /// No delete behavior is configured in the shown mappings for this link.
    /// </summary>
    [ForeignKey("ParentJobForCustomerPackageId")]
    public virtual DecorationJob? ParentJobForCustomerPackage { get; set; }
    /// <summary>
    /// Deleting the order clears this id, which drops the line back into the
    /// one-active-per-transfer index.
    /// </summary>
    [ForeignKey("MyThirdPartyOrderId")]
    public virtual ThirdPartyOrder? ThirdPartyOrder { get; set; }
}
