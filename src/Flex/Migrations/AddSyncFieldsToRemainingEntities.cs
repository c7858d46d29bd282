/*
 * Migrates a SQLite schema so that every table in _allSyncableTables carries the four sync
 * tracking columns, adds nullable SyncId reference columns to a handful of tables, and rebuilds
 * the two template-builder link tables with a surrogate Id key. Up runs strictly in sequence:
 * columns are added, the link tables are recreated, generated GUID text is written into SyncId,
 * the link tables' parent SyncIds are copied in, and finally every row is flagged pending at
 * version 1. Down walks the same table list to drop the columns and rebuilds the link tables with
 * composite keys, discarding the generated Ids and sync data. The shared list is what both
 * directions loop over, so a table added to it is handled by each of those loops.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations;

/// <summary>
/// Comprehensive migration that adds SyncId and sync tracking fields to ALL remaining entities.
///
/// Entities affected:
/// - ActionHistory, Notifications, NotificationDismissals, WebhookLogs
/// - TemplateBuilderPropertyOptionCategory, TemplateBuilderGlobalCategory
/// - ApplicationUser (AspNetUsers), and 80+ other entities (now included in this migration)
/// </summary>
[DbContext(typeof(Flex.Data.ApplicationDbContext))]
[Migration("20260126200000_AddSyncFieldsToRemainingEntities")]
public class AddSyncFieldsToRemainingEntities : Migration
{
    /// <summary>
    /// Complete list of all syncable tables for the v2 sync system.
    /// </summary>
    private readonly string[] _allSyncableTables =
    [
        // Core Entities
        "Jobs", "Customers", "CustomerAddresses", "Invoices", "InvoiceLineItems",
        "Items", "JobItems", "LaborItems", "LocationTransferLogs", "CustomCharges",
        "Organizations", "AspNetUsers",

        // Item Templates & Categories
        "ItemTemplates", "ItemCategories", "Locations", "LocationTypes", "LaborRates",
        "ItemBarcodes", "ItemProperties", "ItemChangeLogs", "ItemTemplateProperties",
        "ItemTemplateBarcodes", "ItemTemplateSimilarities", "ItemStockThresholds",

        // Bundles
        "Bundles", "BundleTemplates", "BundleTemplateItems", "Kits", "KitItems",

        // Location Transfers
        "LocationTransferItems", "TransferApprovals", "TransferTemplates",
        "TransferTemplateWaypoints", "TransferWaypoints",

        // Properties & Calculations
        "CategoryProperties", "PropertyCalculations", "CalculationPropertyReferences",
        "CalculationDependencies",

        // Template Builder
        "TemplateBuilders", "TemplateBuilderProperties", "TemplateBuilderPropertyOptions",

        // Jobs & Estimates
        "JobStatusDefinitions", "JobUpdates", "JobEstimateOptions", "JobEstimateOptionMaterials",
        "JobEstimateOptionLabors", "JobEstimateOptionCharges", "EstimatePreInspectionTemplates",
        "EstimatePreInspectionTemplateSections", "EstimatePreInspectionTemplateItems",
        "JobEstimatePreInspections", "JobEstimatePreInspectionItems",
        "JobEstimatePreInspectionSnapshots",

        // Invoicing & Payments
        "InvoiceNotes", "InvoicePayments", "Payments",

        // Sales Orders
        "SalesOrders", "SalesOrderItems", "SalesOrderTransfers", "SalesOrderShipments",
        "SalesOrderSourceLocations",

        // Purchase Orders
        "PurchaseOrders", "PurchaseOrderItems", "PurchaseOrderShipments",

        // Receiving
        "ReceivingSessions", "ReceivedItems",

        // Vendors & Task Templates
        "Vendors", "VendorBundleTemplates", "TaskTemplates", "TaskTemplateItems",
        "TaskTemplateLaborRates",

        // Imports
        "ImportJobs", "ImportTemplates", "PresetProperties", "HeaderSynonyms",

        // Organization Settings
        "OrganizationJobTypes", "OrganizationSettings", "CustomRoles", "GlobalVariables",
        "SystemSettings", "ReferenceTables", "StockAlerts",

        // Activity/Logs
        "ActionHistory", "Notifications", "NotificationDismissals", "WebhookLogs"
    ];

    /// <summary>
    /// Every statement is queued on migrationBuilder and runs in the order added, and later steps
    /// read columns and values written by earlier ones, so the steps must not be reordered. For
    /// example, step 4's subqueries need the parent tables' SyncIds generated earlier in step 4,
    /// and step 5's UPDATE assumes the step 1 columns exist on each listed table.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // ========================================
        // STEP 1: Add SyncId columns to ALL tables that don't have them
        // (80+ tables: Orgs, Customers, Jobs, Items, Invoices, etc.)
        // ========================================
        foreach (var table in _allSyncableTables)
        {
            // SQLite only accepts a new NOT NULL column when it has a default, so every existing
            // row receives Guid.Empty here. Step 4 later overwrites it with generated text, one
            // value per row.
            migrationBuilder.AddColumn<Guid>(
                name: "SyncId",
                table: table,
                type: "TEXT",
                nullable: false,
                defaultValue: Guid.Empty);

            // Nullable with no default, so existing rows start with NULL, and no later step in Up
            // assigns it.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastSyncedUtc",
                table: table,
                type: "TEXT",
                nullable: true,
                defaultValue: null);

            // The 0 given to existing rows does not last: step 5 sets SyncVersion to 1 on every
            // row of every listed table.
            migrationBuilder.AddColumn<int>(
                name: "SyncVersion",
                table: table,
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // SQLite stores booleans as INTEGER 0/1, so false becomes 0 here. Step 5 rewrites it
            // to 1, which flags all pre-existing rows as pending.
            migrationBuilder.AddColumn<bool>(
                name: "IsPendingSync",
                table: table,
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        // ========================================
        // STEP 2: Add scalar GUID columns for previously JSON-serialized Id arrays
        // ========================================
        migrationBuilder.AddColumn<string>(
            name: "DirectCategorySyncIds",
            table: "Items",
            type: "TEXT",
            nullable: true);

        // In this step the plural-named columns are string-typed TEXT and the singular ones are
        // Guid. All of them are nullable and none is filled anywhere in Up, so existing rows read
        // NULL.
        migrationBuilder.AddColumn<string>(
            name: "DirectCategorySyncIds",
            table: "ItemTemplates",
            type: "TEXT",
            nullable: true);

        // Same shape as the category columns above, but on the transfer item table. That table is
        // also in _allSyncableTables, so it gains the four tracking columns in step 1 as well.
        migrationBuilder.AddColumn<string>(
            name: "GroupedItemSyncIds",
            table: "LocationTransferItems",
            type: "TEXT",
            nullable: true);

        // Invoices gets two columns: a string-typed one for the plural source reference here and,
        // below, a single Guid reference.
        migrationBuilder.AddColumn<string>(
            name: "SourceInvoiceSyncIds",
            table: "Invoices",
            type: "TEXT",
            nullable: true);

        // A nullable Guid stored as TEXT. After this migration it is NULL for every existing
        // invoice, because nothing in Up writes it.
        migrationBuilder.AddColumn<Guid>(
            name: "ConsolidatedIntoInvoiceSyncId",
            table: "Invoices",
            type: "TEXT",
            nullable: true);

        // JobStatusDefinitions receives only this string column in step 2. Its tracking columns
        // come from the step 1 loop, since the table is in the shared list.
        migrationBuilder.AddColumn<string>(
            name: "AllowedTransitionSyncIds",
            table: "JobStatusDefinitions",
            type: "TEXT",
            nullable: true);

        // Notifications gets four optional Guid references, one per related entity kind. Each is
        // nullable on its own, so a row can hold any subset of them.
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

        // ActionHistory gets two Guid references, one to an item and one to the action that undid
        // this one. Both start as NULL on existing rows.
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

        // ItemChangeLogs gets old/new pairs for location and parent, four nullable Guid columns in
        // total, and Down drops each one individually.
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

        // ========================================
        // STEP 3: Restructure composite-key tables to add entity Id PKs
        // ========================================
        // TemplateBuilderPropertyOptionCategory: Create new table with Id PK
        // Using raw SQL to avoid EF Core SQLite limitations with AddColumn + IDENTITY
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

        // Copy data from old table to new table (excluding new columns)
        migrationBuilder.Sql(@"
                INSERT INTO ""TemplateBuilderPropertyOptionCategories_new""
                    (""TemplateBuilderPropertyOptionId"", ""CategoryId"")
                SELECT ""TemplateBuilderPropertyOptionId"", ""CategoryId""
                FROM ""TemplateBuilderPropertyOptionCategories"";
            ");

        // Drop old table and rename new one
        migrationBuilder.Sql(@"DROP TABLE ""TemplateBuilderPropertyOptionCategories"";");
        // The rename must come after the DROP so that the original name is free. The new table was
        // created with the final PK and FK constraint names, so only the table itself needs
        // renaming. The rows copied above kept their option and category values, got fresh
        // AUTOINCREMENT Ids, and took the column defaults for all sync fields.
        migrationBuilder.Sql(@"
                ALTER TABLE ""TemplateBuilderPropertyOptionCategories_new""
                RENAME TO ""TemplateBuilderPropertyOptionCategories"";
            ");

        // Create indexes
        migrationBuilder.Sql(@"
                CREATE UNIQUE INDEX ""IX_TemplateBuilderPropertyOptionCategories_OptionId_CategoryId""
                ON ""TemplateBuilderPropertyOptionCategories"" (""TemplateBuilderPropertyOptionId"", ""CategoryId"");
            ");
        // DROP TABLE removed the old table's indexes, so they are recreated after the rename. This
        // index serves lookups by CategoryId, which the unique (option, category) index cannot do
        // because it leads with the option column. The unique index keeps the one-row-per-pair
        // rule that the old composite key enforced.
        migrationBuilder.Sql(@"
                CREATE INDEX ""IX_TemplateBuilderPropertyOptionCategories_CategoryId""
                ON ""TemplateBuilderPropertyOptionCategories"" (""CategoryId"");
            ");

        // TemplateBuilderGlobalCategory: Create new table with Id PK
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

        // Copy data
        migrationBuilder.Sql(@"
                INSERT INTO ""TemplateBuilderGlobalCategories_new""
                    (""TemplateBuilderId"", ""CategoryId"")
                SELECT ""TemplateBuilderId"", ""CategoryId""
                FROM ""TemplateBuilderGlobalCategories"";
            ");

        // Drop old table and rename new one
        migrationBuilder.Sql(@"DROP TABLE ""TemplateBuilderGlobalCategories"";");
        // Same drop-then-rename sequence as the option-category table. The copy keeps only
        // TemplateBuilderId and CategoryId, so each row gets a new Id and default sync values
        // before the rename.
        migrationBuilder.Sql(@"
                ALTER TABLE ""TemplateBuilderGlobalCategories_new""
                RENAME TO ""TemplateBuilderGlobalCategories"";
            ");

        // Create indexes
        migrationBuilder.Sql(@"
                CREATE UNIQUE INDEX ""IX_TemplateBuilderGlobalCategories_TemplateBuilderId_CategoryId""
                ON ""TemplateBuilderGlobalCategories"" (""TemplateBuilderId"", ""CategoryId"");
            ");
        // Mirrors the option-category indexes: the unique pair index allows one row per builder
        // and category, and this index serves CategoryId lookups.
        migrationBuilder.Sql(@"
                CREATE INDEX ""IX_TemplateBuilderGlobalCategories_CategoryId""
                ON ""TemplateBuilderGlobalCategories"" (""CategoryId"");
            ");

        // ========================================
        // STEP 4: Generate SyncId (GUID) for existing rows
        // ========================================
        // Generate GUIDs in SQLite format with dashes
        foreach (var table in _allSyncableTables)
        {
            // Builds a version-4-style UUID string for each row. It takes 8 hex digits from
            // randomblob(4) and 4 from randomblob(2). Next comes '4' plus 3 digits, since substr
            // from position 2 drops the first of 4. Then one of 8, 9, a or b is picked by
            // abs(random()) % 4 + 1, which gives 1..4, followed by 3 more digits. Finally 12
            // digits come from randomblob(6), for 32 hex digits and 36 characters with dashes.
            // randomblob is evaluated per row, and only rows still matching the WHERE placeholder
            // are touched.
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

        // Generate GUIDs for the new composite-key tables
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
        // Same generator as the loop above, applied to the second link table. The two UPDATEs that
        // follow copy parent SyncIds into the link tables through correlated subqueries. They
        // depend on the loop above having filled SyncId on TemplateBuilderPropertyOptions,
        // TemplateBuilders and ItemCategories. A link row whose subquery matched no parent would
        // yield NULL, which the NOT NULL columns reject.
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

        // Populate FK SyncIds for TemplateBuilderPropertyOptionCategories (needed for mapping)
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

        // Populate FK SyncIds for TemplateBuilderGlobalCategories (needed for mapping)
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

        // ========================================
        // STEP 5: Mark all existing rows as pending sync for initial push
        // ========================================
        foreach (var table in _allSyncableTables)
        {
            // There is no WHERE clause, so every row of every listed table is set to pending at
            // version 1, regardless of its earlier values.
            migrationBuilder.Sql($@"
                    UPDATE ""{table}""
                    SET ""IsPendingSync"" = 1, ""SyncVersion"" = 1;
                ");
        }

        // Mark new tables as pending sync
        migrationBuilder.Sql(@"
                UPDATE ""TemplateBuilderPropertyOptionCategories""
                SET ""IsPendingSync"" = 1, ""SyncVersion"" = 1;
            ");
        // The two link tables are not in _allSyncableTables, so they need their own statements
        // here, just as they did for SyncId generation.
        migrationBuilder.Sql(@"
                UPDATE ""TemplateBuilderGlobalCategories""
                SET ""IsPendingSync"" = 1, ""SyncVersion"" = 1;
            ");
    }

    /// <summary>
    /// Undoes Up in reverse groups: first the tracking columns, then the step 2 columns, then the
    /// link-table rebuilds. Generated SyncIds, pending flags and versions are discarded, so running
    /// Up again produces new GUIDs rather than the earlier ones.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Remove sync columns from all tables
        foreach (var table in _allSyncableTables)
        {
            // All four step 1 columns are dropped for each table in the same shared list, so Up
            // and Down stay matched as long as both read _allSyncableTables.
            migrationBuilder.DropColumn(name: "SyncId", table: table);
            migrationBuilder.DropColumn(name: "LastSyncedUtc", table: table);
            migrationBuilder.DropColumn(name: "SyncVersion", table: table);
            migrationBuilder.DropColumn(name: "IsPendingSync", table: table);
        }

        // Remove new scalar GUID columns
        migrationBuilder.DropColumn(name: "DirectCategorySyncIds", table: "Items");
        // Each drop in this block pairs with one AddColumn in Up's step 2, so adding or removing a
        // column there needs the matching change here.
        migrationBuilder.DropColumn(name: "DirectCategorySyncIds", table: "ItemTemplates");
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

        // Restore TemplateBuilderPropertyOptionCategory to composite key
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

        // Only the two key columns are copied back, so Id, the parent SyncIds and the sync
        // tracking columns disappear with the dropped table. The unique (option, category) index
        // from Up means no pair appears twice, so the insert cannot collide on the restored
        // composite primary key.
        migrationBuilder.Sql(@"
                INSERT INTO ""TemplateBuilderPropertyOptionCategories_old""
                    (""TemplateBuilderPropertyOptionId"", ""CategoryId"")
                SELECT ""TemplateBuilderPropertyOptionId"", ""CategoryId""
                FROM ""TemplateBuilderPropertyOptionCategories"";
            ");

        // Dropping the Id-keyed table also removes both of its indexes, including the unique pair
        // index.
        migrationBuilder.Sql(@"DROP TABLE ""TemplateBuilderPropertyOptionCategories"";");
        migrationBuilder.Sql(@"
                ALTER TABLE ""TemplateBuilderPropertyOptionCategories_old""
                RENAME TO ""TemplateBuilderPropertyOptionCategories"";
            ");
        // Only the CategoryId index is restored. The composite primary key now enforces pair
        // uniqueness and serves option-first lookups, which the unique index did before.
        migrationBuilder.Sql(@"
                CREATE INDEX ""IX_TemplateBuilderPropertyOptionCategories_CategoryId""
                ON ""TemplateBuilderPropertyOptionCategories"" (""CategoryId"");
            ");

        // Restore TemplateBuilderGlobalCategory to composite key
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

        // Same reduction to the two key columns for the global-category link table. The unique
        // index created in Up guarantees that the copied pairs fit the composite key.
        migrationBuilder.Sql(@"
                INSERT INTO ""TemplateBuilderGlobalCategories_old""
                    (""TemplateBuilderId"", ""CategoryId"")
                SELECT ""TemplateBuilderId"", ""CategoryId""
                FROM ""TemplateBuilderGlobalCategories"";
            ");

        // Dropping first frees the original table name for the rename, and the table's indexes go
        // with it.
        migrationBuilder.Sql(@"DROP TABLE ""TemplateBuilderGlobalCategories"";");
        migrationBuilder.Sql(@"
                ALTER TABLE ""TemplateBuilderGlobalCategories_old""
                RENAME TO ""TemplateBuilderGlobalCategories"";
            ");
        // As above, the composite key takes over from the unique pair index, so only the
        // CategoryId index is rebuilt.
        migrationBuilder.Sql(@"
                CREATE INDEX ""IX_TemplateBuilderGlobalCategories_CategoryId""
                ON ""TemplateBuilderGlobalCategories"" (""CategoryId"");
            ");
    }

    /// <summary>
    /// The body is empty, so this migration adds no model configuration of its own. The DbContext
    /// and Migration attributes on the class bind it to ApplicationDbContext and give the id by
    /// which EF Core orders it among migrations.
    /// </summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
    }
}
