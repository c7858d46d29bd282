/*
 * Applies incoming sync records for line-level and child entities to the EF Core context, either
 * updating the row whose SyncId matches or adding a new one. Each record's JSON data carries
 * references to other rows as sync ids, which are resolved to local ids before assignment. Four
 * handlers do this by hand, one resolves a reference inline, and the rest pass their reference
 * lists to ApplyEntityWithFKsAsync. Every handler returns false without changing anything when
 * ShouldSkipStaleVersion rejects the incoming version, and true otherwise. Changes are only
 * tracked here; none of these methods calls SaveChanges.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Flex.Services
{
    public partial class SyncService : ISyncService
    {
        /// <summary>
        /// Upserts one purchase order item. It looks up the local row by SyncId, reads four
        /// reference sync ids from the data, resolves each to a local id, then updates or creates
        /// the row. The purchase order link is assigned only when it resolves. The other three
        /// links are assigned as resolved, so a null result clears them. For example, if the
        /// purchase order resolves but the shipment does not, PurchaseOrderId is updated and
        /// ShipmentId becomes null.
        /// </summary>
        private async Task<bool> ApplyPurchaseOrderItemAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // The existing row decides whether this is an update or an insert; the same SyncId is
            // stored on new rows below, so a later record with that id updates the row.
            var existing = await _context.PurchaseOrderItems
                .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);
            var data = entityData.Data;
            var purchaseOrderSyncId = GetGuidFromData(data, "purchaseOrderSyncId");
            var itemTemplateSyncId = GetGuidFromData(data, "itemTemplateSyncId");
            var shipmentSyncId = GetGuidFromData(data, "shipmentSyncId");
            var bundleTemplateSyncId = GetGuidFromData(data, "bundleTemplateSyncId");
            var purchaseOrderId = await ResolveSyncIdToLocalIdAsync<PurchaseOrder>(purchaseOrderSyncId, _context.PurchaseOrders, cancellationToken);
            // IgnoreQueryFilters lets this lookup find item templates that a global query filter
            // on the model would otherwise hide. The purchase order, shipment and bundle lookups
            // keep any such filters.
            var itemTemplateId = await ResolveSyncIdToLocalIdAsync<ItemTemplate>(itemTemplateSyncId, _context.ItemTemplates.IgnoreQueryFilters(), cancellationToken);
            var shipmentId = await ResolveSyncIdToLocalIdAsync<PurchaseOrderShipment>(shipmentSyncId, _context.PurchaseOrderShipments, cancellationToken);
            var bundleTemplateId = await ResolveSyncIdToLocalIdAsync<BundleTemplate>(bundleTemplateSyncId, _context.BundleTemplates, cancellationToken);
            if (existing != null)
            {
                // A rejected version leaves the tracked row untouched, and the false result tells
                // the caller that nothing was applied.
                if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion)) return false;
                // The mapping runs first, so the resolved foreign keys assigned after it win over
                // anything it set on the same properties.
                MapDataToEntity(data, existing);
                // PurchaseOrderId is set only when a value resolved, so an unresolved parent keeps
                // the previous link on updates and the default value on inserts.
                if (purchaseOrderId.HasValue) existing.PurchaseOrderId = purchaseOrderId.Value;
                existing.ItemTemplateId = itemTemplateId;
                existing.ShipmentId = shipmentId;
                existing.BundleTemplateId = bundleTemplateId;
                // These three fields record the applied version and the time it was applied, and
                // clear IsPendingSync so the row no longer reads as awaiting sync.
                existing.SyncVersion = entityData.SyncVersion;
                existing.LastSyncedUtc = DateTime.UtcNow;
                existing.IsPendingSync = false;
            }
            else
            {
                var newEntity = new PurchaseOrderItem();
                MapDataToEntity(data, newEntity);
                if (purchaseOrderId.HasValue) newEntity.PurchaseOrderId = purchaseOrderId.Value;
                newEntity.ItemTemplateId = itemTemplateId;
                newEntity.ShipmentId = shipmentId;
                newEntity.BundleTemplateId = bundleTemplateId;
                newEntity.SyncId = entityData.SyncId;
                newEntity.SyncVersion = entityData.SyncVersion;
                newEntity.LastSyncedUtc = DateTime.UtcNow;
                newEntity.IsPendingSync = false;
                // Add only begins tracking the new row; it reaches the database when the context
                // is saved elsewhere.
                _context.PurchaseOrderItems.Add(newEntity);
            }
            return true;
        }

        /// <summary>
        /// Each triple pairs a data key with the local property it sets and the set it is resolved
        /// against. The (object) cast gives the implicitly typed array a single element type. The
        /// second array pairs keys with properties but names no set.
        /// </summary>
        private Task<bool> ApplyPurchaseOrderShipmentAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.PurchaseOrderShipments, new[] { ("purchaseOrderSyncId", "PurchaseOrderId", (object)_context.PurchaseOrders) }, new[] { ("createdBySyncId", "CreatedById"), ("deletedBySyncId", "DeletedById") }, c);

        /// <summary>
        /// Links a calculation to either an item property or a template property through three
        /// references, all resolved by the shared helper.
        /// </summary>
        private Task<bool> ApplyCalculationPropertyReferenceAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.CalculationPropertyReferences, new[] {
                ("propertyCalculationSyncId", "PropertyCalculationId", (object)_context.PropertyCalculations),
                ("referencedPropertySyncId", "ReferencedPropertyId", (object)_context.ItemProperties),
                ("referencedTemplatePropertySyncId", "ReferencedTemplatePropertyId", (object)_context.ItemTemplateProperties)
            }, c);

        /// <summary>
        /// Upserts an action history entry. The item sync id is resolved to a local ItemId through
        /// Items with query filters ignored. The user is not resolved and is stored as its sync id.
        /// Both fields are written only when a value is present, so a missing key keeps what an
        /// existing row already had.
        /// </summary>
        private async Task<bool> ApplyActionHistoryEntryAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            var existing = await _context.ActionHistory.FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);
            var data = entityData.Data;
            var itemSyncId = GetGuidFromData(data, "itemSyncId");
            // Ignoring query filters lets history entries attach to items that a global filter
            // would hide from normal queries.
            var itemId = await ResolveSyncIdToLocalIdAsync<Item>(itemSyncId, _context.Items.IgnoreQueryFilters(), cancellationToken);
            var userSyncId = GetGuidFromData(data, "userSyncId");
            if (existing != null)
            {
                if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion)) return false;
                MapDataToEntity(data, existing);
                if (itemId != null) existing.ItemId = itemId.Value;
                // UserSyncId holds the sync id itself, not a local key.
                if (userSyncId != null) existing.UserSyncId = userSyncId;
                existing.SyncVersion = entityData.SyncVersion;
                existing.LastSyncedUtc = DateTime.UtcNow;
                existing.IsPendingSync = false;
            }
            else
            {
                var newEntity = new ActionHistoryEntry();
                MapDataToEntity(data, newEntity);
                if (itemId != null) newEntity.ItemId = itemId.Value;
                if (userSyncId != null) newEntity.UserSyncId = userSyncId;
                newEntity.SyncId = entityData.SyncId;
                newEntity.SyncVersion = entityData.SyncVersion;
                newEntity.LastSyncedUtc = DateTime.UtcNow;
                newEntity.IsPendingSync = false;
                _context.ActionHistory.Add(newEntity);
            }
            return true;
        }

        /// <summary>
        /// Records a dismissal against a notification, with the dismissing user passed as a key and
        /// property pair.
        /// </summary>
        private Task<bool> ApplyNotificationDismissalAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.NotificationDismissals, new[] { ("notificationSyncId", "NotificationId", (object)_context.Notifications) }, new[] { ("userSyncId", "UserId") }, c);

        private Task<bool> ApplyVendorBundleTemplateAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.VendorBundleTemplates, new[] { ("vendorSyncId", "VendorId", (object)_context.Vendors), ("bundleTemplateSyncId", "BundleTemplateId", (object)_context.BundleTemplates) }, c);

        private Task<bool> ApplyImportJobAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.ImportJobs, new[] { ("importTemplateSyncId", "ImportTemplateId", (object)_context.ImportTemplates), ("vendorSyncId", "VendorId", (object)_context.Vendors) }, c);

        /// <summary>
        /// Array.Empty supplies an empty set of entity references so the overload that takes user
        /// references can be called for a role that only has a creator.
        /// </summary>
        private Task<bool> ApplyCustomRoleAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.CustomRoles, Array.Empty<(string, string, object)>(), new[] { ("createdBySyncId", "CreatedById") }, c);

        /// <summary>
        /// A notification can point at a job, a transfer, an invoice and a purchase order at once;
        /// each reference is resolved independently.
        /// </summary>
        private Task<bool> ApplyNotificationAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.Notifications, new[] { ("relatedJobSyncId", "RelatedJobId", (object)_context.Jobs), ("relatedTransferSyncId", "RelatedTransferId", (object)_context.LocationTransferLogs), ("relatedInvoiceSyncId", "RelatedInvoiceId", (object)_context.Invoices), ("relatedPurchaseOrderSyncId", "RelatedPurchaseOrderId", (object)_context.PurchaseOrders) }, new[] { ("userSyncId", "UserId") }, c);

        /// <summary>
        /// Upserts one line of a location transfer. It resolves seven entity references and two
        /// user references before deciding between update and insert. The transfer, item and
        /// template are written only when resolved, while the destination, waypoint, sales order
        /// item, job item and user links are always written, so unresolved values clear them. For
        /// the job item and both users, the raw sync id is stored next to the resolved local id.
        /// </summary>
        private async Task<bool> ApplyLocationTransferItemAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            var existing = await _context.LocationTransferItems.FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);
            var data = entityData.Data;
            var transferSyncId = GetGuidFromData(data, "transferSyncId");
            var itemSyncId = GetGuidFromData(data, "itemSyncId");
            // The template comes from the itemTemplateSyncId key and is written to ItemTemplateId.
            var lineTemplateSyncId = GetGuidFromData(data, "itemTemplateSyncId");
            var destinationLocationSyncId = GetGuidFromData(data, "destinationLocationSyncId");
            var destinationWaypointSyncId = GetGuidFromData(data, "destinationWaypointSyncId");
            var salesOrderItemSyncId = GetGuidFromData(data, "salesOrderItemSyncId");
            var jobItemSyncId = GetGuidFromData(data, "jobItemSyncId");

            // Items, templates, locations and job items are looked up with query filters ignored.
            // Transfers, waypoints and sales order items are not.
            var transferId = await ResolveSyncIdToLocalIdAsync<LocationTransferLog>(transferSyncId, _context.LocationTransferLogs, cancellationToken);
            var itemId = await ResolveSyncIdToLocalIdAsync<Item>(itemSyncId, _context.Items.IgnoreQueryFilters(), cancellationToken);
            var lineTemplateId = await ResolveSyncIdToLocalIdAsync<ItemTemplate>(lineTemplateSyncId, _context.ItemTemplates.IgnoreQueryFilters(), cancellationToken);
            var destinationLocationId = await ResolveSyncIdToLocalIdAsync<Location>(destinationLocationSyncId, _context.Locations.IgnoreQueryFilters(), cancellationToken);
            var destinationWaypointId = await ResolveSyncIdToLocalIdAsync<TransferWaypoint>(destinationWaypointSyncId, _context.TransferWaypoints, cancellationToken);
            var salesOrderItemId = await ResolveSyncIdToLocalIdAsync<SalesOrderItem>(salesOrderItemSyncId, _context.SalesOrderItems, cancellationToken);
            var jobItemId = await ResolveSyncIdToLocalIdAsync<JobItem>(jobItemSyncId, _context.JobItems.IgnoreQueryFilters(), cancellationToken);
            // User references go through the separate ResolveUserSyncIdToLocalIdAsync rather than
            // the generic resolver used for entity sets.
            var scannedBySyncId = GetGuidFromData(data, "scannedBySyncId");
            var failedBySyncId = GetGuidFromData(data, "failedBySyncId");
            var scannedById = await ResolveUserSyncIdToLocalIdAsync(scannedBySyncId, cancellationToken);
            var failedById = await ResolveUserSyncIdToLocalIdAsync(failedBySyncId, cancellationToken);

            if (existing != null)
            {
                if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion)) return false;
                MapDataToEntity(data, existing);
                // Because these three are conditional, an update whose data omits the transfer,
                // item or template keeps the row's current links.
                if (transferId.HasValue) existing.LocationTransferLogId = transferId.Value;
                if (itemId.HasValue) existing.ItemId = itemId.Value;
                if (lineTemplateId.HasValue) existing.ItemTemplateId = lineTemplateId.Value;
                existing.DestinationLocationId = destinationLocationId;
                existing.DestinationWaypointId = destinationWaypointId;
                existing.SalesOrderItemId = salesOrderItemId;
                existing.JobItemId = jobItemId;
                // The sync id is stored even when the local id came back null, so the row still
                // records which job item, scanner or failing user it refers to.
                existing.JobItemSyncId = jobItemSyncId;
                existing.ScannedById = scannedById;
                existing.ScannedBySyncId = scannedBySyncId;
                existing.FailedById = failedById;
                existing.FailedBySyncId = failedBySyncId;
                existing.SyncVersion = entityData.SyncVersion;
                existing.LastSyncedUtc = DateTime.UtcNow;
                existing.IsPendingSync = false;
            }
            else
            {
                var newEntity = new LocationTransferItem();
                MapDataToEntity(data, newEntity);
                if (transferId.HasValue) newEntity.LocationTransferLogId = transferId.Value;
                if (itemId.HasValue) newEntity.ItemId = itemId.Value;
                if (lineTemplateId.HasValue) newEntity.ItemTemplateId = lineTemplateId.Value;
                newEntity.DestinationLocationId = destinationLocationId;
                newEntity.DestinationWaypointId = destinationWaypointId;
                newEntity.SalesOrderItemId = salesOrderItemId;
                newEntity.JobItemId = jobItemId;
                newEntity.JobItemSyncId = jobItemSyncId;
                newEntity.ScannedById = scannedById;
                newEntity.ScannedBySyncId = scannedBySyncId;
                newEntity.FailedById = failedById;
                newEntity.FailedBySyncId = failedBySyncId;
                newEntity.SyncId = entityData.SyncId;
                newEntity.SyncVersion = entityData.SyncVersion;
                newEntity.LastSyncedUtc = DateTime.UtcNow;
                newEntity.IsPendingSync = false;
                _context.LocationTransferItems.Add(newEntity);
            }
            return true;
        }

        /// <summary>
        /// Ties an approval to its transfer; the transferSyncId key fills LocationTransferLogId.
        /// </summary>
        private Task<bool> ApplyTransferApprovalAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.TransferApprovals, new[] { ("transferSyncId", "LocationTransferLogId", (object)_context.LocationTransferLogs) }, c);

        private Task<bool> ApplyTransferWaypointAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.TransferWaypoints, new[] { ("transferSyncId", "LocationTransferLogId", (object)_context.LocationTransferLogs), ("locationSyncId", "LocationId", (object)_context.Locations) }, c);

        private Task<bool> ApplyInvoiceLineItemAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.InvoiceLineItems, new[] { ("invoiceSyncId", "InvoiceId", (object)_context.Invoices), ("jobItemSyncId", "JobItemId", (object)_context.JobItems), ("salesOrderItemSyncId", "SalesOrderItemId", (object)_context.SalesOrderItems) }, c);

        private Task<bool> ApplyInvoiceNoteAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.InvoiceNotes, new[] { ("invoiceSyncId", "InvoiceId", (object)_context.Invoices) }, c);

        private Task<bool> ApplyInvoicePaymentAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.InvoicePayments, new[] { ("invoiceSyncId", "InvoiceId", (object)_context.Invoices) }, c);

        /// <summary>
        /// A payment can reference an invoice, customer, job, sales order and an earlier payment.
        /// refundedPaymentSyncId is resolved against Payments itself, so the payment being refunded
        /// must already be present locally to link.
        /// </summary>
        private Task<bool> ApplyPaymentAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.Payments, new[] { 
                ("invoiceSyncId", "InvoiceId", (object)_context.Invoices),
                ("customerSyncId", "CustomerId", (object)_context.Customers),
                ("jobSyncId", "JobId", (object)_context.Jobs),
                ("salesOrderSyncId", "SalesOrderId", (object)_context.SalesOrders),
                ("refundedPaymentSyncId", "RefundedPaymentId", (object)_context.Payments)
            }, new[] { ("processedBySyncId", "ProcessedById") }, c);

        private Task<bool> ApplySalesOrderTransferAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.SalesOrderTransfers, new[] { ("salesOrderSyncId", "SalesOrderId", (object)_context.SalesOrders), ("transferSyncId", "TransferId", (object)_context.LocationTransferLogs) }, c);

        /// <summary>
        /// Unlike the sales order transfer handler above, this one also passes the creating user as
        /// a key and property pair.
        /// </summary>
        private Task<bool> ApplySalesOrderShipmentAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.SalesOrderShipments, new[] { ("salesOrderSyncId", "SalesOrderId", (object)_context.SalesOrders), ("transferSyncId", "TransferId", (object)_context.LocationTransferLogs) }, new[] { ("createdBySyncId", "CreatedById") }, c);

        private Task<bool> ApplyReceivingSessionAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.ReceivingSessions, new[] { ("purchaseOrderSyncId", "PurchaseOrderId", (object)_context.PurchaseOrders), ("locationSyncId", "LocationId", (object)_context.Locations) }, new[] { ("receivedBySyncId", "ReceivedById") }, c);

        private Task<bool> ApplyJobEstimateOptionMaterialAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.JobEstimateOptionMaterials, new[] { ("estimateOptionSyncId", "EstimateOptionId", (object)_context.JobEstimateOptions), ("itemTemplateSyncId", "ItemTemplateId", (object)_context.ItemTemplates) }, c);

        private Task<bool> ApplyJobEstimateOptionLaborAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.JobEstimateOptionLabors, new[] { ("estimateOptionSyncId", "EstimateOptionId", (object)_context.JobEstimateOptions), ("laborRateSyncId", "LaborRateId", (object)_context.LaborRates) }, c);

        private Task<bool> ApplyJobEstimateOptionChargeAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.JobEstimateOptionCharges, new[] { ("estimateOptionSyncId", "EstimateOptionId", (object)_context.JobEstimateOptions) }, c);

        private Task<bool> ApplyJobEstimatePreInspectionItemAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.JobEstimatePreInspectionItems, new[] { ("jobInspectionSyncId", "JobInspectionId", (object)_context.JobEstimatePreInspections) }, new[] { ("completedBySyncId", "CompletedById") }, c);

        private Task<bool> ApplyJobEstimatePreInspectionSnapshotAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.JobEstimatePreInspectionSnapshots, new[] { ("jobInspectionSyncId", "JobInspectionId", (object)_context.JobEstimatePreInspections) }, c);

        /// <summary>
        /// Upserts a calculation dependency between two items through a property reference. The
        /// property reference is looked up inline by SyncId and its Id taken directly. The two
        /// items go through the shared resolver with query filters ignored. All three are written
        /// only when non-null, so an update with an unresolved reference keeps the existing value.
        /// </summary>
        private async Task<bool> ApplyCalculationDependencyAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            var existing = await _context.CalculationDependencies.FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);
            var data = entityData.Data;
            // This stays null when the data has no property reference sync id, or when no row
            // carries that SyncId, because propRef?.Id yields null for a missing row.
            Guid? propertyReferenceId = null;
            var propRefSyncId = GetGuidFromData(data, "propertyReferenceSyncId");
            if (propRefSyncId != null)
            {
                // This lookup uses the set as is, without IgnoreQueryFilters, so any global filter
                // on property references applies here.
                var propRef = await _context.CalculationPropertyReferences.FirstOrDefaultAsync(x => x.SyncId == propRefSyncId, cancellationToken);
                propertyReferenceId = propRef?.Id;
            }
            var dependentItemId = await ResolveSyncIdToLocalIdAsync<Item>(GetGuidFromData(data, "dependentItemSyncId"), _context.Items.IgnoreQueryFilters(), cancellationToken);
            var referencedItemId = await ResolveSyncIdToLocalIdAsync<Item>(GetGuidFromData(data, "referencedItemSyncId"), _context.Items.IgnoreQueryFilters(), cancellationToken);

            if (existing != null)
            {
                if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion)) return false;
                MapDataToEntity(data, existing);
                if (propertyReferenceId != null) existing.PropertyReferenceId = propertyReferenceId.Value;
                if (dependentItemId != null) existing.DependentItemId = dependentItemId.Value;
                if (referencedItemId != null) existing.ReferencedItemId = referencedItemId.Value;
                existing.SyncVersion = entityData.SyncVersion;
                existing.LastSyncedUtc = DateTime.UtcNow;
                existing.IsPendingSync = false;
            }
            else
            {
                var newEntity = new CalculationDependency();
                MapDataToEntity(data, newEntity);
                if (propertyReferenceId != null) newEntity.PropertyReferenceId = propertyReferenceId.Value;
                if (dependentItemId != null) newEntity.DependentItemId = dependentItemId.Value;
                if (referencedItemId != null) newEntity.ReferencedItemId = referencedItemId.Value;
                newEntity.SyncId = entityData.SyncId;
                newEntity.SyncVersion = entityData.SyncVersion;
                newEntity.LastSyncedUtc = DateTime.UtcNow;
                newEntity.IsPendingSync = false;
                _context.CalculationDependencies.Add(newEntity);
            }
            return true;
        }

        /// <summary>
        /// Links a received item to its receiving session, purchase order item and item. Items is
        /// passed without IgnoreQueryFilters here, so any global query filter on items applies to
        /// this lookup.
        /// </summary>
        private Task<bool> ApplyReceivedItemAsync(SyncEntityData e, CancellationToken c)
            => ApplyEntityWithFKsAsync(e, _context.ReceivedItems, new[] { ("receivingSessionSyncId", "ReceivingSessionId", (object)_context.ReceivingSessions), ("purchaseOrderItemSyncId", "PurchaseOrderItemId", (object)_context.PurchaseOrderItems), ("itemSyncId", "ItemId", (object)_context.Items) }, c);
    }
}
