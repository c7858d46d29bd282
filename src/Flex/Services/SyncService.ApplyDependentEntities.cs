/*
 * Turns incoming sync records for dependent entity types into tracked Entity Framework changes,
 * replacing the sync GUIDs of related rows with local foreign-key values. Most handlers delegate
 * in one expression to ApplyEntityWithFKsAsync, passing the target set and a table of JSON key,
 * entity property and the set that key is looked up in; some also pass key/property pairs that
 * carry no set. Invoice, JobItem and SalesOrderItem use hand-written handlers that fetch the
 * existing row by SyncId, resolve each reference, skip stale versions, map the payload, then
 * overwrite the foreign keys and sync bookkeeping. Nothing here calls SaveChanges, so every change
 * stays tracked in the shared _context.
 */
using System.Collections.Concurrent;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Flex.Services;

public partial class SyncService : ISyncService
{
    /// <summary>
    /// Each tuple names the JSON key that carries the related row's sync GUID, the entity property
    /// that receives the local ID, and the set to search. The set is cast to object so sets of
    /// different entity types fit in one tuple array.
    /// </summary>
    private Task<bool> ApplyJobItemModifierSelectionAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.JobItemModifierSelections,
            new[]
            {
                ("jobItemSyncId", "JobItemId", (object)_context.JobItems),
                ("modifierOptionSyncId", "ModifierOptionId", (object)_context.ItemTemplateModifierOptions),
            }, cancellationToken);

    /// <summary>
    /// parentTemplateItemSyncId is looked up in BundleTemplateItems, the same set this record is
    /// applied to, so bundle template items can point at a parent item of their own kind.
    /// </summary>
    private Task<bool> ApplyBundleTemplateItemAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.BundleTemplateItems,
            new[]
            {
                ("bundleTemplateSyncId", "BundleTemplateId", (object)_context.BundleTemplates),
                ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates),
                ("parentTemplateItemSyncId", "ParentTemplateItemId", (object)_context.BundleTemplateItems),
                ("categorySyncId", "CategoryId", (object)_context.ItemCategories),
            }, cancellationToken);

    /// <summary>
    /// As with bundle template items, parentKitItemSyncId resolves against KitItems itself, letting
    /// kit items nest under other kit items.
    /// </summary>
    private Task<bool> ApplyKitItemAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.KitItems,
            new[]
            {
                ("kitSyncId", "KitId", (object)_context.Kits),
                ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates),
                ("parentKitItemSyncId", "ParentKitItemId", (object)_context.KitItems),
            }, cancellationToken);

    /// <summary>
    /// A waypoint links one transfer template to one location; both references go through the
    /// shared resolver.
    /// </summary>
    private Task<bool> ApplyTransferTemplateWaypointAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.TransferTemplateWaypoints,
            new[]
            {
                ("transferTemplateSyncId", "TransferTemplateId", (object)_context.TransferTemplates),
                ("locationSyncId", "LocationId", (object)_context.Locations),
            }, cancellationToken);

    /// <summary>
    /// Joins a task template to an item template.
    /// </summary>
    private Task<bool> ApplyTaskTemplateItemAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.TaskTemplateItems,
            new[]
            {
                ("taskTemplateSyncId", "TaskTemplateId", (object)_context.TaskTemplates),
                ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates),
            }, cancellationToken);

    /// <summary>
    /// Joins a task template to a labor rate.
    /// </summary>
    private Task<bool> ApplyTaskTemplateLaborRateAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.TaskTemplateLaborRates,
            new[]
            {
                ("taskTemplateSyncId", "TaskTemplateId", (object)_context.TaskTemplates),
                ("laborRateSyncId", "LaborRateId", (object)_context.LaborRates),
            }, cancellationToken);

    /// <summary>
    /// The only resolved reference is the section, looked up in the pre-inspection template
    /// sections.
    /// </summary>
    private Task<bool> ApplyEstimatePreInspectionTemplateItemAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.EstimatePreInspectionTemplateItems,
            new[]
            {
                ("sectionSyncId", "SectionId", (object)_context.EstimatePreInspectionTemplateSections),
            }, cancellationToken);

    /// <summary>
    /// Item properties hang off a single item, resolved through Items.
    /// </summary>
    private Task<bool> ApplyItemPropertyAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.ItemProperties,
            new[]
            {
                ("itemSyncId", "ItemId", (object)_context.Items),
            }, cancellationToken);

    /// <summary>
    /// Barcodes resolve their item the same way as item properties.
    /// </summary>
    private Task<bool> ApplyItemBarcodeAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.ItemBarcodes,
            new[]
            {
                ("itemSyncId", "ItemId", (object)_context.Items),
            }, cancellationToken);

    /// <summary>
    /// The second array holds key/property pairs with no set to search, so the user reference takes
    /// a different path inside ApplyEntityWithFKsAsync from the lookups listed in the first array.
    /// </summary>
    private Task<bool> ApplyItemChangeLogAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.ItemChangeLogs,
            new[]
            {
                ("itemSyncId", "ItemId", (object)_context.Items),
            },
            new[]
            {
                ("userSyncId", "UserId"),
            }, cancellationToken);

    /// <summary>
    /// A threshold is keyed by both an item template and a location.
    /// </summary>
    private Task<bool> ApplyItemStockThresholdAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.ItemStockThresholds,
            new[]
            {
                ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates),
                ("locationSyncId", "LocationId", (object)_context.Locations),
            }, cancellationToken);

    /// <summary>
    /// Both columns resolve against ItemTemplates, one for the template and one for the template it
    /// is similar to; the two sync IDs are read from separate JSON keys.
    /// </summary>
    private Task<bool> ApplyItemTemplateSimilarityAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.ItemTemplateSimilarities,
            new[]
            {
                ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates),
                ("similarItemTemplateSyncId", "SimilarItemTemplateId", (object)_context.ItemTemplates),
            }, cancellationToken);

    /// <summary>
    /// Assigns an item to an item category.
    /// </summary>
    private Task<bool> ApplyItemCategoryAssignmentAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.ItemCategoryAssignments,
            new[]
            {
                ("itemSyncId", "ItemId", (object)_context.Items),
                ("categorySyncId", "CategoryId", (object)_context.ItemCategories),
            }, cancellationToken);

    /// <summary>
    /// Assigns an item template to an item category.
    /// </summary>
    private Task<bool> ApplyItemTemplateCategoryAssignmentAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.ItemTemplateCategoryAssignments,
            new[]
            {
                ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates),
                ("categorySyncId", "CategoryId", (object)_context.ItemCategories),
            }, cancellationToken);

    /// <summary>
    /// ActiveTransferId resolves against LocationTransferLogs, so a bundle's active transfer is a
    /// transfer log row.
    /// </summary>
    private Task<bool> ApplyBundleAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.Bundles,
            new[]
            {
                ("bundleTemplateSyncId", "BundleTemplateId", (object)_context.BundleTemplates),
                ("locationSyncId", "LocationId", (object)_context.Locations),
                ("activeTransferSyncId", "ActiveTransferId", (object)_context.LocationTransferLogs),
            }, cancellationToken);

    /// <summary>
    /// Customer and delivery address are looked up in sets; creator and updater are passed as
    /// set-less pairs like the other user references.
    /// </summary>
    private Task<bool> ApplySalesOrderAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.SalesOrders,
            new[]
            {
                ("customerSyncId", "CustomerId", (object)_context.Customers),
                ("deliveryAddressSyncId", "DeliveryAddressId", (object)_context.CustomerAddresses),
            },
            new[]
            {
                ("createdBySyncId", "CreatedById"),
                ("updatedBySyncId", "UpdatedById"),
            }, cancellationToken);

    /// <summary>
    /// Four user columns travel as set-less pairs, while vendor and receiving location resolve
    /// through sets.
    /// </summary>
    private Task<bool> ApplyPurchaseOrderAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.PurchaseOrders,
            new[]
            {
                ("vendorSyncId", "VendorId", (object)_context.Vendors),
                ("receivingLocationSyncId", "ReceivingLocationId", (object)_context.Locations),
            },
            new[]
            {
                ("createdBySyncId", "CreatedById"),
                ("updatedBySyncId", "UpdatedById"),
                ("deletedBySyncId", "DeletedById"),
                ("receivedBySyncId", "ReceivedById"),
            }, cancellationToken);

    /// <summary>
    /// Links a calculation to both an item property and an item template property.
    /// </summary>
    private Task<bool> ApplyPropertyCalculationAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.PropertyCalculations,
            new[]
            {
                ("itemPropertySyncId", "ItemPropertyId", (object)_context.ItemProperties),
                ("itemTemplatePropertySyncId", "ItemTemplatePropertyId", (object)_context.ItemTemplateProperties),
            }, cancellationToken);

    /// <summary>
    /// Joins a template builder property option to an item category.
    /// </summary>
    private Task<bool> ApplyTemplateBuilderPropertyOptionCategoryAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.TemplateBuilderPropertyOptionCategories,
            new[]
            {
                ("templateBuilderPropertyOptionSyncId", "TemplateBuilderPropertyOptionId", (object)_context.TemplateBuilderPropertyOptions),
                ("categorySyncId", "CategoryId", (object)_context.ItemCategories),
            }, cancellationToken);

    /// <summary>
    /// Joins a template builder to an item category.
    /// </summary>
    private Task<bool> ApplyTemplateBuilderGlobalCategoryAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.TemplateBuilderGlobalCategories,
            new[]
            {
                ("templateBuilderSyncId", "TemplateBuilderId", (object)_context.TemplateBuilders),
                ("categorySyncId", "CategoryId", (object)_context.ItemCategories),
            }, cancellationToken);

    /// <summary>
    /// Alerts are keyed by item template and location, like stock thresholds.
    /// </summary>
    private Task<bool> ApplyStockAlertAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.StockAlerts,
            new[]
            {
                ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates),
                ("locationSyncId", "LocationId", (object)_context.Locations),
            }, cancellationToken);

    /// <summary>
    /// Three of the references resolve against Locations: source, destination and the transport
    /// vehicle. The current waypoint is looked up in TransferWaypoints, not in
    /// TransferTemplateWaypoints.
    /// </summary>
    private Task<bool> ApplyLocationTransferLogAsync(SyncEntityData entityData, CancellationToken cancellationToken) =>
        ApplyEntityWithFKsAsync(entityData, _context.LocationTransferLogs,
            new[]
            {
                ("sourceLocationSyncId", "SourceLocationId", (object)_context.Locations),
                ("destinationLocationSyncId", "DestinationLocationId", (object)_context.Locations),
                ("jobSyncId", "JobId", (object)_context.Jobs),
                ("currentWaypointSyncId", "CurrentWaypointId", (object)_context.TransferWaypoints),
                ("transportVehicleSyncId", "TransportVehicleId", (object)_context.Locations),
                ("salesOrderSyncId", "SalesOrderId", (object)_context.SalesOrders),
            },
            new[]
            {
                ("initiatedBySyncId", "InitiatedById"),
                ("completedBySyncId", "CompletedById"),
            }, cancellationToken);

    /// <summary>
    /// Applies an invoice by hand so it can also record webhook events. Returns false only when the
    /// incoming version is judged stale; otherwise returns true with the invoice added or updated
    /// in the context.
    /// </summary>
    private async Task<bool> ApplyInvoiceAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        // The lookup goes through the filtered set, so only invoices visible under the context's
        // query filters count as existing.
        var existing = await _context.Invoices
            .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);

        var data = entityData.Data;
        var jobSyncId = GetGuidFromData(data, "jobSyncId");
        var customerSyncId = GetGuidFromData(data, "customerSyncId");
        var customerAddressSyncId = GetGuidFromData(data, "customerAddressSyncId");
        var salesOrderSyncId = GetGuidFromData(data, "salesOrderSyncId");
        var consolidatedIntoInvoiceSyncId = GetGuidFromData(data, "consolidatedIntoInvoiceSyncId");

        var resolvedJobId = await ResolveSyncIdToLocalIdAsync(jobSyncId, _context.Jobs, cancellationToken);
        // Customers are resolved with query filters ignored, so a customer hidden by a filter
        // still yields its local ID.
        var resolvedCustomerId = await ResolveSyncIdToLocalIdAsync(customerSyncId, _context.Customers.IgnoreQueryFilters(), cancellationToken);
        var resolvedCustomerAddressId = await ResolveSyncIdToLocalIdAsync(customerAddressSyncId, _context.CustomerAddresses, cancellationToken);
        var resolvedSalesOrderId = await ResolveSyncIdToLocalIdAsync(salesOrderSyncId, _context.SalesOrders, cancellationToken);
        // Consolidation points at another invoice, so the target invoice has to be present locally
        // for this to resolve.
        var resolvedConsolidatedIntoInvoiceId = await ResolveSyncIdToLocalIdAsync(consolidatedIntoInvoiceSyncId, _context.Invoices, cancellationToken);

        // Captured before MapDataToEntity runs, because mapping can overwrite Status and the paid
        // check below needs the value from before this sync.
        var isNewInvoice = existing == null;
        var previousStatus = existing?.Status;
        Invoice target;
        if (existing != null)
        {
            // A stale version leaves the tracked row untouched and no webhook is recorded.
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion)) return false;
            // Mapping runs first, and the explicit assignments after it override any foreign-key
            // values the mapping wrote.
            MapDataToEntity(data, existing);
            // JobId, address, sales order and consolidation are assigned even when resolution
            // returned null, so an unresolved reference clears the column; CustomerId changes only
            // when resolved, keeping the previous customer otherwise.
            existing.JobId = resolvedJobId;
            if (resolvedCustomerId.HasValue) existing.CustomerId = resolvedCustomerId.Value;
            existing.CustomerAddressId = resolvedCustomerAddressId;
            existing.SalesOrderId = resolvedSalesOrderId;
            existing.ConsolidatedIntoInvoiceId = resolvedConsolidatedIntoInvoiceId;
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
            target = existing;
        }
        else
        {
            var entity = new Invoice();
            MapDataToEntity(data, entity);
            entity.JobId = resolvedJobId;
            // When the customer does not resolve, a new invoice gets CustomerId 0 instead of null.
            entity.CustomerId = resolvedCustomerId ?? 0;
            entity.CustomerAddressId = resolvedCustomerAddressId;
            entity.SalesOrderId = resolvedSalesOrderId;
            entity.ConsolidatedIntoInvoiceId = resolvedConsolidatedIntoInvoiceId;
            // SyncId is set only on creation; for an existing row it already matches, since the
            // row was found by it.
            entity.SyncId = entityData.SyncId;
            entity.SyncVersion = entityData.SyncVersion;
            entity.LastSyncedUtc = DateTime.UtcNow;
            entity.IsPendingSync = false;
            // Add only starts tracking the entity; it is written when the context is saved
            // elsewhere.
            _context.Invoices.Add(entity);
            target = entity;
        }

        // With no emitter configured, the invoice is still applied but no events are recorded.
        if (_webhookEmitter != null)
        {
            if (isNewInvoice)
                RecordWebhookEmit(target.OrganizationId, "invoice.created", () => BuildSyncInvoiceWebhookData(target));
            // previousStatus is null for a new invoice. So a new invoice arriving as Paid records
            // both created and paid, an existing Sent invoice moving to Paid records paid once,
            // and a re-sync of an invoice already Paid records nothing.
            if (target.Status == InvoiceStatus.Paid && previousStatus != InvoiceStatus.Paid)
                RecordWebhookEmit(target.OrganizationId, "invoice.paid", () => BuildSyncInvoiceWebhookData(target));
        }

        return true;
    }

    /// <summary>
    /// Copies the fields sent in invoice webhooks, turning the status enum into its name, for
    /// example Paid.
    /// </summary>
    private static InvoiceWebhookData BuildSyncInvoiceWebhookData(Invoice invoice)
    {
        return new InvoiceWebhookData
        {
            Id = invoice.Id,
            InvoiceNumber = invoice.InvoiceNumber,
            JobId = invoice.JobId,
            CustomerId = invoice.CustomerId,
            Status = invoice.Status.ToString(),
            Total = invoice.Total,
            AmountPaid = invoice.AmountPaid
        };
    }

    /// <summary>
    /// Applies a job item by hand because its references mix required and optional columns. Returns
    /// false when the version is stale and true after adding or updating.
    /// </summary>
    private async Task<bool> ApplyJobItemAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        // Query filters are ignored here, so a hidden row with this SyncId is updated instead of
        // being treated as missing and added again.
        var existing = await _context.JobItems.IgnoreQueryFilters()
            .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);

        var data = entityData.Data;
        var jobSyncId = GetGuidFromData(data, "jobSyncId");
        var itemTemplateSyncId = GetGuidFromData(data, "itemTemplateSyncId");
        var actualItemSyncId = GetGuidFromData(data, "actualItemSyncId");

        var resolvedJobId = await ResolveSyncIdToLocalIdAsync(jobSyncId, _context.Jobs, cancellationToken);
        // Item templates and items are resolved past query filters, so references to hidden
        // templates or items still find their local IDs.
        var resolvedItemTemplateId = await ResolveSyncIdToLocalIdAsync(itemTemplateSyncId, _context.ItemTemplates.IgnoreQueryFilters(), cancellationToken);
        var resolvedActualItemId = await ResolveSyncIdToLocalIdAsync(actualItemSyncId, _context.Items.IgnoreQueryFilters(), cancellationToken);

        if (existing != null)
        {
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion)) return false;
            MapDataToEntity(data, existing);
            // JobId and ItemTemplateId keep their current values when resolution fails, while
            // ActualItemId is always overwritten and becomes null when its reference does not
            // resolve.
            if (resolvedJobId.HasValue) existing.JobId = resolvedJobId.Value;
            if (resolvedItemTemplateId.HasValue) existing.ItemTemplateId = resolvedItemTemplateId.Value;
            existing.ActualItemId = resolvedActualItemId;
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
        }
        else
        {
            var entity = new JobItem();
            MapDataToEntity(data, entity);
            // On a new job item an unresolved job or template leaves the property at its default
            // value.
            if (resolvedJobId.HasValue) entity.JobId = resolvedJobId.Value;
            if (resolvedItemTemplateId.HasValue) entity.ItemTemplateId = resolvedItemTemplateId.Value;
            entity.ActualItemId = resolvedActualItemId;
            entity.SyncId = entityData.SyncId;
            entity.SyncVersion = entityData.SyncVersion;
            entity.LastSyncedUtc = DateTime.UtcNow;
            entity.IsPendingSync = false;
            _context.JobItems.Add(entity);
        }
        // True also covers updates where some references failed to resolve; only a stale version
        // returns false.
        return true;
    }

    /// <summary>
    /// A labor line resolves its job, labor rate and task template through the shared helper.
    /// </summary>
    private Task<bool> ApplyLaborItemAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync(entityData, _context.LaborItems, new[]
        {
            ("jobSyncId", "JobId", (object)_context.Jobs),
            ("laborRateSyncId", "LaborRateId", (object)_context.LaborRates),
            ("taskTemplateSyncId", "TaskTemplateId", (object)_context.TaskTemplates),
        }, cancellationToken);

    /// <summary>
    /// A custom charge only references its job.
    /// </summary>
    private Task<bool> ApplyCustomChargeAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync(entityData, _context.CustomCharges, new[]
        {
            ("jobSyncId", "JobId", (object)_context.Jobs),
        }, cancellationToken);

    /// <summary>
    /// A job update only references its job.
    /// </summary>
    private Task<bool> ApplyJobUpdateAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync(entityData, _context.JobUpdates, new[]
        {
            ("jobSyncId", "JobId", (object)_context.Jobs),
        }, cancellationToken);

    /// <summary>
    /// An estimate option only references its job.
    /// </summary>
    private Task<bool> ApplyJobEstimateOptionAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync(entityData, _context.JobEstimateOptions, new[]
        {
            ("jobSyncId", "JobId", (object)_context.Jobs),
        }, cancellationToken);

    /// <summary>
    /// Besides job and template lookups, the inspector is passed as a set-less user pair.
    /// </summary>
    private Task<bool> ApplyJobEstimatePreInspectionAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync(entityData, _context.JobEstimatePreInspections, new[]
        {
            ("jobSyncId", "JobId", (object)_context.Jobs),
            ("templateSyncId", "TemplateId", (object)_context.EstimatePreInspectionTemplates),
        }, new[]
        {
            ("inspectedBySyncId", "InspectedById"),
        }, cancellationToken);

    /// <summary>
    /// Applies a sales order line by hand, following the same steps as job items; only the sales
    /// order reference is required.
    /// </summary>
    private async Task<bool> ApplySalesOrderItemAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        // Ignoring query filters lets a hidden line with the same SyncId be updated in place.
        var existing = await _context.SalesOrderItems.IgnoreQueryFilters()
            .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);

        var data = entityData.Data;
        var salesOrderSyncId = GetGuidFromData(data, "salesOrderSyncId");
        var itemTemplateSyncId = GetGuidFromData(data, "itemTemplateSyncId");
        var itemSyncId = GetGuidFromData(data, "itemSyncId");

        // Sales orders are resolved through the filtered set, unlike the template and item lookups
        // below.
        var resolvedSalesOrderId = await ResolveSyncIdToLocalIdAsync(salesOrderSyncId, _context.SalesOrders, cancellationToken);
        var resolvedItemTemplateId = await ResolveSyncIdToLocalIdAsync(itemTemplateSyncId, _context.ItemTemplates.IgnoreQueryFilters(), cancellationToken);
        var resolvedItemId = await ResolveSyncIdToLocalIdAsync(itemSyncId, _context.Items.IgnoreQueryFilters(), cancellationToken);

        if (existing != null)
        {
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion)) return false;
            MapDataToEntity(data, existing);
            // SalesOrderId changes only when resolved; ItemTemplateId and ItemId are overwritten
            // and become null when unresolved, so a line can drop its template or item link.
            if (resolvedSalesOrderId.HasValue) existing.SalesOrderId = resolvedSalesOrderId.Value;
            existing.ItemTemplateId = resolvedItemTemplateId;
            existing.ItemId = resolvedItemId;
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
        }
        else
        {
            var entity = new SalesOrderItem();
            MapDataToEntity(data, entity);
            // A new line whose sales order does not resolve keeps the property's default value.
            if (resolvedSalesOrderId.HasValue) entity.SalesOrderId = resolvedSalesOrderId.Value;
            entity.ItemTemplateId = resolvedItemTemplateId;
            entity.ItemId = resolvedItemId;
            entity.SyncId = entityData.SyncId;
            entity.SyncVersion = entityData.SyncVersion;
            entity.LastSyncedUtc = DateTime.UtcNow;
            entity.IsPendingSync = false;
            _context.SalesOrderItems.Add(entity);
        }
        return true;
    }

    /// <summary>
    /// Records which location a sales order draws stock from, resolving both the order and the
    /// location.
    /// </summary>
    private Task<bool> ApplySalesOrderSourceLocationAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        => ApplyEntityWithFKsAsync(entityData, _context.SalesOrderSourceLocations, new[]
        {
            ("salesOrderSyncId", "SalesOrderId", (object)_context.SalesOrders),
            ("locationSyncId", "LocationId", (object)_context.Locations),
        }, cancellationToken);
}
