using Microsoft.AspNetCore.Mvc;
using Flex.Models;
using Flex.Services;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace Flex.Controllers;

/// <summary>
/// Handles authentication and device binding for the Flex application.
/// </summary>
public partial class AccountController : Controller
{
    /// <summary>
    /// Adopts the remote organization SyncId for the user's local organization when that organization
    /// has never been synced, then marks all of its entities for the initial push to remote.
    /// Uses the OrganizationSyncId from the remote auth result when present, otherwise asks the remote server.
    /// </summary>
    private async Task AdoptOrganizationSyncIdFromRemoteIfNeededAsync(ApplicationUser user, RemoteAuthResult? remoteAuthResult)
    {
        // Each return below leaves the organization unchanged.
        try
        {
            var localOrg = await _context.Organizations.FindAsync(user.OrganizationId);
            if (localOrg == null)
            {
                _logger.LogWarning("User {Email} has no organization (Id={OrgId})", user.Email, user.OrganizationId);
                return;
            }

            Guid? orgSyncId = null;

            // Prefer the OrganizationSyncId carried by the remote auth result
            if (remoteAuthResult?.OrganizationSyncId is { } syncId && syncId != Guid.Empty)
            {
                orgSyncId = syncId;
                _logger.LogDebug("Using OrganizationSyncId from remoteAuthResult: {SyncId}", orgSyncId);
            }
            else
            {
                // Fallback for any other cases
                orgSyncId = await GetUserOrgSyncIdFromRemoteAsync(user.Email!);
            }
            // Both lookup paths can end here with no usable id; Guid.Empty is treated the same as
            // null, since an empty SyncId marks a never-synced organization.
            if (orgSyncId == null || orgSyncId == Guid.Empty)
            {
                _logger.LogWarning("Remote did not return OrganizationSyncId for {Email} - user may not exist on remote or is SystemAdmin", user.Email);
                return;
            }

            // Repeat sign-ins with a matching id stop here, so entities are marked only once, at
            // first adoption.
            if (localOrg.SyncId == orgSyncId)
            {
                return; // Already correct, nothing to do
            }

            // Never overwrite an existing SyncId with a different one.
            if (localOrg.SyncId != Guid.Empty)
            {
                _logger.LogError("Organization SyncId mismatch for '{OrgName}' (Id={OrgId}): local={LocalSyncId}, remote={RemoteSyncId} — NOT adopting (org already has a synced identity; user {Email} is likely in the wrong local org)",
                    localOrg.Name, localOrg.Id, localOrg.SyncId, orgSyncId.Value, user.Email);
                return;
            }

            _logger.LogInformation("Organization SyncId adoption for never-synced org '{OrgName}' (Id={OrgId}): local={LocalSyncId}, remote={RemoteSyncId}",
                localOrg.Name, localOrg.Id, localOrg.SyncId, orgSyncId.Value);

            // Prevent duplicate SyncId
            var existingWithSyncId = (await _context.Organizations.ToListAsync()).FirstOrDefault(o => o.SyncId == orgSyncId.Value);
            if (existingWithSyncId != null)
            {
                _logger.LogError("Another local org (Id={ExistingId}) already has SyncId {SyncId} - cannot adopt for org {OrgId}",
                    existingWithSyncId.Id, orgSyncId.Value, localOrg.Id);
                return;
            }

            // Adopt only after the duplicate check, so two local organizations never share one
            // SyncId. A second organization holding this id would make remote data ambiguous
            // between them.
            localOrg.SyncId = orgSyncId.Value;
            localOrg.IsPendingSync = true;
            await _context.SaveChangesAsync();

            _logger.LogInformation("SUCCESS: Organization '{OrgName}' (Id={OrgId}) adopted SyncId {SyncId} from remote.",
                localOrg.Name, localOrg.Id, localOrg.SyncId);

            // Mark all existing data for initial push
            try
            {
                // Runs after SaveChangesAsync so the new SyncId is stored before any entity is
                // queued for upload.
                var count = await _syncService.MarkAllOrganizationEntitiesForSyncAsync(localOrg.Id);
                _logger.LogInformation("Marked {Count} existing entities for initial push to remote (org '{OrgName}', Id={OrgId})",
                    count, localOrg.Name, localOrg.Id);
            }
            catch (Exception markEx)
            {
                // A failed mark is logged, not rethrown, so the adopted SyncId stays saved; the
                // organization's existing data then stays unmarked until marked again by other
                // means.
                _logger.LogError(markEx, "Failed to mark existing entities for sync (org {OrgId}). Data will need to be manually marked or re-triggered.", localOrg.Id);
            }
        }
        catch (Exception ex)
        {
            // Every failure is logged and swallowed, so sign-in continues with the organization
            // unchanged or only partly synced.
            _logger.LogError(ex, "Error adopting SyncId from remote for user {Email}", user.Email);
        }
    }
}
