/*
 * Builds one organization's sync package, a dictionary that maps an entity type name to that
 * type's serialized rows. It is filled by one AddEntities call per type, and then every list is
 * capped so the total row count stays within a limit. Each call gets a query scoped to the
 * organization, either by the entity's own OrganizationId or through a chain of parent
 * navigations. Each call also gets a serializer lambda and the same BatchTracker. After every type
 * is gathered, the lists are walked in dictionary order and trimmed against maxEntities, so the
 * order of the calls decides which types keep rows when the cap is hit. The total after trimming
 * is logged and the dictionary is returned.
 */
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public partial class SyncService : ISyncService
{
    /// <summary>
    /// Returns the type name mapped to serialized rows for organizationId. A maxEntities of zero or
    /// less leaves every list whole. A positive value caps the summed count across all lists and
    /// cuts from the last-added types first. Lists that the cap empties stay in the dictionary as
    /// empty lists.
    /// </summary>
    public async Task<Dictionary<string, List<SyncEntityData>>> CreateSyncPackageAsync(
        int organizationId, int maxEntities, CancellationToken cancellationToken)
    {
        // Filled in place by every AddEntities call and returned after trimming. The per-type
        // lists stored here are the same objects that RemoveRange shortens below, so this method
        // works on no copy.
        var package = new Dictionary<string, List<SyncEntityData>>();

        // A single tracker built over _tracker is passed to every AddEntities call, so any state
        // it holds is shared across all types of this package rather than reset per type.
        var batch = new BatchTracker(_tracker);

        {
        // From here to ScheduleGroup, each type filters on its own OrganizationId. The key string
        // is the type's name in the package. The lambda is handed over unevaluated, so AddEntities
        // decides which rows it runs on.
        await AddEntities(package, "LocationType", _db.LocationTypes.Where(e => e.OrganizationId == organizationId), e => SerializeEntity(e), organizationId, batch);
        // The serializer is chosen per type, SerializeEntity or SerializeEntityWithSyncRefs, so
        // changing one lambda changes the serializer for just that type's rows.
        await AddEntities(package, "ItemCategory", _db.Categories.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "Customer", _db.Customers.Where(e => e.OrganizationId == organizationId), e => SerializeEntity(e), organizationId, batch);
        await AddEntities(package, "Vendor", _db.Vendors.Where(e => e.OrganizationId == organizationId), e => SerializeEntity(e), organizationId, batch);
        await AddEntities(package, "LaborRate", _db.LaborRates.Where(e => e.OrganizationId == organizationId), e => SerializeEntity(e), organizationId, batch);
        await AddEntities(package, "PriceTierGroup", _db.PriceTierGroups.Where(e => e.OrganizationId == organizationId), e => SerializeEntity(e), organizationId, batch);
        // CustomRole uses the sync-refs serializer while most of its neighbours in this first
        // group use SerializeEntity.
        await AddEntities(package, "CustomRole", _db.CustomRoles.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // OrganizationSettings is the only type post-processed here: the data is serialized,
        // passed to RemoveSensitiveFields, then returned. The return value of
        // RemoveSensitiveFields is not used, so the stripping has to act on the same data object
        // that goes into the package.
        await AddEntities(package, "OrganizationSettings", _db.OrganizationSettings.Where(e => e.OrganizationId == organizationId), e =>
        {
            var data = SerializeEntity(e);
            RemoveSensitiveFields(data);
            return data;
        }, organizationId, batch);
        await AddEntities(package, "OrganizationJobType", _db.OrganizationJobTypes.Where(e => e.OrganizationId == organizationId), e => SerializeEntity(e), organizationId, batch);
        await AddEntities(package, "GlobalVariable", _db.GlobalVariables.Where(e => e.OrganizationId == organizationId), e => SerializeEntity(e), organizationId, batch);
        await AddEntities(package, "JobStatusDefinition", _db.JobStatusDefinitions.Where(e => e.OrganizationId == organizationId), e => SerializeEntity(e), organizationId, batch);
        await AddEntities(package, "ScheduleGroup", _db.ScheduleGroups.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // ScheduleGroupMember is scoped through its ScheduleGroup parent, which is added on the
        // line before. The ! only silences the compiler's null warning. EF Core turns the
        // navigation into a join, and a row without a matching parent compares as NULL and does
        // not match.
        await AddEntities(package, "ScheduleGroupMember", _db.ScheduleGroupMembers.Where(e => e.ScheduleGroup!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "OrganizationModule", _db.OrganizationModules.Where(e => e.OrganizationId == organizationId), e => SerializeEntity(e), organizationId, batch);
        // OutboundTextMessage filters on its own OrganizationId even though it sits among the
        // sync-refs types.
        await AddEntities(package, "OutboundTextMessage", _db.OutboundTextMessages.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "HeaderSynonym", _db.HeaderSynonyms.Where(e => e.OrganizationId == organizationId), e => SerializeEntity(e), organizationId, batch);
        await AddEntities(package, "PresetProperty", _db.PresetProperties.Where(e => e.OrganizationId == organizationId), e => SerializeEntity(e), organizationId, batch);
        await AddEntities(package, "ReferenceTable", _db.ReferenceTables.Where(e => e.OrganizationId == organizationId), e => SerializeEntity(e), organizationId, batch);
        // TemplateBuilder is added here, ahead of TemplateBuilderProperty and the tables filtered
        // through it further down.
        await AddEntities(package, "TemplateBuilder", _db.TemplateBuilders.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "EstimatePreInspectionTemplate", _db.EstimatePreInspectionTemplates.Where(e => e.OrganizationId == organizationId), e => SerializeEntity(e), organizationId, batch);
        await AddEntities(package, "Location", _db.Locations.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // CustomerAddress is listed after Customer, so under the cap the customer rows are kept
        // before any address rows that point at them.
        await AddEntities(package, "CustomerAddress", _db.CustomerAddresses.Where(e => e.Customer!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "ItemTemplate", _db.ItemTemplates.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "BundleTemplate", _db.BundleTemplates.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "Kit", _db.Kits.Where(e => e.OrganizationId == organizationId), e => SerializeEntity(e), organizationId, batch);
        await AddEntities(package, "TransferTemplate", _db.TransferTemplates.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "TaskTemplate", _db.TaskTemplates.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "ImportTemplate", _db.ImportTemplates.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // TemplateBuilderProperty is filtered through TemplateBuilder, which is added earlier.
        await AddEntities(package, "TemplateBuilderProperty", _db.TemplateBuilderProperties.Where(e => e.TemplateBuilder!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // CategoryProperty is filtered through ItemCategory, one of the first types added.
        await AddEntities(package, "CategoryProperty", _db.CategoryProperties.Where(e => e.ItemCategory!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // Sections are filtered through Template. The template type is added above, and the
        // section items further down are filtered through these sections.
        await AddEntities(package, "EstimatePreInspectionTemplateSection", _db.EstimatePreInspectionTemplateSections.Where(e => e.Template!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // Item comes after ItemTemplate and ItemCategory. Its own child tables (properties,
        // barcodes, change logs, thresholds and category assignments) are added further down, so a
        // cap that trims Item also empties all of them.
        await AddEntities(package, "Item", _db.Items.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // Options reach the organization through two hops, property then template builder; each
        // hop adds another join to the generated query.
        await AddEntities(package, "TemplateBuilderPropertyOption", _db.TemplateBuilderPropertyOptions.Where(e => e.TemplateBuilderProperty!.TemplateBuilder!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "ItemTemplateProperty", _db.ItemTemplateProperties.Where(e => e.ItemTemplate!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "ItemTemplatePriceTier", _db.ItemTemplatePriceTiers.Where(e => e.ItemTemplate!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "PriceTierGroupMember", _db.PriceTierGroupMembers.Where(e => e.PriceTierGroup!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "PriceTierGroupCalculation", _db.PriceTierGroupCalculations.Where(e => e.PriceTierGroup!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "ItemTemplateModifierGroup", _db.ItemTemplateModifierGroups.Where(e => e.ItemTemplate!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // Modifier options are filtered through their group and then its ItemTemplate, and the
        // groups are added on the line before.
        await AddEntities(package, "ItemTemplateModifierOption", _db.ItemTemplateModifierOptions.Where(e => e.ItemTemplateModifierGroup!.ItemTemplate!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "ItemTemplateBarcode", _db.ItemTemplateBarcodes.Where(e => e.ItemTemplate!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // BundleTemplateItem and the KitItem line after it follow BundleTemplate and Kit, which
        // were added earlier.
        await AddEntities(package, "BundleTemplateItem", _db.BundleTemplateItems.Where(e => e.BundleTemplate!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "KitItem", _db.KitItems.Where(e => e.Kit!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "TransferTemplateWaypoint", _db.TransferTemplateWaypoints.Where(e => e.TransferTemplate!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "TaskTemplateItem", _db.TaskTemplateItems.Where(e => e.TaskTemplate!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "TaskTemplateLaborRate", _db.TaskTemplateLaborRates.Where(e => e.TaskTemplate!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // Section items reach the organization through Section and then Template.
        await AddEntities(package, "EstimatePreInspectionTemplateItem", _db.EstimatePreInspectionTemplateItems.Where(e => e.Section!.Template!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "ItemProperty", _db.ItemProperties.Where(e => e.Item!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "ItemBarcode", _db.ItemBarcodes.Where(e => e.Item!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "ItemChangeLog", _db.ItemChangeLogs.Where(e => e.Item!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "ItemStockThreshold", _db.ItemStockThresholds.Where(e => e.Item!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // A similarity row is included when the template on its ItemTemplate1 side belongs to the
        // organization. That side is the only one this query checks.
        await AddEntities(package, "ItemTemplateSimilarity", _db.ItemTemplateSimilarities.Where(e => e.ItemTemplate1!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "ItemCategoryAssignment", _db.ItemCategoryAssignments.Where(e => e.Item!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "ItemTemplateCategoryAssignment", _db.ItemTemplateCategoryAssignments.Where(e => e.ItemTemplate!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "Bundle", _db.Bundles.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // Job, SalesOrder, PurchaseOrder and Invoice are each added before the tables filtered
        // through them further down, which keeps parents ahead of children under the cap.
        await AddEntities(package, "Job", _db.Jobs.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "JobAssignment", _db.JobAssignments.Where(e => e.Job!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "SalesOrder", _db.SalesOrders.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "PurchaseOrder", _db.PurchaseOrders.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "PropertyCalculation", _db.PropertyCalculations.Where(e => e.ItemCategory!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // Three hops, option then property then template builder, and all three parent types are
        // added earlier.
        await AddEntities(package, "TemplateBuilderPropertyOptionCategory", _db.TemplateBuilderPropertyOptionCategories.Where(e => e.TemplateBuilderPropertyOption!.TemplateBuilderProperty!.TemplateBuilder!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "TemplateBuilderGlobalCategory", _db.TemplateBuilderGlobalCategories.Where(e => e.TemplateBuilder!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "Notification", _db.Notifications.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "StockAlert", _db.StockAlerts.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "LocationTransferLog", _db.LocationTransferLogs.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "Invoice", _db.Invoices.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "JobItem", _db.JobItems.Where(e => e.Job!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // Modifier selections are filtered through JobItem and then Job, and JobItem is added on
        // the line before.
        await AddEntities(package, "JobItemModifierSelection", _db.JobItemModifierSelections.Where(e => e.JobItem!.Job!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "LaborItem", _db.LaborItems.Where(e => e.Job!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "CustomCharge", _db.CustomCharges.Where(e => e.Job!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "JobUpdate", _db.JobUpdates.Where(e => e.Job!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "SalesOrderUpdate", _db.SalesOrderUpdates.Where(e => e.SalesOrder!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "JobEstimateOption", _db.JobEstimateOptions.Where(e => e.Job!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // Pre-inspections reach the organization through Estimate and then Job.
        await AddEntities(package, "JobEstimatePreInspection", _db.JobEstimatePreInspections.Where(e => e.Estimate!.Job!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "SalesOrderItem", _db.SalesOrderItems.Where(e => e.SalesOrder!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "SalesOrderSourceLocation", _db.SalesOrderSourceLocations.Where(e => e.SalesOrder!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "PurchaseOrderItem", _db.PurchaseOrderItems.Where(e => e.PurchaseOrder!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "PurchaseOrderShipment", _db.PurchaseOrderShipments.Where(e => e.PurchaseOrder!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // References are filtered through Calculation and then ItemCategory; PropertyCalculation
        // is added earlier.
        await AddEntities(package, "CalculationPropertyReference", _db.CalculationPropertyReferences.Where(e => e.Calculation!.ItemCategory!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // These four types filter on their own OrganizationId again, though they come late in the
        // order.
        await AddEntities(package, "ActionHistoryEntry", _db.ActionHistoryEntries.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "NotificationDismissal", _db.NotificationDismissals.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "VendorBundleTemplate", _db.VendorBundleTemplates.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "ImportJob", _db.ImportJobs.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // Transfer items, approvals and waypoints are filtered through Log, and
        // LocationTransferLog is added earlier.
        await AddEntities(package, "LocationTransferItem", _db.LocationTransferItems.Where(e => e.Log!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "TransferApproval", _db.TransferApprovals.Where(e => e.Log!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "TransferWaypoint", _db.TransferWaypoints.Where(e => e.Log!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "InvoiceLineItem", _db.InvoiceLineItems.Where(e => e.Invoice!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "InvoiceNote", _db.InvoiceNotes.Where(e => e.Invoice!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "InvoicePayment", _db.InvoicePayments.Where(e => e.Invoice!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // Payment is scoped through Invoice, the same way as InvoicePayment on the line before.
        await AddEntities(package, "Payment", _db.Payments.Where(e => e.Invoice!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "SalesOrderTransfer", _db.SalesOrderTransfers.Where(e => e.SalesOrder!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "SalesOrderShipment", _db.SalesOrderShipments.Where(e => e.SalesOrder!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "ReceivingSession", _db.ReceivingSessions.Where(e => e.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // Estimate option materials, labor and charges are filtered through EstimateOption and
        // then Job, and JobEstimateOption is added earlier.
        await AddEntities(package, "JobEstimateOptionMaterial", _db.JobEstimateOptionMaterials.Where(e => e.EstimateOption!.Job!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "JobEstimateOptionLabor", _db.JobEstimateOptionLabors.Where(e => e.EstimateOption!.Job!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "JobEstimateOptionCharge", _db.JobEstimateOptionCharges.Where(e => e.EstimateOption!.Job!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // Pre-inspection items and snapshots take the longest path here, through Inspection,
        // Estimate and Job.
        await AddEntities(package, "JobEstimatePreInspectionItem", _db.JobEstimatePreInspectionItems.Where(e => e.Inspection!.Estimate!.Job!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        await AddEntities(package, "JobEstimatePreInspectionSnapshot", _db.JobEstimatePreInspectionSnapshots.Where(e => e.Inspection!.Estimate!.Job!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // Dependencies reach the organization through SourcePropertyDefinition,
        // PropertyCalculation and ItemCategory.
        await AddEntities(package, "CalculationDependency", _db.CalculationDependencies.Where(e => e.SourcePropertyDefinition!.PropertyCalculation!.ItemCategory!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // ReceivedItem is filtered through Session, and ReceivingSession is added earlier.
        await AddEntities(package, "ReceivedItem", _db.ReceivedItems.Where(e => e.Session!.OrganizationId == organizationId), e => SerializeEntityWithSyncRefs(e), organizationId, batch);
        // SyncDeletionLog is added last, so with a positive cap it is the first type cut. If any
        // earlier list is trimmed, it is left with no rows.
        await AddEntities(package, "SyncDeletionLog", _db.SyncDeletionLogs.Where(e => e.OrganizationId == organizationId), e => SerializeEntity(e), organizationId, batch);
        }

        // Types are kept in the order they were added, so parents fill the limit before children.
        var remaining = maxEntities;
        // Each value is the list object stored in the package, so trimming it here changes what
        // the method returns without reassigning the key.
        foreach (var list in package.Values)
        {
            // The test is on maxEntities, not remaining. A non-positive cap skips all trimming,
            // while with a positive cap the loop keeps going after remaining reaches zero and
            // empties each later list. Null lists are skipped here and count as zero in the total
            // below.
            if (maxEntities <= 0 || list == null) continue;
            // RemoveRange(remaining, Count - remaining) keeps the first remaining rows in the
            // order AddEntities produced them. For example, a cap of 100 with lists of 60, 30 and
            // 50 keeps 60 and 30, then cuts the third to 10 by removing 40 rows from index 10.
            // That leaves remaining at 0, and every later list is cut to zero rows.
            if (list.Count > remaining) list.RemoveRange(remaining, list.Count - remaining);
            // The list has just been cut to at most remaining, so this subtraction never takes
            // remaining below zero; with 60 rows and remaining 100, it leaves 40.
            remaining -= list.Count;
        }

        // Counted after trimming, so with a positive cap this is at most maxEntities. With no cap
        // it is the full row count gathered for the organization.
        var totalEntities = package.Values.Sum(v => v?.Count ?? 0);

        // Count and OrgId are named placeholders in the log template, filled in order from
        // totalEntities and organizationId.
        _logger.LogInformation("Returning sync package with {Count} entities for org {OrgId}", totalEntities, organizationId);

        // The caller gets every key that was added, including those whose lists the cap emptied,
        // each holding its trimmed list.
        return package;
    }
}
