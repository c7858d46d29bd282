/*
 * Declares how a user's organization-setup checklist is evaluated and how it is marked complete.
 */
using Flex.Models;
using Flex.ViewModels;

namespace Flex.Services;

public interface IOrgSetupChecklistService
{
    /// <summary>
    /// Settings, permissions and the active-template flag all come from the caller as arguments.
    /// </summary>
    Task<OrgSetupChecklistState> EvaluateAsync(
        ApplicationUser user,
        OrganizationSettings orgSettings,
        OrgSetupPermissions perms,
        bool hasActiveChecklistTemplates,
        CancellationToken ct = default);

    Task<OrgSetupMarkResult> MarkCompleteAsync(ApplicationUser user, CancellationToken ct = default);
}
