/*
 * Builds the push payload for one local entity as a string-keyed dictionary. SerializeEntity
 * supplies the starting keys, and the local primary key is then stripped. A type switch removes
 * each local foreign-key Guid with RemoveLocalFKs. It adds a matching *SyncId entry, either
 * through AddSyncIdRef from a navigation object or through a Lookup*SyncId helper from a raw local
 * id. JSON arrays of local ids are either converted to parallel SyncId arrays or dropped. Entity
 * types with no case in the switch keep every serialized key except id.
 */
using System.Text.Json;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public partial class SyncService
{
    /// <summary>
    /// Serializes an entity for sync push. For entities that hold a foreign key to
    /// another business entity (e.g. Job.CustomerId -> Customer), this removes the
    /// local FK Guid and adds a SyncId reference to the related entity instead,
    /// because the remote server has different primary keys for every entity.
    /// </summary>
    private Dictionary<string, object?> SerializeEntityWithSyncRefs<T>(T entity) where T : class
    {
        // Every later step edits this dictionary in place, and the same instance is returned. The
        // key strings below must therefore match the names SerializeEntity emits.
        // Dictionary.Remove on a missing key just returns false, so if a property were renamed,
        // its old local Guid would quietly stay in the payload instead of raising an error.
        var dict = SerializeEntity(entity);

        // The local primary key is not meaningful on the remote, so it is stripped
        // from the payload. CalculationPropertyReference and CalculationDependency
        // keep their Id.
        if (entity is not CalculationPropertyReference && entity is not CalculationDependency)
        {
            // Only CalculationPropertyReference and CalculationDependency skip this removal and
            // send their local Id alongside their SyncId references. Every other entity loses the
            // id key here, including types that match no case below.
            dict.Remove("id");
        }

        // Type patterns are tried top to bottom and the first match wins, so a type deriving from
        // another listed type would have to appear above it. Within each case, the removed keys
        // end in Id and the added ones end in SyncId, so the two sets never collide. The order of
        // removal and addition does not change the result.
        switch (entity)
        {
            case Job job:
                // Five local keys are removed, and each one is paired with a navigation below.
                RemoveLocalFKs(dict,
                    "customerId", "customerAddressId", "jobStatusDefinitionId",
                    "jobSiteLocationId", "selectedOptionId");
                // AddSyncIdRef receives only the navigation object, not the foreign-key value. If
                // Customer was not loaded with the Job, the call has nothing to read a SyncId
                // from, even when customerId was set.
                AddSyncIdRef(dict, "customerSyncId", job.Customer);
                AddSyncIdRef(dict, "customerAddressSyncId", job.CustomerAddress);
                // The added key is the removed key with Id swapped for SyncId, for example
                // jobStatusDefinitionId becomes jobStatusDefinitionSyncId. The receiver has to
                // read these exact names.
                AddSyncIdRef(dict, "jobStatusDefinitionSyncId", job.JobStatusDefinition);
                AddSyncIdRef(dict, "jobSiteLocationSyncId", job.JobSiteLocation);
                AddSyncIdRef(dict, "selectedOptionSyncId", job.SelectedOption);
                break;

            case Item item:
                // Seven local keys are removed. Six are paired with navigations below, and
                // activeTransferId is resolved separately from the raw id.
                RemoveLocalFKs(dict,
                    "locationId", "templateId", "parentItemId", "sourcePurchaseOrderId",
                    "sourceShipmentId", "bundleId", "activeTransferId");
                AddSyncIdRef(dict, "locationSyncId", item.Location);
                AddSyncIdRef(dict, "templateSyncId", item.Template);
                // ParentItem is another Item, so a nesting of items is expressed through SyncIds
                // only.
                AddSyncIdRef(dict, "parentItemSyncId", item.ParentItem);
                AddSyncIdRef(dict, "sourcePurchaseOrderSyncId", item.SourcePurchaseOrder);
                AddSyncIdRef(dict, "sourceShipmentSyncId", item.SourceShipment);
                AddSyncIdRef(dict, "bundleSyncId", item.Bundle);

                // ActiveTransferId is sent as the SyncId of the transfer; the receiver
                // resolves it into its own ActiveTransferId.
                {
                    // Unlike the other Item references, the transfer has no navigation passed
                    // here. Its SyncId comes from LookupTransferSyncId given the stored
                    // ActiveTransferId.
                    var activeTransferSyncId = LookupTransferSyncId(item.ActiveTransferId);
                    // The key is written even when the lookup finds nothing, and then it carries
                    // null. For an Item the receiver therefore sees an explicit null, while the
                    // Bundle case below writes the key only on a hit and leaves it absent
                    // otherwise.
                    dict["activeTransferSyncId"] = activeTransferSyncId.HasValue
                        ? activeTransferSyncId.Value
                        : null;
                }

                // DirectCategoryIds is a JSON array of category Ids. Convert to a parallel
                // DirectCategorySyncIds array so the remote can look up the right category.
                dict.Remove("directCategoryIds");
                // The old array key was removed before the conversion. When the conversion returns
                // null, the payload carries neither directCategoryIds nor directCategorySyncIds.
                var itemCategorySyncIds = ConvertCategoryIdArrayToSyncIdArray(item.DirectCategoryIds);
                if (itemCategorySyncIds != null)
                {
                    dict["directCategorySyncIds"] = itemCategorySyncIds;
                }
                break;

            case Location location:
                // jobId is among the removed keys, and a Location links to its Job through
                // jobSyncId.
                RemoveLocalFKs(dict, "locationTypeId", "parentLocationId", "jobId");
                AddSyncIdRef(dict, "locationTypeSyncId", location.LocationType);
                AddSyncIdRef(dict, "parentLocationSyncId", location.ParentLocation);
                AddSyncIdRef(dict, "jobSyncId", location.Job);
                break;

            case ItemTemplate itemTemplate:
                // Three foreign keys are removed here and each has a SyncId counterpart below;
                // importJobId is handled separately on the next step.
                RemoveLocalFKs(dict,
                    "categoryId", "templateBuilderId", "parentTemplateId");
                // ImportJobId is excluded from the push payload.
                dict.Remove("importJobId");
                // Unlike the three references below, importJobId gets no SyncId counterpart, so a
                // template reaches the remote with no link to an import job.
                AddSyncIdRef(dict, "categorySyncId", itemTemplate.Category);
                AddSyncIdRef(dict, "templateBuilderSyncId", itemTemplate.TemplateBuilder);
                // ParentTemplate is another ItemTemplate, so a template hierarchy travels purely
                // as SyncIds.
                AddSyncIdRef(dict, "parentTemplateSyncId", itemTemplate.ParentTemplate);

                // See Item case above for rationale.
                dict.Remove("directCategoryIds");
                // The same rule as for Item applies: if this returns null, neither the old key nor
                // the new key is present in the payload.
                var templateCategorySyncIds =
                    ConvertCategoryIdArrayToSyncIdArray(itemTemplate.DirectCategoryIds);
                if (templateCategorySyncIds != null)
                {
                    dict["directCategorySyncIds"] = templateCategorySyncIds;
                }
                break;

            case ItemCategory category:
                // parentCategoryId points at another ItemCategory, so category trees are rebuilt
                // on the remote from parentCategorySyncId.
                RemoveLocalFKs(dict, "parentCategoryId", "templateBuilderId");
                AddSyncIdRef(dict, "parentCategorySyncId", category.ParentCategory);
                AddSyncIdRef(dict, "templateBuilderSyncId", category.TemplateBuilder);
                break;

            case ScheduleGroup scheduleGroup:
                // A ScheduleGroup can nest under another group, and that link is sent only as
                // parentGroupSyncId.
                RemoveLocalFKs(dict, "parentGroupId");
                AddSyncIdRef(dict, "parentGroupSyncId", scheduleGroup.ParentGroup);
                break;

            case ScheduleGroupMember scheduleGroupMember:
                RemoveLocalFKs(dict, "scheduleGroupId");
                // A member carries a single parent reference, so one key is removed and one is
                // added.
                AddSyncIdRef(dict, "scheduleGroupSyncId", scheduleGroupMember.ScheduleGroup);
                break;

            case JobAssignment jobAssignment:
                // An assignment joins a Job to a ScheduleGroup, so both ends must resolve on the
                // remote for the row to be meaningful there.
                RemoveLocalFKs(dict, "jobId", "scheduleGroupId");
                AddSyncIdRef(dict, "jobSyncId", jobAssignment.Job);
                AddSyncIdRef(dict, "scheduleGroupSyncId", jobAssignment.ScheduleGroup);
                break;

            case BundleTemplate bundleTemplate:
                RemoveLocalFKs(dict, "vendorId");
                // The vendor link is sent as vendorSyncId; ImportTemplate and ImportJob below use
                // the same key name for their vendor.
                AddSyncIdRef(dict, "vendorSyncId", bundleTemplate.Vendor);
                break;

            case CustomerAddress customerAddress:
                RemoveLocalFKs(dict, "customerId");
                // The same customerSyncId key name is used by Job, Invoice, SalesOrder, Payment
                // and OutboundTextMessage for their customer link.
                AddSyncIdRef(dict, "customerSyncId", customerAddress.Customer);
                break;

            case TemplateBuilderProperty templateBuilderProperty:
                RemoveLocalFKs(dict, "templateBuilderId");
                // A builder property points back to its TemplateBuilder; its options in the next
                // case point to the property in turn.
                AddSyncIdRef(dict, "templateBuilderSyncId", templateBuilderProperty.TemplateBuilder);
                break;

            case TemplateBuilderPropertyOption templateBuilderPropertyOption:
                RemoveLocalFKs(dict, "templateBuilderPropertyId");
                // The chain TemplateBuilder → property → option is rebuilt on the remote through
                // one SyncId per level.
                AddSyncIdRef(dict, "templateBuilderPropertySyncId",
                    templateBuilderPropertyOption.TemplateBuilderProperty);
                break;

            case ItemTemplateProperty itemTemplateProperty:
                RemoveLocalFKs(dict, "itemTemplateId");
                // Template properties, price tiers, modifier groups and barcodes below all link to
                // their template through the same itemTemplateSyncId key.
                AddSyncIdRef(dict, "itemTemplateSyncId", itemTemplateProperty.ItemTemplate);
                break;

            case ItemTemplatePriceTier itemTemplatePriceTier:
                RemoveLocalFKs(dict, "itemTemplateId");
                AddSyncIdRef(dict, "itemTemplateSyncId", itemTemplatePriceTier.ItemTemplate);
                break;

            case PriceTierGroupMember priceTierGroupMember:
                // A join row between a price tier group and an item template, so both sides are
                // replaced.
                RemoveLocalFKs(dict, "priceTierGroupId", "itemTemplateId");
                AddSyncIdRef(dict, "priceTierGroupSyncId", priceTierGroupMember.PriceTierGroup);
                AddSyncIdRef(dict, "itemTemplateSyncId", priceTierGroupMember.ItemTemplate);
                break;

            case PriceTierGroupCalculation priceTierGroupCalculation:
                RemoveLocalFKs(dict, "priceTierGroupId");
                // Only the group link is replaced; the other calculation fields stay as
                // serialized.
                AddSyncIdRef(dict, "priceTierGroupSyncId", priceTierGroupCalculation.PriceTierGroup);
                break;

            case ItemTemplateModifierGroup itemTemplateModifierGroup:
                RemoveLocalFKs(dict, "itemTemplateId");
                AddSyncIdRef(dict, "itemTemplateSyncId", itemTemplateModifierGroup.ItemTemplate);
                break;

            case ItemTemplateModifierOption itemTemplateModifierOption:
                RemoveLocalFKs(dict, "modifierGroupId");
                // The local key is modifierGroupId, and the option's parent group is sent as
                // modifierGroupSyncId.
                AddSyncIdRef(dict, "modifierGroupSyncId", itemTemplateModifierOption.ModifierGroup);
                break;

            case JobItemModifierSelection jobItemModifierSelection:
                RemoveLocalFKs(dict, "jobItemId", "modifierOptionId");
                // A selection joins a JobItem to a modifier option, so both references are
                // converted.
                AddSyncIdRef(dict, "jobItemSyncId", jobItemModifierSelection.JobItem);
                AddSyncIdRef(dict, "modifierOptionSyncId", jobItemModifierSelection.ModifierOption);
                break;

            case ItemTemplateBarcode itemTemplateBarcode:
                RemoveLocalFKs(dict, "itemTemplateId");
                AddSyncIdRef(dict, "itemTemplateSyncId", itemTemplateBarcode.ItemTemplate);
                break;

            case ItemProperty itemProperty:
                // A property can belong to an Item, a BundleTemplateItem or a KitItem. All three
                // keys are removed, and each reference is added from its own navigation.
                RemoveLocalFKs(dict, "itemId", "bundleTemplateItemId", "kitItemId");
                AddSyncIdRef(dict, "itemSyncId", itemProperty.Item);
                AddSyncIdRef(dict, "bundleTemplateItemSyncId", itemProperty.BundleTemplateItem);
                AddSyncIdRef(dict, "kitItemSyncId", itemProperty.KitItem);
                break;

            case ItemBarcode itemBarcode:
                RemoveLocalFKs(dict, "itemId");
                AddSyncIdRef(dict, "itemSyncId", itemBarcode.Item);
                break;

            case Invoice invoice:
                RemoveLocalFKs(dict,
                    "jobId", "salesOrderId", "customerId", "customerAddressId",
                    "consolidatedIntoInvoiceId");
                // Five local keys are removed and each is paired with a navigation.
                AddSyncIdRef(dict, "jobSyncId", invoice.Job);
                AddSyncIdRef(dict, "salesOrderSyncId", invoice.SalesOrder);
                AddSyncIdRef(dict, "customerSyncId", invoice.Customer);
                AddSyncIdRef(dict, "customerAddressSyncId", invoice.CustomerAddress);
                // ConsolidatedIntoInvoice is another Invoice, so consolidation links are carried
                // as SyncIds.
                AddSyncIdRef(dict, "consolidatedIntoInvoiceSyncId", invoice.ConsolidatedIntoInvoice);

                // SourceInvoiceIds (JSON array of Guids) needs parallel-array conversion
                // identical to the category/item patterns above.
                dict.Remove("sourceInvoiceIds");
                // The sourceInvoiceIds key has already been removed. A null result here leaves the
                // invoice with no source-invoice list in the payload.
                var sourceInvoiceSyncIds = ConvertInvoiceIdArrayToSyncIdArray(invoice.SourceInvoiceIds);
                if (sourceInvoiceSyncIds != null)
                {
                    dict["sourceInvoiceSyncIds"] = sourceInvoiceSyncIds;
                }
                break;

            case JobItem jobItem:
                RemoveLocalFKs(dict,
                    "jobId", "itemTemplateId", "actualItemId");
                // Three references are converted from navigations.
                AddSyncIdRef(dict, "jobSyncId", jobItem.Job);
                AddSyncIdRef(dict, "itemTemplateSyncId", jobItem.ItemTemplate);
                AddSyncIdRef(dict, "actualItemSyncId", jobItem.ActualItem);

                // Both preferred-id arrays contain local Guids of Items or Locations.
                // Omit them from the push.
                dict.Remove("preferredItemIds");
                // Both preferred-id keys are dropped with no SyncId replacement. The remote gets
                // no preferred items or source locations for a job item from this payload.
                dict.Remove("preferredSourceLocationIds");
                break;

            case LaborItem laborItem:
                // A labor item links to its Job, its LaborRate and an optional TaskTemplate.
                RemoveLocalFKs(dict, "jobId", "laborRateId", "taskTemplateId");
                AddSyncIdRef(dict, "jobSyncId", laborItem.Job);
                AddSyncIdRef(dict, "laborRateSyncId", laborItem.LaborRate);
                AddSyncIdRef(dict, "taskTemplateSyncId", laborItem.TaskTemplate);
                break;

            case CustomCharge customCharge:
                RemoveLocalFKs(dict, "jobId");
                // Custom charges, job updates and estimate options each carry a single job link
                // sent as jobSyncId.
                AddSyncIdRef(dict, "jobSyncId", customCharge.Job);
                break;

            case JobUpdate jobUpdate:
                RemoveLocalFKs(dict, "jobId");
                AddSyncIdRef(dict, "jobSyncId", jobUpdate.Job);
                break;

            case OutboundTextMessage outboundTextMessage:
                // requestedById is not among the keys removed here.
                RemoveLocalFKs(dict, "jobId", "customerId");
                AddSyncIdRef(dict, "jobSyncId", outboundTextMessage.Job);
                AddSyncIdRef(dict, "customerSyncId", outboundTextMessage.Customer);

                // When the message carries no usable RequestedBySyncId, resolve it
                // from RequestedById.
                if (outboundTextMessage.RequestedBySyncId is null or Guid.Empty)
                {
                    // This lookup runs only when the message's own RequestedBySyncId is null or
                    // Guid.Empty. Otherwise the dictionary keeps whatever SerializeEntity produced
                    // for that field.
                    var requestedBySyncId = LookupUserSyncIdByUserId(outboundTextMessage.RequestedById);
                    // A lookup that yields null or Guid.Empty writes nothing. An existing
                    // requestedBySyncId entry is then left as serialized rather than overwritten
                    // with an empty value.
                    if (requestedBySyncId.HasValue && requestedBySyncId.Value != Guid.Empty)
                    {
                        dict["requestedBySyncId"] = requestedBySyncId.Value;
                    }
                }
                break;

            case SalesOrderUpdate salesOrderUpdate:
                RemoveLocalFKs(dict, "salesOrderId");
                // Only the parent sales order is converted for an update row.
                AddSyncIdRef(dict, "salesOrderSyncId", salesOrderUpdate.SalesOrder);
                break;

            case LocationTransferLog transfer:
                // Eight local keys are removed, covering locations, the job, the sales order, two
                // users, the current waypoint and the vehicle.
                RemoveLocalFKs(dict,
                    "sourceLocationId", "destinationLocationId", "jobId",
                    "salesOrderId", "initiatedById", "completedById",
                    "currentWaypointId", "transportVehicleId");
                AddSyncIdRef(dict, "sourceLocationSyncId", transfer.SourceLocation);
                AddSyncIdRef(dict, "destinationLocationSyncId", transfer.DestinationLocation);
                AddSyncIdRef(dict, "jobSyncId", transfer.Job);
                AddSyncIdRef(dict, "salesOrderSyncId", transfer.SalesOrder);
                // User references such as initiatedBy and completedBy go through AddSyncIdRef like
                // any other navigation.
                AddSyncIdRef(dict, "initiatedBySyncId", transfer.InitiatedBy);
                AddSyncIdRef(dict, "completedBySyncId", transfer.CompletedBy);
                AddSyncIdRef(dict, "currentWaypointSyncId", transfer.CurrentWaypoint);
                AddSyncIdRef(dict, "transportVehicleSyncId", transfer.TransportVehicle);
                break;

            case InvoiceLineItem invoiceLineItem:
                // jobItemId and salesOrderItemId are removed, but only the invoice gets a SyncId
                // key below. A line item therefore reaches the remote without a link to its job
                // item or sales order item.
                RemoveLocalFKs(dict, "invoiceId", "jobItemId", "salesOrderItemId");
                AddSyncIdRef(dict, "invoiceSyncId", invoiceLineItem.Invoice);
                break;

            case InvoicePayment invoicePayment:
                RemoveLocalFKs(dict, "invoiceId");
                // Payments and notes on an invoice both link back through invoiceSyncId.
                AddSyncIdRef(dict, "invoiceSyncId", invoicePayment.Invoice);
                break;

            case LocationTransferItem transferItem:
                // Nine local keys are removed but only eight SyncId keys are added below.
                // itemTemplateId is dropped with no counterpart.
                RemoveLocalFKs(dict,
                    "locationTransferLogId", "itemId", "itemTemplateId",
                    "destinationLocationId", "destinationWaypointId",
                    "scannedById", "failedById",
                    "salesOrderItemId", "jobItemId");
                // The parent transfer is sent here as transferSyncId. TransferApproval and
                // TransferWaypoint send the same kind of parent as locationTransferLogSyncId, so
                // the receiver must expect a different name per entity type.
                AddSyncIdRef(dict, "transferSyncId", transferItem.Transfer);
                AddSyncIdRef(dict, "itemSyncId", transferItem.Item);
                AddSyncIdRef(dict, "destinationLocationSyncId", transferItem.DestinationLocation);
                AddSyncIdRef(dict, "destinationWaypointSyncId", transferItem.DestinationWaypoint);
                AddSyncIdRef(dict, "scannedBySyncId", transferItem.ScannedBy);
                AddSyncIdRef(dict, "failedBySyncId", transferItem.FailedBy);
                AddSyncIdRef(dict, "salesOrderItemSyncId", transferItem.SalesOrderItem);
                AddSyncIdRef(dict, "jobItemSyncId", transferItem.JobItem);

                // GroupedItemIds is a JSON array of item Guids. Convert to parallel
                // GroupedItemSyncIds so the remote can resolve them.
                dict.Remove("groupedItemIds");
                // The removal on the previous step happens before this conversion. When it returns
                // null, the payload has no grouped-item list at all.
                var groupedSyncIds = ConvertItemIdArrayToSyncIdArray(transferItem.GroupedItemIds);
                if (groupedSyncIds != null)
                {
                    dict["groupedItemSyncIds"] = groupedSyncIds;
                }
                break;

            case SalesOrder salesOrder:
                RemoveLocalFKs(dict,
                    "customerId", "deliveryAddressId", "createdById", "updatedById");
                AddSyncIdRef(dict, "customerSyncId", salesOrder.Customer);
                AddSyncIdRef(dict, "deliveryAddressSyncId", salesOrder.DeliveryAddress);
                AddSyncIdRef(dict, "createdBySyncId", salesOrder.CreatedBy);
                AddSyncIdRef(dict, "updatedBySyncId", salesOrder.UpdatedBy);
                break;

            case PurchaseOrder purchaseOrder:
                // Vendor and receiving location are handled first, then the four user references.
                RemoveLocalFKs(dict, "vendorId", "receivingLocationId");
                AddSyncIdRef(dict, "vendorSyncId", purchaseOrder.Vendor);
                AddSyncIdRef(dict, "receivingLocationSyncId", purchaseOrder.ReceivingLocation);
                // This second removal only extends the first one. All eight keys are gone before
                // the method returns, so splitting the call has no effect on the payload.
                RemoveLocalFKs(dict, "createdById", "updatedById", "deletedById", "receivedById");
                AddSyncIdRef(dict, "createdBySyncId", purchaseOrder.CreatedBy);
                AddSyncIdRef(dict, "updatedBySyncId", purchaseOrder.UpdatedBy);
                AddSyncIdRef(dict, "deletedBySyncId", purchaseOrder.DeletedBy);
                AddSyncIdRef(dict, "receivedBySyncId", purchaseOrder.ReceivedBy);
                break;

            case Bundle bundle:
                // activeTransferId is removed with the other keys, but its replacement comes from
                // a lookup rather than a navigation.
                RemoveLocalFKs(dict, "bundleTemplateId", "locationId", "activeTransferId");
                AddSyncIdRef(dict, "bundleTemplateSyncId", bundle.BundleTemplate);
                AddSyncIdRef(dict, "locationSyncId", bundle.Location);
                var bundleTransferSyncId = LookupTransferSyncId(bundle.ActiveTransferId);
                // When the lookup finds nothing, the activeTransferSyncId key is left out
                // entirely, unlike the Item case, which writes null.
                if (bundleTransferSyncId.HasValue)
                {
                    dict["activeTransferSyncId"] = bundleTransferSyncId.Value;
                }
                break;

            case TransferTemplate transferTemplate:
                RemoveLocalFKs(dict,
                    "sourceLocationId", "destinationLocationId",
                    "bundleTemplateId", "kitId");
                AddSyncIdRef(dict, "sourceLocationSyncId", transferTemplate.SourceLocation);
                AddSyncIdRef(dict, "destinationLocationSyncId", transferTemplate.DestinationLocation);
                AddSyncIdRef(dict, "bundleTemplateSyncId", transferTemplate.BundleTemplate);
                AddSyncIdRef(dict, "kitSyncId", transferTemplate.Kit);
                break;

            case TemplateBuilder templateBuilder:
                RemoveLocalFKs(dict, "categoryId");
                // A builder's category link becomes categorySyncId; CategoryProperty below uses
                // the same key for its category.
                AddSyncIdRef(dict, "categorySyncId", templateBuilder.Category);
                break;

            case TaskTemplate taskTemplate:
                // The default labor rate is sent under defaultLaborRateSyncId rather than
                // laborRateSyncId.
                RemoveLocalFKs(dict, "defaultLaborRateId");
                AddSyncIdRef(dict, "defaultLaborRateSyncId", taskTemplate.DefaultLaborRate);
                break;

            case CategoryProperty categoryProperty:
                RemoveLocalFKs(dict, "categoryId");
                AddSyncIdRef(dict, "categorySyncId", categoryProperty.Category);
                break;

            case TemplateBuilderGlobalCategory templateBuilderGlobalCategory:
                // A join row between a builder and a category, so both sides are converted.
                RemoveLocalFKs(dict, "templateBuilderId", "categoryId");
                AddSyncIdRef(dict, "templateBuilderSyncId", templateBuilderGlobalCategory.TemplateBuilder);
                AddSyncIdRef(dict, "categorySyncId", templateBuilderGlobalCategory.Category);
                break;

            case BundleTemplateItem bundleTemplateItem:
                RemoveLocalFKs(dict,
                    "bundleTemplateId", "itemTemplateId", "parentTemplateItemId", "categoryId");
                AddSyncIdRef(dict, "bundleTemplateSyncId", bundleTemplateItem.BundleTemplate);
                AddSyncIdRef(dict, "itemTemplateSyncId", bundleTemplateItem.ItemTemplate);
                AddSyncIdRef(dict, "parentTemplateItemSyncId", bundleTemplateItem.ParentTemplateItem);
                AddSyncIdRef(dict, "categorySyncId", bundleTemplateItem.Category);
                break;

            case KitItem kitItem:
                // The removed key is kitDefinitionId but the added one is kitSyncId, built from
                // the Kit navigation. Here the new name is not simply the old one with Id swapped.
                RemoveLocalFKs(dict,
                    "kitDefinitionId", "itemTemplateId", "parentKitItemId", "categoryId");
                AddSyncIdRef(dict, "kitSyncId", kitItem.Kit);
                AddSyncIdRef(dict, "itemTemplateSyncId", kitItem.ItemTemplate);
                AddSyncIdRef(dict, "parentKitItemSyncId", kitItem.ParentKitItem);
                AddSyncIdRef(dict, "categorySyncId", kitItem.Category);
                break;

            case VendorBundleTemplate vendorBundleTemplate:
                // Vendor and bundle template are both converted for this join row.
                RemoveLocalFKs(dict, "vendorId", "bundleTemplateId");
                AddSyncIdRef(dict, "vendorSyncId", vendorBundleTemplate.Vendor);
                AddSyncIdRef(dict, "bundleTemplateSyncId", vendorBundleTemplate.BundleTemplate);
                break;

            case ItemStockThreshold itemStockThreshold:
                // Thresholds and alerts below share the same pair of keys, item template and
                // location.
                RemoveLocalFKs(dict, "itemTemplateId", "locationId");
                AddSyncIdRef(dict, "itemTemplateSyncId", itemStockThreshold.ItemTemplate);
                AddSyncIdRef(dict, "locationSyncId", itemStockThreshold.Location);
                break;

            case StockAlert stockAlert:
                RemoveLocalFKs(dict, "itemTemplateId", "locationId");
                AddSyncIdRef(dict, "itemTemplateSyncId", stockAlert.ItemTemplate);
                AddSyncIdRef(dict, "locationSyncId", stockAlert.Location);
                break;

            case ItemTemplateSimilarity itemTemplateSimilarity:
                // Both ends reference ItemTemplate rows, the template and its similar template,
                // each under its own key.
                RemoveLocalFKs(dict, "itemTemplateId", "similarItemTemplateId");
                AddSyncIdRef(dict, "itemTemplateSyncId", itemTemplateSimilarity.ItemTemplate);
                AddSyncIdRef(dict, "similarItemTemplateSyncId", itemTemplateSimilarity.SimilarItemTemplate);
                break;

            case ItemCategoryAssignment itemCategoryAssignment:
                // A category assignment for an Item, paired with the template-level assignment in
                // the next case.
                RemoveLocalFKs(dict, "itemId", "categoryId");
                AddSyncIdRef(dict, "itemSyncId", itemCategoryAssignment.Item);
                AddSyncIdRef(dict, "categorySyncId", itemCategoryAssignment.Category);
                break;

            case ItemTemplateCategoryAssignment itemTemplateCategoryAssignment:
                RemoveLocalFKs(dict, "itemTemplateId", "categoryId");
                AddSyncIdRef(dict, "itemTemplateSyncId", itemTemplateCategoryAssignment.ItemTemplate);
                AddSyncIdRef(dict, "categorySyncId", itemTemplateCategoryAssignment.Category);
                break;

            case JobEstimateOption jobEstimateOption:
                RemoveLocalFKs(dict, "jobId");
                AddSyncIdRef(dict, "jobSyncId", jobEstimateOption.Job);
                break;

            case JobEstimatePreInspection jobEstimatePreInspection:
                // The pre-inspection links to its job, its template and the inspecting user.
                RemoveLocalFKs(dict, "jobId", "templateId", "inspectedById");
                AddSyncIdRef(dict, "jobSyncId", jobEstimatePreInspection.Job);
                AddSyncIdRef(dict, "templateSyncId", jobEstimatePreInspection.Template);
                AddSyncIdRef(dict, "inspectedBySyncId", jobEstimatePreInspection.InspectedBy);
                break;

            case TransferApproval transferApproval:
                RemoveLocalFKs(dict, "locationTransferLogId");
                // Approvals and waypoints send their parent transfer as locationTransferLogSyncId.
                AddSyncIdRef(dict, "locationTransferLogSyncId", transferApproval.Transfer);
                break;

            case TransferWaypoint transferWaypoint:
                RemoveLocalFKs(dict, "locationTransferLogId", "locationId");
                AddSyncIdRef(dict, "locationTransferLogSyncId", transferWaypoint.Transfer);
                AddSyncIdRef(dict, "locationSyncId", transferWaypoint.Location);
                break;

            case TransferTemplateWaypoint transferTemplateWaypoint:
                RemoveLocalFKs(dict, "transferTemplateId", "locationId");
                AddSyncIdRef(dict, "transferTemplateSyncId", transferTemplateWaypoint.TransferTemplate);
                AddSyncIdRef(dict, "locationSyncId", transferTemplateWaypoint.Location);
                break;

            case InvoiceNote invoiceNote:
                RemoveLocalFKs(dict, "invoiceId");
                AddSyncIdRef(dict, "invoiceSyncId", invoiceNote.Invoice);
                break;

            case SalesOrderItem salesOrderItem:
                // The line links to its order, a template and optionally a specific Item.
                RemoveLocalFKs(dict, "salesOrderId", "itemTemplateId", "itemId");
                AddSyncIdRef(dict, "salesOrderSyncId", salesOrderItem.SalesOrder);
                AddSyncIdRef(dict, "itemTemplateSyncId", salesOrderItem.ItemTemplate);
                AddSyncIdRef(dict, "itemSyncId", salesOrderItem.Item);

                // Both preferred-id arrays contain local Guids of Items or Locations.
                // Omit them from the push.
                dict.Remove("preferredSourceLocationIds");
                dict.Remove("preferredItemIds");
                break;

            case SalesOrderTransfer salesOrderTransfer:
                // transferId is replaced by transferSyncId for the order-to-transfer link.
                RemoveLocalFKs(dict, "salesOrderId", "transferId");
                AddSyncIdRef(dict, "salesOrderSyncId", salesOrderTransfer.SalesOrder);
                AddSyncIdRef(dict, "transferSyncId", salesOrderTransfer.Transfer);
                break;

            case SalesOrderShipment salesOrderShipment:
                // Shipments also carry the creating user, converted like the other references.
                RemoveLocalFKs(dict, "salesOrderId", "transferId", "createdById");
                AddSyncIdRef(dict, "salesOrderSyncId", salesOrderShipment.SalesOrder);
                AddSyncIdRef(dict, "transferSyncId", salesOrderShipment.Transfer);
                AddSyncIdRef(dict, "createdBySyncId", salesOrderShipment.CreatedBy);
                break;

            case SalesOrderSourceLocation salesOrderSourceLocation:
                // Each source location row links one order to one Location.
                RemoveLocalFKs(dict, "salesOrderId", "locationId");
                AddSyncIdRef(dict, "salesOrderSyncId", salesOrderSourceLocation.SalesOrder);
                AddSyncIdRef(dict, "locationSyncId", salesOrderSourceLocation.Location);
                break;

            case PurchaseOrderItem purchaseOrderItem:
                // Four local keys are removed, each paired with a navigation below.
                RemoveLocalFKs(dict,
                    "purchaseOrderId", "itemTemplateId", "shipmentId", "bundleTemplateId");
                AddSyncIdRef(dict, "purchaseOrderSyncId", purchaseOrderItem.PurchaseOrder);
                AddSyncIdRef(dict, "itemTemplateSyncId", purchaseOrderItem.ItemTemplate);
                AddSyncIdRef(dict, "shipmentSyncId", purchaseOrderItem.Shipment);
                AddSyncIdRef(dict, "bundleTemplateSyncId", purchaseOrderItem.BundleTemplate);
                break;

            case PurchaseOrderShipment purchaseOrderShipment:
                // Only creation and deletion users are carried for a shipment.
                RemoveLocalFKs(dict, "purchaseOrderId", "createdById", "deletedById");
                AddSyncIdRef(dict, "purchaseOrderSyncId", purchaseOrderShipment.PurchaseOrder);
                AddSyncIdRef(dict, "createdBySyncId", purchaseOrderShipment.CreatedBy);
                AddSyncIdRef(dict, "deletedBySyncId", purchaseOrderShipment.DeletedBy);
                break;

            case ReceivingSession receivingSession:
                // A receiving session links to its purchase order and the receiving user.
                RemoveLocalFKs(dict, "purchaseOrderId", "receivedById");
                AddSyncIdRef(dict, "purchaseOrderSyncId", receivingSession.PurchaseOrder);
                AddSyncIdRef(dict, "receivedBySyncId", receivingSession.ReceivedBy);
                break;

            case EstimatePreInspectionTemplateSection estimatePreInspectionTemplateSection:
                // Template sections point at their template, and items in the next case point at
                // their section.
                RemoveLocalFKs(dict, "templateId");
                AddSyncIdRef(dict, "templateSyncId", estimatePreInspectionTemplateSection.Template);
                break;

            case EstimatePreInspectionTemplateItem estimatePreInspectionTemplateItem:
                RemoveLocalFKs(dict, "sectionId");
                AddSyncIdRef(dict, "sectionSyncId", estimatePreInspectionTemplateItem.Section);
                break;

            case TaskTemplateItem taskTemplateItem:
                // Both task template join rows convert the task template plus the joined entity.
                RemoveLocalFKs(dict, "taskTemplateId", "itemTemplateId");
                AddSyncIdRef(dict, "taskTemplateSyncId", taskTemplateItem.TaskTemplate);
                AddSyncIdRef(dict, "itemTemplateSyncId", taskTemplateItem.ItemTemplate);
                break;

            case TaskTemplateLaborRate taskTemplateLaborRate:
                RemoveLocalFKs(dict, "taskTemplateId", "laborRateId");
                AddSyncIdRef(dict, "taskTemplateSyncId", taskTemplateLaborRate.TaskTemplate);
                AddSyncIdRef(dict, "laborRateSyncId", taskTemplateLaborRate.LaborRate);
                break;

            case Payment payment:
                // Six local keys are removed, and each one is paired with a navigation.
                RemoveLocalFKs(dict,
                    "customerId", "invoiceId", "jobId", "salesOrderId",
                    "refundedPaymentId", "processedById");
                AddSyncIdRef(dict, "customerSyncId", payment.Customer);
                AddSyncIdRef(dict, "invoiceSyncId", payment.Invoice);
                AddSyncIdRef(dict, "jobSyncId", payment.Job);
                AddSyncIdRef(dict, "salesOrderSyncId", payment.SalesOrder);
                // RefundedPayment is another Payment, so a refund points at its original through a
                // SyncId.
                AddSyncIdRef(dict, "refundedPaymentSyncId", payment.RefundedPayment);
                AddSyncIdRef(dict, "processedBySyncId", payment.ProcessedBy);
                break;

            case Notification notification:
                RemoveLocalFKs(dict,
                    "userId", "relatedJobId", "relatedTransferId",
                    "relatedInvoiceId", "relatedPurchaseOrderId");
                // Only the user has a navigation here; the four related ids are resolved next.
                AddSyncIdRef(dict, "userSyncId", notification.User);

                // Resolve each Related* id to its SyncId so the remote can look up
                // its own row for each related entity.
                var notificationJobSyncId = LookupJobSyncId(notification.RelatedJobId);
                var notificationTransferSyncId = LookupTransferSyncId(notification.RelatedTransferId);
                var notificationInvoiceSyncId = LookupInvoiceSyncId(notification.RelatedInvoiceId);
                var notificationPurchaseOrderSyncId = LookupPurchaseOrderSyncId(notification.RelatedPurchaseOrderId);
                // Each key is added only on a hit. A related entity whose SyncId cannot be found
                // is simply absent from the payload rather than sent as null.
                if (notificationJobSyncId.HasValue)
                {
                    dict["relatedJobSyncId"] = notificationJobSyncId.Value;
                }
                if (notificationTransferSyncId.HasValue)
                {
                    dict["relatedTransferSyncId"] = notificationTransferSyncId.Value;
                }
                if (notificationInvoiceSyncId.HasValue)
                {
                    dict["relatedInvoiceSyncId"] = notificationInvoiceSyncId.Value;
                }
                if (notificationPurchaseOrderSyncId.HasValue)
                {
                    dict["relatedPurchaseOrderSyncId"] = notificationPurchaseOrderSyncId.Value;
                }
                break;

            case ActionHistoryEntry actionHistoryEntry:
                // userId is removed, but its replacement comes from the entry's own UserSyncId or
                // a lookup, not from a navigation.
                RemoveLocalFKs(dict, "userId", "itemId", "undoneByActionId");
                AddSyncIdRef(dict, "itemSyncId", actionHistoryEntry.Item);

                // Prefer the entry's own UserSyncId; fall back to resolving it from UserId.
                {
                    // The ?? operator falls back only when UserSyncId is null. If it holds
                    // Guid.Empty, no lookup happens, and the check below then drops it. For
                    // example, UserSyncId = Guid.Empty with a valid UserId sends no userSyncId at
                    // all, whereas OutboundTextMessage also looks up on Guid.Empty.
                    var userSyncId = actionHistoryEntry.UserSyncId
                        ?? LookupUserSyncIdByUserId(actionHistoryEntry.UserId);
                    // Neither a null nor an empty result writes the key, so userSyncId is either a
                    // real Guid or missing.
                    if (userSyncId.HasValue && userSyncId.Value != Guid.Empty)
                    {
                        dict["userSyncId"] = userSyncId.Value;
                    }
                }
                break;

            case PropertyCalculation propertyCalculation:
                RemoveLocalFKs(dict, "itemPropertyId", "itemTemplatePropertyId");
                // A calculation can target an item property or a template property, and both
                // references are converted.
                AddSyncIdRef(dict, "itemPropertySyncId", propertyCalculation.Property);
                AddSyncIdRef(dict, "itemTemplatePropertySyncId", propertyCalculation.TemplateProperty);
                break;

            case JobEstimateOptionMaterial jobEstimateOptionMaterial:
                RemoveLocalFKs(dict, "estimateOptionId", "itemTemplateId");
                // Estimate option materials, labor and charges all link to their option through
                // estimateOptionSyncId.
                AddSyncIdRef(dict, "estimateOptionSyncId", jobEstimateOptionMaterial.EstimateOption);
                AddSyncIdRef(dict, "itemTemplateSyncId", jobEstimateOptionMaterial.ItemTemplate);
                break;

            case JobEstimateOptionLabor jobEstimateOptionLabor:
                RemoveLocalFKs(dict, "estimateOptionId", "laborRateId");
                AddSyncIdRef(dict, "estimateOptionSyncId", jobEstimateOptionLabor.EstimateOption);
                AddSyncIdRef(dict, "laborRateSyncId", jobEstimateOptionLabor.LaborRate);
                break;

            case JobEstimateOptionCharge jobEstimateOptionCharge:
                RemoveLocalFKs(dict, "estimateOptionId");
                AddSyncIdRef(dict, "estimateOptionSyncId", jobEstimateOptionCharge.EstimateOption);
                break;

            case JobEstimatePreInspectionItem jobEstimatePreInspectionItem:
                // Four local keys are removed, and each is replaced from its own navigation.
                RemoveLocalFKs(dict, "jobInspectionId", "templateSectionId", "templateItemId", "completedById");
                AddSyncIdRef(dict, "jobInspectionSyncId", jobEstimatePreInspectionItem.JobInspection);
                AddSyncIdRef(dict, "templateSectionSyncId", jobEstimatePreInspectionItem.TemplateSection);
                AddSyncIdRef(dict, "templateItemSyncId", jobEstimatePreInspectionItem.TemplateItem);
                AddSyncIdRef(dict, "completedBySyncId", jobEstimatePreInspectionItem.CompletedBy);
                break;

            case JobEstimatePreInspectionSnapshot jobEstimatePreInspectionSnapshot:
                RemoveLocalFKs(dict, "jobInspectionId");
                // A snapshot carries only its inspection link.
                AddSyncIdRef(dict, "jobInspectionSyncId", jobEstimatePreInspectionSnapshot.JobInspection);
                break;

            case TemplateBuilderPropertyOptionCategory templateBuilderPropertyOptionCategory:
                RemoveLocalFKs(dict, "templateBuilderPropertyOptionId", "categoryId");
                // A join row between a builder property option and a category.
                AddSyncIdRef(dict, "templateBuilderPropertyOptionSyncId", templateBuilderPropertyOptionCategory.TemplateBuilderPropertyOption);
                AddSyncIdRef(dict, "categorySyncId", templateBuilderPropertyOptionCategory.Category);
                break;

            case ReceivedItem receivedItem:
                // Four references are converted, including the bundle created on receipt and the
                // destination location.
                RemoveLocalFKs(dict, "receivingSessionId", "purchaseOrderItemId", "createdBundleId", "destinationLocationId");
                AddSyncIdRef(dict, "receivingSessionSyncId", receivedItem.ReceivingSession);
                AddSyncIdRef(dict, "purchaseOrderItemSyncId", receivedItem.PurchaseOrderItem);
                AddSyncIdRef(dict, "createdBundleSyncId", receivedItem.CreatedBundle);
                AddSyncIdRef(dict, "destinationLocationSyncId", receivedItem.DestinationLocation);
                break;

            case NotificationDismissal notificationDismissal:
                RemoveLocalFKs(dict, "notificationId", "userId");
                // A dismissal links a Notification to a User, and both become SyncIds.
                AddSyncIdRef(dict, "notificationSyncId", notificationDismissal.Notification);
                AddSyncIdRef(dict, "userSyncId", notificationDismissal.User);
                break;

            case ItemChangeLog itemChangeLog:
                // Six local keys are removed. Item and user come from navigations, and the four
                // location and parent references come from the block below.
                RemoveLocalFKs(dict, "itemId", "userId", "oldLocationId", "newLocationId", "oldParentId", "newParentId");
                AddSyncIdRef(dict, "itemSyncId", itemChangeLog.Item);
                AddSyncIdRef(dict, "userSyncId", itemChangeLog.User);
                {
                    // Each reference first uses the SyncId stored on the log entry and looks one
                    // up from the stored local id only when that is null. The location pair
                    // resolves through LookupLocationSyncId.
                    var oldLocSync = itemChangeLog.OldLocationSyncId ?? LookupLocationSyncId(itemChangeLog.OldLocationId);
                    var newLocSync = itemChangeLog.NewLocationSyncId ?? LookupLocationSyncId(itemChangeLog.NewLocationId);
                    // The parent pair resolves through LookupItemSyncId rather than the location
                    // lookup.
                    var oldParentSync = itemChangeLog.OldParentSyncId ?? LookupItemSyncId(itemChangeLog.OldParentId);
                    var newParentSync = itemChangeLog.NewParentSyncId ?? LookupItemSyncId(itemChangeLog.NewParentId);
                    // There is no Guid.Empty check here, unlike ActionHistoryEntry. A stored empty
                    // SyncId has a value and is written, while a null result leaves the key out.
                    if (oldLocSync.HasValue) dict["oldLocationSyncId"] = oldLocSync.Value;
                    if (newLocSync.HasValue) dict["newLocationSyncId"] = newLocSync.Value;
                    if (oldParentSync.HasValue) dict["oldParentSyncId"] = oldParentSync.Value;
                    if (newParentSync.HasValue) dict["newParentSyncId"] = newParentSync.Value;
                }
                break;

            case CalculationPropertyReference calculationPropertyReference:
                // This entity kept its id key at the top of the method, so the payload carries
                // that local Id plus these three SyncId references.
                RemoveLocalFKs(dict, "propertyCalculationId", "referencedPropertyId", "referencedTemplatePropertyId");
                AddSyncIdRef(dict, "propertyCalculationSyncId", calculationPropertyReference.PropertyCalculation);
                AddSyncIdRef(dict, "referencedPropertySyncId", calculationPropertyReference.ReferencedProperty);
                AddSyncIdRef(dict, "referencedTemplatePropertySyncId", calculationPropertyReference.ReferencedTemplateProperty);
                break;

            case CalculationDependency calculationDependency:
                // Like CalculationPropertyReference, this type keeps its id key. Its three
                // references are converted here.
                RemoveLocalFKs(dict, "propertyReferenceId", "dependentItemId", "referencedItemId");
                AddSyncIdRef(dict, "propertyReferenceSyncId", calculationDependency.PropertyReference);
                AddSyncIdRef(dict, "dependentItemSyncId", calculationDependency.DependentItem);
                AddSyncIdRef(dict, "referencedItemSyncId", calculationDependency.ReferencedItem);
                break;

            case ImportJob importJob:
                // An import job links to its template and its vendor, and both are converted.
                RemoveLocalFKs(dict, "importTemplateId", "vendorId");
                AddSyncIdRef(dict, "importTemplateSyncId", importJob.ImportTemplate);
                AddSyncIdRef(dict, "vendorSyncId", importJob.Vendor);
                break;

            case CustomRole customRole:
                RemoveLocalFKs(dict, "createdById");
                // Only the creating user is converted for a custom role.
                AddSyncIdRef(dict, "createdBySyncId", customRole.CreatedBy);
                break;

            case ImportTemplate importTemplate:
                RemoveLocalFKs(dict, "vendorId");
                // An import template carries just its vendor link.
                AddSyncIdRef(dict, "vendorSyncId", importTemplate.Vendor);
                break;
        }

        // The caller receives the dictionary SerializeEntity built, with the id removal and any
        // case-specific edits applied.
        return dict;
    }
}
