/*
 * Rolls the database schema back by removing 147 columns whose names all end in SyncId, spread
 * over tables from VendorBundleTemplates down to Bundles. EF Core calls Down when the database is
 * migrated to a point before this migration. Each DropColumn call only records an operation on the
 * MigrationBuilder, and the provider turns that list into SQL afterwards, in the order the calls
 * were made. The calls share no state beyond that builder. Nothing is copied or kept, so any
 * values held in these columns are gone once the rollback runs.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Flex.Migrations
{
    /// <inheritdoc />
    public partial class AddSyncIdFKColumnsToAllEntities : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only the column name and table are passed, because dropping a column needs no type,
            // nullability or default value. Leaving out the schema argument targets the provider's
            // default schema. VendorBundleTemplates loses two columns, BundleTemplateSyncId and
            // VendorSyncId, and each one gets its own call.
            migrationBuilder.DropColumn(
                name: "BundleTemplateSyncId",
                table: "VendorBundleTemplates");

            migrationBuilder.DropColumn(
                name: "VendorSyncId",
                table: "VendorBundleTemplates");

            // Tables run in descending order of name, ignoring case, and each table's columns run
            // alphabetically. For example, TransferWaypoints comes before
            // TransferTemplateWaypoints because W sorts above T at the first letter where the
            // names differ. Inside TransferWaypoints, LocationSyncId is dropped before
            // TransferSyncId.
            migrationBuilder.DropColumn(
                name: "LocationSyncId",
                table: "TransferWaypoints");

            migrationBuilder.DropColumn(
                name: "TransferSyncId",
                table: "TransferWaypoints");

            // LocationSyncId also appears on TransferWaypoints above. Because every call names its
            // own table, the same column name on two tables needs two separate drops.
            migrationBuilder.DropColumn(
                name: "LocationSyncId",
                table: "TransferTemplateWaypoints");

            migrationBuilder.DropColumn(
                name: "TransferTemplateSyncId",
                table: "TransferTemplateWaypoints");

            // TransferTemplates has four columns removed in a row: BundleTemplateSyncId,
            // DestinationLocationSyncId, KitSyncId and SourceLocationSyncId. Only these fields are
            // removed; the rows and the table's other columns stay in place.
            migrationBuilder.DropColumn(
                name: "BundleTemplateSyncId",
                table: "TransferTemplates");

            migrationBuilder.DropColumn(
                name: "DestinationLocationSyncId",
                table: "TransferTemplates");

            migrationBuilder.DropColumn(
                name: "KitSyncId",
                table: "TransferTemplates");

            migrationBuilder.DropColumn(
                name: "SourceLocationSyncId",
                table: "TransferTemplates");

            // A table that loses a single column, such as TransferApprovals here, still needs its
            // own call, since each DropColumn names exactly one column on one table.
            migrationBuilder.DropColumn(
                name: "TransferSyncId",
                table: "TransferApprovals");

            migrationBuilder.DropColumn(
                name: "CategorySyncId",
                table: "TemplateBuilders");

            // TemplateBuilderPropertyOptions comes before TemplateBuilderProperties because, after
            // the shared prefix "TemplateBuilderPropert", y sorts above i.
            migrationBuilder.DropColumn(
                name: "TemplateBuilderPropertySyncId",
                table: "TemplateBuilderPropertyOptions");

            migrationBuilder.DropColumn(
                name: "TemplateBuilderSyncId",
                table: "TemplateBuilderProperties");

            migrationBuilder.DropColumn(
                name: "DefaultLaborRateSyncId",
                table: "TaskTemplates");

            migrationBuilder.DropColumn(
                name: "LaborRateSyncId",
                table: "TaskTemplateLaborRates");

            migrationBuilder.DropColumn(
                name: "TaskTemplateSyncId",
                table: "TaskTemplateLaborRates");

            migrationBuilder.DropColumn(
                name: "ItemTemplateSyncId",
                table: "TaskTemplateItems");

            migrationBuilder.DropColumn(
                name: "TaskTemplateSyncId",
                table: "TaskTemplateItems");

            migrationBuilder.DropColumn(
                name: "ItemTemplateSyncId",
                table: "StockAlerts");

            migrationBuilder.DropColumn(
                name: "LocationSyncId",
                table: "StockAlerts");

            // The three SalesOrder link tables, SalesOrderTransfers, SalesOrderSourceLocations and
            // SalesOrderShipments, each lose a SalesOrderSyncId column plus one other. That makes
            // six drops before SalesOrders itself.
            migrationBuilder.DropColumn(
                name: "SalesOrderSyncId",
                table: "SalesOrderTransfers");

            migrationBuilder.DropColumn(
                name: "TransferSyncId",
                table: "SalesOrderTransfers");

            migrationBuilder.DropColumn(
                name: "LocationSyncId",
                table: "SalesOrderSourceLocations");

            migrationBuilder.DropColumn(
                name: "SalesOrderSyncId",
                table: "SalesOrderSourceLocations");

            migrationBuilder.DropColumn(
                name: "SalesOrderSyncId",
                table: "SalesOrderShipments");

            migrationBuilder.DropColumn(
                name: "TransferSyncId",
                table: "SalesOrderShipments");

            // SalesOrders follows SalesOrderShipments because the case-insensitive comparison
            // finds the two names equal up to the end of "SalesOrders". The shorter name then
            // sorts lower, so in descending order it comes later.
            migrationBuilder.DropColumn(
                name: "CustomerSyncId",
                table: "SalesOrders");

            migrationBuilder.DropColumn(
                name: "DeliveryAddressSyncId",
                table: "SalesOrders");

            migrationBuilder.DropColumn(
                name: "ItemSyncId",
                table: "SalesOrderItems");

            migrationBuilder.DropColumn(
                name: "ItemTemplateSyncId",
                table: "SalesOrderItems");

            migrationBuilder.DropColumn(
                name: "SalesOrderSyncId",
                table: "SalesOrderItems");

            migrationBuilder.DropColumn(
                name: "PurchaseOrderSyncId",
                table: "ReceivingSessions");

            // ReceivedItems has four columns dropped, from CreatedBundleSyncId to
            // ReceivingSessionSyncId. This is separate from ReceivingSessions just above, which
            // loses only PurchaseOrderSyncId.
            migrationBuilder.DropColumn(
                name: "CreatedBundleSyncId",
                table: "ReceivedItems");

            migrationBuilder.DropColumn(
                name: "DestinationLocationSyncId",
                table: "ReceivedItems");

            migrationBuilder.DropColumn(
                name: "PurchaseOrderItemSyncId",
                table: "ReceivedItems");

            migrationBuilder.DropColumn(
                name: "ReceivingSessionSyncId",
                table: "ReceivedItems");

            migrationBuilder.DropColumn(
                name: "PurchaseOrderSyncId",
                table: "PurchaseOrderShipments");

            migrationBuilder.DropColumn(
                name: "ReceivingLocationSyncId",
                table: "PurchaseOrders");

            migrationBuilder.DropColumn(
                name: "VendorSyncId",
                table: "PurchaseOrders");

            // PurchaseOrderItems loses four columns. Its PurchaseOrderSyncId is a different column
            // from the ones with the same name on ReceivingSessions and PurchaseOrderShipments,
            // and each is removed independently.
            migrationBuilder.DropColumn(
                name: "BundleTemplateSyncId",
                table: "PurchaseOrderItems");

            migrationBuilder.DropColumn(
                name: "ItemTemplateSyncId",
                table: "PurchaseOrderItems");

            migrationBuilder.DropColumn(
                name: "PurchaseOrderSyncId",
                table: "PurchaseOrderItems");

            migrationBuilder.DropColumn(
                name: "ShipmentSyncId",
                table: "PurchaseOrderItems");

            migrationBuilder.DropColumn(
                name: "ItemPropertySyncId",
                table: "PropertyCalculations");

            migrationBuilder.DropColumn(
                name: "ItemTemplatePropertySyncId",
                table: "PropertyCalculations");

            // Payments loses five columns, CustomerSyncId through SalesOrderSyncId, including
            // RefundedPaymentSyncId. This is one of the larger groups in the method.
            migrationBuilder.DropColumn(
                name: "CustomerSyncId",
                table: "Payments");

            migrationBuilder.DropColumn(
                name: "InvoiceSyncId",
                table: "Payments");

            migrationBuilder.DropColumn(
                name: "JobSyncId",
                table: "Payments");

            migrationBuilder.DropColumn(
                name: "RefundedPaymentSyncId",
                table: "Payments");

            migrationBuilder.DropColumn(
                name: "SalesOrderSyncId",
                table: "Payments");

            migrationBuilder.DropColumn(
                name: "NotificationSyncId",
                table: "NotificationDismissals");

            // LocationTransferLogs has six drops, from CurrentWaypointSyncId to
            // TransportVehicleSyncId. Only Items has more.
            migrationBuilder.DropColumn(
                name: "CurrentWaypointSyncId",
                table: "LocationTransferLogs");

            migrationBuilder.DropColumn(
                name: "DestinationLocationSyncId",
                table: "LocationTransferLogs");

            migrationBuilder.DropColumn(
                name: "JobSyncId",
                table: "LocationTransferLogs");

            migrationBuilder.DropColumn(
                name: "SalesOrderSyncId",
                table: "LocationTransferLogs");

            migrationBuilder.DropColumn(
                name: "SourceLocationSyncId",
                table: "LocationTransferLogs");

            migrationBuilder.DropColumn(
                name: "TransportVehicleSyncId",
                table: "LocationTransferLogs");

            // LocationTransferItems loses five columns. DestinationLocationSyncId sorts before
            // DestinationWaypointSyncId because L comes before W after the shared "Destination"
            // prefix.
            migrationBuilder.DropColumn(
                name: "DestinationLocationSyncId",
                table: "LocationTransferItems");

            migrationBuilder.DropColumn(
                name: "DestinationWaypointSyncId",
                table: "LocationTransferItems");

            migrationBuilder.DropColumn(
                name: "ItemSyncId",
                table: "LocationTransferItems");

            migrationBuilder.DropColumn(
                name: "SalesOrderItemSyncId",
                table: "LocationTransferItems");

            migrationBuilder.DropColumn(
                name: "TransferSyncId",
                table: "LocationTransferItems");

            // Locations loses three columns, JobSyncId, LocationTypeSyncId and
            // ParentLocationSyncId. It comes after LocationTransferItems because s sorts below T
            // after the shared prefix "Location".
            migrationBuilder.DropColumn(
                name: "JobSyncId",
                table: "Locations");

            migrationBuilder.DropColumn(
                name: "LocationTypeSyncId",
                table: "Locations");

            migrationBuilder.DropColumn(
                name: "ParentLocationSyncId",
                table: "Locations");

            migrationBuilder.DropColumn(
                name: "JobSyncId",
                table: "LaborItems");

            migrationBuilder.DropColumn(
                name: "LaborRateSyncId",
                table: "LaborItems");

            migrationBuilder.DropColumn(
                name: "TaskTemplateSyncId",
                table: "LaborItems");

            // KitItems loses four columns, CategorySyncId, ItemTemplateSyncId, KitSyncId and
            // ParentKitItemSyncId, in alphabetical order.
            migrationBuilder.DropColumn(
                name: "CategorySyncId",
                table: "KitItems");

            migrationBuilder.DropColumn(
                name: "ItemTemplateSyncId",
                table: "KitItems");

            migrationBuilder.DropColumn(
                name: "KitSyncId",
                table: "KitItems");

            migrationBuilder.DropColumn(
                name: "ParentKitItemSyncId",
                table: "KitItems");

            migrationBuilder.DropColumn(
                name: "JobSyncId",
                table: "JobUpdates");

            // Jobs loses five columns. CustomerAddressSyncId comes before CustomerSyncId because A
            // sorts below S at the first letter where the names differ.
            migrationBuilder.DropColumn(
                name: "CustomerAddressSyncId",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "CustomerSyncId",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "JobSiteLocationSyncId",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "JobStatusDefinitionSyncId",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "SelectedOptionSyncId",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "ActualItemSyncId",
                table: "JobItems");

            migrationBuilder.DropColumn(
                name: "ItemTemplateSyncId",
                table: "JobItems");

            migrationBuilder.DropColumn(
                name: "JobSyncId",
                table: "JobItems");

            // Three pre-inspection tables follow: JobEstimatePreInspectionSnapshots,
            // JobEstimatePreInspections and JobEstimatePreInspectionItems. Snapshots comes first
            // because, after "JobEstimatePreInspection", it continues where the plural name ends.
            migrationBuilder.DropColumn(
                name: "JobInspectionSyncId",
                table: "JobEstimatePreInspectionSnapshots");

            migrationBuilder.DropColumn(
                name: "JobSyncId",
                table: "JobEstimatePreInspections");

            migrationBuilder.DropColumn(
                name: "TemplateSyncId",
                table: "JobEstimatePreInspections");

            migrationBuilder.DropColumn(
                name: "JobInspectionSyncId",
                table: "JobEstimatePreInspectionItems");

            migrationBuilder.DropColumn(
                name: "TemplateItemSyncId",
                table: "JobEstimatePreInspectionItems");

            migrationBuilder.DropColumn(
                name: "TemplateSectionSyncId",
                table: "JobEstimatePreInspectionItems");

            migrationBuilder.DropColumn(
                name: "JobSyncId",
                table: "JobEstimateOptions");

            // JobEstimateOptionMaterials, JobEstimateOptionLabors and JobEstimateOptionCharges
            // each drop an EstimateOptionSyncId column. Materials and Labors each lose one more
            // column; Charges loses only that one.
            migrationBuilder.DropColumn(
                name: "EstimateOptionSyncId",
                table: "JobEstimateOptionMaterials");

            migrationBuilder.DropColumn(
                name: "ItemTemplateSyncId",
                table: "JobEstimateOptionMaterials");

            migrationBuilder.DropColumn(
                name: "EstimateOptionSyncId",
                table: "JobEstimateOptionLabors");

            migrationBuilder.DropColumn(
                name: "LaborRateSyncId",
                table: "JobEstimateOptionLabors");

            migrationBuilder.DropColumn(
                name: "EstimateOptionSyncId",
                table: "JobEstimateOptionCharges");

            // ItemTemplateSimilarities loses both ItemTemplateSyncId and
            // SimilarItemTemplateSyncId.
            migrationBuilder.DropColumn(
                name: "ItemTemplateSyncId",
                table: "ItemTemplateSimilarities");

            migrationBuilder.DropColumn(
                name: "SimilarItemTemplateSyncId",
                table: "ItemTemplateSimilarities");

            migrationBuilder.DropColumn(
                name: "CategorySyncId",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "TemplateBuilderSyncId",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "ItemTemplateSyncId",
                table: "ItemTemplateProperties");

            migrationBuilder.DropColumn(
                name: "CategorySyncId",
                table: "ItemTemplateCategoryAssignments");

            migrationBuilder.DropColumn(
                name: "ItemTemplateSyncId",
                table: "ItemTemplateCategoryAssignments");

            migrationBuilder.DropColumn(
                name: "ItemTemplateSyncId",
                table: "ItemTemplateBarcodes");

            migrationBuilder.DropColumn(
                name: "ItemTemplateSyncId",
                table: "ItemStockThresholds");

            migrationBuilder.DropColumn(
                name: "LocationSyncId",
                table: "ItemStockThresholds");

            // Items has the most drops of any table here: seven, from ActiveTransferSyncId to
            // TemplateSyncId. Bundles later drops its own ActiveTransferSyncId and LocationSyncId,
            // which are separate columns.
            migrationBuilder.DropColumn(
                name: "ActiveTransferSyncId",
                table: "Items");

            migrationBuilder.DropColumn(
                name: "BundleSyncId",
                table: "Items");

            migrationBuilder.DropColumn(
                name: "LocationSyncId",
                table: "Items");

            migrationBuilder.DropColumn(
                name: "ParentItemSyncId",
                table: "Items");

            migrationBuilder.DropColumn(
                name: "SourcePurchaseOrderSyncId",
                table: "Items");

            migrationBuilder.DropColumn(
                name: "SourceShipmentSyncId",
                table: "Items");

            migrationBuilder.DropColumn(
                name: "TemplateSyncId",
                table: "Items");

            // ItemProperties loses three columns, BundleTemplateItemSyncId, ItemSyncId and
            // KitItemSyncId. Any code that still maps a property to one of these columns will find
            // no column to read after the rollback.
            migrationBuilder.DropColumn(
                name: "BundleTemplateItemSyncId",
                table: "ItemProperties");

            migrationBuilder.DropColumn(
                name: "ItemSyncId",
                table: "ItemProperties");

            migrationBuilder.DropColumn(
                name: "KitItemSyncId",
                table: "ItemProperties");

            migrationBuilder.DropColumn(
                name: "ItemSyncId",
                table: "ItemChangeLogs");

            migrationBuilder.DropColumn(
                name: "CategorySyncId",
                table: "ItemCategoryAssignments");

            migrationBuilder.DropColumn(
                name: "ItemSyncId",
                table: "ItemCategoryAssignments");

            migrationBuilder.DropColumn(
                name: "ParentCategorySyncId",
                table: "ItemCategories");

            migrationBuilder.DropColumn(
                name: "TemplateBuilderSyncId",
                table: "ItemCategories");

            migrationBuilder.DropColumn(
                name: "ItemSyncId",
                table: "ItemBarcodes");

            // Invoices loses four columns. After it, InvoicePayments, InvoiceNotes and
            // InvoiceLineItems each drop a single InvoiceSyncId column.
            migrationBuilder.DropColumn(
                name: "CustomerAddressSyncId",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "CustomerSyncId",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "JobSyncId",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "SalesOrderSyncId",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "InvoiceSyncId",
                table: "InvoicePayments");

            migrationBuilder.DropColumn(
                name: "InvoiceSyncId",
                table: "InvoiceNotes");

            migrationBuilder.DropColumn(
                name: "InvoiceSyncId",
                table: "InvoiceLineItems");

            // ImportJobs loses ImportTemplateSyncId and VendorSyncId. It sorts before the Invoice
            // tables because m comes before n at the third letter.
            migrationBuilder.DropColumn(
                name: "ImportTemplateSyncId",
                table: "ImportJobs");

            migrationBuilder.DropColumn(
                name: "VendorSyncId",
                table: "ImportJobs");

            // The two template tables each lose one column: TemplateSyncId on the sections and
            // SectionSyncId on the items.
            migrationBuilder.DropColumn(
                name: "TemplateSyncId",
                table: "EstimatePreInspectionTemplateSections");

            migrationBuilder.DropColumn(
                name: "SectionSyncId",
                table: "EstimatePreInspectionTemplateItems");

            migrationBuilder.DropColumn(
                name: "CustomerSyncId",
                table: "CustomerAddresses");

            // CustomCharges follows CustomerAddresses because, after the shared "Custom", e sorts
            // above C when case is ignored.
            migrationBuilder.DropColumn(
                name: "JobSyncId",
                table: "CustomCharges");

            migrationBuilder.DropColumn(
                name: "CategorySyncId",
                table: "CategoryProperties");

            // CalculationPropertyReferences loses three columns, from PropertyCalculationSyncId to
            // ReferencedTemplatePropertySyncId.
            migrationBuilder.DropColumn(
                name: "PropertyCalculationSyncId",
                table: "CalculationPropertyReferences");

            migrationBuilder.DropColumn(
                name: "ReferencedPropertySyncId",
                table: "CalculationPropertyReferences");

            migrationBuilder.DropColumn(
                name: "ReferencedTemplatePropertySyncId",
                table: "CalculationPropertyReferences");

            // CalculationDependencies loses two columns, DependentItemSyncId and
            // ReferencedItemSyncId.
            migrationBuilder.DropColumn(
                name: "DependentItemSyncId",
                table: "CalculationDependencies");

            migrationBuilder.DropColumn(
                name: "ReferencedItemSyncId",
                table: "CalculationDependencies");

            migrationBuilder.DropColumn(
                name: "VendorSyncId",
                table: "BundleTemplates");

            // BundleTemplateItems loses four columns, including ParentTemplateItemSyncId.
            // BundleTemplates above loses only VendorSyncId.
            migrationBuilder.DropColumn(
                name: "BundleTemplateSyncId",
                table: "BundleTemplateItems");

            migrationBuilder.DropColumn(
                name: "CategorySyncId",
                table: "BundleTemplateItems");

            migrationBuilder.DropColumn(
                name: "ItemTemplateSyncId",
                table: "BundleTemplateItems");

            migrationBuilder.DropColumn(
                name: "ParentTemplateItemSyncId",
                table: "BundleTemplateItems");

            migrationBuilder.DropColumn(
                name: "ActiveTransferSyncId",
                table: "Bundles");

            migrationBuilder.DropColumn(
                name: "BundleTemplateSyncId",
                table: "Bundles");

            // Bundles is the last table. When this call returns, the builder holds all 147
            // recorded drops. None of them has run yet, because the SQL is generated and executed
            // only after Down returns.
            migrationBuilder.DropColumn(
                name: "LocationSyncId",
                table: "Bundles");
        }
    }
}
