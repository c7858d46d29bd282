/*
 * Creates fifteen filtered indexes in Up and drops the same fifteen in Down, matched by index name
 * and table. The filters come in two shapes. One shape covers text list columns, where NULL, ''
 * and '[]' all count as empty. The other covers scalar id columns, where NULL and 0 both count as
 * unresolved. Scalar indexes key on SyncId followed by the local id column, while list indexes key
 * only on the local id list column. Up and Down must name the same index and table pairs so a
 * rollback removes exactly what Up created.
 */
using Flex.Data;

namespace Flex.Migrations;

/// <summary>
/// Adds partial indexes that cover rows whose sync-id references are not yet resolved to local ids.
/// Each index filter selects rows that have a sync-id reference set but no resolved id.
/// </summary>
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ApplicationDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20260608213924_AddUnresolvedFkPartialIndexes")]
public partial class AddUnresolvedFkPartialIndexes : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <summary>
    /// Each CreateIndex takes an index name, a table, one or more key columns and a raw SQL filter
    /// that becomes the partial index predicate. The filter text is passed through untranslated, so
    /// the double-quoted identifiers must match the stored column names exactly, including case.
    /// </summary>
    protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // List shape, traced. A row whose sync-id list is '["a"]' and whose id list is '[]' enters
        // the index. A sync-id list of '[]' excludes the row, because there is nothing to resolve.
        // An id list such as '[1]' also excludes it, because the reference is already resolved.
        migrationBuilder.CreateIndex("IX_SalesOrderItems_PreferredItemIds_Unresolved", "SalesOrderItems", "PreferredItemIds", filter: "\"PreferredItemSyncIds\" IS NOT NULL AND \"PreferredItemSyncIds\" != '' AND \"PreferredItemSyncIds\" != '[]' AND (\"PreferredItemIds\" IS NULL OR \"PreferredItemIds\" = '' OR \"PreferredItemIds\" = '[]')");
        migrationBuilder.CreateIndex("IX_SalesOrderItems_PreferredSourceLocationIds_Unresolved", "SalesOrderItems", "PreferredSourceLocationIds", filter: "\"PreferredSourceLocationSyncIds\" IS NOT NULL AND \"PreferredSourceLocationSyncIds\" != '' AND \"PreferredSourceLocationSyncIds\" != '[]' AND (\"PreferredSourceLocationIds\" IS NULL OR \"PreferredSourceLocationIds\" = '' OR \"PreferredSourceLocationIds\" = '[]')");
        // Scalar shape. A row with RefundedPaymentSyncId set and RefundedPaymentId either NULL or
        // 0 enters the index, so 0 is treated the same as a missing local id. Leading with SyncId
        // lets a lookup return the row's own sync id from the index.
        migrationBuilder.CreateIndex("IX_Payments_RefundedPaymentId_Unresolved", "Payments", new[] { "SyncId", "RefundedPaymentId" }, filter: "\"RefundedPaymentSyncId\" IS NOT NULL AND (\"RefundedPaymentId\" IS NULL OR \"RefundedPaymentId\" = 0)");
        // Same list shape as above, with GroupedItemSyncIds as the source and GroupedItemIds as
        // both the key and the emptiness test.
        migrationBuilder.CreateIndex("IX_LocationTransferItems_GroupedItemIds_Unresolved", "LocationTransferItems", "GroupedItemIds", filter: "\"GroupedItemSyncIds\" IS NOT NULL AND \"GroupedItemSyncIds\" != '' AND \"GroupedItemSyncIds\" != '[]' AND (\"GroupedItemIds\" IS NULL OR \"GroupedItemIds\" = '' OR \"GroupedItemIds\" = '[]')");
        migrationBuilder.CreateIndex("IX_Locations_ParentLocationId_Unresolved", "Locations", new[] { "SyncId", "ParentLocationId" }, filter: "\"ParentLocationSyncId\" IS NOT NULL AND (\"ParentLocationId\" IS NULL OR \"ParentLocationId\" = 0)");
        migrationBuilder.CreateIndex("IX_KitItems_ParentKitItemId_Unresolved", "KitItems", new[] { "SyncId", "ParentKitItemId" }, filter: "\"ParentKitItemSyncId\" IS NOT NULL AND (\"ParentKitItemId\" IS NULL OR \"ParentKitItemId\" = 0)");
        // JobItems gets the same two list filters as SalesOrderItems, with identical column names
        // on a different table.
        migrationBuilder.CreateIndex("IX_JobItems_PreferredItemIds_Unresolved", "JobItems", "PreferredItemIds", filter: "\"PreferredItemSyncIds\" IS NOT NULL AND \"PreferredItemSyncIds\" != '' AND \"PreferredItemSyncIds\" != '[]' AND (\"PreferredItemIds\" IS NULL OR \"PreferredItemIds\" = '' OR \"PreferredItemIds\" = '[]')");
        migrationBuilder.CreateIndex("IX_JobItems_PreferredSourceLocationIds_Unresolved", "JobItems", "PreferredSourceLocationIds", filter: "\"PreferredSourceLocationSyncIds\" IS NOT NULL AND \"PreferredSourceLocationSyncIds\" != '' AND \"PreferredSourceLocationSyncIds\" != '[]' AND (\"PreferredSourceLocationIds\" IS NULL OR \"PreferredSourceLocationIds\" = '' OR \"PreferredSourceLocationIds\" = '[]')");
        // ItemTemplates and Items both index DirectCategoryIds with the same list filter.
        migrationBuilder.CreateIndex("IX_ItemTemplates_DirectCategoryIds_Unresolved", "ItemTemplates", "DirectCategoryIds", filter: "\"DirectCategorySyncIds\" IS NOT NULL AND \"DirectCategorySyncIds\" != '' AND \"DirectCategorySyncIds\" != '[]' AND (\"DirectCategoryIds\" IS NULL OR \"DirectCategoryIds\" = '' OR \"DirectCategoryIds\" = '[]')");
        migrationBuilder.CreateIndex("IX_Items_DirectCategoryIds_Unresolved", "Items", "DirectCategoryIds", filter: "\"DirectCategorySyncIds\" IS NOT NULL AND \"DirectCategorySyncIds\" != '' AND \"DirectCategorySyncIds\" != '[]' AND (\"DirectCategoryIds\" IS NULL OR \"DirectCategoryIds\" = '' OR \"DirectCategoryIds\" = '[]')");
        // Items carries one index of each shape, so its two index names must stay distinct within
        // the table.
        migrationBuilder.CreateIndex("IX_Items_ParentItemId_Unresolved", "Items", new[] { "SyncId", "ParentItemId" }, filter: "\"ParentItemSyncId\" IS NOT NULL AND (\"ParentItemId\" IS NULL OR \"ParentItemId\" = 0)");
        migrationBuilder.CreateIndex("IX_ItemCategories_ParentCategoryId_Unresolved", "ItemCategories", new[] { "SyncId", "ParentCategoryId" }, filter: "\"ParentCategorySyncId\" IS NOT NULL AND (\"ParentCategoryId\" IS NULL OR \"ParentCategoryId\" = 0)");
        // Invoices also carries both shapes: a scalar reference to a consolidating invoice here,
        // and a list of source invoices next.
        migrationBuilder.CreateIndex("IX_Invoices_ConsolidatedIntoInvoiceId_Unresolved", "Invoices", new[] { "SyncId", "ConsolidatedIntoInvoiceId" }, filter: "\"ConsolidatedIntoInvoiceSyncId\" IS NOT NULL AND (\"ConsolidatedIntoInvoiceId\" IS NULL OR \"ConsolidatedIntoInvoiceId\" = 0)");
        migrationBuilder.CreateIndex("IX_Invoices_SourceInvoiceIds_Unresolved", "Invoices", "SourceInvoiceIds", filter: "\"SourceInvoiceSyncIds\" IS NOT NULL AND \"SourceInvoiceSyncIds\" != '' AND \"SourceInvoiceSyncIds\" != '[]' AND (\"SourceInvoiceIds\" IS NULL OR \"SourceInvoiceIds\" = '' OR \"SourceInvoiceIds\" = '[]')");
        // Self-reference on BundleTemplateItems, using the same scalar shape as the other parent
        // columns.
        migrationBuilder.CreateIndex("IX_BundleTemplateItems_ParentTemplateItemId_Unresolved", "BundleTemplateItems", new[] { "SyncId", "ParentTemplateItemId" }, filter: "\"ParentTemplateItemSyncId\" IS NOT NULL AND (\"ParentTemplateItemId\" IS NULL OR \"ParentTemplateItemId\" = 0)");
    }

    /// <summary>
    /// Down removes each index by name and table only, because DropIndex needs no columns or
    /// filter. The indexes are independent of one another, so the drop order carries no dependency.
    /// Renaming an index in Up requires the same rename here, or the rollback will miss it.
    /// </summary>
    protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropIndex("IX_SalesOrderItems_PreferredItemIds_Unresolved", "SalesOrderItems");
        migrationBuilder.DropIndex("IX_SalesOrderItems_PreferredSourceLocationIds_Unresolved", "SalesOrderItems");
        migrationBuilder.DropIndex("IX_Payments_RefundedPaymentId_Unresolved", "Payments");
        migrationBuilder.DropIndex("IX_LocationTransferItems_GroupedItemIds_Unresolved", "LocationTransferItems");
        migrationBuilder.DropIndex("IX_Locations_ParentLocationId_Unresolved", "Locations");
        migrationBuilder.DropIndex("IX_KitItems_ParentKitItemId_Unresolved", "KitItems");
        migrationBuilder.DropIndex("IX_JobItems_PreferredItemIds_Unresolved", "JobItems");
        migrationBuilder.DropIndex("IX_JobItems_PreferredSourceLocationIds_Unresolved", "JobItems");
        migrationBuilder.DropIndex("IX_ItemTemplates_DirectCategoryIds_Unresolved", "ItemTemplates");
        migrationBuilder.DropIndex("IX_Items_DirectCategoryIds_Unresolved", "Items");
        migrationBuilder.DropIndex("IX_Items_ParentItemId_Unresolved", "Items");
        migrationBuilder.DropIndex("IX_ItemCategories_ParentCategoryId_Unresolved", "ItemCategories");
        migrationBuilder.DropIndex("IX_Invoices_ConsolidatedIntoInvoiceId_Unresolved", "Invoices");
        migrationBuilder.DropIndex("IX_Invoices_SourceInvoiceIds_Unresolved", "Invoices");
        // This is the last drop, matching the final CreateIndex in Up, so both methods cover all
        // fifteen indexes.
        migrationBuilder.DropIndex("IX_BundleTemplateItems_ParentTemplateItemId_Unresolved", "BundleTemplateItems");
    }
}
