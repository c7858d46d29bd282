/*
 * Applies incoming sync records for jobs, templates, items, orders and their child rows to the
 * local EF Core context. Each apply method finds the local row by SyncId and turns the parent
 * SyncIds in the payload into local foreign keys. It skips payloads whose version is stale, then
 * maps the payload onto the row and stamps the sync fields. It returns true when the record was
 * applied and false when it was skipped. Most methods hand a table of foreign-key mappings to the
 * shared ApplyEntityWithFKsAsync helper, while jobs and template builders are handled inline.
 * Nothing here calls SaveChanges, so new and changed rows are only tracked by the context when
 * these methods return.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Service for synchronizing data between local and cloud databases
/// Implements comprehensive sync tracking for all entities with SyncId and SyncVersion
/// </summary>
public partial class SyncService : ISyncService
{
    /// <summary>
    /// Applies one Job payload: resolves five parent references, upserts the row and, when a
    /// webhook emitter is configured, queues job events by comparing the job's state before and
    /// after the payload is mapped.
    /// </summary>
    private async Task<bool> ApplyJobAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        // This lookup keeps the context's query filters, unlike the Location lookup below. A Job
        // row excluded by those filters is not found here, so the payload takes the insert branch.
        var existing = await _context.Jobs.FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);
        var data = entityData.Data;

        // The payload keys are camelCase strings and must match the sender's field names exactly.
        // A key the sender does not supply yields no Guid, so the matching reference resolves to
        // nothing.
        var customerSyncId = GetGuidFromData(data, "customerSyncId");
        var customerAddressSyncId = GetGuidFromData(data, "customerAddressSyncId");
        var jobStatusDefinitionSyncId = GetGuidFromData(data, "jobStatusDefinitionSyncId");
        var locationSyncId = GetGuidFromData(data, "jobSiteLocationSyncId");
        var selectedOptionSyncId = GetGuidFromData(data, "selectedOptionSyncId");

        // Every reference is resolved before the customer check, so the lookups run even for
        // payloads that are then rejected. Apart from the customer, an unresolved reference simply
        // becomes a null foreign key on the job.
        var customerId = await ResolveSyncIdToLocalIdAsync(customerSyncId, _context.Customers, cancellationToken);
        var customerAddressId = await ResolveSyncIdToLocalIdAsync(customerAddressSyncId, _context.CustomerAddresses, cancellationToken);
        var jobStatusDefinitionId = await ResolveSyncIdToLocalIdAsync(jobStatusDefinitionSyncId, _context.JobStatusDefinitions, cancellationToken);
        // Locations is queried with IgnoreQueryFilters, so a job-site location that the context's
        // default filters would hide still resolves to its local id.
        var locationId = await ResolveSyncIdToLocalIdAsync(locationSyncId, _context.Locations.IgnoreQueryFilters(), cancellationToken);
        var selectedOptionId = await ResolveSyncIdToLocalIdAsync(selectedOptionSyncId, _context.JobEstimateOptions, cancellationToken);

        // The customer is the one required parent. If it is missing, the method returns before it
        // touches or adds any entity, so a rejected job leaves the context unchanged.
        if (customerId == null)
        {
            _logger.LogWarning("Cannot apply Job {SyncId} - Customer not found", entityData.SyncId);
            return false;
        }

        // The prior status and scheduled date must be captured here, because MapDataToEntity
        // overwrites them on the tracked entity. The webhook comparisons below would otherwise see
        // the same value on both sides.
        var isNewRecord = existing == null;
        var priorStatus = existing?.Status;
        var priorScheduledDate = existing?.ScheduledDate;

        Job target;
        if (existing != null)
        {
            // A stale payload returns false before mapping, so the existing job keeps its fields
            // and sync version. No webhook is queued for it either.
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
                return false;

            // The foreign keys are assigned after MapDataToEntity, so the resolved local ids win
            // over anything the generic mapper copied from the payload.
            MapDataToEntity(data, existing);
            existing.CustomerId = customerId.Value;
            existing.CustomerAddressId = customerAddressId;
            existing.JobStatusDefinitionId = jobStatusDefinitionId;
            existing.JobSiteLocationId = locationId;
            existing.SelectedOptionId = selectedOptionId;
            // The incoming version becomes the row's version and LastSyncedUtc records the time of
            // this apply. IsPendingSync is cleared on the row.
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
            target = existing;
        }
        else
        {
            // A new job takes its SyncId from the payload. An existing job keeps the SyncId it was
            // found by.
            var newEntity = new Job();
            MapDataToEntity(data, newEntity);
            newEntity.CustomerId = customerId.Value;
            newEntity.CustomerAddressId = customerAddressId;
            newEntity.JobStatusDefinitionId = jobStatusDefinitionId;
            newEntity.JobSiteLocationId = locationId;
            newEntity.SelectedOptionId = selectedOptionId;
            newEntity.SyncId = entityData.SyncId;
            newEntity.SyncVersion = entityData.SyncVersion;
            newEntity.LastSyncedUtc = DateTime.UtcNow;
            newEntity.IsPendingSync = false;
            // Add only starts tracking the entity. The row is written whenever the caller saves
            // the context.
            _context.Jobs.Add(newEntity);
            target = newEntity;
        }

        // Event detection needs no emitter. When none is configured, the sync still applies but no
        // job events are recorded.
        if (_webhookEmitter != null)
        {
            var currentStatus = target.Status;
            // A brand-new job always emits job.created. It also emits job.completed when it
            // arrives already completed, so a job synced straight into Completed still reports
            // completion.
            if (isNewRecord)
            {
                // The payload is built by a delegate that captures target, so it reads target's
                // fields whenever RecordWebhookEmit invokes it, not at this line.
                RecordWebhookEmit(target.OrganizationId, "job.created", () => BuildSyncJobWebhookData(target, null));
                if (currentStatus == JobStatus.Completed)
                    RecordWebhookEmit(target.OrganizationId, "job.completed", () => BuildSyncJobWebhookData(target, null));
            }
            else if (priorStatus != currentStatus)
            {
                // For existing jobs, events fire only when the status differs. For example,
                // Scheduled to Completed emits job.status_changed and then job.completed, both
                // carrying Scheduled as the previous status.
                RecordWebhookEmit(target.OrganizationId, "job.status_changed", () => BuildSyncJobWebhookData(target, priorStatus));
                // Inside this branch the prior status already differs from the current one. This
                // check therefore amounts to the current status being Completed.
                if (currentStatus == JobStatus.Completed && priorStatus != JobStatus.Completed)
                    RecordWebhookEmit(target.OrganizationId, "job.completed", () => BuildSyncJobWebhookData(target, priorStatus));
            }
            // This check runs for new and existing jobs alike. For a new job the prior date is
            // null, so any scheduled date emits job.scheduled. A date moving from the 3rd to the
            // 5th emits it again, while clearing the date to null emits nothing.
            if (target.ScheduledDate != priorScheduledDate && target.ScheduledDate.HasValue)
                RecordWebhookEmit(target.OrganizationId, "job.scheduled", () => BuildSyncJobWebhookData(target, priorStatus));
        }

        return true;
    }

    /// <summary>Builds webhook data for Job. Used for sync path (no dedicated webhook DTO).</summary>
    private static JobWebhookData BuildSyncJobWebhookData(Job job, JobStatus? previousStatus)
    {
        // Status values are sent as their enum names. PreviousStatus is null when no prior status
        // is passed, as for newly created jobs.
        return new JobWebhookData
        {
            Id = job.Id,
            JobNumber = job.JobNumber,
            CustomerId = job.CustomerId,
            Status = job.Status.ToString(),
            PreviousStatus = previousStatus?.ToString(),
            ScheduledDate = job.ScheduledDate
        };
    }

    /// <summary>
    /// Each tuple holds the payload key, the entity property to set and the set used to resolve the
    /// SyncId. The set is boxed to object so sets of different entity types fit in one array. Both
    /// ends of a transfer template resolve against Locations.
    /// </summary>
    private Task<bool> ApplyTransferTemplateAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<TransferTemplate>(entityData, _context.TransferTemplates,
            new[] {
                ("sourceLocationSyncId", "SourceLocationId", (object)_context.Locations),
                ("destinationLocationSyncId", "DestinationLocationId", (object)_context.Locations)
            }, cancellationToken);
    }

    /// <summary>
    /// A task template has one optional-looking reference, its default labor rate, resolved against
    /// LaborRates.
    /// </summary>
    private Task<bool> ApplyTaskTemplateAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<TaskTemplate>(entityData, _context.TaskTemplates,
            new[] { ("defaultLaborRateSyncId", "DefaultLaborRateId", (object)_context.LaborRates) }, cancellationToken);
    }

    /// <summary>
    /// A template builder property is linked to its owning builder through the
    /// templateBuilderSyncId key.
    /// </summary>
    private Task<bool> ApplyTemplateBuilderPropertyAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<TemplateBuilderProperty>(entityData, _context.TemplateBuilderProperties,
            new[] { ("templateBuilderSyncId", "TemplateBuilderId", (object)_context.TemplateBuilders) }, cancellationToken);
    }

    /// <summary>
    /// A category property's categorySyncId is resolved against ItemCategories and written to
    /// CategoryId.
    /// </summary>
    private Task<bool> ApplyCategoryPropertyAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<CategoryProperty>(entityData, _context.CategoryProperties,
            new[] { ("categorySyncId", "CategoryId", (object)_context.ItemCategories) }, cancellationToken);
    }

    /// <summary>
    /// A pre-inspection template section points at its template. The items further down in turn
    /// point at these sections.
    /// </summary>
    private Task<bool> ApplyEstimatePreInspectionTemplateSectionAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<EstimatePreInspectionTemplateSection>(entityData, _context.EstimatePreInspectionTemplateSections,
            new[] { ("templateSyncId", "TemplateId", (object)_context.EstimatePreInspectionTemplates) }, cancellationToken);
    }

    /// <summary>
    /// Template builders are applied inline because both the builder lookup and the category lookup
    /// ignore query filters. The generic helper's lookup does not receive an IgnoreQueryFilters
    /// query here.
    /// </summary>
    private async Task<bool> ApplyTemplateBuilderAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        // Because query filters are ignored, a builder that the default filters hide is found and
        // updated in place instead of being inserted a second time.
        var existing = await _context.TemplateBuilders.IgnoreQueryFilters().FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);
        var data = entityData.Data;
        var categorySyncId = GetGuidFromData(data, "categorySyncId");
        // No required-parent check follows, so an unresolved category writes a null CategoryId
        // instead of rejecting the builder.
        var categoryId = await ResolveSyncIdToLocalIdAsync(categorySyncId, _context.ItemCategories.IgnoreQueryFilters(), cancellationToken);

        if (existing != null)
        {
            // A stale version returns false before any field is changed, matching the job path.
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion)) return false;
            MapDataToEntity(data, existing);
            existing.CategoryId = categoryId;
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
        }
        else
        {
            // As with jobs, SyncId is set only on insert, and the entity is only added to the
            // context.
            var newEntity = new TemplateBuilder();
            MapDataToEntity(data, newEntity);
            newEntity.CategoryId = categoryId;
            newEntity.SyncId = entityData.SyncId;
            newEntity.SyncVersion = entityData.SyncVersion;
            newEntity.LastSyncedUtc = DateTime.UtcNow;
            newEntity.IsPendingSync = false;
            _context.TemplateBuilders.Add(newEntity);
        }
        return true;
    }

    /// <summary>
    /// A preset property's parent is an import template, resolved from importTemplateSyncId.
    /// </summary>
    private Task<bool> ApplyPresetPropertyAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<PresetProperty>(entityData, _context.PresetProperties,
            new[] { ("importTemplateSyncId", "ImportTemplateId", (object)_context.ImportTemplates) }, cancellationToken);
    }

    /// <summary>
    /// An option row belongs to a template builder property. It is linked through
    /// templateBuilderPropertySyncId.
    /// </summary>
    private Task<bool> ApplyTemplateBuilderPropertyOptionAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<TemplateBuilderPropertyOption>(entityData, _context.TemplateBuilderPropertyOptions,
            new[] { ("templateBuilderPropertySyncId", "TemplateBuilderPropertyId", (object)_context.TemplateBuilderProperties) }, cancellationToken);
    }

    /// <summary>
    /// Template properties, barcodes, price tiers and modifier groups each link to their item
    /// template through the same itemTemplateSyncId key.
    /// </summary>
    private Task<bool> ApplyItemTemplatePropertyAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<ItemTemplateProperty>(entityData, _context.ItemTemplateProperties,
            new[] { ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates) }, cancellationToken);
    }

    private Task<bool> ApplyItemTemplateBarcodeAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<ItemTemplateBarcode>(entityData, _context.ItemTemplateBarcodes,
            new[] { ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates) }, cancellationToken);
    }

    private Task<bool> ApplyItemTemplatePriceTierAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<ItemTemplatePriceTier>(entityData, _context.ItemTemplatePriceTiers,
            new[] { ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates) }, cancellationToken);
    }

    /// <summary>
    /// A group member resolves two independent parents, its price tier group and its item template.
    /// </summary>
    private Task<bool> ApplyPriceTierGroupMemberAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<PriceTierGroupMember>(entityData, _context.PriceTierGroupMembers,
            new[] {
                ("priceTierGroupSyncId", "PriceTierGroupId", (object)_context.PriceTierGroups),
                ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates)
            }, cancellationToken);
    }

    /// <summary>
    /// A calculation row resolves only its price tier group.
    /// </summary>
    private Task<bool> ApplyPriceTierGroupCalculationAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<PriceTierGroupCalculation>(entityData, _context.PriceTierGroupCalculations,
            new[] { ("priceTierGroupSyncId", "PriceTierGroupId", (object)_context.PriceTierGroups) }, cancellationToken);
    }

    private Task<bool> ApplyItemTemplateModifierGroupAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<ItemTemplateModifierGroup>(entityData, _context.ItemTemplateModifierGroups,
            new[] { ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates) }, cancellationToken);
    }

    /// <summary>
    /// Modifier options resolve against ItemTemplateModifierGroups, so the group's local id is
    /// found only once that group can be queried from its set.
    /// </summary>
    private Task<bool> ApplyItemTemplateModifierOptionAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<ItemTemplateModifierOption>(entityData, _context.ItemTemplateModifierOptions,
            new[] { ("modifierGroupSyncId", "ModifierGroupId", (object)_context.ItemTemplateModifierGroups) }, cancellationToken);
    }

    /// <summary>
    /// A modifier selection ties a job item to a chosen modifier option, resolving one against
    /// JobItems and the other against modifier options.
    /// </summary>
    private Task<bool> ApplyJobItemModifierSelectionAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<JobItemModifierSelection>(entityData, _context.JobItemModifierSelections,
            new[] {
                ("jobItemSyncId", "JobItemId", (object)_context.JobItems),
                ("modifierOptionSyncId", "ModifierOptionId", (object)_context.ItemTemplateModifierOptions)
            }, cancellationToken);
    }

    /// <summary>
    /// The parent item reference resolves against BundleTemplateItems itself. Whether the parent's
    /// local id is found therefore depends on the parent row being queryable from that set when the
    /// child is applied.
    /// </summary>
    private Task<bool> ApplyBundleTemplateItemAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<BundleTemplateItem>(entityData, _context.BundleTemplateItems,
            new[] {
                ("bundleTemplateSyncId", "BundleTemplateId", (object)_context.BundleTemplates),
                ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates),
                ("parentTemplateItemSyncId", "ParentTemplateItemId", (object)_context.BundleTemplateItems),
                ("categorySyncId", "CategoryId", (object)_context.ItemCategories)
            }, cancellationToken);
    }

    /// <summary>
    /// The parentKitItemSyncId key is resolved against KitItems itself, as with bundle template
    /// items.
    /// </summary>
    private Task<bool> ApplyKitItemAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<KitItem>(entityData, _context.KitItems,
            new[] {
                ("kitSyncId", "KitId", (object)_context.Kits),
                ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates),
                ("parentKitItemSyncId", "ParentKitItemId", (object)_context.KitItems)
            }, cancellationToken);
    }

    /// <summary>
    /// A waypoint resolves its transfer template and a location.
    /// </summary>
    private Task<bool> ApplyTransferTemplateWaypointAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<TransferTemplateWaypoint>(entityData, _context.TransferTemplateWaypoints,
            new[] {
                ("transferTemplateSyncId", "TransferTemplateId", (object)_context.TransferTemplates),
                ("locationSyncId", "LocationId", (object)_context.Locations)
            }, cancellationToken);
    }

    /// <summary>
    /// Task template items link a task template to an item template.
    /// </summary>
    private Task<bool> ApplyTaskTemplateItemAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<TaskTemplateItem>(entityData, _context.TaskTemplateItems,
            new[] {
                ("taskTemplateSyncId", "TaskTemplateId", (object)_context.TaskTemplates),
                ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates)
            }, cancellationToken);
    }

    /// <summary>
    /// Task template labor rates link a task template to a labor rate.
    /// </summary>
    private Task<bool> ApplyTaskTemplateLaborRateAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<TaskTemplateLaborRate>(entityData, _context.TaskTemplateLaborRates,
            new[] {
                ("taskTemplateSyncId", "TaskTemplateId", (object)_context.TaskTemplates),
                ("laborRateSyncId", "LaborRateId", (object)_context.LaborRates)
            }, cancellationToken);
    }

    /// <summary>
    /// An item resolves its section against EstimatePreInspectionTemplateSections, the set the
    /// section method above writes into.
    /// </summary>
    private Task<bool> ApplyEstimatePreInspectionTemplateItemAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<EstimatePreInspectionTemplateItem>(entityData, _context.EstimatePreInspectionTemplateItems,
            new[] { ("sectionSyncId", "SectionId", (object)_context.EstimatePreInspectionTemplateSections) }, cancellationToken);
    }

    /// <summary>
    /// Item properties and barcodes resolve itemSyncId against Items, not ItemTemplates.
    /// </summary>
    private Task<bool> ApplyItemPropertyAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<ItemProperty>(entityData, _context.ItemProperties,
            new[] { ("itemSyncId", "ItemId", (object)_context.Items) }, cancellationToken);
    }

    private Task<bool> ApplyItemBarcodeAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<ItemBarcode>(entityData, _context.ItemBarcodes,
            new[] { ("itemSyncId", "ItemId", (object)_context.Items) }, cancellationToken);
    }

    /// <summary>
    /// This overload takes a second array of key/property pairs with no set, for user references.
    /// userSyncId is handled apart from the entity references in the first array.
    /// </summary>
    private Task<bool> ApplyItemChangeLogAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<ItemChangeLog>(entityData, _context.ItemChangeLogs,
            new[] { ("itemSyncId", "ItemId", (object)_context.Items) },
            new[] { ("userSyncId", "UserId") }, cancellationToken);
    }

    /// <summary>
    /// A stock threshold is keyed to an item template at a location, and both references resolve.
    /// </summary>
    private Task<bool> ApplyItemStockThresholdAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<ItemStockThreshold>(entityData, _context.ItemStockThresholds,
            new[] {
                ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates),
                ("locationSyncId", "LocationId", (object)_context.Locations)
            }, cancellationToken);
    }

    /// <summary>
    /// Both references resolve against ItemTemplates, so a similarity row links one template to
    /// another.
    /// </summary>
    private Task<bool> ApplyItemTemplateSimilarityAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<ItemTemplateSimilarity>(entityData, _context.ItemTemplateSimilarities,
            new[] {
                ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates),
                ("similarItemTemplateSyncId", "SimilarItemTemplateId", (object)_context.ItemTemplates)
            }, cancellationToken);
    }

    /// <summary>
    /// A category assignment resolves an item and a category.
    /// </summary>
    private Task<bool> ApplyItemCategoryAssignmentAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<ItemCategoryAssignment>(entityData, _context.ItemCategoryAssignments,
            new[] {
                ("itemSyncId", "ItemId", (object)_context.Items),
                ("categorySyncId", "CategoryId", (object)_context.ItemCategories)
            }, cancellationToken);
    }

    /// <summary>
    /// This is the item-template counterpart of the item category assignment above.
    /// </summary>
    private Task<bool> ApplyItemTemplateCategoryAssignmentAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<ItemTemplateCategoryAssignment>(entityData, _context.ItemTemplateCategoryAssignments,
            new[] {
                ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates),
                ("categorySyncId", "CategoryId", (object)_context.ItemCategories)
            }, cancellationToken);
    }

    /// <summary>
    /// A bundle's active transfer resolves against LocationTransferLogs, the same set written by
    /// ApplyLocationTransferLogAsync below.
    /// </summary>
    private Task<bool> ApplyBundleAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<Bundle>(entityData, _context.Bundles,
            new[] {
                ("bundleTemplateSyncId", "BundleTemplateId", (object)_context.BundleTemplates),
                ("locationSyncId", "LocationId", (object)_context.Locations),
                ("activeTransferSyncId", "ActiveTransferId", (object)_context.LocationTransferLogs)
            }, cancellationToken);
    }

    /// <summary>
    /// The customer and delivery address resolve through entity sets. The creating and updating
    /// users go through the separate user-pair array.
    /// </summary>
    private Task<bool> ApplySalesOrderAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<SalesOrder>(entityData, _context.SalesOrders,
            new[] {
                ("customerSyncId", "CustomerId", (object)_context.Customers),
                ("deliveryAddressSyncId", "DeliveryAddressId", (object)_context.CustomerAddresses)
            },
            new[] {
                ("createdBySyncId", "CreatedById"),
                ("updatedBySyncId", "UpdatedById")
            }, cancellationToken);
    }

    /// <summary>
    /// Purchase orders carry four user references, covering created, updated, deleted and received.
    /// The vendor and receiving location go through entity sets.
    /// </summary>
    private Task<bool> ApplyPurchaseOrderAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<PurchaseOrder>(entityData, _context.PurchaseOrders,
            new[] {
                ("vendorSyncId", "VendorId", (object)_context.Vendors),
                ("receivingLocationSyncId", "ReceivingLocationId", (object)_context.Locations)
            },
            new[] {
                ("createdBySyncId", "CreatedById"),
                ("updatedBySyncId", "UpdatedById"),
                ("deletedBySyncId", "DeletedById"),
                ("receivedBySyncId", "ReceivedById")
            }, cancellationToken);
    }

    /// <summary>
    /// A calculation can reference an item property, an item template property, or both. Each
    /// reference resolves against its own set.
    /// </summary>
    private Task<bool> ApplyPropertyCalculationAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<PropertyCalculation>(entityData, _context.PropertyCalculations,
            new[] {
                ("itemPropertySyncId", "ItemPropertyId", (object)_context.ItemProperties),
                ("itemTemplatePropertySyncId", "ItemTemplatePropertyId", (object)_context.ItemTemplateProperties)
            }, cancellationToken);
    }

    /// <summary>
    /// This row links a template builder property option to an item category.
    /// </summary>
    private Task<bool> ApplyTemplateBuilderPropertyOptionCategoryAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<TemplateBuilderPropertyOptionCategory>(entityData, _context.TemplateBuilderPropertyOptionCategories,
            new[] {
                ("templateBuilderPropertyOptionSyncId", "TemplateBuilderPropertyOptionId", (object)_context.TemplateBuilderPropertyOptions),
                ("categorySyncId", "CategoryId", (object)_context.ItemCategories)
            }, cancellationToken);
    }

    /// <summary>
    /// This row links a template builder to a category at the builder level, not through a single
    /// option.
    /// </summary>
    private Task<bool> ApplyTemplateBuilderGlobalCategoryAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<TemplateBuilderGlobalCategory>(entityData, _context.TemplateBuilderGlobalCategories,
            new[] {
                ("templateBuilderSyncId", "TemplateBuilderId", (object)_context.TemplateBuilders),
                ("categorySyncId", "CategoryId", (object)_context.ItemCategories)
            }, cancellationToken);
    }

    /// <summary>
    /// A stock alert resolves the same pair of references as a stock threshold, an item template
    /// and a location.
    /// </summary>
    private Task<bool> ApplyStockAlertAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<StockAlert>(entityData, _context.StockAlerts,
            new[] {
                ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates),
                ("locationSyncId", "LocationId", (object)_context.Locations)
            }, cancellationToken);
    }

    /// <summary>
    /// The transport vehicle resolves against Locations. The current waypoint resolves against
    /// TransferWaypoints, not TransferTemplateWaypoints. The initiating and completing users go
    /// through the user-pair array.
    /// </summary>
    private Task<bool> ApplyLocationTransferLogAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        return ApplyEntityWithFKsAsync<LocationTransferLog>(entityData, _context.LocationTransferLogs,
            new[] {
                ("sourceLocationSyncId", "SourceLocationId", (object)_context.Locations),
                ("destinationLocationSyncId", "DestinationLocationId", (object)_context.Locations),
                ("jobSyncId", "JobId", (object)_context.Jobs),
                ("currentWaypointSyncId", "CurrentWaypointId", (object)_context.TransferWaypoints),
                ("transportVehicleSyncId", "TransportVehicleId", (object)_context.Locations),
                ("salesOrderSyncId", "SalesOrderId", (object)_context.SalesOrders)
            },
            new[] {
                ("initiatedBySyncId", "InitiatedById"),
                ("completedBySyncId", "CompletedById")
            }, cancellationToken);
    }
}
