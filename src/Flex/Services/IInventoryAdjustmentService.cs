using System.Threading;
using System.Threading.Tasks;
using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services
{
    /// <summary>
    /// THE central inventory writer. Every service that changes what stock is on hand
    /// (receive, ship, sale, return, count, move, damage, void, bundle) reaches the ledger
    /// through one of the three public methods. The mechanics — negative blocking, the
    /// synchronous order-status cascade, the capacity re-check, transfer-location sync —
    /// live behind those methods and nowhere else.
    ///
    /// Contract that keeps the system coherent as new features are added:
    ///   • A feature NEVER inserts into <c>InventoryQuantities</c> and NEVER re-implements
    ///     negative-inventory, status, or capacity logic. It calls this service and
    ///     surfaces <c>StockChangeResult.Success</c> (and <c>CascadeFailure</c>) honestly.
    ///   • Every user-driven change produces exactly one
    ///     <c>InventoryQuantityChangeLog</c> row, driven by the payload each operation
    ///     hands over — no caller passes user strings or ids separately.
    /// </summary>
    public interface IInventoryAdjustmentService
    {
        /// <summary>
        /// Applies a signed delta at one location. Positive delta adds stock (its
        /// <c>DestinationLocationId</c> is <paramref name="locationId"/>); negative applies
        /// FIFO across that location's rows and fails with
        /// <c>InsufficientInventoryForOversellAtLocation</c> when <c>locationId</c> is null.
        /// </summary>
        Task<StockChangeResult> AdjustAsync(
            int templateId,
            int? locationId,
            int delta,
            string reason,
            ApplicationUser actor,
            CancellationToken ct = default);

        /// <summary>
        /// Moves <paramref name="quantity"/> from one location to another (or null ⇒
        /// location-only, residing at the org's default location). A move that would leave
        /// the org over capacity fails atomically with the facility report; a move onto a
        /// location with existing zero-quantity rows fails with
        /// <c>StockChangeError.MergeTargetInvalid</c> rather than wiping them.
        /// </summary>
        Task<StockChangeResult> MoveAsync(
            int templateId,
            int fromLocationId,
            int? toLocationId,
            int quantity,
            string reason,
            ApplicationUser actor,
            CancellationToken ct = default);

        /// <summary>
        /// Many deltas in ONE transaction with ONE actor and ONE synchronous order-status
        /// cascade (every touched job group is re-evaluated after the save). One operation
        /// failing rolls back the whole batch (<c>StockBatchResult.Success = false</c>
        /// carrying the reason); there is no partial application. The cascade never fails
        /// back — a cascade problem is reported as <c>CascadeFailure</c> while the quantity
        /// change itself commits.
        /// </summary>
        Task<StockBatchResult> ApplyBatchAsync(
            System.Collections.Generic.IReadOnlyList<StockBatchOperation> operations,
            ApplicationUser actor,
            CancellationToken ct = default);
    }
}
