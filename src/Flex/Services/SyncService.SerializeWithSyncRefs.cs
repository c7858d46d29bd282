/*
 * Turns a local entity into the dictionary payload that is pushed to the server. Local integer
 * identity and foreign-key values are removed, and GUID sync IDs are put in their place. The
 * entity is first serialized into a mutable dictionary. A single type-specific branch then removes
 * the local keys and adds sync-ID keys, using the helpers RemoveLocalFKs, AddSyncIdRef, the
 * Lookup*SyncId methods and the Convert*ArrayToSyncIdArray methods on this class. Key names are
 * matched as exact strings, so every branch depends on the spelling that SerializeEntity produces.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace Flex.Services;

public partial class SyncService : ISyncService
{
    /// <summary>
    /// Builds the outgoing payload for one entity. Only the first `is` branch that matches the
    /// runtime type runs. An entity whose type matches no branch goes out with only the "id" key
    /// removed and every integer foreign key left in place.
    /// </summary>
    private Dictionary<string, object?> SerializeEntityWithSyncRefs<T>(T entity) where T : class
    {
        // The dictionary is keyed by camelCase property names. It is changed in place below, so
        // any key renamed here must also be renamed in SerializeEntity's output.
        var data = SerializeEntity(entity);

        // Remove local auto-increment IDs from the payload (except for join tables, which are the sync ID itself)
        // These should never be sent to the server as the server has its own ID sequences
        if (entity is not CalculationPropertyReference && entity is not CalculationDependency)
        {
            // Dictionary.Remove returns false rather than throwing when the key is absent, so an
            // entity serialized without an "id" key passes through unchanged.
            data.Remove("id");
        }

        // Replace FK integer IDs with sync ID GUIDs
        // Each entity type has specific relationship properties to convert

        if (entity is Job job)
        {
            // Each branch first removes the integer FK keys and then adds the matching sync-ID
            // keys. The GUID is read from the navigation object (job.Customer), not from the
            // integer value, so the result depends on the related entities that are attached to
            // this instance when the method runs.
            RemoveLocalFKs(data, "customerId", "customerAddressId", "jobStatusDefinitionId", "jobSiteLocationId", "selectedOptionId", "progressTagId");
            AddSyncIdRef(data, "customerSyncId", job.Customer);
            AddSyncIdRef(data, "customerAddressSyncId", job.CustomerAddress);
            AddSyncIdRef(data, "jobStatusDefinitionSyncId", job.JobStatusDefinition);
            AddSyncIdRef(data, "jobSiteLocationSyncId", job.JobSiteLocation);
            AddSyncIdRef(data, "selectedOptionSyncId", job.SelectedOption);
            AddSyncIdRef(data, "progressTagSyncId", job.ProgressTag);
        }
        else if (entity is Item item)
        {
            // Seven local keys are removed, but only six sync refs come from navigation objects.
            // The active transfer has no navigation property here, so it is resolved by integer id
            // further down.
            RemoveLocalFKs(data, "locationId", "templateId", "parentItemId", "sourcePurchaseOrderId", "sourceShipmentId", "bundleId", "activeTransferId");
            AddSyncIdRef(data, "locationSyncId", item.Location);
            AddSyncIdRef(data, "templateSyncId", item.Template);
            AddSyncIdRef(data, "parentItemSyncId", item.ParentItem);
            AddSyncIdRef(data, "sourcePurchaseOrderSyncId", item.SourcePurchaseOrder);
            AddSyncIdRef(data, "sourceShipmentSyncId", item.SourceShipment);
            AddSyncIdRef(data, "bundleSyncId", item.Bundle);

            // LookupTransferSyncId takes the raw ActiveTransferId and returns a nullable Guid.
            var activeTransferSyncId = LookupTransferSyncId(item.ActiveTransferId);
            // The key is always written, even when the lookup yields null, so Item payloads always
            // carry activeTransferSyncId. The Bundle branch writes it only when a value exists.
            data["activeTransferSyncId"] = activeTransferSyncId;
            // The integer list is removed before conversion, so local category ids never reach the
            // server, even when the conversion below produces nothing.
            data.Remove("directCategoryIds");
            var directCategorySyncIds = ConvertCategoryIdArrayToSyncIdArray(item.DirectCategoryIds);
            // A null result leaves no directCategorySyncIds key at all. The field is then missing
            // from the payload rather than sent as an empty array.
            if (directCategorySyncIds != null)
            {
                data["directCategorySyncIds"] = directCategorySyncIds;
            }
        }
        else if (entity is Location location)
        {
            RemoveLocalFKs(data, "locationTypeId", "parentLocationId", "jobId");
            AddSyncIdRef(data, "locationTypeSyncId", location.LocationType);
            AddSyncIdRef(data, "parentLocationSyncId", location.ParentLocation);
            AddSyncIdRef(data, "jobSyncId", location.Job);
        }
        else if (entity is ItemTemplate itemTemplate)
        {
            RemoveLocalFKs(data, "categoryId", "templateBuilderId", "parentTemplateId");
            // importJobId is dropped with no sync-ID counterpart, so ItemTemplate payloads carry
            // no link to an import job.
            data.Remove("importJobId");
            AddSyncIdRef(data, "categorySyncId", itemTemplate.Category);
            AddSyncIdRef(data, "templateBuilderSyncId", itemTemplate.TemplateBuilder);
            AddSyncIdRef(data, "parentTemplateSyncId", itemTemplate.ParentTemplate);
            // Same handling as for Item: drop the local id list, then add the converted GUID list
            // only when the conversion returns one.
            data.Remove("directCategoryIds");
            var directCategorySyncIds = ConvertCategoryIdArrayToSyncIdArray(itemTemplate.DirectCategoryIds);
            if (directCategorySyncIds != null)
            {
                data["directCategorySyncIds"] = directCategorySyncIds;
            }
        }
        else if (entity is ItemCategory itemCategory)
        {
            RemoveLocalFKs(data, "parentCategoryId", "templateBuilderId");
            // ParentCategory points at another ItemCategory, so nested categories reference their
            // parent by GUID as well.
            AddSyncIdRef(data, "parentCategorySyncId", itemCategory.ParentCategory);
            AddSyncIdRef(data, "templateBuilderSyncId", itemCategory.TemplateBuilder);
        }
        else if (entity is ScheduleGroup scheduleGroup)
        {
            RemoveLocalFKs(data, "parentGroupId");
            // ParentGroup is a self-reference between schedule groups.
            AddSyncIdRef(data, "parentGroupSyncId", scheduleGroup.ParentGroup);
        }
        else if (entity is ScheduleGroupMember scheduleGroupMember)
        {
            RemoveLocalFKs(data, "scheduleGroupId");
            AddSyncIdRef(data, "scheduleGroupSyncId", scheduleGroupMember.ScheduleGroup);
        }
        else if (entity is JobAssignment jobAssignment)
        {
            RemoveLocalFKs(data, "jobId", "scheduleGroupId");
            AddSyncIdRef(data, "jobSyncId", jobAssignment.Job);
            AddSyncIdRef(data, "scheduleGroupSyncId", jobAssignment.ScheduleGroup);
        }
        else if (entity is Customer customer)
        {
            RemoveLocalFKs(data, "leadSourceId");
            AddSyncIdRef(data, "leadSourceSyncId", customer.LeadSource);
        }
        else if (entity is CustomerTag customerTag)
        {
            RemoveLocalFKs(data, "customerId", "tagId");
            AddSyncIdRef(data, "customerSyncId", customerTag.Customer);
            AddSyncIdRef(data, "tagSyncId", customerTag.Tag);
        }
        else if (entity is JobTag jobTag)
        {
            RemoveLocalFKs(data, "jobId", "tagId");
            AddSyncIdRef(data, "jobSyncId", jobTag.Job);
            AddSyncIdRef(data, "tagSyncId", jobTag.Tag);
        }
        else if (entity is BundleTemplate bundleTemplate)
        {
            RemoveLocalFKs(data, "vendorId");
            AddSyncIdRef(data, "vendorSyncId", bundleTemplate.Vendor);
        }
        else if (entity is CustomerAddress customerAddress)
        {
            RemoveLocalFKs(data, "customerId");
            AddSyncIdRef(data, "customerSyncId", customerAddress.Customer);
        }
        else if (entity is TemplateBuilderProperty templateBuilderProperty)
        {
            RemoveLocalFKs(data, "templateBuilderId");
            AddSyncIdRef(data, "templateBuilderSyncId", templateBuilderProperty.TemplateBuilder);
        }
        else if (entity is TemplateBuilderPropertyOption templateBuilderOption)
        {
            RemoveLocalFKs(data, "templateBuilderPropertyId");
            AddSyncIdRef(data, "templateBuilderPropertySyncId", templateBuilderOption.TemplateBuilderProperty);
        }
        else if (entity is ItemTemplateProperty itemTemplateProperty)
        {
            RemoveLocalFKs(data, "itemTemplateId");
            AddSyncIdRef(data, "itemTemplateSyncId", itemTemplateProperty.ItemTemplate);
        }
        else if (entity is ItemTemplatePriceTier itemTemplatePriceTier)
        {
            RemoveLocalFKs(data, "itemTemplateId");
            AddSyncIdRef(data, "itemTemplateSyncId", itemTemplatePriceTier.ItemTemplate);
        }
        else if (entity is PriceTierGroupMember priceTierGroupMember)
        {
            RemoveLocalFKs(data, "priceTierGroupId", "itemTemplateId");
            AddSyncIdRef(data, "priceTierGroupSyncId", priceTierGroupMember.PriceTierGroup);
            AddSyncIdRef(data, "itemTemplateSyncId", priceTierGroupMember.ItemTemplate);
        }
        else if (entity is PriceTierGroupCalculation priceTierGroupCalculation)
        {
            RemoveLocalFKs(data, "priceTierGroupId");
            AddSyncIdRef(data, "priceTierGroupSyncId", priceTierGroupCalculation.PriceTierGroup);
        }
        else if (entity is ItemTemplateModifierGroup itemTemplateModifierGroup)
        {
            RemoveLocalFKs(data, "itemTemplateId");
            AddSyncIdRef(data, "itemTemplateSyncId", itemTemplateModifierGroup.ItemTemplate);
        }
        else if (entity is ItemTemplateModifierOption itemTemplateModifierOption)
        {
            RemoveLocalFKs(data, "modifierGroupId");
            AddSyncIdRef(data, "modifierGroupSyncId", itemTemplateModifierOption.ModifierGroup);
        }
        else if (entity is JobItemModifierSelection jobItemModifierSelection)
        {
            RemoveLocalFKs(data, "jobItemId", "modifierOptionId");
            AddSyncIdRef(data, "jobItemSyncId", jobItemModifierSelection.JobItem);
            AddSyncIdRef(data, "modifierOptionSyncId", jobItemModifierSelection.ModifierOption);
        }
        else if (entity is ItemTemplateBarcode itemTemplateBarcode)
        {
            RemoveLocalFKs(data, "itemTemplateId");
            AddSyncIdRef(data, "itemTemplateSyncId", itemTemplateBarcode.ItemTemplate);
        }
        else if (entity is ItemProperty itemProperty)
        {
            RemoveLocalFKs(data, "itemId", "bundleTemplateItemId", "kitItemId");
            AddSyncIdRef(data, "itemSyncId", itemProperty.Item);
            AddSyncIdRef(data, "bundleTemplateItemSyncId", itemProperty.BundleTemplateItem);
            AddSyncIdRef(data, "kitItemSyncId", itemProperty.KitItem);
        }
        else if (entity is ItemBarcode itemBarcode)
        {
            RemoveLocalFKs(data, "itemId");
            AddSyncIdRef(data, "itemSyncId", itemBarcode.Item);
        }
        else if (entity is Invoice invoice)
        {
            // Invoice has five single-valued references, including a self-reference to the invoice
            // it was consolidated into, plus a list of source invoices handled separately below.
            RemoveLocalFKs(
                data,
                "jobId",
                "salesOrderId",
                "customerId",
                "customerAddressId",
                "consolidatedIntoInvoiceId"
            );
            AddSyncIdRef(data, "jobSyncId", invoice.Job);
            AddSyncIdRef(data, "salesOrderSyncId", invoice.SalesOrder);
            AddSyncIdRef(data, "customerSyncId", invoice.Customer);
            AddSyncIdRef(data, "customerAddressSyncId", invoice.CustomerAddress);
            AddSyncIdRef(data, "consolidatedIntoInvoiceSyncId", invoice.ConsolidatedIntoInvoice);

            // The local sourceInvoiceIds array is removed unconditionally. sourceInvoiceSyncIds is
            // added only when ConvertInvoiceIdArrayToSyncIdArray returns a non-null array.
            data.Remove("sourceInvoiceIds");
            var sourceInvoiceSyncIds = ConvertInvoiceIdArrayToSyncIdArray(invoice.SourceInvoiceIds);
            if (sourceInvoiceSyncIds != null)
            {
                data["sourceInvoiceSyncIds"] = sourceInvoiceSyncIds;
            }
        }
        else if (entity is JobItem jobItem)
        {
            RemoveLocalFKs(data, "jobId", "itemTemplateId", "actualItemId");
            AddSyncIdRef(data, "jobSyncId", jobItem.Job);
            AddSyncIdRef(data, "itemTemplateSyncId", jobItem.ItemTemplate);
            AddSyncIdRef(data, "actualItemSyncId", jobItem.ActualItem);
            // Both preferred-id lists are removed with no GUID replacement, so neither list is
            // part of a JobItem payload.
            data.Remove("preferredItemIds");
            data.Remove("preferredSourceLocationIds");
        }
        else if (entity is LaborItem laborItem)
        {
            RemoveLocalFKs(data, "jobId", "laborRateId", "taskTemplateId");
            AddSyncIdRef(data, "jobSyncId", laborItem.Job);
            AddSyncIdRef(data, "laborRateSyncId", laborItem.LaborRate);
            AddSyncIdRef(data, "taskTemplateSyncId", laborItem.TaskTemplate);
        }
        else if (entity is CustomCharge customCharge)
        {
            RemoveLocalFKs(data, "jobId");
            AddSyncIdRef(data, "jobSyncId", customCharge.Job);
        }
        else if (entity is JobUpdate jobUpdate)
        {
            RemoveLocalFKs(data, "jobId");
            AddSyncIdRef(data, "jobSyncId", jobUpdate.Job);
        }
        else if (entity is Lead lead)
        {
            RemoveLocalFKs(data, "customerId", "jobId");
            AddSyncIdRef(data, "customerSyncId", lead.Customer);
            AddSyncIdRef(data, "jobSyncId", lead.Job);
        }
        else if (entity is LeadMessage)
        {
            // Only leadId is removed. No leadSyncId is added in this branch, so any lead link in
            // the payload comes from whatever SerializeEntity already emitted.
            RemoveLocalFKs(data, "leadId");
        }
        else if (entity is OutboundTextMessage outboundTextMessage)
        {
            RemoveLocalFKs(data, "jobId", "customerId");
            AddSyncIdRef(data, "jobSyncId", outboundTextMessage.Job);
            AddSyncIdRef(data, "customerSyncId", outboundTextMessage.Customer);
            // The requester GUID is looked up only when the entity lacks one (null or Guid.Empty).
            // When the entity already carries a real value, the dictionary keeps what
            // serialization produced.
            if (outboundTextMessage.RequestedBySyncId is null
                || outboundTextMessage.RequestedBySyncId == Guid.Empty)
            {
                var requesterId = LookupUserSyncIdByUserId(outboundTextMessage.RequestedById);
                // An empty GUID from the lookup counts as not found, so requestedBySyncId is left
                // untouched rather than overwritten with zeros.
                if (requesterId.HasValue && requesterId.Value != Guid.Empty)
                {
                    data["requestedBySyncId"] = requesterId.Value;
                }
            }
        }
        else if (entity is SalesOrderUpdate salesOrderUpdate)
        {
            RemoveLocalFKs(data, "salesOrderId");
            AddSyncIdRef(data, "salesOrderSyncId", salesOrderUpdate.SalesOrder);
        }
        else if (entity is LocationTransferLog locationTransferLog)
        {
            // Eight local references are removed. Each one, including the user and vehicle links,
            // is paired below with a sync-ID key taken from the corresponding navigation object.
            RemoveLocalFKs(
                data,
                "sourceLocationId",
                "destinationLocationId",
                "jobId",
                "salesOrderId",
                "initiatedById",
                "completedById",
                "currentWaypointId",
                "transportVehicleId"
            );
            // Source and destination are both Location references, so they get separate key names
            // even though they point at the same entity type.
            AddSyncIdRef(data, "sourceLocationSyncId", locationTransferLog.SourceLocation);
            AddSyncIdRef(data, "destinationLocationSyncId", locationTransferLog.DestinationLocation);
            AddSyncIdRef(data, "jobSyncId", locationTransferLog.Job);
            AddSyncIdRef(data, "salesOrderSyncId", locationTransferLog.SalesOrder);
            AddSyncIdRef(data, "initiatedBySyncId", locationTransferLog.InitiatedBy);
            AddSyncIdRef(data, "completedBySyncId", locationTransferLog.CompletedBy);
            AddSyncIdRef(data, "currentWaypointSyncId", locationTransferLog.CurrentWaypoint);
            AddSyncIdRef(data, "transportVehicleSyncId", locationTransferLog.TransportVehicle);
        }
        else if (entity is InvoiceLineItem invoiceLineItem)
        {
            // Three keys are removed but only invoiceSyncId is added. jobItemId and
            // salesOrderItemId leave the payload with no GUID counterpart.
            RemoveLocalFKs(data, "invoiceId", "jobItemId", "salesOrderItemId");
            AddSyncIdRef(data, "invoiceSyncId", invoiceLineItem.Invoice);
        }
        else if (entity is InvoicePayment invoicePayment)
        {
            RemoveLocalFKs(data, "invoiceId");
            AddSyncIdRef(data, "invoiceSyncId", invoicePayment.Invoice);
        }
        else if (entity is LocationTransferItem locationTransferItem)
        {
            // Nine keys are removed and eight sync refs are added. itemTemplateId has no
            // counterpart, and locationTransferLogId is sent under the different name
            // transferSyncId.
            RemoveLocalFKs(
                data,
                "locationTransferLogId",
                "itemId",
                "itemTemplateId",
                "destinationLocationId",
                "destinationWaypointId",
                "scannedById",
                "failedById",
                "salesOrderItemId",
                "jobItemId"
            );
            AddSyncIdRef(data, "transferSyncId", locationTransferItem.Transfer);
            AddSyncIdRef(data, "itemSyncId", locationTransferItem.Item);
            AddSyncIdRef(data, "destinationLocationSyncId", locationTransferItem.DestinationLocation);
            AddSyncIdRef(data, "destinationWaypointSyncId", locationTransferItem.DestinationWaypoint);
            AddSyncIdRef(data, "scannedBySyncId", locationTransferItem.ScannedBy);
            AddSyncIdRef(data, "failedBySyncId", locationTransferItem.FailedBy);
            AddSyncIdRef(data, "salesOrderItemSyncId", locationTransferItem.SalesOrderItem);
            AddSyncIdRef(data, "jobItemSyncId", locationTransferItem.JobItem);
            // groupedItemIds is removed unconditionally. groupedItemSyncIds appears only when
            // ConvertItemIdArrayToSyncIdArray returns non-null.
            data.Remove("groupedItemIds");
            var groupedItemSyncIds = ConvertItemIdArrayToSyncIdArray(locationTransferItem.GroupedItemIds);
            if (groupedItemSyncIds != null)
            {
                data["groupedItemSyncIds"] = groupedItemSyncIds;
            }
        }
        else if (entity is SalesOrder salesOrder)
        {
            // Besides the customer and delivery address, the audit users (creator and last
            // updater) are also sent by sync ID.
            RemoveLocalFKs(data, "customerId", "deliveryAddressId", "createdById", "updatedById");
            AddSyncIdRef(data, "customerSyncId", salesOrder.Customer);
            AddSyncIdRef(data, "deliveryAddressSyncId", salesOrder.DeliveryAddress);
            AddSyncIdRef(data, "createdBySyncId", salesOrder.CreatedBy);
            AddSyncIdRef(data, "updatedBySyncId", salesOrder.UpdatedBy);
        }
        else if (entity is PurchaseOrder purchaseOrder)
        {
            RemoveLocalFKs(data, "vendorId", "receivingLocationId");
            AddSyncIdRef(data, "vendorSyncId", purchaseOrder.Vendor);
            AddSyncIdRef(data, "receivingLocationSyncId", purchaseOrder.ReceivingLocation);

            // The second group converts the user audit references: created, updated, deleted and
            // received by. It works the same way as the vendor and location group above.
            RemoveLocalFKs(data, "createdById", "updatedById", "deletedById", "receivedById");
            AddSyncIdRef(data, "createdBySyncId", purchaseOrder.CreatedBy);
            AddSyncIdRef(data, "updatedBySyncId", purchaseOrder.UpdatedBy);
            AddSyncIdRef(data, "deletedBySyncId", purchaseOrder.DeletedBy);
            AddSyncIdRef(data, "receivedBySyncId", purchaseOrder.ReceivedBy);
        }
        else if (entity is Bundle bundle)
        {
            RemoveLocalFKs(data, "bundleTemplateId", "locationId", "activeTransferId");
            AddSyncIdRef(data, "bundleTemplateSyncId", bundle.BundleTemplate);
            AddSyncIdRef(data, "locationSyncId", bundle.Location);
            // Unlike Item, the activeTransferSyncId key is set only when the lookup finds a
            // transfer, so a Bundle with no active transfer omits the field entirely.
            var activeTransferSyncId = LookupTransferSyncId(bundle.ActiveTransferId);
            if (activeTransferSyncId.HasValue)
            {
                data["activeTransferSyncId"] = activeTransferSyncId.Value;
            }
        }
        else if (entity is TransferTemplate transferTemplate)
        {
            // kitId is converted through the Kit navigation object, and bundleTemplateId through
            // BundleTemplate. Either reference may belong to a transfer template.
            RemoveLocalFKs(data, "sourceLocationId", "destinationLocationId", "bundleTemplateId", "kitId");
            AddSyncIdRef(data, "sourceLocationSyncId", transferTemplate.SourceLocation);
            AddSyncIdRef(data, "destinationLocationSyncId", transferTemplate.DestinationLocation);
            AddSyncIdRef(data, "bundleTemplateSyncId", transferTemplate.BundleTemplate);
            AddSyncIdRef(data, "kitSyncId", transferTemplate.Kit);
        }
        else if (entity is TemplateBuilder templateBuilder)
        {
            RemoveLocalFKs(data, "categoryId");
            AddSyncIdRef(data, "categorySyncId", templateBuilder.Category);
        }
        else if (entity is TaskTemplate taskTemplate)
        {
            RemoveLocalFKs(data, "defaultLaborRateId");
            AddSyncIdRef(data, "defaultLaborRateSyncId", taskTemplate.DefaultLaborRate);
        }
        else if (entity is CategoryProperty categoryProperty)
        {
            RemoveLocalFKs(data, "categoryId");
            AddSyncIdRef(data, "categorySyncId", categoryProperty.Category);
        }
        else if (entity is TemplateBuilderGlobalCategory templateBuilderGlobalCategory)
        {
            RemoveLocalFKs(data, "templateBuilderId", "categoryId");
            AddSyncIdRef(data, "templateBuilderSyncId", templateBuilderGlobalCategory.TemplateBuilder);
            AddSyncIdRef(data, "categorySyncId", templateBuilderGlobalCategory.Category);
        }
        else if (entity is BundleTemplateItem bundleTemplateItem)
        {
            // parentTemplateItemId is a self-reference between bundle template items, which lets
            // nested template items keep their hierarchy on the server.
            RemoveLocalFKs(data, "bundleTemplateId", "itemTemplateId", "parentTemplateItemId", "categoryId");
            AddSyncIdRef(data, "bundleTemplateSyncId", bundleTemplateItem.BundleTemplate);
            AddSyncIdRef(data, "itemTemplateSyncId", bundleTemplateItem.ItemTemplate);
            AddSyncIdRef(data, "parentTemplateItemSyncId", bundleTemplateItem.ParentTemplateItem);
            AddSyncIdRef(data, "categorySyncId", bundleTemplateItem.Category);
        }
        else if (entity is KitItem kitItem)
        {
            // The local key kitDefinitionId is sent as kitSyncId, and parentKitItemId becomes a
            // self-referencing GUID between kit items.
            RemoveLocalFKs(data, "kitDefinitionId", "itemTemplateId", "parentKitItemId", "categoryId");
            AddSyncIdRef(data, "kitSyncId", kitItem.Kit);
            AddSyncIdRef(data, "itemTemplateSyncId", kitItem.ItemTemplate);
            AddSyncIdRef(data, "parentKitItemSyncId", kitItem.ParentKitItem);
            AddSyncIdRef(data, "categorySyncId", kitItem.Category);
        }
        else if (entity is VendorBundleTemplate vendorBundleTemplate)
        {
            RemoveLocalFKs(data, "vendorId", "bundleTemplateId");
            AddSyncIdRef(data, "vendorSyncId", vendorBundleTemplate.Vendor);
            AddSyncIdRef(data, "bundleTemplateSyncId", vendorBundleTemplate.BundleTemplate);
        }
        else if (entity is ItemStockThreshold itemStockThreshold)
        {
            RemoveLocalFKs(data, "itemTemplateId", "locationId");
            AddSyncIdRef(data, "itemTemplateSyncId", itemStockThreshold.ItemTemplate);
            AddSyncIdRef(data, "locationSyncId", itemStockThreshold.Location);
        }
        else if (entity is StockAlert stockAlert)
        {
            RemoveLocalFKs(data, "itemTemplateId", "locationId");
            AddSyncIdRef(data, "itemTemplateSyncId", stockAlert.ItemTemplate);
            AddSyncIdRef(data, "locationSyncId", stockAlert.Location);
        }
        else if (entity is ItemTemplateSimilarity itemTemplateSimilarity)
        {
            RemoveLocalFKs(data, "itemTemplateId", "similarItemTemplateId");
            AddSyncIdRef(data, "itemTemplateSyncId", itemTemplateSimilarity.ItemTemplate);
            AddSyncIdRef(data, "similarItemTemplateSyncId", itemTemplateSimilarity.SimilarItemTemplate);
        }
        else if (entity is ItemCategoryAssignment itemCategoryAssignment)
        {
            RemoveLocalFKs(data, "itemId", "categoryId");
            AddSyncIdRef(data, "itemSyncId", itemCategoryAssignment.Item);
            AddSyncIdRef(data, "categorySyncId", itemCategoryAssignment.Category);
        }
        else if (entity is ItemTemplateCategoryAssignment itemTemplateCategoryAssignment)
        {
            RemoveLocalFKs(data, "itemTemplateId", "categoryId");
            AddSyncIdRef(data, "itemTemplateSyncId", itemTemplateCategoryAssignment.ItemTemplate);
            AddSyncIdRef(data, "categorySyncId", itemTemplateCategoryAssignment.Category);
        }
        else if (entity is JobEstimateOption jobEstimateOption)
        {
            RemoveLocalFKs(data, "jobId");
            AddSyncIdRef(data, "jobSyncId", jobEstimateOption.Job);
        }
        else if (entity is JobEstimatePreInspection jobEstimatePreInspection)
        {
            RemoveLocalFKs(data, "jobId", "templateId", "inspectedById");
            AddSyncIdRef(data, "jobSyncId", jobEstimatePreInspection.Job);
            AddSyncIdRef(data, "templateSyncId", jobEstimatePreInspection.Template);
            AddSyncIdRef(data, "inspectedBySyncId", jobEstimatePreInspection.InspectedBy);
        }
        else if (entity is TransferApproval transferApproval)
        {
            RemoveLocalFKs(data, "locationTransferLogId");
            // Here the transfer reference is sent as locationTransferLogSyncId, while
            // LocationTransferItem uses transferSyncId for the same kind of link.
            AddSyncIdRef(data, "locationTransferLogSyncId", transferApproval.Transfer);
        }
        else if (entity is TransferWaypoint transferWaypoint)
        {
            RemoveLocalFKs(data, "locationTransferLogId", "locationId");
            AddSyncIdRef(data, "locationTransferLogSyncId", transferWaypoint.Transfer);
            AddSyncIdRef(data, "locationSyncId", transferWaypoint.Location);
        }
        else if (entity is TransferTemplateWaypoint transferTemplateWaypoint)
        {
            RemoveLocalFKs(data, "transferTemplateId", "locationId");
            AddSyncIdRef(data, "transferTemplateSyncId", transferTemplateWaypoint.TransferTemplate);
            AddSyncIdRef(data, "locationSyncId", transferTemplateWaypoint.Location);
        }
        else if (entity is InvoiceNote invoiceNote)
        {
            RemoveLocalFKs(data, "invoiceId");
            AddSyncIdRef(data, "invoiceSyncId", invoiceNote.Invoice);
        }
        else if (entity is SalesOrderItem salesOrderItem)
        {
            RemoveLocalFKs(data, "salesOrderId", "itemTemplateId", "itemId");
            AddSyncIdRef(data, "salesOrderSyncId", salesOrderItem.SalesOrder);
            AddSyncIdRef(data, "itemTemplateSyncId", salesOrderItem.ItemTemplate);
            AddSyncIdRef(data, "itemSyncId", salesOrderItem.Item);
            // As with JobItem, both preferred-id lists are removed and no GUID versions are added.
            data.Remove("preferredSourceLocationIds");
            data.Remove("preferredItemIds");
        }
        else if (entity is SalesOrderTransfer salesOrderTransfer)
        {
            // transferId is resolved through the Transfer navigation object and sent as
            // transferSyncId.
            RemoveLocalFKs(data, "salesOrderId", "transferId");
            AddSyncIdRef(data, "salesOrderSyncId", salesOrderTransfer.SalesOrder);
            AddSyncIdRef(data, "transferSyncId", salesOrderTransfer.Transfer);
        }
        else if (entity is SalesOrderShipment salesOrderShipment)
        {
            RemoveLocalFKs(data, "salesOrderId", "transferId", "createdById");
            AddSyncIdRef(data, "salesOrderSyncId", salesOrderShipment.SalesOrder);
            AddSyncIdRef(data, "transferSyncId", salesOrderShipment.Transfer);
            AddSyncIdRef(data, "createdBySyncId", salesOrderShipment.CreatedBy);
        }
        else if (entity is SalesOrderSourceLocation salesOrderSourceLocation)
        {
            RemoveLocalFKs(data, "salesOrderId", "locationId");
            AddSyncIdRef(data, "salesOrderSyncId", salesOrderSourceLocation.SalesOrder);
            AddSyncIdRef(data, "locationSyncId", salesOrderSourceLocation.Location);
        }
        else if (entity is PurchaseOrderItem purchaseOrderItem)
        {
            // A purchase order item can point at a shipment and a bundle template as well as its
            // order and item template. Each reference is converted independently.
            RemoveLocalFKs(data, "purchaseOrderId", "itemTemplateId", "shipmentId", "bundleTemplateId");
            AddSyncIdRef(data, "purchaseOrderSyncId", purchaseOrderItem.PurchaseOrder);
            AddSyncIdRef(data, "itemTemplateSyncId", purchaseOrderItem.ItemTemplate);
            AddSyncIdRef(data, "shipmentSyncId", purchaseOrderItem.Shipment);
            AddSyncIdRef(data, "bundleTemplateSyncId", purchaseOrderItem.BundleTemplate);
        }
        else if (entity is PurchaseOrderShipment purchaseOrderShipment)
        {
            RemoveLocalFKs(data, "purchaseOrderId", "createdById", "deletedById");
            AddSyncIdRef(data, "purchaseOrderSyncId", purchaseOrderShipment.PurchaseOrder);
            AddSyncIdRef(data, "createdBySyncId", purchaseOrderShipment.CreatedBy);
            AddSyncIdRef(data, "deletedBySyncId", purchaseOrderShipment.DeletedBy);
        }
        else if (entity is ReceivingSession receivingSession)
        {
            RemoveLocalFKs(data, "purchaseOrderId", "receivedById");
            AddSyncIdRef(data, "purchaseOrderSyncId", receivingSession.PurchaseOrder);
            AddSyncIdRef(data, "receivedBySyncId", receivingSession.ReceivedBy);
        }
        else if (entity is EstimatePreInspectionTemplateSection estimatePreInspectionTemplateSection)
        {
            RemoveLocalFKs(data, "templateId");
            AddSyncIdRef(data, "templateSyncId", estimatePreInspectionTemplateSection.Template);
        }
        else if (entity is EstimatePreInspectionTemplateItem estimatePreInspectionTemplateItem)
        {
            RemoveLocalFKs(data, "sectionId");
            AddSyncIdRef(data, "sectionSyncId", estimatePreInspectionTemplateItem.Section);
        }
        else if (entity is TaskTemplateItem taskTemplateItem)
        {
            RemoveLocalFKs(data, "taskTemplateId", "itemTemplateId");
            AddSyncIdRef(data, "taskTemplateSyncId", taskTemplateItem.TaskTemplate);
            AddSyncIdRef(data, "itemTemplateSyncId", taskTemplateItem.ItemTemplate);
        }
        else if (entity is TaskTemplateLaborRate taskTemplateLaborRate)
        {
            RemoveLocalFKs(data, "taskTemplateId", "laborRateId");
            AddSyncIdRef(data, "taskTemplateSyncId", taskTemplateLaborRate.TaskTemplate);
            AddSyncIdRef(data, "laborRateSyncId", taskTemplateLaborRate.LaborRate);
        }
        else if (entity is Payment payment)
        {
            // Payment has six references, including refundedPaymentId, a self-reference to the
            // payment this one refunds.
            RemoveLocalFKs(data, "customerId", "invoiceId", "jobId", "salesOrderId", "refundedPaymentId", "processedById");
            AddSyncIdRef(data, "customerSyncId", payment.Customer);
            AddSyncIdRef(data, "invoiceSyncId", payment.Invoice);
            AddSyncIdRef(data, "jobSyncId", payment.Job);
            AddSyncIdRef(data, "salesOrderSyncId", payment.SalesOrder);
            AddSyncIdRef(data, "refundedPaymentSyncId", payment.RefundedPayment);
            AddSyncIdRef(data, "processedBySyncId", payment.ProcessedBy);
        }
        else if (entity is Notification notification)
        {
            // Only the user reference goes through a navigation object. The four related-record
            // ids are resolved by integer lookup below.
            RemoveLocalFKs(data, "userId", "relatedJobId", "relatedTransferId", "relatedInvoiceId", "relatedPurchaseOrderId");
            AddSyncIdRef(data, "userSyncId", notification.User);

            // Each lookup takes a nullable integer id and returns a nullable Guid. The four calls
            // are independent, so one unresolved reference does not affect the others.
            var relatedJobSyncId = LookupJobSyncId(notification.RelatedJobId);
            var relatedTransferSyncId = LookupTransferSyncId(notification.RelatedTransferId);
            var relatedInvoiceSyncId = LookupInvoiceSyncId(notification.RelatedInvoiceId);
            var relatedPurchaseOrderSyncId = LookupPurchaseOrderSyncId(notification.RelatedPurchaseOrderId);

            // Each related key is written only when its lookup produced a value. A notification
            // tied only to a job, for example, carries relatedJobSyncId and none of the other
            // three.
            if (relatedJobSyncId.HasValue)
                data["relatedJobSyncId"] = relatedJobSyncId.Value;
            if (relatedTransferSyncId.HasValue)
                data["relatedTransferSyncId"] = relatedTransferSyncId.Value;
            if (relatedInvoiceSyncId.HasValue)
                data["relatedInvoiceSyncId"] = relatedInvoiceSyncId.Value;
            if (relatedPurchaseOrderSyncId.HasValue)
                data["relatedPurchaseOrderSyncId"] = relatedPurchaseOrderSyncId.Value;
        }
        else if (entity is ActionHistoryEntry actionHistoryEntry)
        {
            // userId is removed, and the actor is resolved below with a stored-GUID-first rule.
            // undoneByActionId is removed with no replacement.
            RemoveLocalFKs(data, "userId", "itemId", "undoneByActionId");
            AddSyncIdRef(data, "itemSyncId", actionHistoryEntry.Item);
            // A sync ID already stored on the entry wins. For example, UserSyncId null and UserId
            // 7 falls back to LookupUserSyncIdByUserId(7).
            var actorSyncId = actionHistoryEntry.UserSyncId ?? LookupUserSyncIdByUserId(actionHistoryEntry.UserId);
            // A missing or empty GUID leaves the userSyncId key untouched. A non-empty one
            // overwrites whatever serialization put there.
            if (actorSyncId.HasValue && actorSyncId.Value != Guid.Empty)
            {
                data["userSyncId"] = actorSyncId.Value;
            }
        }
        else if (entity is PropertyCalculation propertyCalculation)
        {
            RemoveLocalFKs(data, "itemPropertyId", "itemTemplatePropertyId");
            // The navigation names differ from the keys: Property fills itemPropertySyncId and
            // TemplateProperty fills itemTemplatePropertySyncId.
            AddSyncIdRef(data, "itemPropertySyncId", propertyCalculation.Property);
            AddSyncIdRef(data, "itemTemplatePropertySyncId", propertyCalculation.TemplateProperty);
        }
        else if (entity is JobEstimateOptionMaterial jobEstimateOptionMaterial)
        {
            RemoveLocalFKs(data, "estimateOptionId", "itemTemplateId");
            AddSyncIdRef(data, "estimateOptionSyncId", jobEstimateOptionMaterial.EstimateOption);
            AddSyncIdRef(data, "itemTemplateSyncId", jobEstimateOptionMaterial.ItemTemplate);
        }
        else if (entity is JobEstimateOptionLabor jobEstimateOptionLabor)
        {
            RemoveLocalFKs(data, "estimateOptionId", "laborRateId");
            AddSyncIdRef(data, "estimateOptionSyncId", jobEstimateOptionLabor.EstimateOption);
            AddSyncIdRef(data, "laborRateSyncId", jobEstimateOptionLabor.LaborRate);
        }
        else if (entity is JobEstimateOptionCharge jobEstimateOptionCharge)
        {
            RemoveLocalFKs(data, "estimateOptionId");
            AddSyncIdRef(data, "estimateOptionSyncId", jobEstimateOptionCharge.EstimateOption);
        }
        else if (entity is JobEstimatePreInspectionItem jobEstimatePreInspectionItem)
        {
            // The inspection item links to its job inspection, its template section and item, and
            // the user who completed it. Each link becomes its own sync-ID key.
            RemoveLocalFKs(data, "jobInspectionId", "templateSectionId", "templateItemId", "completedById");
            AddSyncIdRef(data, "jobInspectionSyncId", jobEstimatePreInspectionItem.JobInspection);
            AddSyncIdRef(data, "templateSectionSyncId", jobEstimatePreInspectionItem.TemplateSection);
            AddSyncIdRef(data, "templateItemSyncId", jobEstimatePreInspectionItem.TemplateItem);
            AddSyncIdRef(data, "completedBySyncId", jobEstimatePreInspectionItem.CompletedBy);
        }
        else if (entity is JobEstimatePreInspectionSnapshot jobEstimatePreInspectionSnapshot)
        {
            RemoveLocalFKs(data, "jobInspectionId");
            AddSyncIdRef(data, "jobInspectionSyncId", jobEstimatePreInspectionSnapshot.JobInspection);
        }
        else if (entity is TemplateBuilderPropertyOptionCategory templateBuilderPropertyOptionCategory)
        {
            RemoveLocalFKs(data, "templateBuilderPropertyOptionId", "categoryId");
            // The long navigation name is the only difference from the usual one-line AddSyncIdRef
            // call.
            AddSyncIdRef(
                data,
                "templateBuilderPropertyOptionSyncId",
                templateBuilderPropertyOptionCategory.TemplateBuilderPropertyOption);
            AddSyncIdRef(data, "categorySyncId", templateBuilderPropertyOptionCategory.Category);
        }
        else if (entity is ReceivedItem receivedItem)
        {
            // Four references are converted. createdBundleId links to the Bundle that receiving
            // produced.
            RemoveLocalFKs(data, "receivingSessionId", "purchaseOrderItemId", "createdBundleId", "destinationLocationId");
            AddSyncIdRef(data, "receivingSessionSyncId", receivedItem.ReceivingSession);
            AddSyncIdRef(data, "purchaseOrderItemSyncId", receivedItem.PurchaseOrderItem);
            AddSyncIdRef(data, "createdBundleSyncId", receivedItem.CreatedBundle);
            AddSyncIdRef(data, "destinationLocationSyncId", receivedItem.DestinationLocation);
        }
        else if (entity is NotificationDismissal notificationDismissal)
        {
            // The dismissal is identified by the notification and user pair, and both are sent as
            // GUIDs.
            RemoveLocalFKs(data, "notificationId", "userId");
            AddSyncIdRef(data, "notificationSyncId", notificationDismissal.Notification);
            AddSyncIdRef(data, "userSyncId", notificationDismissal.User);
        }
        else if (entity is ItemChangeLog itemChangeLog)
        {
            // The item and user references come from navigation objects. The old and new location
            // and parent references fall back to integer lookups below.
            RemoveLocalFKs(data, "itemId", "userId", "oldLocationId", "newLocationId", "oldParentId", "newParentId");
            AddSyncIdRef(data, "itemSyncId", itemChangeLog.Item);
            AddSyncIdRef(data, "userSyncId", itemChangeLog.User);
            // The stored sync GUID is preferred, and the integer id is used only when it is null.
            // For example, OldLocationSyncId null and OldLocationId 12 gives
            // LookupLocationSyncId(12), and LookupItemSyncId is used the same way for parents.
            var oldLocationSyncId = itemChangeLog.OldLocationSyncId ?? LookupLocationSyncId(itemChangeLog.OldLocationId);
            var newLocationSyncId = itemChangeLog.NewLocationSyncId ?? LookupLocationSyncId(itemChangeLog.NewLocationId);
            var oldParentSyncId = itemChangeLog.OldParentSyncId ?? LookupItemSyncId(itemChangeLog.OldParentId);
            var newParentSyncId = itemChangeLog.NewParentSyncId ?? LookupItemSyncId(itemChangeLog.NewParentId);
            // Each of the four keys is written only when a GUID was found, so a change log with no
            // parent change omits oldParentSyncId and newParentSyncId.
            if (oldLocationSyncId.HasValue)
                data["oldLocationSyncId"] = oldLocationSyncId.Value;
            if (newLocationSyncId.HasValue)
                data["newLocationSyncId"] = newLocationSyncId.Value;
            if (oldParentSyncId.HasValue)
                data["oldParentSyncId"] = oldParentSyncId.Value;
            if (newParentSyncId.HasValue)
                data["newParentSyncId"] = newParentSyncId.Value;
        }
        else if (entity is CalculationPropertyReference calculationPropertyReference)
        {
            // This type kept its "id" key above. Only its three references are converted here,
            // from the calculation and the referenced property or template property.
            RemoveLocalFKs(data, "propertyCalculationId", "referencedPropertyId", "referencedTemplatePropertyId");
            AddSyncIdRef(data, "propertyCalculationSyncId", calculationPropertyReference.PropertyCalculation);
            AddSyncIdRef(data, "referencedPropertySyncId", calculationPropertyReference.ReferencedProperty);
            AddSyncIdRef(data, "referencedTemplatePropertySyncId", calculationPropertyReference.ReferencedTemplateProperty);
        }
        else if (entity is CalculationDependency calculationDependency)
        {
            // Also exempt from the "id" removal. The dependent and referenced items are both Item
            // references and are sent under separate keys.
            RemoveLocalFKs(data, "propertyReferenceId", "dependentItemId", "referencedItemId");
            AddSyncIdRef(data, "propertyReferenceSyncId", calculationDependency.PropertyReference);
            AddSyncIdRef(data, "dependentItemSyncId", calculationDependency.DependentItem);
            AddSyncIdRef(data, "referencedItemSyncId", calculationDependency.ReferencedItem);
        }
        else if (entity is ImportJob importJob)
        {
            // An import job references its import template and vendor, and both are sent by sync
            // ID.
            RemoveLocalFKs(data, "importTemplateId", "vendorId");
            AddSyncIdRef(data, "importTemplateSyncId", importJob.ImportTemplate);
            AddSyncIdRef(data, "vendorSyncId", importJob.Vendor);
        }
        else if (entity is CustomRole customRole)
        {
            // Only the creating user is converted for a custom role.
            RemoveLocalFKs(data, "createdById");
            AddSyncIdRef(data, "createdBySyncId", customRole.CreatedBy);
        }
        else if (entity is ImportTemplate importTemplate)
        {
            // An import template references only a vendor.
            RemoveLocalFKs(data, "vendorId");
            AddSyncIdRef(data, "vendorSyncId", importTemplate.Vendor);
        }

        // The same dictionary returned by SerializeEntity is returned after being changed in
        // place.
        return data;
    }
}
