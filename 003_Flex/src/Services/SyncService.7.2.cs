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

            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(newEmail))
            {
                _logger.LogWarning("Cannot create user - missing id or email for SyncId {SyncId}", entityData.SyncId);
                return false;
            }

            // Resolve organization
            var orgSyncId = GetGuidFromData(data, "organizationSyncId");
            var orgId = 1;
            if (orgSyncId.HasValue && orgSyncId.Value != Guid.Empty)
            {
                var org = await _context.Organizations.FirstOrDefaultAsync(o => o.SyncId == orgSyncId.Value, cancellationToken);
                if (org != null) orgId = org.Id;
            }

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
        var existing = await _context.ItemCategories.IgnoreQueryFilters().FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);
        var data = entityData.Data;

        // Resolve Parent Category SyncId to local ID
        var parentSyncId = GetGuidFromData(data, "parentCategorySyncId");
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
            _context.ItemCategories.Add(newEntity);
        }

        return true;
    }

    private async Task<bool> ApplyScheduleGroupAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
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
            _context.ScheduleGroups.Add(newEntity);
        }

        return true;
    }

    private async Task<bool> ApplyLocationAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        var existing = await _context.Locations.IgnoreQueryFilters().FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);
        var data = entityData.Data;

        // Resolve LocationType SyncId to local ID
        var locationTypeSyncId = GetGuidFromData(data, "locationTypeSyncId");
        var locationTypeId = await ResolveSyncIdToLocalIdAsync<LocationType>(locationTypeSyncId, _context.LocationTypes, cancellationToken);

        // Resolve Parent Location SyncId to local ID
        var parentLocationSyncId = GetGuidFromData(data, "parentLocationSyncId");
        var parentLocationId = await ResolveSyncIdToLocalIdAsync<Location>(parentLocationSyncId, _context.Locations.IgnoreQueryFilters(), cancellationToken);

        // Resolve Job SyncId to local ID
        var jobSyncId = GetGuidFromData(data, "jobSyncId");
        var jobId = await ResolveSyncIdToLocalIdAsync<Job>(jobSyncId, _context.Jobs, cancellationToken);

        if (existing != null)
        {
            // Skip if stale version
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            MapDataToEntity(data, existing);
            existing.LocationTypeId = locationTypeId ?? existing.LocationTypeId;
            existing.ParentLocationId = parentLocationId;
            existing.JobId = jobId;
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
        }
        else
        {
            var newEntity = new Location();
            MapDataToEntity(data, newEntity);
            newEntity.LocationTypeId = locationTypeId ?? 0;
            newEntity.ParentLocationId = parentLocationId;
            newEntity.JobId = jobId;
            newEntity.SyncId = entityData.SyncId;
            newEntity.SyncVersion = entityData.SyncVersion;
            newEntity.LastSyncedUtc = DateTime.UtcNow;
            newEntity.IsPendingSync = false;
            _context.Locations.Add(newEntity);
        }

        return true;
    }

    private async Task<bool> ApplyCustomerAddressAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        var existing = await _context.CustomerAddresses.FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);
        var data = entityData.Data;

        // Resolve Customer SyncId to local ID
        var customerSyncId = GetGuidFromData(data, "customerSyncId");
        var customerId = await ResolveSyncIdToLocalIdAsync<Customer>(customerSyncId, _context.Customers, cancellationToken);

        if (!customerId.HasValue)
        {
            _logger.LogWarning("Cannot apply CustomerAddress {SyncId} - Customer not found", entityData.SyncId);
            return false;
        }

        if (existing != null)
        {
            // Skip if stale version
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            MapDataToEntity(data, existing);
            existing.CustomerId = customerId.Value;
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
        }
        else
        {
            var newEntity = new CustomerAddress();
            MapDataToEntity(data, newEntity);
            newEntity.CustomerId = customerId.Value;
            newEntity.SyncId = entityData.SyncId;
            newEntity.SyncVersion = entityData.SyncVersion;
            newEntity.LastSyncedUtc = DateTime.UtcNow;
            newEntity.IsPendingSync = false;
            _context.CustomerAddresses.Add(newEntity);
        }

        return true;
    }

    private async Task<bool> ApplyItemTemplateAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        var existing = await _context.ItemTemplates.IgnoreQueryFilters().FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);
        var data = entityData.Data;

        // Resolve TemplateBuilder SyncId to local ID
        var templateBuilderSyncId = GetGuidFromData(data, "templateBuilderSyncId");
        var templateBuilderId = await ResolveSyncIdToLocalIdAsync<TemplateBuilder>(templateBuilderSyncId, _context.TemplateBuilders.IgnoreQueryFilters(), cancellationToken);

        // Resolve Parent Template SyncId to local ID
        var parentTemplateSyncId = GetGuidFromData(data, "parentTemplateSyncId");
        var parentTemplateId = await ResolveSyncIdToLocalIdAsync<ItemTemplate>(parentTemplateSyncId, _context.ItemTemplates.IgnoreQueryFilters(), cancellationToken);

        if (existing != null)
        {
            // Skip if stale version
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            MapDataToEntity(data, existing);
            existing.TemplateBuilderId = templateBuilderId;
            existing.ParentTemplateId = parentTemplateId;
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
        }
        else
        {
            var newEntity = new ItemTemplate();
            MapDataToEntity(data, newEntity);
            newEntity.TemplateBuilderId = templateBuilderId;
            newEntity.ParentTemplateId = parentTemplateId;
            newEntity.SyncId = entityData.SyncId;
            newEntity.SyncVersion = entityData.SyncVersion;
            newEntity.LastSyncedUtc = DateTime.UtcNow;
            newEntity.IsPendingSync = false;
            _context.ItemTemplates.Add(newEntity);
        }

        return true;
    }

    private async Task<bool> ApplyItemAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        var existing = await _context.Items.IgnoreQueryFilters().FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);
        var data = entityData.Data;

        // Resolve SyncIds to local IDs for FK relationships
        // Required: Location
        var locationSyncId = GetGuidFromData(data, "locationSyncId");
        var locationId = await ResolveSyncIdToLocalIdAsync<Location>(locationSyncId, _context.Locations.IgnoreQueryFilters(), cancellationToken);

        // Optional: ItemTemplate
        var itemTemplateSyncId = GetGuidFromData(data, "templateSyncId");
        var itemTemplateId = await ResolveSyncIdToLocalIdAsync<ItemTemplate>(itemTemplateSyncId, _context.ItemTemplates.IgnoreQueryFilters(), cancellationToken);

        // Optional: Parent Item
        var parentItemSyncId = GetGuidFromData(data, "parentItemSyncId");
        var parentItemId = await ResolveSyncIdToLocalIdAsync<Item>(parentItemSyncId, _context.Items.IgnoreQueryFilters(), cancellationToken);

        // Optional: Source tracking
        var sourcePurchaseOrderSyncId = GetGuidFromData(data, "sourcePurchaseOrderSyncId");
        var sourcePurchaseOrderId = await ResolveSyncIdToLocalIdAsync<PurchaseOrder>(sourcePurchaseOrderSyncId, _context.PurchaseOrders, cancellationToken);

        var sourceShipmentSyncId = GetGuidFromData(data, "sourceShipmentSyncId");
        var sourceShipmentId = await ResolveSyncIdToLocalIdAsync<PurchaseOrderShipment>(sourceShipmentSyncId, _context.PurchaseOrderShipments, cancellationToken);

        // Optional: Bundle
        var bundleSyncId = GetGuidFromData(data, "bundleSyncId");
        var bundleId = await ResolveSyncIdToLocalIdAsync<Bundle>(bundleSyncId, _context.Bundles.IgnoreQueryFilters(), cancellationToken);

        // Optional: Active Transfer Reference
        var activeTransferSyncId = GetGuidFromData(data, "activeTransferSyncId");
        var activeTransferId = await ResolveSyncIdToLocalIdAsync<LocationTransferLog>(activeTransferSyncId, _context.LocationTransferLogs, cancellationToken);

        if (existing != null)
        {
            // Skip if stale version
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            MapDataToEntity(data, existing);
            existing.LocationId = locationId ?? existing.LocationId;
            existing.TemplateId = itemTemplateId;
            existing.ParentItemId = parentItemId;
            existing.SourcePurchaseOrderId = sourcePurchaseOrderId;
            existing.SourceShipmentId = sourceShipmentId;
            existing.BundleId = bundleId;
            existing.ActiveTransferId = activeTransferId;
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
        }
        else
        {
            var newEntity = new Item();
            MapDataToEntity(data, newEntity);
            newEntity.LocationId = locationId ?? 0;
            newEntity.TemplateId = itemTemplateId;
            newEntity.ParentItemId = parentItemId;
            newEntity.SourcePurchaseOrderId = sourcePurchaseOrderId;
            newEntity.SourceShipmentId = sourceShipmentId;
            newEntity.BundleId = bundleId;
            newEntity.ActiveTransferId = activeTransferId;
            newEntity.SyncId = entityData.SyncId;
            newEntity.SyncVersion = entityData.SyncVersion;
            newEntity.LastSyncedUtc = DateTime.UtcNow;
            newEntity.IsPendingSync = false;
            _context.Items.Add(newEntity);
        }

        return true;
    }
}
