/*
 * Applies pushed sync records for invoices and line-level records to the EF Core context. Each
 * method finds the local row by SyncId, reads the sync ids of referenced records from the payload,
 * resolves them to local keys, and then either updates the row or adds a new one. Both paths stamp
 * SyncVersion and LastSyncedUtc and clear IsPendingSync. Simple types hand the work to
 * ApplyEntityWithFKsAsync with a table of references, while types that need their own null
 * handling do the same steps inline. Invoices also record webhook events, and every method returns
 * false only when the pushed version is judged stale.
 */
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    /// <summary>
    /// Service for handling offline-first synchronization between Flex CLI and server.
    /// </summary>
    public partial class SyncService : ISyncService
    {
        #region Entity-Specific Apply Methods

        /// <summary>
        /// Applies a pushed Invoice.
        /// </summary>
        private async Task<bool> ApplyInvoiceAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // The lookup by SyncId keeps the context's query filters, unlike the JobItem and
            // SalesOrderItem lookups. A row hidden by those filters is therefore not found, and
            // the push takes the create path.
            var existing = await _context.Invoices
                .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);

            // Referenced records arrive as sync ids inside the payload, read by key, rather than
            // as local keys.
            var data = entityData.Data;
            var jobSyncId = GetGuidFromData(data, "jobSyncId");
            var customerSyncId = GetGuidFromData(data, "customerSyncId");
            var customerAddressSyncId = GetGuidFromData(data, "customerAddressSyncId");
            var salesOrderSyncId = GetGuidFromData(data, "salesOrderSyncId");
            var consolidatedIntoInvoiceSyncId = GetGuidFromData(data, "consolidatedIntoInvoiceSyncId");

            // Each resolution queries its own set, and all five run before the stale-version
            // check, so a push that is later skipped still costs these queries. The
            // consolidated-into reference is resolved against Invoices itself.
            var jobId = await ResolveSyncIdToLocalIdAsync<Job>(jobSyncId, _context.Jobs, cancellationToken);
            var customerId = await ResolveSyncIdToLocalIdAsync<Customer>(customerSyncId, _context.Customers, cancellationToken);
            var customerAddressId = await ResolveSyncIdToLocalIdAsync<CustomerAddress>(customerAddressSyncId, _context.CustomerAddresses, cancellationToken);
            var salesOrderId = await ResolveSyncIdToLocalIdAsync<SalesOrder>(salesOrderSyncId, _context.SalesOrders, cancellationToken);
            var consolidatedIntoInvoiceId = await ResolveSyncIdToLocalIdAsync<Invoice>(consolidatedIntoInvoiceSyncId, _context.Invoices, cancellationToken);

            // Capture prior status before mutating so we can detect status → Paid transitions.
            bool isCreate = existing == null;
            // This is read before MapDataToEntity can overwrite Status on the tracked entity. If
            // it were read afterwards, it would already equal the new status and invoice.paid
            // could never fire on an update.
            InvoiceStatus? oldStatus = existing?.Status;

            Invoice target;
            if (existing != null)
            {
                // When ShouldSkipStaleVersion rejects the incoming version, the method returns
                // before touching the row, so no field changes and no webhook is recorded.
                if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
                {
                    return false;
                }

                // Payload fields are mapped first and the foreign keys afterwards, so the resolved
                // local ids take precedence over anything the mapping wrote to those properties.
                MapDataToEntity(data, existing);
                existing.JobId = jobId;
                // CustomerId only changes when the customer sync id resolved, so an unresolved
                // customer keeps its current value. The other four keys are assigned as resolved,
                // so an unresolved reference clears them to null.
                if (customerId != null) existing.CustomerId = customerId.Value;
                existing.CustomerAddressId = customerAddressId;
                existing.SalesOrderId = salesOrderId;
                existing.ConsolidatedIntoInvoiceId = consolidatedIntoInvoiceId;
                // Recording the accepted version and sync time and clearing IsPendingSync marks
                // the row as matching the pushed state, which the next version comparison relies
                // on.
                existing.SyncVersion = entityData.SyncVersion;
                existing.LastSyncedUtc = DateTime.UtcNow;
                existing.IsPendingSync = false;
                target = existing;
            }
            else
            {
                var newEntity = new Invoice();
                MapDataToEntity(data, newEntity);
                newEntity.JobId = jobId;
                // A new invoice whose customer could not be resolved gets CustomerId 0, because
                // the property is assigned a non-null value here.
                newEntity.CustomerId = customerId ?? 0;
                newEntity.CustomerAddressId = customerAddressId;
                newEntity.SalesOrderId = salesOrderId;
                newEntity.ConsolidatedIntoInvoiceId = consolidatedIntoInvoiceId;
                // SyncId comes from the envelope rather than the payload, so a later push for the
                // same id finds this row through the lookup above.
                newEntity.SyncId = entityData.SyncId;
                newEntity.SyncVersion = entityData.SyncVersion;
                newEntity.LastSyncedUtc = DateTime.UtcNow;
                newEntity.IsPendingSync = false;
                // Add only begins tracking the entity, and nothing in this file calls SaveChanges,
                // so the insert happens when the caller saves the context.
                _context.Invoices.Add(newEntity);
                target = newEntity;
            }

            // Emit invoice.created on create; invoice.paid on oldStatus != Paid → newStatus == Paid.
            if (_webhookEmitter != null)
            {
                // One push can record both events: a create whose mapped status is Paid records
                // invoice.created and then invoice.paid. That happens because oldStatus is null
                // and GetValueOrDefault yields the enum's default value, unless that default is
                // Paid itself.
                if (isCreate)
                {
                    // The payload is passed as a factory, so BuildSyncInvoiceWebhookData reads
                    // target whenever RecordWebhookEmit invokes it, not necessarily as the invoice
                    // stands at this point.
                    RecordWebhookEmit(target.OrganizationId, "invoice.created",
                        () => BuildSyncInvoiceWebhookData(target));
                }
                // An update that moves the status from anything else to Paid fires the event. A
                // later push that leaves it Paid does not, because oldStatus is then already Paid.
                if (target.Status == InvoiceStatus.Paid && oldStatus.GetValueOrDefault() != InvoiceStatus.Paid)
                {
                    RecordWebhookEmit(target.OrganizationId, "invoice.paid",
                        () => BuildSyncInvoiceWebhookData(target));
                }
            }

            // True means the push was mapped and tracked. In this method, false is returned only
            // for a stale version.
            return true;
        }

        /// <summary>
        /// Flattens the invoice into the webhook payload, turning Status into its enum member name
        /// with ToString and copying Id as it stands when the factory runs.
        /// </summary>
        private static InvoiceWebhookData BuildSyncInvoiceWebhookData(Invoice invoice) => new()
        {
            Id = invoice.Id,
            InvoiceNumber = invoice.InvoiceNumber,
            JobId = invoice.JobId,
            CustomerId = invoice.CustomerId,
            Status = invoice.Status.ToString(),
            Total = invoice.Total,
            AmountPaid = invoice.AmountPaid,
        };

        /// <summary>
        /// Applies a pushed JobItem.
        /// </summary>
        private async Task<bool> ApplyJobItemAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // IgnoreQueryFilters lets a row hidden by the context's global filters still match by
            // SyncId. That way the push updates the row instead of taking the create path for a
            // SyncId that already exists.
            var existing = await _context.JobItems.IgnoreQueryFilters()
                .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);

            var data = entityData.Data;
            var jobSyncId = GetGuidFromData(data, "jobSyncId");
            var itemTemplateSyncId = GetGuidFromData(data, "itemTemplateSyncId");
            var actualItemSyncId = GetGuidFromData(data, "actualItemSyncId");

            // The job lookup keeps the query filters, while the template and item lookups bypass
            // them, so references to filtered-out templates or items still resolve.
            var jobId = await ResolveSyncIdToLocalIdAsync<Job>(jobSyncId, _context.Jobs, cancellationToken);
            var itemTemplateId = await ResolveSyncIdToLocalIdAsync<ItemTemplate>(itemTemplateSyncId, _context.ItemTemplates.IgnoreQueryFilters(), cancellationToken);
            var actualItemId = await ResolveSyncIdToLocalIdAsync<Item>(actualItemSyncId, _context.Items.IgnoreQueryFilters(), cancellationToken);

            if (existing != null)
            {
                if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
                {
                    return false;
                }

                MapDataToEntity(data, existing);
                // JobId and ItemTemplateId are written only when resolved, so the prior values
                // survive an unresolved reference. ActualItemId is always overwritten, so an
                // unresolved or absent actual item clears it.
                if (jobId != null) existing.JobId = jobId.Value;
                if (itemTemplateId != null) existing.ItemTemplateId = itemTemplateId.Value;
                existing.ActualItemId = actualItemId;
                existing.SyncVersion = entityData.SyncVersion;
                existing.LastSyncedUtc = DateTime.UtcNow;
                existing.IsPendingSync = false;
            }
            else
            {
                var newEntity = new JobItem();
                MapDataToEntity(data, newEntity);
                // On create, an unresolved job or template leaves the property at whatever the
                // constructor or MapDataToEntity put there.
                if (jobId != null) newEntity.JobId = jobId.Value;
                if (itemTemplateId != null) newEntity.ItemTemplateId = itemTemplateId.Value;
                newEntity.ActualItemId = actualItemId;
                newEntity.SyncId = entityData.SyncId;
                newEntity.SyncVersion = entityData.SyncVersion;
                newEntity.LastSyncedUtc = DateTime.UtcNow;
                newEntity.IsPendingSync = false;
                _context.JobItems.Add(newEntity);
            }

            return true;
        }

        /// <summary>
        /// Applies a pushed LaborItem.
        /// </summary>
        private async Task<bool> ApplyLaborItemAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // Each tuple names the payload key holding the sync id, the entity property to fill,
            // and the set to resolve it in. The first set is cast to object so the array's element
            // type becomes (string, string, object) even though the sets have different types.
            return await ApplyEntityWithFKsAsync<LaborItem>(
                entityData,
                _context.LaborItems,
                new[]
                {
                    ("jobSyncId", "JobId", (object)_context.Jobs),
                    ("laborRateSyncId", "LaborRateId", _context.LaborRates),
                    ("taskTemplateSyncId", "TaskTemplateId", _context.TaskTemplates)
                },
                cancellationToken);
        }

        /// <summary>
        /// Applies a pushed CustomCharge.
        /// </summary>
        private async Task<bool> ApplyCustomChargeAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // Only the job reference is resolved here; every other field comes from the payload
            // mapping inside ApplyEntityWithFKsAsync.
            return await ApplyEntityWithFKsAsync<CustomCharge>(
                entityData,
                _context.CustomCharges,
                new[]
                {
                    ("jobSyncId", "JobId", (object)_context.Jobs)
                },
                cancellationToken);
        }

        /// <summary>
        /// Applies a pushed JobUpdate.
        /// </summary>
        private async Task<bool> ApplyJobUpdateAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // Same single job reference as CustomCharge, applied to the JobUpdates set.
            return await ApplyEntityWithFKsAsync<JobUpdate>(
                entityData,
                _context.JobUpdates,
                new[]
                {
                    ("jobSyncId", "JobId", (object)_context.Jobs)
                },
                cancellationToken);
        }

        /// <summary>
        /// Applies a pushed JobEstimateOption.
        /// </summary>
        private async Task<bool> ApplyJobEstimateOptionAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // Same single job reference, applied to the JobEstimateOptions set.
            return await ApplyEntityWithFKsAsync<JobEstimateOption>(
                entityData,
                _context.JobEstimateOptions,
                new[]
                {
                    ("jobSyncId", "JobId", (object)_context.Jobs)
                },
                cancellationToken);
        }

        /// <summary>
        /// Applies a pushed JobEstimatePreInspection.
        /// </summary>
        private async Task<bool> ApplyJobEstimatePreInspectionAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // The second array pairs payload keys with properties but gives no set to resolve
            // against. How those ids are filled is decided inside ApplyEntityWithFKsAsync.
            return await ApplyEntityWithFKsAsync<JobEstimatePreInspection>(
                entityData,
                _context.JobEstimatePreInspections,
                new[]
                {
                    ("jobSyncId", "JobId", (object)_context.Jobs),
                    ("templateSyncId", "TemplateId", _context.EstimatePreInspectionTemplates)
                },
                new[]
                {
                    ("inspectedBySyncId", "InspectedById")
                },
                cancellationToken);
        }

        /// <summary>
        /// Applies a pushed SalesOrderItem.
        /// </summary>
        private async Task<bool> ApplySalesOrderItemAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // The lookup bypasses query filters, as in ApplyJobItemAsync, so a filtered-out row is
            // updated instead of duplicated.
            var existing = await _context.SalesOrderItems.IgnoreQueryFilters()
                .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);

            var data = entityData.Data;
            var salesOrderSyncId = GetGuidFromData(data, "salesOrderSyncId");
            var itemTemplateSyncId = GetGuidFromData(data, "itemTemplateSyncId");
            var itemSyncId = GetGuidFromData(data, "itemSyncId");

            // The sales order is resolved with filters in place, while the template and item
            // lookups bypass them.
            var salesOrderId = await ResolveSyncIdToLocalIdAsync<SalesOrder>(salesOrderSyncId, _context.SalesOrders, cancellationToken);
            var itemTemplateId = await ResolveSyncIdToLocalIdAsync<ItemTemplate>(itemTemplateSyncId, _context.ItemTemplates.IgnoreQueryFilters(), cancellationToken);
            var itemId = await ResolveSyncIdToLocalIdAsync<Item>(itemSyncId, _context.Items.IgnoreQueryFilters(), cancellationToken);

            if (existing != null)
            {
                if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
                {
                    return false;
                }

                MapDataToEntity(data, existing);
                // SalesOrderId keeps its prior value when unresolved, while ItemTemplateId and
                // ItemId are assigned as resolved. An unresolved template or item therefore clears
                // that link.
                if (salesOrderId != null) existing.SalesOrderId = salesOrderId.Value;
                existing.ItemTemplateId = itemTemplateId;
                existing.ItemId = itemId;
                existing.SyncVersion = entityData.SyncVersion;
                existing.LastSyncedUtc = DateTime.UtcNow;
                existing.IsPendingSync = false;
            }
            else
            {
                var newEntity = new SalesOrderItem();
                MapDataToEntity(data, newEntity);
                // A new item whose sales order cannot be resolved keeps the SalesOrderId left by
                // the constructor or the mapping.
                if (salesOrderId != null) newEntity.SalesOrderId = salesOrderId.Value;
                newEntity.ItemTemplateId = itemTemplateId;
                newEntity.ItemId = itemId;
                newEntity.SyncId = entityData.SyncId;
                newEntity.SyncVersion = entityData.SyncVersion;
                newEntity.LastSyncedUtc = DateTime.UtcNow;
                newEntity.IsPendingSync = false;
                _context.SalesOrderItems.Add(newEntity);
            }

            return true;
        }

        /// <summary>
        /// Applies a pushed SalesOrderSourceLocation.
        /// </summary>
        private async Task<bool> ApplySalesOrderSourceLocationAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // Both references are resolved against their sets, the sales order and the location.
            return await ApplyEntityWithFKsAsync<SalesOrderSourceLocation>(
                entityData,
                _context.SalesOrderSourceLocations,
                new[]
                {
                    ("salesOrderSyncId", "SalesOrderId", (object)_context.SalesOrders),
                    ("locationSyncId", "LocationId", _context.Locations)
                },
                cancellationToken);
        }

        /// <summary>
        /// Applies a pushed PurchaseOrderItem.
        /// </summary>
        private async Task<bool> ApplyPurchaseOrderItemAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // This lookup keeps the context's query filters, while the ItemTemplate lookup below
            // bypasses them.
            var existing = await _context.PurchaseOrderItems
                .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);

            var data = entityData.Data;
            var purchaseOrderSyncId = GetGuidFromData(data, "purchaseOrderSyncId");
            var itemTemplateSyncId = GetGuidFromData(data, "itemTemplateSyncId");
            var shipmentSyncId = GetGuidFromData(data, "shipmentSyncId");
            var bundleTemplateSyncId = GetGuidFromData(data, "bundleTemplateSyncId");

            // Four references are resolved before the stale check; only the purchase order is
            // treated as one to keep when unresolved.
            var purchaseOrderId = await ResolveSyncIdToLocalIdAsync<PurchaseOrder>(purchaseOrderSyncId, _context.PurchaseOrders, cancellationToken);
            var itemTemplateId = await ResolveSyncIdToLocalIdAsync<ItemTemplate>(itemTemplateSyncId, _context.ItemTemplates.IgnoreQueryFilters(), cancellationToken);
            var shipmentId = await ResolveSyncIdToLocalIdAsync<PurchaseOrderShipment>(shipmentSyncId, _context.PurchaseOrderShipments, cancellationToken);
            var bundleTemplateId = await ResolveSyncIdToLocalIdAsync<BundleTemplate>(bundleTemplateSyncId, _context.BundleTemplates, cancellationToken);

            if (existing != null)
            {
                if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
                {
                    return false;
                }

                MapDataToEntity(data, existing);
                // PurchaseOrderId keeps its prior value when unresolved. The template, shipment
                // and bundle template are assigned as resolved, so a missing shipment sync id
                // detaches the item from its shipment.
                if (purchaseOrderId != null) existing.PurchaseOrderId = purchaseOrderId.Value;
                existing.ItemTemplateId = itemTemplateId;
                existing.ShipmentId = shipmentId;
                existing.BundleTemplateId = bundleTemplateId;
                existing.SyncVersion = entityData.SyncVersion;
                existing.LastSyncedUtc = DateTime.UtcNow;
                existing.IsPendingSync = false;
            }
            else
            {
                var newEntity = new PurchaseOrderItem();
                MapDataToEntity(data, newEntity);
                // On create, an unresolved purchase order leaves the property at whatever the
                // constructor or mapping set.
                if (purchaseOrderId != null) newEntity.PurchaseOrderId = purchaseOrderId.Value;
                newEntity.ItemTemplateId = itemTemplateId;
                newEntity.ShipmentId = shipmentId;
                newEntity.BundleTemplateId = bundleTemplateId;
                newEntity.SyncId = entityData.SyncId;
                newEntity.SyncVersion = entityData.SyncVersion;
                newEntity.LastSyncedUtc = DateTime.UtcNow;
                newEntity.IsPendingSync = false;
                _context.PurchaseOrderItems.Add(newEntity);
            }

            return true;
        }

        /// <summary>
        /// Applies a pushed PurchaseOrderShipment.
        /// </summary>
        private async Task<bool> ApplyPurchaseOrderShipmentAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // The purchase order reference is resolved against its set. The creating and deleting
            // user ids are passed as key-to-property pairs without a set.
            return await ApplyEntityWithFKsAsync<PurchaseOrderShipment>(
                entityData,
                _context.PurchaseOrderShipments,
                new[]
                {
                    ("purchaseOrderSyncId", "PurchaseOrderId", (object)_context.PurchaseOrders)
                },
                new[]
                {
                    ("createdBySyncId", "CreatedById"),
                    ("deletedBySyncId", "DeletedById")
                },
                cancellationToken);
        }

        /// <summary>
        /// Applies a pushed CalculationPropertyReference (server-master).
        /// </summary>
        private async Task<bool> ApplyCalculationPropertyReferenceAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // Three references are resolved: the owning property calculation, a referenced item
            // property and a referenced template property.
            return await ApplyEntityWithFKsAsync<CalculationPropertyReference>(
                entityData,
                _context.CalculationPropertyReferences,
                new[]
                {
                    ("propertyCalculationSyncId", "PropertyCalculationId", (object)_context.PropertyCalculations),
                    ("referencedPropertySyncId", "ReferencedPropertyId", (object)_context.ItemProperties),
                    ("referencedTemplatePropertySyncId", "ReferencedTemplatePropertyId", (object)_context.ItemTemplateProperties)
                },
                cancellationToken);
        }

        /// <summary>
        /// Applies a pushed ActionHistoryEntry.
        /// </summary>
        private async Task<bool> ApplyActionHistoryEntryAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // History entries are looked up with the context's query filters in place, while the
            // item lookup below bypasses them.
            var existing = await _context.ActionHistory
                .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);

            var data = entityData.Data;
            var itemSyncId = GetGuidFromData(data, "itemSyncId");
            var itemId = await ResolveSyncIdToLocalIdAsync<Item>(itemSyncId, _context.Items.IgnoreQueryFilters(), cancellationToken);
            // The user sync id is never resolved to a local key; it is stored as-is in UserSyncId.
            var userSyncId = GetGuidFromData(data, "userSyncId");

            if (existing != null)
            {
                if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
                {
                    return false;
                }

                MapDataToEntity(data, existing);
                // ItemId and UserSyncId are written only when present, so a push that lacks either
                // leaves the stored value untouched instead of clearing it.
                if (itemId != null) existing.ItemId = itemId.Value;
                if (userSyncId != null) existing.UserSyncId = userSyncId;
                existing.SyncVersion = entityData.SyncVersion;
                existing.LastSyncedUtc = DateTime.UtcNow;
                existing.IsPendingSync = false;
            }
            else
            {
                var newEntity = new ActionHistoryEntry();
                MapDataToEntity(data, newEntity);
                // On create, a missing item or user leaves the property at whatever the
                // constructor or MapDataToEntity set.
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
        /// Applies a pushed NotificationDismissal.
        /// </summary>
        private async Task<bool> ApplyNotificationDismissalAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // The notification is resolved against Notifications, and the user id is passed as a
            // key-to-property pair without a set.
            return await ApplyEntityWithFKsAsync<NotificationDismissal>(
                entityData,
                _context.NotificationDismissals,
                new[]
                {
                    ("notificationSyncId", "NotificationId", (object)_context.Notifications)
                },
                new[]
                {
                    ("userSyncId", "UserId")
                },
                cancellationToken);
        }

        /// <summary>
        /// Applies a pushed VendorBundleTemplate.
        /// </summary>
        private async Task<bool> ApplyVendorBundleTemplateAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // The vendor and the bundle template are both resolved against their own sets.
            return await ApplyEntityWithFKsAsync<VendorBundleTemplate>(
                entityData,
                _context.VendorBundleTemplates,
                new[]
                {
                    ("vendorSyncId", "VendorId", (object)_context.Vendors),
                    ("bundleTemplateSyncId", "BundleTemplateId", _context.BundleTemplates)
                },
                cancellationToken);
        }

        /// <summary>
        /// Applies a pushed ImportJob (server-master, push not expected but added for completeness).
        /// </summary>
        private async Task<bool> ApplyImportJobAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // The import template and the vendor are resolved against their own sets before the
            // shared apply runs.
            return await ApplyEntityWithFKsAsync<ImportJob>(
                entityData,
                _context.ImportJobs,
                new[]
                {
                    ("importTemplateSyncId", "ImportTemplateId", (object)_context.ImportTemplates),
                    ("vendorSyncId", "VendorId", (object)_context.Vendors)
                },
                cancellationToken);
        }

        /// <summary>
        /// Applies a pushed CustomRole (license-scoped, server-master).
        /// </summary>
        private async Task<bool> ApplyCustomRoleAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // CustomRole has no set-backed references, so it passes an empty array and supplies
            // only the creator mapping.
            return await ApplyEntityWithFKsAsync<CustomRole>(
                entityData,
                _context.CustomRoles,
                Array.Empty<(string, string, object)>(),
                new[]
                {
                    ("createdBySyncId", "CreatedById")
                },
                cancellationToken);
        }

        /// <summary>
        /// Applies a pushed Notification (server-master, push unexpected per matrix but added for completeness).
        /// </summary>
        private async Task<bool> ApplyNotificationAsync(SyncEntityData entityData, CancellationToken cancellationToken)
        {
            // Four related-record references are each resolved against their own set, plus a user
            // id mapped without a set.
            return await ApplyEntityWithFKsAsync<Notification>(
                entityData,
                _context.Notifications,
                new[]
                {
                    ("relatedJobSyncId", "RelatedJobId", (object)_context.Jobs),
                    ("relatedTransferSyncId", "RelatedTransferId", _context.LocationTransferLogs),
                    ("relatedInvoiceSyncId", "RelatedInvoiceId", _context.Invoices),
                    ("relatedPurchaseOrderSyncId", "RelatedPurchaseOrderId", _context.PurchaseOrders)
                },
                new[]
                {
                    ("userSyncId", "UserId")
                },
                cancellationToken);
        }

        #endregion
    }
}
