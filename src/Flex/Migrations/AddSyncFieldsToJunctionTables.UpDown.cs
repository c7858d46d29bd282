/*
 * Rebuilds the two category junction tables in SQLite so that each link row gets its own integer
 * key and sync bookkeeping columns, and rebuilds them back on rollback. Up and Down each handle
 * the tables one at a time with the same four steps: create a replacement table under a temporary
 * name, copy the rows across, drop the original, and rename the replacement. Indexes are then
 * created on the final name. Up renames the pair columns from plural to singular forms, and Down
 * maps them back and discards the sync columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Flex.Data;

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260204211251_AddSyncFieldsToJunctionTables")]
    public partial class AddSyncFieldsToJunctionTables : Migration
    {
        /// <summary>
        /// The table is recreated rather than altered because SQLite's ALTER TABLE cannot replace
        /// the primary key of an existing table. Both foreign keys keep cascade deletes, so
        /// removing an item or a category still removes its links.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rebuild ItemCategoryAssignments with sync fields
            migrationBuilder.Sql(@"
                CREATE TABLE ""ItemCategoryAssignments_new"" (
                    ""Id"" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    ""ItemId"" INTEGER NOT NULL,
                    ""CategoryId"" INTEGER NOT NULL,
                    ""SyncId"" TEXT NOT NULL,
                    ""LastSyncedUtc"" TEXT NULL,
                    ""SyncVersion"" INTEGER NOT NULL DEFAULT 0,
                    ""IsPendingSync"" INTEGER NOT NULL DEFAULT 1,
                    CONSTRAINT ""FK_ItemCategoryAssignments_Items_ItemId"" FOREIGN KEY (""ItemId"") REFERENCES ""Items"" (""Id"") ON DELETE CASCADE,
                    CONSTRAINT ""FK_ItemCategoryAssignments_ItemCategories_CategoryId"" FOREIGN KEY (""CategoryId"") REFERENCES ""ItemCategories"" (""Id"") ON DELETE CASCADE
                );
            ");

            // Every existing link is copied with SyncVersion 1 and IsPendingSync 1, so all of them
            // are marked as needing a sync, and LastSyncedUtc stays null. SyncId is random
            // lowercase version-4 style GUID text: 8 hex digits, then 4, then a literal 4 plus the
            // last 3 of a 4-digit hex, then one of 8, 9, a or b plus 3 more, then 12. For example,
            // an abs(random()) of 10 gives 10 % 4 + 1 = 3, which picks 'a'. Id is filled by
            // AUTOINCREMENT.
            migrationBuilder.Sql(@"
                INSERT INTO ""ItemCategoryAssignments_new"" (""ItemId"", ""CategoryId"", ""SyncId"", ""SyncVersion"", ""IsPendingSync"")
                SELECT
                    ""ItemsId"",
                    ""CategoriesId"",
                    lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' ||
                          substr(hex(randomblob(2)),2) || '-' ||
                          substr('89ab', abs(random()) % 4 + 1, 1) ||
                          substr(hex(randomblob(2)),2) || '-' || hex(randomblob(6))),
                    1,
                    1
                FROM ""ItemCategoryAssignments"";
            ");

            // The drop must come after the copy, because the copy reads from the original table.
            // Dropping it also removes its indexes and frees the name for the rename below.
            migrationBuilder.Sql(@"DROP TABLE ""ItemCategoryAssignments"";");

            migrationBuilder.Sql(@"ALTER TABLE ""ItemCategoryAssignments_new"" RENAME TO ""ItemCategoryAssignments"";");

            // Indexes are created only after the rename so that they attach to the final table
            // name. The unique pair index keeps the one-link-per-item-and-category rule that the
            // old composite key enforced.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_ItemCategoryAssignments_CategoryId"" ON ""ItemCategoryAssignments"" (""CategoryId"");");
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_ItemCategoryAssignments_ItemId_CategoryId"" ON ""ItemCategoryAssignments"" (""ItemId"", ""CategoryId"");");
            // Creating this unique index fails if two of the random SyncId values copied above
            // happen to match.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_ItemCategoryAssignments_SyncId"" ON ""ItemCategoryAssignments"" (""SyncId"");");

            // Rebuild ItemTemplateCategoryAssignments with sync fields
            migrationBuilder.Sql(@"
                CREATE TABLE ""ItemTemplateCategoryAssignments_new"" (
                    ""Id"" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    ""ItemTemplateId"" INTEGER NOT NULL,
                    ""CategoryId"" INTEGER NOT NULL,
                    ""SyncId"" TEXT NOT NULL,
                    ""LastSyncedUtc"" TEXT NULL,
                    ""SyncVersion"" INTEGER NOT NULL DEFAULT 0,
                    ""IsPendingSync"" INTEGER NOT NULL DEFAULT 1,
                    CONSTRAINT ""FK_ItemTemplateCategoryAssignments_ItemTemplates_ItemTemplateId"" FOREIGN KEY (""ItemTemplateId"") REFERENCES ""ItemTemplates"" (""Id"") ON DELETE CASCADE,
                    CONSTRAINT ""FK_ItemTemplateCategoryAssignments_ItemCategories_CategoryId"" FOREIGN KEY (""CategoryId"") REFERENCES ""ItemCategories"" (""Id"") ON DELETE CASCADE
                );
            ");

            // This is the same copy as for items: each template link gets a fresh random SyncId
            // and is flagged pending with SyncVersion 1, and ItemTemplatesId becomes
            // ItemTemplateId.
            migrationBuilder.Sql(@"
                INSERT INTO ""ItemTemplateCategoryAssignments_new"" (""ItemTemplateId"", ""CategoryId"", ""SyncId"", ""SyncVersion"", ""IsPendingSync"")
                SELECT
                    ""ItemTemplatesId"",
                    ""CategoriesId"",
                    lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' ||
                          substr(hex(randomblob(2)),2) || '-' ||
                          substr('89ab', abs(random()) % 4 + 1, 1) ||
                          substr(hex(randomblob(2)),2) || '-' || hex(randomblob(6))),
                    1,
                    1
                FROM ""ItemTemplateCategoryAssignments"";
            ");

            migrationBuilder.Sql(@"DROP TABLE ""ItemTemplateCategoryAssignments"";");

            migrationBuilder.Sql(@"ALTER TABLE ""ItemTemplateCategoryAssignments_new"" RENAME TO ""ItemTemplateCategoryAssignments"";");

            migrationBuilder.Sql(@"CREATE INDEX ""IX_ItemTemplateCategoryAssignments_CategoryId"" ON ""ItemTemplateCategoryAssignments"" (""CategoryId"");");
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_ItemTemplateCategoryAssignments_ItemTemplateId_CategoryId"" ON ""ItemTemplateCategoryAssignments"" (""ItemTemplateId"", ""CategoryId"");");
            // As with items, the pair index stands in for the composite key, and SyncId must be
            // unique per row.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_ItemTemplateCategoryAssignments_SyncId"" ON ""ItemTemplateCategoryAssignments"" (""SyncId"");");
        }

        /// <summary>
        /// Restores the composite-key layout. The per-row Id, SyncId, LastSyncedUtc, SyncVersion
        /// and IsPendingSync values are lost, and running Up again generates new SyncIds instead of
        /// restoring them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Revert ItemCategoryAssignments to original structure
            migrationBuilder.Sql(@"
                CREATE TABLE ""ItemCategoryAssignments_old"" (
                    ""CategoriesId"" INTEGER NOT NULL,
                    ""ItemsId"" INTEGER NOT NULL,
                    CONSTRAINT ""PK_ItemCategoryAssignments"" PRIMARY KEY (""CategoriesId"", ""ItemsId""),
                    CONSTRAINT ""FK_ItemCategoryAssignments_ItemCategories_CategoriesId"" FOREIGN KEY (""CategoriesId"") REFERENCES ""ItemCategories"" (""Id"") ON DELETE CASCADE,
                    CONSTRAINT ""FK_ItemCategoryAssignments_Items_ItemsId"" FOREIGN KEY (""ItemsId"") REFERENCES ""Items"" (""Id"") ON DELETE CASCADE
                );
            ");

            // The columns are mapped back: CategoryId feeds CategoriesId and ItemId feeds ItemsId.
            // The composite primary key accepts every row because Up's unique pair index already
            // prevented duplicate pairs.
            migrationBuilder.Sql(@"
                INSERT INTO ""ItemCategoryAssignments_old"" (""CategoriesId"", ""ItemsId"")
                SELECT ""CategoryId"", ""ItemId""
                FROM ""ItemCategoryAssignments"";
            ");

            migrationBuilder.Sql(@"DROP TABLE ""ItemCategoryAssignments"";");

            migrationBuilder.Sql(@"ALTER TABLE ""ItemCategoryAssignments_old"" RENAME TO ""ItemCategoryAssignments"";");

            // The composite key leads with CategoriesId, so it already covers lookups by category;
            // this index serves lookups by item.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_ItemCategoryAssignments_ItemsId"" ON ""ItemCategoryAssignments"" (""ItemsId"");");

            // Revert ItemTemplateCategoryAssignments to original structure
            migrationBuilder.Sql(@"
                CREATE TABLE ""ItemTemplateCategoryAssignments_old"" (
                    ""CategoriesId"" INTEGER NOT NULL,
                    ""ItemTemplatesId"" INTEGER NOT NULL,
                    CONSTRAINT ""PK_ItemTemplateCategoryAssignments"" PRIMARY KEY (""CategoriesId"", ""ItemTemplatesId""),
                    CONSTRAINT ""FK_ItemTemplateCategoryAssignments_ItemCategories_CategoriesId"" FOREIGN KEY (""CategoriesId"") REFERENCES ""ItemCategories"" (""Id"") ON DELETE CASCADE,
                    CONSTRAINT ""FK_ItemTemplateCategoryAssignments_ItemTemplates_ItemTemplatesId"" FOREIGN KEY (""ItemTemplatesId"") REFERENCES ""ItemTemplates"" (""Id"") ON DELETE CASCADE
                );
            ");

            // This is the same reverse mapping for templates: CategoryId goes to CategoriesId and
            // ItemTemplateId goes to ItemTemplatesId, with the sync columns dropped.
            migrationBuilder.Sql(@"
                INSERT INTO ""ItemTemplateCategoryAssignments_old"" (""CategoriesId"", ""ItemTemplatesId"")
                SELECT ""CategoryId"", ""ItemTemplateId""
                FROM ""ItemTemplateCategoryAssignments"";
            ");

            migrationBuilder.Sql(@"DROP TABLE ""ItemTemplateCategoryAssignments"";");

            migrationBuilder.Sql(@"ALTER TABLE ""ItemTemplateCategoryAssignments_old"" RENAME TO ""ItemTemplateCategoryAssignments"";");

            // As with items, only the second column of the composite key needs its own index.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_ItemTemplateCategoryAssignments_ItemTemplatesId"" ON ""ItemTemplateCategoryAssignments"" (""ItemTemplatesId"");");
        }
    }
}
