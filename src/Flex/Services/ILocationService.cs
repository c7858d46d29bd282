using Flex.Models;
using Flex.ViewModels;

namespace Flex.Services;

/// <summary>
/// Location CRUD and the synthetic-location workflow, for the JSON API.
/// Generalizes what `Jobs.cs` already does for `CreateLocationQuickAsync` — every public method there has an
/// interface slot a second
/// implementation can drop into.
/// What the API needs is the Admin Locations controller's CRUD (`Flex/Controllers/LocationsController.cs`),
/// which lives in Admin's assembly and cannot be referenced by the API.
///
/// The original `RequiresAudit`. A sibling override flag complementing N.1's `IsUnlocked` pattern.
///
/// Permission is the synchronizers' `RequireLocations` — these are organization-data
/// mutations, not the API's `ServiceUpdate`.
///
/// Results, never a `Microsoft.AspNetCore.Http.IResult`.
/// </summary>
public interface ILocationService
{
    /// <summary>
    /// CreateQuickAsync returns the same result type. It builds a whole managed structure
    /// (security, owner, initial staff member, roots) in one transaction, and physical places are
    /// added afterwards through AddFacilityAsync.
    /// </summary>
    Task<LocationWriteResult> CreateAsync(SaveLocationRequest req, ApplicationUser actor, CancellationToken ct = default);
    /// <summary>
    /// Only update takes actorIsSystemAdmin. It defaults to false, so a caller that omits it passes
    /// false.
    /// </summary>
    Task<LocationWriteResult> UpdateAsync(int id, SaveLocationRequest req, ApplicationUser actor, bool actorIsSystemAdmin = false, CancellationToken ct = default);
    /// <summary>
    /// Delete has its own result type, separate from the one create and update return.
    /// </summary>
    Task<LocationDeleteResult> DeleteAsync(int id, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>
    /// Ad-hoc create from the job Inventory page's "+ New location" affordance.
    /// Shares `InventoryStructureService.BuildAsync` with the Locations page's own create
    /// — security, owner, an initial staff member, and
    /// its roots, all in one transaction.
    /// </summary>
    /// <remarks>
    /// **A structure, not a place.** Adding physical locations afterwards is the
    /// shared `AddFacilityAsync` — the same call the Locations page
    /// makes — and goes through the rules every managed structure must satisfy. The
    /// callsheet's "+ Add" writes `ParentLocationId` directly and never completed the
    /// structure, which is how a "Warehouse" ended up with no Default Staging Area.
    /// </remarks>
    Task<LocationWriteResult> CreateQuickAsync(CreateLocationQuickRequest request, ApplicationUser actor, CancellationToken ct = default);
}
