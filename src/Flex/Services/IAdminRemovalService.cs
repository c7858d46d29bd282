using Flex.Models;
using Flex.ViewModels.Users;

namespace Flex.Services;

/// <summary>
/// Flow for removing an administrator or changing their role. Requests wait out a period, and
/// ApplyDueAsync then applies them.
/// </summary>
public interface IAdminRemovalService
{
    /// <summary>
    /// includeClosed decides whether closed requests appear alongside open ones.
    /// </summary>
    Task<AdminRemovalListResult> ListAsync(ApplicationUser actor, bool includeClosed, CancellationToken ct = default);

    // Scoped variant for the Settings → Team tab: only the actor's own organization's
    // requests.
    Task<AdminRemovalListResult> ListOwnOrganizationAsync(ApplicationUser actor, bool includeClosed,
        CancellationToken ct = default);

    /// <summary>
    /// The target is named by email rather than user id. newRole goes with the chosen action.
    /// </summary>
    Task<AdminRemovalResult> RequestAsync(ApplicationUser actor, string targetEmail, AdminRemovalAction action,
        string newRole, string? reason, CancellationToken ct = default);

    /// <summary>
    /// Each transition takes the acting user and reports its outcome in an AdminRemovalResult.
    /// </summary>
    Task<AdminRemovalResult> ApproveAsync(ApplicationUser actor, int requestId, CancellationToken ct = default);
    Task<AdminRemovalResult> ContestAsync(ApplicationUser actor, int requestId, CancellationToken ct = default);
    Task<AdminRemovalResult> CancelAsync(ApplicationUser actor, int requestId, CancellationToken ct = default);

    // Applies every request whose waiting period has passed. Returns the
    // number applied.
    Task<int> ApplyDueAsync(DateTime nowUtc, CancellationToken ct = default);
}
