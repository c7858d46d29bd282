/*
 * Applies incoming sync records for users, item categories and schedule groups to the local
 * database context. Each method finds the local row by SyncId, returns false when
 * ShouldSkipStaleVersion rejects the incoming version, and otherwise updates or creates the row
 * and stamps SyncVersion, LastSyncedUtc and a cleared IsPendingSync. Sync-id references in the
 * data are turned into local ids before they are written. Only the user-creation path saves
 * itself; the other paths leave tracked changes for the caller to save.
 */
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public partial class SyncService : ISyncService
{
    /// <summary>
    /// Apply an ApplicationUser entity and sync its roles
    /// </summary>
    private async Task<bool> ApplyApplicationUserAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        // The user lookup keeps the context's query filters, unlike the category and group lookups
        // below.
        var existing = await _context.Users.FirstOrDefaultAsync(u => u.SyncId == entityData.SyncId, cancellationToken);
        var data = entityData.Data;

        if (existing != null)
        {
            // Skip if stale version
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            // Update user properties (password is NOT synced)
            var firstName = data.GetValueOrDefault("firstName")?.ToString();
            var lastName = data.GetValueOrDefault("lastName")?.ToString();
            var email = data.GetValueOrDefault("email")?.ToString();
            var isActive = data.GetValueOrDefault("isActive");

            // Empty or absent names leave the stored names unchanged, so a partial record cannot
            // blank them.
            if (!string.IsNullOrEmpty(firstName)) existing.FirstName = firstName;
            if (!string.IsNullOrEmpty(lastName)) existing.LastName = lastName;
            if (email != null)
            {
                existing.Email = email;
                existing.UserName = email;
                existing.NormalizedEmail = email.ToUpperInvariant();
                existing.NormalizedUserName = email.ToUpperInvariant();
            }
            if (isActive != null)
            {
                // The value may arrive as a parsed JsonElement or as a plain bool. Any other JSON
                // kind, such as a string or null, leaves IsActive as it is.
                if (isActive is JsonElement je)
                {
                    if (je.ValueKind == JsonValueKind.True) existing.IsActive = true;
                    else if (je.ValueKind == JsonValueKind.False) existing.IsActive = false;
                }
                else if (isActive is bool ba)
                {
                    existing.IsActive = ba;
                }
            }

            // Clearing IsPendingSync marks the row as matching this version, so it is not treated
            // as a local change to push back.
            existing.IsPendingSync = false;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.SyncVersion = entityData.SyncVersion;
            _logger.LogInformation("Updated ApplicationUser {Email} ({SyncId})", existing.Email, entityData.SyncId);

            // Sync roles
            await SyncUserRolesAsync(existing.Id, data, cancellationToken);
            return true;
        }
        else
        {
            // Create new user (passwordless - for offline/provisioned users)
            var id = data.GetValueOrDefault("id")?.ToString();
            var newEmail = data.GetValueOrDefault("email")?.ToString();

            // Both are required: id becomes the primary key and the email becomes the user and
            // login name.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(newEmail))
            {
                _logger.LogWarning("Cannot create user - missing id or email for SyncId {SyncId}", entityData.SyncId);
                return false;
            }

            // Resolve organization
            var orgSyncId = GetGuidFromData(data, "organizationSyncId");
            // Zero stands for "not found". A missing, empty or unknown organization sync id aborts
            // the creation.
            var orgId = 0;
            if (orgSyncId.HasValue && orgSyncId.Value != Guid.Empty)
            {
                var org = await _context.Organizations.FirstOrDefaultAsync(o => o.SyncId == orgSyncId.Value, cancellationToken);
                if (org != null) orgId = org.Id;
            }
            if (orgId == 0)
            {
                _logger.LogWarning("Cannot create user - no local organization for SyncId {SyncId}", entityData.SyncId);
                return false;
            }

            // The new account gets no password hash, is always active whatever the data says, and
            // has its email confirmed. It gets fresh security and concurrency stamps.
            var user = new ApplicationUser
            {
                Id = id,
                UserName = newEmail,
                Email = newEmail,
                NormalizedUserName = newEmail.ToUpperInvariant(),
                NormalizedEmail = newEmail.ToUpperInvariant(),
                EmailConfirmed = true,
                FirstName = data.GetValueOrDefault("firstName")?.ToString() ?? "",
                LastName = data.GetValueOrDefault("lastName")?.ToString() ?? "",
                OrganizationId = orgId,
                IsActive = true,
                SyncId = entityData.SyncId,
                SyncVersion = entityData.SyncVersion,
                LastSyncedUtc = DateTime.UtcNow,
                IsPendingSync = false,
                SecurityStamp = Guid.NewGuid().ToString(),
                ConcurrencyStamp = Guid.NewGuid().ToString()
            };

            // The user is saved here, before its roles are synced, so the row already exists in
            // the database when SyncUserRolesAsync runs with its id.
            _context.Users.Add(user);
            await _context.SaveChangesAsync(cancellationToken);

            // Sync roles
            await SyncUserRolesAsync(user.Id, data, cancellationToken);

            _logger.LogInformation("Created passwordless ApplicationUser {Email} ({SyncId}) for org {OrgId}", newEmail, entityData.SyncId, orgId);
            return true;
        }
    }

    private async Task<bool> ApplyItemCategoryAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        // IgnoreQueryFilters lets the lookup match rows hidden by global filters, so such a row is
        // updated instead of gaining a second row with the same SyncId.
        var existing = await _context.ItemCategories.IgnoreQueryFilters().FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);
        var data = entityData.Data;

        // Resolve Parent Category SyncId to local ID
        var parentSyncId = GetGuidFromData(data, "parentCategorySyncId");
        // Both references are resolved before the version check, so a stale record still spends
        // these lookups even though their results are discarded.
        var parentId = await ResolveSyncIdToLocalIdAsync<ItemCategory>(parentSyncId, _context.ItemCategories.IgnoreQueryFilters(), cancellationToken);

        // Resolve Template Builder SyncId to local ID (TemplateBuilder support for Item Categories)
        var templateBuilderSyncId = GetGuidFromData(data, "templateBuilderSyncId");
        var templateBuilderId = await ResolveSyncIdToLocalIdAsync<TemplateBuilder>(templateBuilderSyncId, _context.TemplateBuilders.IgnoreQueryFilters(), cancellationToken);

        if (existing != null)
        {
            // Skip if stale version
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            // The mapping runs first and the resolved local ids are assigned after it, so they
            // replace whatever the mapping set. The assignments are unconditional, so the
            // resolver's result always replaces the previous links.
            MapDataToEntity(data, existing);
            existing.ParentCategoryId = parentId;
            existing.TemplateBuilderId = templateBuilderId;
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
        }
        else
        {
            var newEntity = new ItemCategory();
            MapDataToEntity(data, newEntity);
            newEntity.ParentCategoryId = parentId;
            newEntity.TemplateBuilderId = templateBuilderId;
            newEntity.SyncId = entityData.SyncId;
            newEntity.SyncVersion = entityData.SyncVersion;
            newEntity.LastSyncedUtc = DateTime.UtcNow;
            newEntity.IsPendingSync = false;
            // The new row is only tracked here; it reaches the database when the caller saves.
            _context.ItemCategories.Add(newEntity);
        }

        // True means a row was changed or added, false that the record was skipped.
        return true;
    }

    private async Task<bool> ApplyScheduleGroupAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        // The group follows the same pattern as categories, but with a single parent link.
        var existing = await _context.ScheduleGroups.IgnoreQueryFilters().FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);
        var data = entityData.Data;

        // Resolve Parent Group SyncId to local ID
        var parentSyncId = GetGuidFromData(data, "parentGroupSyncId");
        var parentId = await ResolveSyncIdToLocalIdAsync<ScheduleGroup>(parentSyncId, _context.ScheduleGroups.IgnoreQueryFilters(), cancellationToken);

        if (existing != null)
        {
            // Skip if stale version
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            // As with categories, ParentGroupId is set after the mapping and always takes the
            // resolver's result.
            MapDataToEntity(data, existing);
            existing.ParentGroupId = parentId;
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
        }
        else
        {
            var newEntity = new ScheduleGroup();
            MapDataToEntity(data, newEntity);
            newEntity.ParentGroupId = parentId;
            newEntity.SyncId = entityData.SyncId;
            newEntity.SyncVersion = entityData.SyncVersion;
            newEntity.LastSyncedUtc = DateTime.UtcNow;
            newEntity.IsPendingSync = false;
            // The group is only added to the context; saving is left to the caller, as for
            // categories.
            _context.ScheduleGroups.Add(newEntity);
        }

        return true;
    }
}
