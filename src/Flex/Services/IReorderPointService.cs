using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services;

/// <summary>Reorder point read + write service (Models/ViewModels only). Org-scoped via the caller.</summary>
public interface IReorderPointService
{
    /// <summary>All active, non-deleted reorder points at/below their threshold.</summary>
    Task<List<LowStockLine>> GetLowStockAsync(int organizationId, CancellationToken ct = default);
    /// <summary>
    /// Scoped by the organization id the caller passes, like every read here.
    /// </summary>
    Task<List<ReorderPointView>> GetForItemAsync(int organizationId, int templateId, CancellationToken ct = default);

    /// <summary>Create or update (org + template + location) must already exist in this org; else fails closed.</summary>
    Task<ReorderPointWriteResult> SetAsync(int templateId, SetReorderPointRequest request, ApplicationUser actor, CancellationToken ct = default);
    /// <summary>
    /// Returns an unexecuted IQueryable so callers can add filters before it runs. Only the
    /// organization is required, and every other filter is optional.
    /// </summary>
    IQueryable<ItemStockThreshold> Query(int organizationId, int? itemId = null, int? locationId = null, bool? isActive = null, DateTime? updatedSince = null);

    /// <summary>Contract-parity create path (takes explicit org + a plain actor display name); creation by UPSERT — the composite unique key must not be violated.</summary>
    Task<ReorderPointWriteResult> CreateAsync(int organizationId, int templateId, SetReorderPointRequest request, string actorName, CancellationToken ct = default);
    /// <summary>
    /// Like CreateAsync, this takes an explicit organization and a plain actor name rather than an
    /// ApplicationUser.
    /// </summary>
    Task<ReorderPointWriteResult> UpdateAsync(int organizationId, int reorderPointId, int templateId, SetReorderPointRequest request, string actorName, CancellationToken ct = default);
    /// <summary>
    /// The result is a nullable view, so callers get no failure reason.
    /// </summary>
    Task<ReorderPointView?> DeleteAsync(int organizationId, int reorderPointId, CancellationToken ct = default);
}
