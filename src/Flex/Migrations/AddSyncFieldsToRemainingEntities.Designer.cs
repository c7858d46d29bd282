using System;
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <summary>
    /// Migration to add sync tracking fields to all remaining syncable entities.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260126200000_AddSyncFieldsToRemainingEntities")]
    public class AddSyncFieldsToRemainingEntities : Migration
    {
        /// <summary>
        /// This one list drives Up and Down, so column adds and drops stay in step. Every name must
        /// be an existing table without these columns, or AddColumn fails. Names are pasted into
        /// double-quoted SQL identifiers in Up. The two rebuilt link tables are not listed because
        /// their sync columns are created in their CREATE TABLE statements.
        /// </summary>
        private readonly string[] _allSyncableTables = new[]
        {
            "Jobs", "Customers", "CustomerAddresses", "Invoices", "InvoiceLineItems",
            "Items", "JobItems", "LaborItems", "LocationTransferLogs", "CustomCharges",
            "Organizations", "AspNetUsers", "ItemTemplates", "ItemCategories", "Locations",
            "LocationTypes", "LaborRates", "ItemBarcodes", "ItemProperties", "ItemChangeLogs",
            "ItemTemplateProperties", "ItemTemplateBarcodes", "ItemTemplateSimilarities",
            "ItemStockThresholds", "Bundles", "BundleTemplates", "BundleTemplateItems",
            "Kits", "KitItems", "LocationTransferItems",
            "TransferApprovals", "TransferTemplates", "TransferTemplateWaypoints", "TransferWaypoints",
            "CategoryProperties", "PropertyCalculations", "CalculationPropertyReferences", "CalculationDependencies",
            "TemplateBuilders", "TemplateBuilderProperties", "TemplateBuilderPropertyOptions",
            "JobStatusDefinitions", "JobUpdates",
            "JobEstimateOptions", "JobEstimateOptionMaterials", "JobEstimateOptionLabors", "JobEstimateOptionCharges",
            "EstimatePreInspectionTemplates", "EstimatePreInspectionTemplateSections", "EstimatePreInspectionTemplateItems",
            "JobEstimatePreInspections", "JobEstimatePreInspectionItems", "JobEstimatePreInspectionSnapshots",
            "InvoiceNotes", "InvoicePayments", "Payments",
            "SalesOrders", "SalesOrderItems", "SalesOrderTransfers", "SalesOrderShipments", "SalesOrderSourceLocations",
            "PurchaseOrders", "PurchaseOrderItems", "PurchaseOrderShipments",
            "ReceivingSessions", "ReceivedItems",
            "Vendors", "VendorBundleTemplates",
            "TaskTemplates", "TaskTemplateItems", "TaskTemplateLaborRates",
            "ImportJobs", "ImportTemplates", "PresetProperties", "HeaderSynonyms",
            "OrganizationJobTypes", "OrganizationSettings", "CustomRoles", "GlobalVariables", "SystemSettings", "ReferenceTables",
            "StockAlerts", "ActionHistory", "Notifications", "NotificationDismissals", "WebhookLogs"
        };

        /// <summary>
        /// The order matters. Columns are added first, then the link tables are rebuilt, then every
        /// SyncId is backfilled. Link rows copy their parents' ids only after that backfill.
        /// Everything is marked pending last, so the first push carries real ids.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // 1. Add sync tracking columns to all syncable tables
            foreach (var table in _allSyncableTables)
            {
                // NOT NULL needs a default for rows already present; every existing row gets it
                // and is given a random id in step 10.
                migrationBuilder.AddColumn<Guid>(
                    name: "SyncId",
                    table: table,
                    type: "TEXT",
                    nullable: false,
                    defaultValue: Guid.Empty);

                // Nullable, and nothing in this migration sets it, so existing rows keep null.
                migrationBuilder.AddColumn<DateTime>(
                    name: "LastSyncedUtc",
                    table: table,
                    type: "TEXT",
                    nullable: true);

                // Existing rows start at 0 and are raised to 1 in step 12.
                migrationBuilder.AddColumn<int>(
                    name: "SyncVersion",
                    table: table,
                    type: "INTEGER",
                    nullable: false,
                    defaultValue: 0);

                // Stored as INTEGER 0/1 in SQLite; step 12 sets it to 1 on every row.
                migrationBuilder.AddColumn<bool>(
                    name: "IsPendingSync",
                    table: table,
                    type: "INTEGER",
                    nullable: false,
                    defaultValue: false);
            }

            // 2. Add DirectCategorySyncIds to Items and ItemTemplates
            migrationBuilder.AddColumn<string>(
                name: "DirectCategorySyncIds",
                table: "Items",
                type: "TEXT",
                nullable: true);

            // Added nullable and left null here; no step of this migration fills the
            // cross-reference sync id columns in steps 2 to 8.
            migrationBuilder.AddColumn<string>(
                name: "DirectCategorySyncIds",
                table: "ItemTemplates",
                type: "TEXT",
                nullable: true);

            // 3. Add FK sync ID columns for LocationTransferItems
            migrationBuilder.AddColumn<string>(
                name: "GroupedItemSyncIds",
                table: "LocationTransferItems",
                type: "TEXT",
                nullable: true);

            // 4. Add FK sync ID columns for Invoices
            migrationBuilder.AddColumn<string>(
                name: "SourceInvoiceSyncIds",
                table: "Invoices",
                type: "TEXT",
                nullable: true);

            // A single-reference counterpart stored as TEXT like SyncId; left null for existing
            // rows.
            migrationBuilder.AddColumn<Guid>(
                name: "ConsolidatedIntoInvoiceSyncId",
                table: "Invoices",
                type: "TEXT",
                nullable: true);

            // 5. Add FK sync ID columns for JobStatusDefinitions
            migrationBuilder.AddColumn<string>(
                name: "AllowedTransitionSyncIds",
                table: "JobStatusDefinitions",
                type: "TEXT",
                nullable: true);

            // 6. Add FK sync ID columns for Notifications
            migrationBuilder.AddColumn<Guid>(
                name: "RelatedJobSyncId",
                table: "Notifications",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "RelatedTransferSyncId",
                table: "Notifications",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "RelatedInvoiceSyncId",
                table: "Notifications",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "RelatedPurchaseOrderSyncId",
                table: "Notifications",
                type: "TEXT",
                nullable: true);

            // 7. Add FK sync ID columns for ActionHistory
            migrationBuilder.AddColumn<Guid>(
                name: "ItemSyncId",
                table: "ActionHistory",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "UndoneByActionSyncId",
                table: "ActionHistory",
                type: "TEXT",
                nullable: true);

            // 8. Add FK sync ID columns for ItemChangeLogs
            migrationBuilder.AddColumn<Guid>(
                name: "OldLocationSyncId",
                table: "ItemChangeLogs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "NewLocationSyncId",
                table: "ItemChangeLogs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "OldParentSyncId",
                table: "ItemChangeLogs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "NewParentSyncId",
                table: "ItemChangeLogs",
                type: "TEXT",
                nullable: true);

            // 9. Add new columns to junction tables that lack them (TemplateBuilder categories)
            migrationBuilder.Sql(@"
                CREATE TABLE ""TemplateBuilderPropertyOptionCategories_new"" (
                    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_TemplateBuilderPropertyOptionCategories"" PRIMARY KEY AUTOINCREMENT,
                    ""TemplateBuilderPropertyOptionId"" INTEGER NOT NULL,
                    ""CategoryId"" INTEGER NOT NULL,
                    ""TemplateBuilderPropertyOptionSyncId"" TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000',
                    ""CategorySyncId"" TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000',
                    ""SyncId"" TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000',
                    ""LastSyncedUtc"" TEXT NULL,
                    ""SyncVersion"" INTEGER NOT NULL DEFAULT 0,
                    ""IsPendingSync"" INTEGER NOT NULL DEFAULT 0,
                    CONSTRAINT ""FK_TemplateBuilderPropertyOptionCategories_ItemCategories_CategoryId""
                        FOREIGN KEY (""CategoryId"") REFERENCES ""ItemCategories"" (""Id"") ON DELETE RESTRICT,
                    CONSTRAINT ""FK_TemplateBuilderPropertyOptionCategories_TemplateBuilderPropertyOptions_TemplateBuilderPropertyOptionId""
                        FOREIGN KEY (""TemplateBuilderPropertyOptionId"") REFERENCES ""TemplateBuilderPropertyOptions"" (""Id"") ON DELETE CASCADE
                );
            ");

            // SQLite's ALTER TABLE cannot replace the old composite primary key with a surrogate
            // Id, so the table is rebuilt. Only the two key columns are copied: Id is assigned by
            // AUTOINCREMENT, and the sync columns take their defaults until the later steps fill
            // them.
            migrationBuilder.Sql(@"
                INSERT INTO ""TemplateBuilderPropertyOptionCategories_new""
                    (""TemplateBuilderPropertyOptionId"", ""CategoryId"")
                SELECT ""TemplateBuilderPropertyOptionId"", ""CategoryId""
                FROM ""TemplateBuilderPropertyOptionCategories"";
            ");

            // The drop has to come before the rename because the target name is taken until then.
            // Dropping the table also drops its indexes, which is why they are created again
            // below.
            migrationBuilder.Sql(@"DROP TABLE ""TemplateBuilderPropertyOptionCategories"";");

            migrationBuilder.Sql(@"
                ALTER TABLE ""TemplateBuilderPropertyOptionCategories_new""
                RENAME TO ""TemplateBuilderPropertyOptionCategories"";
            ");

            // Recreate indexes
            migrationBuilder.Sql(@"
                CREATE UNIQUE INDEX ""IX_TemplateBuilderPropertyOptionCategories_OptionId_CategoryId""
                ON ""TemplateBuilderPropertyOptionCategories"" (""TemplateBuilderPropertyOptionId"", ""CategoryId"");
            ");

            // The old pair key is gone, so the unique index above now keeps each (option,
            // category) pair to one row. This one indexes CategoryId on its own.
            migrationBuilder.Sql(@"
                CREATE INDEX ""IX_TemplateBuilderPropertyOptionCategories_CategoryId""
                ON ""TemplateBuilderPropertyOptionCategories"" (""CategoryId"");
            ");

            // TemplateBuilderGlobalCategories
            migrationBuilder.Sql(@"
                CREATE TABLE ""TemplateBuilderGlobalCategories_new"" (
                    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_TemplateBuilderGlobalCategories"" PRIMARY KEY AUTOINCREMENT,
                    ""TemplateBuilderId"" INTEGER NOT NULL,
                    ""CategoryId"" INTEGER NOT NULL,
                    ""TemplateBuilderSyncId"" TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000',
                    ""CategorySyncId"" TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000',
                    ""SyncId"" TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000',
                    ""LastSyncedUtc"" TEXT NULL,
                    ""SyncVersion"" INTEGER NOT NULL DEFAULT 0,
                    ""IsPendingSync"" INTEGER NOT NULL DEFAULT 0,
                    CONSTRAINT ""FK_TemplateBuilderGlobalCategories_ItemCategories_CategoryId""
                        FOREIGN KEY (""CategoryId"") REFERENCES ""ItemCategories"" (""Id"") ON DELETE RESTRICT,
                    CONSTRAINT ""FK_TemplateBuilderGlobalCategories_TemplateBuilders_TemplateBuilderId""
                        FOREIGN KEY (""TemplateBuilderId"") REFERENCES ""TemplateBuilders"" (""Id"") ON DELETE CASCADE
                );
            ");

            // Same rebuild as above: only the key pair is copied, and Id and the sync columns come
            // from the new table's definitions.
            migrationBuilder.Sql(@"
                INSERT INTO ""TemplateBuilderGlobalCategories_new""
                    (""TemplateBuilderId"", ""CategoryId"")
                SELECT ""TemplateBuilderId"", ""CategoryId""
                FROM ""TemplateBuilderGlobalCategories"";
            ");

            // Must precede the rename, and takes this table's indexes with it.
            migrationBuilder.Sql(@"DROP TABLE ""TemplateBuilderGlobalCategories"";");

            migrationBuilder.Sql(@"
                ALTER TABLE ""TemplateBuilderGlobalCategories_new""
                RENAME TO ""TemplateBuilderGlobalCategories"";
            ");

            // Recreate indexes
            migrationBuilder.Sql(@"
                CREATE UNIQUE INDEX ""IX_TemplateBuilderGlobalCategories_TemplateBuilderId_CategoryId""
                ON ""TemplateBuilderGlobalCategories"" (""TemplateBuilderId"", ""CategoryId"");
            ");

            // Uniqueness of (TemplateBuilderId, CategoryId) now rests on the unique index above
            // rather than on the primary key.
            migrationBuilder.Sql(@"
                CREATE INDEX ""IX_TemplateBuilderGlobalCategories_CategoryId""
                ON ""TemplateBuilderGlobalCategories"" (""CategoryId"");
            ");

            // 10. Generate SyncId for existing records in all tables
            foreach (var table in _allSyncableTables)
            {
                // Each row gets its own random id because randomblob() and random() run once per
                // row. The result has the 8-4-4-4-12 hex layout of a version 4 UUID: the third
                // group is '4' plus three hex digits (substr from position 2 keeps 3 of 4), and
                // the fourth starts with one of 8, 9, a or b. Only rows still holding the column
                // default are rewritten, so ids already assigned are kept if this statement runs
                // again.
                migrationBuilder.Sql($@"
                    UPDATE ""{table}""
                    SET ""SyncId"" = lower(hex(randomblob(4))) || '-' ||
                                 lower(hex(randomblob(2))) || '-' ||
                                 '4' || substr(lower(hex(randomblob(2))),2) || '-' ||
                                 substr('89ab',abs(random()) % 4 + 1, 1) ||
                                 substr(lower(hex(randomblob(2))),2) || '-' ||
                                 lower(hex(randomblob(6)))
                    WHERE ""SyncId"" = '00000000-0000-0000-0000-000000000000';
                ");
            }

            // Generate SyncIds for junction tables
            migrationBuilder.Sql(@"
                UPDATE ""TemplateBuilderPropertyOptionCategories""
                SET ""SyncId"" = lower(hex(randomblob(4))) || '-' ||
                             lower(hex(randomblob(2))) || '-' ||
                             '4' || substr(lower(hex(randomblob(2))),2) || '-' ||
                             substr('89ab',abs(random()) % 4 + 1, 1) ||
                             substr(lower(hex(randomblob(2))),2) || '-' ||
                             lower(hex(randomblob(6)))
                WHERE ""SyncId"" = '00000000-0000-0000-0000-000000000000';
            ");

            // The link tables are outside the main list, so their ids are backfilled here. Their
            // SyncId default comes from the CREATE TABLE above.
            migrationBuilder.Sql(@"
                UPDATE ""TemplateBuilderGlobalCategories""
                SET ""SyncId"" = lower(hex(randomblob(4))) || '-' ||
                             lower(hex(randomblob(2))) || '-' ||
                             '4' || substr(lower(hex(randomblob(2))),2) || '-' ||
                             substr('89ab',abs(random()) % 4 + 1, 1) ||
                             substr(lower(hex(randomblob(2))),2) || '-' ||
                             lower(hex(randomblob(6)))
                WHERE ""SyncId"" = '00000000-0000-0000-0000-000000000000';
            ");

            // 11. Populate FK sync IDs in junction tables
            migrationBuilder.Sql(@"
                UPDATE ""TemplateBuilderPropertyOptionCategories""
                SET ""TemplateBuilderPropertyOptionSyncId"" = (
                    SELECT ""SyncId"" FROM ""TemplateBuilderPropertyOptions""
                    WHERE ""Id"" = ""TemplateBuilderPropertyOptionCategories"".""TemplateBuilderPropertyOptionId""
                ),
                ""CategorySyncId"" = (
                    SELECT ""SyncId"" FROM ""ItemCategories""
                    WHERE ""Id"" = ""TemplateBuilderPropertyOptionCategories"".""CategoryId""
                );
            ");

            // Same as the statement above, for the template-builder links. It depends on the same
            // ordering and fails the same way on an unmatched parent.
            migrationBuilder.Sql(@"
                UPDATE ""TemplateBuilderGlobalCategories""
                SET ""TemplateBuilderSyncId"" = (
                    SELECT ""SyncId"" FROM ""TemplateBuilders""
                    WHERE ""Id"" = ""TemplateBuilderGlobalCategories"".""TemplateBuilderId""
                ),
                ""CategorySyncId"" = (
                    SELECT ""SyncId"" FROM ""ItemCategories""
                    WHERE ""Id"" = ""TemplateBuilderGlobalCategories"".""CategoryId""
                );
            ");

            // 12. Mark all records as pending sync to trigger initial push
            foreach (var table in _allSyncableTables)
            {
                // Runs after every id is generated. It flags all rows, not just the ones that got
                // new ids, and sets SyncVersion to 1 whatever it held.
                migrationBuilder.Sql($@"
                    UPDATE ""{table}""
                    SET ""IsPendingSync"" = 1, ""SyncVersion"" = 1;
                ");
            }

            // The rebuilt link tables are outside the list and need the same flagging.
            migrationBuilder.Sql(@"
                UPDATE ""TemplateBuilderPropertyOptionCategories""
                SET ""IsPendingSync"" = 1, ""SyncVersion"" = 1;
            ");

            migrationBuilder.Sql(@"
                UPDATE ""TemplateBuilderGlobalCategories""
                SET ""IsPendingSync"" = 1, ""SyncVersion"" = 1;
            ");
        }

        /// <summary>
        /// Reverses Up. The generated SyncIds are lost, so running Up again gives every row a new
        /// random id. The link tables go back to a composite key and lose their Id and sync
        /// columns.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Remove sync tracking columns from all syncable tables
            foreach (var table in _allSyncableTables)
            {
                migrationBuilder.DropColumn(name: "SyncId", table: table);
                migrationBuilder.DropColumn(name: "LastSyncedUtc", table: table);
                migrationBuilder.DropColumn(name: "SyncVersion", table: table);
                migrationBuilder.DropColumn(name: "IsPendingSync", table: table);
            }

            // Remove DirectCategorySyncIds from Items and ItemTemplates
            migrationBuilder.DropColumn(name: "DirectCategorySyncIds", table: "Items");
            migrationBuilder.DropColumn(name: "DirectCategorySyncIds", table: "ItemTemplates");

            // Remove FK sync ID columns from various tables
            migrationBuilder.DropColumn(name: "GroupedItemSyncIds", table: "LocationTransferItems");
            migrationBuilder.DropColumn(name: "SourceInvoiceSyncIds", table: "Invoices");
            migrationBuilder.DropColumn(name: "ConsolidatedIntoInvoiceSyncId", table: "Invoices");
            migrationBuilder.DropColumn(name: "AllowedTransitionSyncIds", table: "JobStatusDefinitions");
            migrationBuilder.DropColumn(name: "RelatedJobSyncId", table: "Notifications");
            migrationBuilder.DropColumn(name: "RelatedTransferSyncId", table: "Notifications");
            migrationBuilder.DropColumn(name: "RelatedInvoiceSyncId", table: "Notifications");
            migrationBuilder.DropColumn(name: "RelatedPurchaseOrderSyncId", table: "Notifications");
            migrationBuilder.DropColumn(name: "ItemSyncId", table: "ActionHistory");
            migrationBuilder.DropColumn(name: "UndoneByActionSyncId", table: "ActionHistory");
            migrationBuilder.DropColumn(name: "OldLocationSyncId", table: "ItemChangeLogs");
            migrationBuilder.DropColumn(name: "NewLocationSyncId", table: "ItemChangeLogs");
            migrationBuilder.DropColumn(name: "OldParentSyncId", table: "ItemChangeLogs");
            migrationBuilder.DropColumn(name: "NewParentSyncId", table: "ItemChangeLogs");

            // Revert junction table changes
            migrationBuilder.Sql(@"
                CREATE TABLE ""TemplateBuilderPropertyOptionCategories_old"" (
                    ""TemplateBuilderPropertyOptionId"" INTEGER NOT NULL,
                    ""CategoryId"" INTEGER NOT NULL,
                    CONSTRAINT ""PK_TemplateBuilderPropertyOptionCategories"" PRIMARY KEY (""TemplateBuilderPropertyOptionId"", ""CategoryId""),
                    CONSTRAINT ""FK_TemplateBuilderPropertyOptionCategories_ItemCategories_CategoryId""
                        FOREIGN KEY (""CategoryId"") REFERENCES ""ItemCategories"" (""Id"") ON DELETE RESTRICT,
                    CONSTRAINT ""FK_TemplateBuilderPropertyOptionCategories_TemplateBuilderPropertyOptions_TemplateBuilderPropertyOptionId""
                        FOREIGN KEY (""TemplateBuilderPropertyOptionId"") REFERENCES ""TemplateBuilderPropertyOptions"" (""Id"") ON DELETE CASCADE
                );
            ");

            // Only the pairs are copied back. The composite primary key would reject a repeated
            // pair, which the unique index from Up does not allow.
            migrationBuilder.Sql(@"
                INSERT INTO ""TemplateBuilderPropertyOptionCategories_old""
                    (""TemplateBuilderPropertyOptionId"", ""CategoryId"")
                SELECT ""TemplateBuilderPropertyOptionId"", ""CategoryId""
                FROM ""TemplateBuilderPropertyOptionCategories"";
            ");

            // Must precede the rename; its indexes go with it.
            migrationBuilder.Sql(@"DROP TABLE ""TemplateBuilderPropertyOptionCategories"";");

            migrationBuilder.Sql(@"
                ALTER TABLE ""TemplateBuilderPropertyOptionCategories_old""
                RENAME TO ""TemplateBuilderPropertyOptionCategories"";
            ");

            // No separate unique index is recreated, because the composite primary key again
            // enforces the pair.
            migrationBuilder.Sql(@"
                CREATE INDEX ""IX_TemplateBuilderPropertyOptionCategories_CategoryId""
                ON ""TemplateBuilderPropertyOptionCategories"" (""CategoryId"");
            ");

            migrationBuilder.Sql(@"
                CREATE TABLE ""TemplateBuilderGlobalCategories_old"" (
                    ""TemplateBuilderId"" INTEGER NOT NULL,
                    ""CategoryId"" INTEGER NOT NULL,
                    CONSTRAINT ""PK_TemplateBuilderGlobalCategories"" PRIMARY KEY (""TemplateBuilderId"", ""CategoryId""),
                    CONSTRAINT ""FK_TemplateBuilderGlobalCategories_ItemCategories_CategoryId""
                        FOREIGN KEY (""CategoryId"") REFERENCES ""ItemCategories"" (""Id"") ON DELETE RESTRICT,
                    CONSTRAINT ""FK_TemplateBuilderGlobalCategories_TemplateBuilders_TemplateBuilderId""
                        FOREIGN KEY (""TemplateBuilderId"") REFERENCES ""TemplateBuilders"" (""Id"") ON DELETE CASCADE
                );
            ");

            // Same reversal for the template-builder links; only the key pair survives.
            migrationBuilder.Sql(@"
                INSERT INTO ""TemplateBuilderGlobalCategories_old""
                    (""TemplateBuilderId"", ""CategoryId"")
                SELECT ""TemplateBuilderId"", ""CategoryId""
                FROM ""TemplateBuilderGlobalCategories"";
            ");

            migrationBuilder.Sql(@"DROP TABLE ""TemplateBuilderGlobalCategories"";");

            migrationBuilder.Sql(@"
                ALTER TABLE ""TemplateBuilderGlobalCategories_old""
                RENAME TO ""TemplateBuilderGlobalCategories"";
            ");

            // As above, uniqueness of the pair comes from the primary key.
            migrationBuilder.Sql(@"
                CREATE INDEX ""IX_TemplateBuilderGlobalCategories_CategoryId""
                ON ""TemplateBuilderGlobalCategories"" (""CategoryId"");
            ");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
