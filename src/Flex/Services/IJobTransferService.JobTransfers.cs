using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Transfer operations for a single job; each result pairs a value with an error message, so
    /// callers check the message rather than catching exceptions.
    /// </summary>
    public interface IJobTransferService
    {
        /// <summary>
        /// Returns the new transfer, or an error message when the job cannot take one.
        /// </summary>
        Task<(LocationTransferLog Transfer, string ErrorMessage)> CreateTransferForJobAsync(int jobId, string initiatedById);
        /// <summary>
        /// Returns Success=false with a message instead of throwing when the transfer cannot be
        /// cancelled.
        /// </summary>
        Task<(bool Success, string ErrorMessage)> CancelJobTransferAsync(int transferId, string cancelledById);
        /// <summary>
        /// Adds newly added job items to the job's pending transfer instead of opening a second
        /// one, keeping one in-progress transfer per job.
        /// </summary>
        Task<(bool Success, string ErrorMessage)> AutoExpandPendingTransferAsync(int jobId, List<int> newJobItemIds);

        /// <summary>Build a fulfilled-on-create transfer for a single job (Direct Sale "Mark as Sold").</summary>
        Task<(LocationTransferLog Transfer, int ConsumedQuantity, string ErrorMessage)> CreateDirectSaleAsync(int jobId, string userId, string userName = null);

        /// <summary>Count unfulfilled product items on a job (available/waitlisted with no pending/in_transit transfer).</summary>
        Task<int> CountUnfulfilledQuantityAsync(int jobId);

        /// <summary>
        /// Per jobItem: quantity still owed the customer (JobItem.Quantity minus TransferQuantity of
        /// fulfilled/consumed transfer lines) minus what the SalesOrderItem's open transfers promise (non-cancelled,
        /// not yet fulfilled — InTransitOwed or RequestedFromVendorOwed). <paramref name="countReservationsAsInTransit"/>:
        /// true (default) = open reservations count as in-transit (correct when a counter sale will restock the item before
        /// pickup); false = they count as still-awaited, and only the post-handoff WriteOnReservation share of consumed units counts
        /// as in-transit (use this when a counter sale will NOT replenish — e.g. RecordApprovedPaperPurchaseAsync, where the item was
        /// just consumed at the counter — so the decrement reflects true supply and Vendor picks it up immediately).
        /// </summary>
        Task<Dictionary<int, int>> GetUnfulfilledByJobItemAsync(int jobId, bool countReservationsAsInTransit = true);

        /// <summary>
        /// physical settlement retires *consumed* (WriteOnConsumption) units, so the
        /// Decrements retires them as in-transit while <paramref name="countReservationsAsInTransit"/>
        /// = true. Quantity still owed the store (pending / in-transit / requested-from-vendor,
        /// non-cancelled). The counter's "has vendor / store stock" gate and capacity check sum
        /// this across the SO's jobs so a sale completed at the counter passes as restockable.
        /// </summary>
        Task<Dictionary<int, int>> GetOpenTransferQuantityByJobItemAsync(int jobId);

        /// <summary>
        /// Plain-sale production: record one unit of a sold item as consumed when the counter
        /// job is Completed, creating a fulfilled on-create transfer that rolls up into the
        /// location ledger's consumed line. Scoped one item at a time so the LocationTransferLog
        /// "one in-progress transfer per job" gate is never hit. Unlimited-inventory items notify
        /// their accounting group instead. Returns the quantity
        /// consumed and, on failure, an error message. (Handles over-consumption + notification.)
        /// </summary>
        Task<(int Quantity, string ErrorMessage)> ConsumeForCounterSaleAsync(
            int jobId, int jobItemId, string userId, string userName = null);

        /// <summary>
        /// Restore <paramref name="quantity"/> units of a job item's quantity to vendor/on-order
        /// availability after a counter-sale consumption is reversed (job re-opened or un-marked to
        /// quote). <b>Regenerates</b> per-unit state against current on-hand:
        /// 1) Restore any Vendor-covered fulfilled-sale transfer-item consumption (reverses Vendor's
        ///    InventoryConsumptionAmendment and re-adds Vendor's parent LEDGER pool);
        /// 2) Restore a WriteOnReservation-only deficit on Vendor's parent;
        /// 3) Normalize leftover WriteOnConsumption → WriteOnReservation so the single
        ///    LedgerReservationReleaseJob restores it, subtracting units already covered in part 1.
        /// Part 3 only regenerates when the job's last-restored line was vendor-covered (i.e. tripwire
        /// fired earlier), so a job-level re-open with no vendor stockout does nothing.
        /// All operations in one database transaction. Returns what WriteOnReservation-consumed
        /// quantity was regenerated and an optional error for display in the dialog.
        /// </summary>
        Task<(int ReservationRestored, string ErrorMessage)> RestoreCounterSaleConsumptionAsync(
            int jobId, int jobItemId, int quantity);

        /// <summary>Count how many units of a job-item's consumption could be restored by
        /// regenerating per-unit state against current on-hand. Mirrors the three-part regeneration in
        /// <see cref="RestoreCounterSaleConsumptionAsync"/> without mutating: vendor-covered sale
        /// consumption still amenable to amend-back, plus deficit (post-reservation) RetireableBy units
        /// Vendor can absorb right now. False success (returns 0), never throws — callers gate on count > 0.
        /// </summary>
        Task<int> CountCounterSaleRestorableAsync(int jobId, int jobItemId);
    }
}
