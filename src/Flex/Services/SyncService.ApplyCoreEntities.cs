/*
 * Turns incoming sync deltas into tracked Entity Framework changes for locations, customer
 * addresses, item templates, items, jobs, template builders and a set of child entities. Each
 * written-out Apply method finds the local row by SyncId and resolves every referenced syncId in
 * the delta's data to a local key. It then either updates that row or adds a new one, returning
 * true when a change was staged and false when the delta was skipped. The one-line Apply methods
 * pass the same job to ApplyEntityWithFKsAsync as tuples of data key, foreign-key property name
 * and lookup set, each set cast to object so sets of different entity types fit one array. None of
 * the written-out methods call SaveChanges, so their work stays in the shared _context until the
 * caller saves, and job deltas also queue webhook events by comparing the job before and after the
 * update.
 */
using Flex.Data;
using Flex.Models;
using Flex.Services.Scheduling;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public partial class SyncService : ISyncService
{
    #region Entity-specific Apply methods

    /// <summary>
    /// Applies a location sync operation (upsert).
    /// Resolves syncId references to local IDs.
    /// </summary>
    private async Task<bool> ApplyLocationAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        // IgnoreQueryFilters lets this lookup see rows that global query filters would hide, so a
        // delta for such a row updates it instead of adding a second row with the same SyncId.
        var existing = await _context.Locations
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);

        // The same data object feeds both the syncId reads below and MapDataToEntity.
        var data = entityData.Data;

        // Resolve syncId references to local IDs
        var locationTypeSyncId = GetGuidFromData(data, "locationTypeSyncId");
        var parentLocationSyncId = GetGuidFromData(data, "parentLocationSyncId");
        var jobSyncId = GetGuidFromData(data, "jobSyncId");

        // The resolvers return nullable local ids, and each property below treats a null in its
        // own way: it is kept, cleared or defaulted.
        var locationTypeId = await ResolveSyncIdToLocalIdAsync<LocationType>(locationTypeSyncId, _context.LocationTypes, cancellationToken);
        // Only the parent lookup ignores query filters; the location type and job lookups keep
        // them, so a filtered-out type or job resolves to null.
        var parentLocationId = await ResolveSyncIdToLocalIdAsync<Location>(parentLocationSyncId, _context.Locations.IgnoreQueryFilters(), cancellationToken);
        var jobId = await ResolveSyncIdToLocalIdAsync<Job>(jobSyncId, _context.Jobs, cancellationToken);

        if (existing != null)
        {
            // When ShouldSkipStaleVersion rejects the incoming SyncVersion against the stored one,
            // the row is left untouched and false is returned.
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            // Mapping runs first and the explicit assignments follow, so the resolved keys and
            // sync fields replace whatever the generic mapping wrote to those properties.
            MapDataToEntity(data, existing);
            // An unresolved location type keeps the current LocationTypeId, but parent and job are
            // overwritten even with null. For example, a parentLocationSyncId with no local match
            // sets ParentLocationId to null and clears the link.
            existing.LocationTypeId = locationTypeId ?? existing.LocationTypeId;
            existing.ParentLocationId = parentLocationId;
            existing.JobId = jobId;
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            // Both branches clear IsPendingSync and stamp LastSyncedUtc on every delta that gets
            // applied.
            existing.IsPendingSync = false;
        }
        else
        {
            var newEntity = new Location();
            MapDataToEntity(data, newEntity);
            // A new location with no resolved type gets LocationTypeId 0 rather than null.
            newEntity.LocationTypeId = locationTypeId ?? 0;
            newEntity.ParentLocationId = parentLocationId;
            newEntity.JobId = jobId;
            // SyncId and SyncVersion are taken from the delta.
            newEntity.SyncId = entityData.SyncId;
            newEntity.SyncVersion = entityData.SyncVersion;
            newEntity.LastSyncedUtc = DateTime.UtcNow;
            newEntity.IsPendingSync = false;
            // Add only marks the new row for insertion in _context.
            _context.Locations.Add(newEntity);
        }

        // True covers both outcomes, an update or an insert staged in _context.
        return true;
    }

    /// <summary>
    /// Applies a customer address sync operation.
    /// </summary>
    private async Task<bool> ApplyCustomerAddressAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        // This lookup keeps global query filters, unlike the location lookup, so only rows the
        // filters let through count as existing.
        var existing = await _context.CustomerAddresses
            .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);

        // The same data object feeds the customer lookup and MapDataToEntity.
        var data = entityData.Data;

        // Resolve customer reference
        var customerSyncId = GetGuidFromData(data, "customerSyncId");
        // The customer lookup ignores query filters, so a filtered-out customer still counts as
        // found.
        var customerId = await ResolveSyncIdToLocalIdAsync<Customer>(customerSyncId, _context.Customers.IgnoreQueryFilters(), cancellationToken);

        // An address needs a customer. When customerSyncId resolves to nothing, the delta is
        // logged and rejected before the version check, for new and existing rows alike.
        if (customerId == null)
        {
            _logger.LogWarning("Cannot apply CustomerAddress {SyncId} - Customer not found", entityData.SyncId);
            return false;
        }

        if (existing != null)
        {
            // A stale delta leaves the stored address as it is.
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            MapDataToEntity(data, existing);
            // The null case already returned above, so customerId.Value always has a value here.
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
            // Preserve incoming sync tracking fields rather than overwriting with defaults.
            newEntity.SyncId = entityData.SyncId;
            newEntity.SyncVersion = entityData.SyncVersion;
            newEntity.LastSyncedUtc = DateTime.UtcNow;
            newEntity.IsPendingSync = false;
            _context.CustomerAddresses.Add(newEntity);
        }

        return true;
    }

    /// <summary>
    /// Applies an item template sync operation.
    /// </summary>
    private async Task<bool> ApplyItemTemplateAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        // Filters are ignored so a delta matches any stored template with this SyncId.
        var existing = await _context.ItemTemplates
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);

        var data = entityData.Data;

        var templateBuilderSyncId = GetGuidFromData(data, "templateBuilderSyncId");
        // TemplateBuilderId accepts null, so an unresolved builder is not an error here.
        var templateBuilderId = await ResolveSyncIdToLocalIdAsync<TemplateBuilder>(templateBuilderSyncId, _context.TemplateBuilders.IgnoreQueryFilters(), cancellationToken);

        var parentTemplateSyncId = GetGuidFromData(data, "parentTemplateSyncId");
        // The parent template resolves against the same ItemTemplates set, with filters ignored.
        var parentTemplateId = await ResolveSyncIdToLocalIdAsync<ItemTemplate>(parentTemplateSyncId, _context.ItemTemplates.IgnoreQueryFilters(), cancellationToken);

        if (existing != null)
        {
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            MapDataToEntity(data, existing);
            // Both links are overwritten even when null, so an unresolved builder or parent clears
            // the stored link.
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
            // Preserve incoming sync tracking fields rather than overwriting with defaults.
            newEntity.SyncId = entityData.SyncId;
            newEntity.SyncVersion = entityData.SyncVersion;
            newEntity.LastSyncedUtc = DateTime.UtcNow;
            newEntity.IsPendingSync = false;
            _context.ItemTemplates.Add(newEntity);
        }

        return true;
    }

    /// <summary>
    /// Applies an item sync operation.
    /// </summary>
    private async Task<bool> ApplyItemAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        // Filters are ignored so any stored item with this SyncId is updated rather than
        // duplicated.
        var existing = await _context.Items
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);

        var data = entityData.Data;

        var locationSyncId = GetGuidFromData(data, "locationSyncId");
        // The data key is templateSyncId, while the property it fills is TemplateId.
        var itemTemplateSyncId = GetGuidFromData(data, "templateSyncId");
        var parentItemSyncId = GetGuidFromData(data, "parentItemSyncId");
        var sourcePurchaseOrderSyncId = GetGuidFromData(data, "sourcePurchaseOrderSyncId");
        var sourceShipmentSyncId = GetGuidFromData(data, "sourceShipmentSyncId");
        var bundleSyncId = GetGuidFromData(data, "bundleSyncId");
        var activeTransferSyncId = GetGuidFromData(data, "activeTransferSyncId");

        var locationId = await ResolveSyncIdToLocalIdAsync<Location>(locationSyncId, _context.Locations.IgnoreQueryFilters(), cancellationToken);
        var itemTemplateId = await ResolveSyncIdToLocalIdAsync<ItemTemplate>(itemTemplateSyncId, _context.ItemTemplates.IgnoreQueryFilters(), cancellationToken);
        var parentItemId = await ResolveSyncIdToLocalIdAsync<Item>(parentItemSyncId, _context.Items.IgnoreQueryFilters(), cancellationToken);
        // The purchase order, shipment and transfer log lookups keep query filters, while the
        // location, template, parent item and bundle lookups ignore them.
        var sourcePurchaseOrderId = await ResolveSyncIdToLocalIdAsync<PurchaseOrder>(sourcePurchaseOrderSyncId, _context.PurchaseOrders, cancellationToken);
        var sourceShipmentId = await ResolveSyncIdToLocalIdAsync<PurchaseOrderShipment>(sourceShipmentSyncId, _context.PurchaseOrderShipments, cancellationToken);
        var bundleId = await ResolveSyncIdToLocalIdAsync<Bundle>(bundleSyncId, _context.Bundles.IgnoreQueryFilters(), cancellationToken);
        var activeTransferId = await ResolveSyncIdToLocalIdAsync<LocationTransferLog>(activeTransferSyncId, _context.LocationTransferLogs, cancellationToken);

        if (existing != null)
        {
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            MapDataToEntity(data, existing);
            // Only LocationId falls back to the stored value when unresolved; the other six links
            // are overwritten, null included.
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
            // A new item with no resolved location gets LocationId 0.
            newEntity.LocationId = locationId ?? 0;
            newEntity.TemplateId = itemTemplateId;
            newEntity.ParentItemId = parentItemId;
            newEntity.SourcePurchaseOrderId = sourcePurchaseOrderId;
            newEntity.SourceShipmentId = sourceShipmentId;
            newEntity.BundleId = bundleId;
            newEntity.ActiveTransferId = activeTransferId;
            // Preserve incoming sync tracking fields rather than overwriting with defaults.
            newEntity.SyncId = entityData.SyncId;
            newEntity.SyncVersion = entityData.SyncVersion;
            newEntity.LastSyncedUtc = DateTime.UtcNow;
            newEntity.IsPendingSync = false;
            _context.Items.Add(newEntity);
        }

        return true;
    }

    /// <summary>
    /// Applies a job sync operation (upsert).
    /// Resolves syncId references to local IDs.
    /// </summary>
    private async Task<bool> ApplyJobAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        // This Jobs lookup keeps global query filters, so a row the filters hide is not matched.
        var existing = await _context.Jobs
            .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);

        // The same data object feeds the six syncId reads and MapDataToEntity.
        var data = entityData.Data;

        // Resolve syncId references to local IDs
        var customerSyncId = GetGuidFromData(data, "customerSyncId");
        // The job-site location is read from the key jobSiteLocationSyncId into locationSyncId.
        var customerAddressSyncId = GetGuidFromData(data, "customerAddressSyncId");
        var jobStatusDefinitionSyncId = GetGuidFromData(data, "jobStatusDefinitionSyncId");
        var locationSyncId = GetGuidFromData(data, "jobSiteLocationSyncId");
        var selectedOptionSyncId = GetGuidFromData(data, "selectedOptionSyncId");
        var progressTagSyncId = GetGuidFromData(data, "progressTagSyncId");

        var customerId = await ResolveSyncIdToLocalIdAsync<Customer>(customerSyncId, _context.Customers.IgnoreQueryFilters(), cancellationToken);
        // The address, status definition, estimate option and progress tag lookups keep query
        // filters; the customer and location lookups ignore them.
        var customerAddressId = await ResolveSyncIdToLocalIdAsync<CustomerAddress>(customerAddressSyncId, _context.CustomerAddresses, cancellationToken);
        var jobStatusDefinitionId = await ResolveSyncIdToLocalIdAsync<JobStatusDefinition>(jobStatusDefinitionSyncId, _context.JobStatusDefinitions, cancellationToken);
        var locationId = await ResolveSyncIdToLocalIdAsync<Location>(locationSyncId, _context.Locations.IgnoreQueryFilters(), cancellationToken);
        var selectedOptionId = await ResolveSyncIdToLocalIdAsync<JobEstimateOption>(selectedOptionSyncId, _context.JobEstimateOptions, cancellationToken);
        var progressTagId = await ResolveSyncIdToLocalIdAsync<JobProgressTag>(progressTagSyncId, _context.JobProgressTags, cancellationToken);

        // Customer is the only required link. The check runs after all six lookups and before the
        // version check, so a job without a resolvable customer is never created or updated.
        if (customerId == null)
        {
            _logger.LogWarning("Cannot apply Job {SyncId} - Customer not found", entityData.SyncId);
            return false;
        }

        // Capture prior state to detect webhook transitions (creation /
        // status change / scheduled-time change).
        var isCreate = (existing == null);
        // Status and ScheduledDate are read before MapDataToEntity edits the tracked row in place;
        // read afterwards, they would already hold the new values and no change would be seen.
        var priorStatus = existing?.Status;
        var priorScheduled = existing?.ScheduledDate;

        // target points at whichever row was updated or added, so the webhook logic below treats
        // both branches the same way.
        Job target;
        if (existing != null)
        {
            // Returning here for a stale delta also means no webhook is queued for it.
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            MapDataToEntity(data, existing);
            existing.CustomerId = customerId.Value;
            existing.CustomerAddressId = customerAddressId;
            existing.JobStatusDefinitionId = jobStatusDefinitionId;
            existing.JobSiteLocationId = locationId;
            existing.SelectedOptionId = selectedOptionId;
            existing.ProgressTagId = progressTagId;
            // The raw syncId from the data is stored even when no local tag matched, so
            // ProgressTagSyncId can hold a value while ProgressTagId is null.
            existing.ProgressTagSyncId = progressTagSyncId; // Critical: set syncId for sync back
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
            target = existing;
        }
        else
        {
            var newEntity = new Job();
            MapDataToEntity(data, newEntity);
            newEntity.CustomerId = customerId.Value;
            newEntity.CustomerAddressId = customerAddressId;
            newEntity.JobStatusDefinitionId = jobStatusDefinitionId;
            newEntity.JobSiteLocationId = locationId;
            newEntity.SelectedOptionId = selectedOptionId;
            newEntity.ProgressTagId = progressTagId;
            newEntity.ProgressTagSyncId = progressTagSyncId; // Critical: set syncId for sync back
            // The delta's SyncId is stored on the new row, so later deltas for the same job find
            // it instead of inserting again.
            newEntity.SyncId = entityData.SyncId;
            newEntity.SyncVersion = entityData.SyncVersion;
            newEntity.LastSyncedUtc = DateTime.UtcNow;
            newEntity.IsPendingSync = false;
            _context.Jobs.Add(newEntity);
            target = newEntity;
        }

        // Webhook emission for creation, status change, completion and scheduling.
        if (_webhookEmitter != null)
        {
            // newStatus is read after mapping, so it is the status this delta set.
            var newStatus = target.Status;
            if (isCreate)
            {
                // Each event gets a delegate, not a built payload, so BuildSyncJobWebhookData runs
                // only when RecordWebhookEmit invokes it and reads target as it is then. The
                // payload carries Status and PreviousStatus as enum names, with PreviousStatus
                // null on creation. ScheduledEnd comes from ScheduleWindow.EndOf on ScheduledDate
                // and ScheduledDurationMinutes, or is null when there is no ScheduledDate.
                RecordWebhookEmit(target.OrganizationId, "job.created", () => BuildSyncJobWebhookData(target, null));
                // A job that arrives already completed emits job.completed right after
                // job.created.
                if (newStatus == JobStatus.Completed)
                    RecordWebhookEmit(target.OrganizationId, "job.completed", () => BuildSyncJobWebhookData(target, null));
            }
            else
            {
                // Example: prior status other than Completed and new status Completed queues
                // job.status_changed, then job.completed. When the new status equals the prior
                // one, neither event is queued.
                if (priorStatus != newStatus)
                {
                    RecordWebhookEmit(target.OrganizationId, "job.status_changed", () => BuildSyncJobWebhookData(target, priorStatus));
                    // job.completed fires only on a move into Completed; a delta that leaves an
                    // already completed job completed queues nothing here.
                    if (newStatus == JobStatus.Completed && priorStatus != JobStatus.Completed)
                        RecordWebhookEmit(target.OrganizationId, "job.completed", () => BuildSyncJobWebhookData(target, priorStatus));
                }
            }
            // This check runs for both creates and updates. Prior date null and new date set
            // queues job.scheduled, which covers a new job that arrives with a date. A changed
            // date also queues it. A date cleared to null fails HasValue and queues nothing, and
            // an unchanged date queues nothing.
            if (target.ScheduledDate != priorScheduled && target.ScheduledDate.HasValue)
            {
                RecordWebhookEmit(target.OrganizationId, "job.scheduled", () => BuildSyncJobWebhookData(target, priorStatus));
            }
        }

        // The result is true whether or not any webhook was queued, because the row itself was
        // staged.
        return true;

    }

    /// <summary>Webhook payload for sync-path Job emissions. ScheduledEnd is
    /// derived from ScheduledDurationMinutes so subscribers can model the
    /// booking window without extra API round-trips.</summary>
    private static JobWebhookData BuildSyncJobWebhookData(Job job, JobStatus? previousStatus) => new JobWebhookData
    {
        Id                       = job.Id,
        JobNumber                = job.JobNumber,
        CustomerId               = job.CustomerId,
        Status                   = job.Status.ToString(),
        PreviousStatus           = previousStatus?.ToString(),
        ScheduledDate            = job.ScheduledDate,
        ScheduledEnd             = job.ScheduledDate is null
            ? null
            : ScheduleWindow.EndOf(job.ScheduledDate.Value, job.ScheduledDurationMinutes),
    };


    /// <summary>
    /// Applies a transfer template sync operation.
    /// </summary>
    private Task<bool> ApplyTransferTemplateAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync<TransferTemplate>(entityData, _context.TransferTemplates, new[] {
            ("sourceLocationSyncId", "SourceLocationId", (object)_context.Locations),
            ("destinationLocationSyncId", "DestinationLocationId", (object)_context.Locations)
        }, cancellationToken);

    /// <summary>
    /// Applies a task template sync operation.
    /// </summary>
    private Task<bool> ApplyTaskTemplateAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync<TaskTemplate>(entityData, _context.TaskTemplates, new[] {
            ("defaultLaborRateSyncId", "DefaultLaborRateId", (object)_context.LaborRates)
        }, cancellationToken);

    /// <summary>
    /// Applies a template builder property sync operation.
    /// </summary>
    private Task<bool> ApplyTemplateBuilderPropertyAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync<TemplateBuilderProperty>(entityData, _context.TemplateBuilderProperties, new[] {
            ("templateBuilderSyncId", "TemplateBuilderId", (object)_context.TemplateBuilders)
        }, cancellationToken);

    /// <summary>
    /// Applies a category property sync operation.
    /// </summary>
    private Task<bool> ApplyCategoryPropertyAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync<CategoryProperty>(entityData, _context.CategoryProperties, new[] {
            ("categorySyncId", "CategoryId", (object)_context.ItemCategories)
        }, cancellationToken);

    /// <summary>
    /// Applies an estimate pre-inspection template section sync operation.
    /// </summary>
    private Task<bool> ApplyEstimatePreInspectionTemplateSectionAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync<EstimatePreInspectionTemplateSection>(entityData, _context.EstimatePreInspectionTemplateSections, new[] {
            ("templateSyncId", "TemplateId", (object)_context.EstimatePreInspectionTemplates)
        }, cancellationToken);

    /// <summary>
    /// Applies a template builder sync operation (upsert).
    /// </summary>
    private async Task<bool> ApplyTemplateBuilderAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        // Filters are ignored so any stored builder with this SyncId is updated rather than
        // duplicated.
        var existing = await _context.TemplateBuilders
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);

        var data = entityData.Data;

        // Resolve syncId references to local IDs
        var categorySyncId = GetGuidFromData(data, "categorySyncId");

        // The category lookup also ignores query filters, so a filtered-out category still
        // resolves.
        var categoryId = await ResolveSyncIdToLocalIdAsync<ItemCategory>(categorySyncId, _context.ItemCategories.IgnoreQueryFilters(), cancellationToken);

        if (existing != null)
        {
            // A stale delta leaves the stored builder unchanged and reports false.
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            MapDataToEntity(data, existing);
            // CategoryId is overwritten even when null, so an unresolved category clears the
            // stored link.
            existing.CategoryId = categoryId;
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
        }
        else
        {
            var newEntity = new TemplateBuilder();
            MapDataToEntity(data, newEntity);
            // A new builder takes the resolved category or null; no default value is substituted.
            newEntity.CategoryId = categoryId;
            // Preserve incoming sync tracking fields rather than overwriting with defaults.
            newEntity.SyncId = entityData.SyncId;
            newEntity.SyncVersion = entityData.SyncVersion;
            newEntity.LastSyncedUtc = DateTime.UtcNow;
            newEntity.IsPendingSync = false;
            _context.TemplateBuilders.Add(newEntity);
        }

        // As in the other written-out methods, true only means the change is staged in _context.
        return true;
    }

    /// <summary>
    /// Applies a preset property sync operation.
    /// </summary>
    private Task<bool> ApplyPresetPropertyAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync<PresetProperty>(entityData, _context.PresetProperties, new[] {
            ("importTemplateSyncId", "ImportTemplateId", (object)_context.ImportTemplates)
        }, cancellationToken);

    /// <summary>
    /// Applies a template builder property option sync operation.
    /// </summary>
    private Task<bool> ApplyTemplateBuilderPropertyOptionAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync<TemplateBuilderPropertyOption>(entityData, _context.TemplateBuilderPropertyOptions, new[] {
            ("templateBuilderPropertySyncId", "TemplateBuilderPropertyId", (object)_context.TemplateBuilderProperties)
        }, cancellationToken);

    /// <summary>
    /// Applies an item template property sync operation.
    /// </summary>
    private Task<bool> ApplyItemTemplatePropertyAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync<ItemTemplateProperty>(entityData, _context.ItemTemplateProperties, new[] {
            ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates)
        }, cancellationToken);

    /// <summary>
    /// Applies an item template barcode sync operation.
    /// </summary>
    private Task<bool> ApplyItemTemplateBarcodeAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync<ItemTemplateBarcode>(entityData, _context.ItemTemplateBarcodes, new[] {
            ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates)
        }, cancellationToken);

    /// <summary>
    /// Applies an item template price tier sync operation.
    /// </summary>
    private Task<bool> ApplyItemTemplatePriceTierAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync<ItemTemplatePriceTier>(entityData, _context.ItemTemplatePriceTiers, new[] {
            ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates)
        }, cancellationToken);

    /// <summary>
    /// Applies a price tier group member sync operation.
    /// </summary>
    private Task<bool> ApplyPriceTierGroupMemberAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync<PriceTierGroupMember>(entityData, _context.PriceTierGroupMembers, new[] {
            ("priceTierGroupSyncId", "PriceTierGroupId", (object)_context.PriceTierGroups),
            ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates)
        }, cancellationToken);

    /// <summary>
    /// Applies a price tier group calculation sync operation.
    /// </summary>
    private Task<bool> ApplyPriceTierGroupCalculationAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync<PriceTierGroupCalculation>(entityData, _context.PriceTierGroupCalculations, new[] {
            ("priceTierGroupSyncId", "PriceTierGroupId", (object)_context.PriceTierGroups)
        }, cancellationToken);

    /// <summary>
    /// Applies an item template modifier group sync operation.
    /// </summary>
    private Task<bool> ApplyItemTemplateModifierGroupAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync<ItemTemplateModifierGroup>(entityData, _context.ItemTemplateModifierGroups, new[] {
            ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates)
        }, cancellationToken);

    /// <summary>
    /// Applies an item template modifier option sync operation.
    /// </summary>
    private Task<bool> ApplyItemTemplateModifierOptionAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync<ItemTemplateModifierOption>(entityData, _context.ItemTemplateModifierOptions, new[] {
            ("modifierGroupSyncId", "ModifierGroupId", (object)_context.ItemTemplateModifierGroups)
        }, cancellationToken);

    #endregion
}
