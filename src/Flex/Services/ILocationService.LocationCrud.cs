using Flex.Models;
using Flex.ViewModels;

namespace Flex.Services
{
    /// <summary>
    /// All create/update/delete behavior for <see cref="Location"/>. Every method is
    /// org-scoped: the controller resolves the actor and their organization, and the service
    /// pins it. Retrofitted off raw <c>_context</c> use in <c>LocationsController</c>; the Edit
    /// re-version + hierarchy/parent-type guards live here but with corrected fallbacks.
    /// </summary>
    public interface ILocationService
    {
        /// <summary>Create a location (org pinned to the actor's), new LocationGroup, AddLog, sync tracker.</summary>
        Task<LocationWriteResult> CreateAsync(SaveLocationRequest req, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// Edit + re-version a Location (LocationGroup pivot): Reconcile(loc.LocationGroup, ...), new
        /// LocationGroup re-stamped with group details, EditLog (org read from DB, not cookie), sync tracker.
        /// Hierarchy + parent-type guards apply (warehouse vs non-warehouse).
        /// </summary>
        Task<LocationWriteResult> UpdateAsync(int id, SaveLocationRequest req, ApplicationUser actor,
            bool actorIsSystemAdmin = false, CancellationToken ct = default);

        /// <summary>
        /// Hard-delete with children/inventory safety guards + auto-Drop of the LocationGroup pivot +
        /// GeneralDeletionLog. Out-of-org (resolves under the IgnoreQueryFilters scope) → NotFound.
        /// </summary>
        Task<LocationDeleteResult> DeleteAsync(int id, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// The inline Locations-page New-Type fallback (<c>CreateQuickJson</c>): org from
        /// <see cref="ITenantContext"/> (NOT the actor — admin Design 10 / Guard 2 preserved exactly),
        /// reuses the sort-order/parent-location lookup but fixes the order (a name that matches nothing now
        /// gets a fresh MAX+1, not the first location's order). Returns the new type id.
        /// </summary>
        Task<LocationWriteResult> CreateQuickAsync(CreateLocationQuickRequest request, ApplicationUser actor, CancellationToken ct = default);
    }
}
