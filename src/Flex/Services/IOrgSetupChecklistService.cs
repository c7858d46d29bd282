using Flex.Models;
using Flex.ViewModels;

namespace Flex.Services;

/// <summary>
/// The admin-wide organization setup checklist — evaluation and the Mark Complete guarded
/// write.
///
/// Core, and **`user` rather than `userId`**: the Home header reads
/// `user.OrganizationId`, and the API's caller is the same `ApplicationUser` resolved by
/// email rather than a switch arm, so the service takes the already-resolved row.
/// </summary>
/// <remarks>
/// Never returns an HTTP status. Lives here so the API and the Blazor Home
/// page read the exact same
/// bits; the org settings entity is matched by id + org, never by trusting a body.
/// </remarks>
public interface IOrgSetupChecklistService
{
    /// <summary>The open/collapsed state plus the 11 rule bits.</summary>
    Task<OrgSetupChecklistState> EvaluateAsync(ApplicationUser user, OrganizationSettings orgSettings, OrgSetupPermissions perms, bool hasActiveChecklistTemplates, CancellationToken ct = default);

    /// <summary>
    /// The guarded write. `AuthenticatedEndpoints.cs` ran this as one `ExecuteUpdateAsync`
    /// guarded on `id == orgSettings.EntityId`; the entity is already resolved here, so the org check
    /// is its own rather than being lost.
    /// </summary>
    Task<OrgSetupMarkResult> MarkCompleteAsync(ApplicationUser user, CancellationToken ct = default);
}
