using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services;

/// <summary>
/// Governed per-child-template sub-unit config write path (add-never-delete): define, update, and non-destructively disable lineage.
/// </summary>
public interface ISubUnitConfigService
{
    /// <summary>Define or update the config for a child template (which needs no data entry first). Org derives from the child; the unit character is immutable unless a create.</summary>
    Task<SubUnitConfigResult> SaveSubUnitAsync(SaveSubUnitRequest request, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>Non-destructive disable (never deletes history) — config flips disabled and the parent's derived count reverts to the destructive count. Untransactional by design; the config flip and the stream's MarkDisabled are already non-atomic steps of the removed inline path.</summary>
    Task<SubUnitConfigResult> DisableSubUnitAsync(DisableSubUnitRequest request, ApplicationUser actor, CancellationToken ct = default);
}
