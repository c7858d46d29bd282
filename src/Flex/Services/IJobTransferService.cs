using Flex.Models;

namespace Flex.Services;

/// <summary>
/// The inventory lifecycle around a job — opening and cancelling its location
/// transfers, and direct sale. These sit on the same aggregate as
/// <c>IJobWorkflowService</c>.
/// </summary>
/// <remarks>
/// Never returns an HTTP status. Jobs.cs never did;
/// LocationsController.cs still returned one
/// for a time, and a MAUI client surfaced that as a raw exception.
/// </remarks>
public interface IJobTransferService
{
    /// <summary>
    /// Start the move that lets the job's field van consume its parts. Was
    /// `LocationsController.CreateTransferForJob`. Extending a pending transfer is
    /// <see cref="AutoExpandPendingTransferAsync"/>, which was pulled out of
    /// CreateTransferForJobAsync
    /// because the two answer the same question ("does this job already have an open
    /// movement?") and must not be able to give different ones.
    /// </summary>
    Task<(LocationTransferLog? transfer, string message)> CreateTransferForJobAsync(int jobId, string initiatedById);

    /// <summary>
    /// Create a direct sale. **Consumes** inventory rather than creating a location
    /// transfer — which is why it does not go through `CreateTransferForJobAsync`.
    /// </summary>
    /// <returns>
    /// The transfer, the number of completed transfers and a notice. The transfer is null
    /// when there was no physical stock to consume.
    /// </returns>
    Task<(LocationTransferLog? Transfer, int SoldCount, string Message)>
        CreateDirectSaleAsync(int jobId, string userId, string? userName = null);

    /// <summary>
    /// Cancel a live transfer. A job's own transfer is cancelled from the Order
    /// Management window.
    /// </summary>
    Task<(bool Success, string Message)> CancelJobTransferAsync(int transferId, string cancelledById);

    /// <summary>
    /// Extend the job's pending transfer with newly added job items.
    /// </summary>
    Task<(bool Updated, string Message)> AutoExpandPendingTransferAsync(int jobId, List<int> newJobItemIds);

    /// <summary>
    /// How many units the job still needs in stock — ordered minus
    /// delivered minus already covered by a live transfer — counting units that are
    /// reserved or physically in transit as already covered. This is the read the
    /// availability badge paints its health from, now via the service.
    /// </summary>
    Task<int> CountUnfulfilledQuantityAsync(int jobId);

    /// <summary>
    /// `Quantity`, keyed by `JobItemId`. The single source of "what does this job still
    /// need in stock" for the availability badge and the transfer lines editor.
    /// </summary>
    Task<Dictionary<int, int>> GetUnfulfilledByJobItemAsync(int jobId, bool countReservationsAsInTransit = true);

    /// <summary>
    /// Restore a failed counter-sale write to its availability. Inverse of
    /// `ConsumeForCounterSaleAsync`.
    /// </summary>
    /// <remarks>
    /// `Item.Quantity` is not restocked — `ConsumeAtAsync` never decrements it.
    /// </remarks>
    /// <param name="quantity">From <c>CountCounterSaleRestorableAsync</c>, captured *before* the write.</param>
    Task<(int Restored, string Message)> RestoreCounterSaleConsumptionAsync(int jobId, int jobItemId, int quantity);

    /// <summary>
    /// Units this counter sale has handed over that no later increase accounts for. The
    /// figure `RestoreCounterSaleConsumptionAsync` gives back.
    /// </summary>
    Task<int> CountCounterSaleRestorableAsync(int jobId, int jobItemId);

    /// <summary>
    /// Keyed by JobItemId. The value is the quantity already on a live transfer for that line. It
    /// is the covered term in the unfulfilled count: ordered 10, delivered 4 and 3 on an open
    /// transfer leaves 3 unfulfilled. Read a line absent from the dictionary as 0.
    /// </summary>
    Task<Dictionary<int, int>> GetOpenTransferQuantityByJobItemAsync(int jobId);

    /// <summary>
    /// Open a counter-sale consumption for a newly priced line and report
    /// stock. The one place a counter-sale barcode creates an item line also checks
    /// whether it covers a consumption the line notice said we could not; `UpdateItemAsync`
    /// only ever credits a consumption that already exists, so it could not.
    /// </summary>
    /// <param name="userName">Stamped as the movement's initiator name, like `CreateDirectSaleAsync`.</param>
    Task<(int Consumed, string Message)> ConsumeForCounterSaleAsync(int jobId, int jobItemId, string userId, string? userName = null);
}
