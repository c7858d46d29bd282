/*
 * Rebuilds the two category junction tables for SQLite: Up replaces their composite key with an
 * autoincrement Id, renames the foreign-key columns (ItemsId to ItemId and so on) and adds sync
 * columns, while Down rebuilds the composite-key layout and discards the sync data. Each table
 * goes through the same sequence: create a copy under a temporary name, copy rows across, drop the
 * original, rename the copy, then create its indexes. The steps must run in that order, since the
 * copy needs the original's rows and the rename needs the original name to be free.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260204211251_AddSyncFieldsToJunctionTables")]
    public partial class AddSyncFieldsToJunctionTables : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite doesn't support DROP PRIMARY KEY or ADD IDENTITY via ALTER TABLE
            // We need to recreate the tables

            // Recreate ItemCategoryAssignments table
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

            // Copy existing data (they won't have SyncId yet, so generate new ones)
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

            // Drop old table and rename new one
            migrationBuilder.Sql(@"DROP TABLE ""ItemCategoryAssignments"";");
            // The rename must come after the drop, because the new table takes over the original
            // name.
            migrationBuilder.Sql(@"ALTER TABLE ""ItemCategoryAssignments_new"" RENAME TO ""ItemCategoryAssignments"";");

            // Recreate indexes
            migrationBuilder.Sql(@"CREATE INDEX ""IX_ItemCategoryAssignments_CategoryId"" ON ""ItemCategoryAssignments"" (""CategoryId"");");
            // Copied pairs cannot break this unique index, because the old layout keyed each row
            // on the same two columns, as the primary key that Down recreates shows.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_ItemCategoryAssignments_ItemId_CategoryId"" ON ""ItemCategoryAssignments"" (""ItemId"", ""CategoryId"");");
            // SyncId is NOT NULL with no default, so every insert into this table must supply its
            // own value, and this index rejects duplicates.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_ItemCategoryAssignments_SyncId"" ON ""ItemCategoryAssignments"" (""SyncId"");");

            // Same for ItemTemplateCategoryAssignments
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

            // The SyncId expression builds a random lowercase UUID-shaped string in the 8-4-4-4-12
            // form. It joins 8 hex digits, 4 more, a literal 4 plus 3 digits from a 2-byte blob
            // with its first digit cut off, one of 8, 9, a or b plus 3 more digits, and finally 12
            // digits. Copied rows get SyncVersion 1 instead of the column default of 0, are
            // flagged pending, and keep LastSyncedUtc NULL.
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

            // Dropping the old table also drops its indexes in SQLite, so the index names created
            // below do not clash with anything left behind.
            migrationBuilder.Sql(@"DROP TABLE ""ItemTemplateCategoryAssignments"";");
            // The rename is placed after the drop so the target name is free.
            migrationBuilder.Sql(@"ALTER TABLE ""ItemTemplateCategoryAssignments_new"" RENAME TO ""ItemTemplateCategoryAssignments"";");

            // This plain index is on CategoryId, which is not the leading column of the unique
            // pair index below.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_ItemTemplateCategoryAssignments_CategoryId"" ON ""ItemTemplateCategoryAssignments"" (""CategoryId"");");
            // The pair index keeps at most one row per template and category.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_ItemTemplateCategoryAssignments_ItemTemplateId_CategoryId"" ON ""ItemTemplateCategoryAssignments"" (""ItemTemplateId"", ""CategoryId"");");
            // This index rejects any duplicate SyncId on later inserts.
            migrationBuilder.Sql(@"CREATE UNIQUE INDEX ""IX_ItemTemplateCategoryAssignments_SyncId"" ON ""ItemTemplateCategoryAssignments"" (""SyncId"");");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverse the migration - recreate original tables without sync fields

            migrationBuilder.Sql(@"
                CREATE TABLE ""ItemCategoryAssignments_old"" (
                    ""CategoriesId"" INTEGER NOT NULL,
                    ""ItemsId"" INTEGER NOT NULL,
                    CONSTRAINT ""PK_ItemCategoryAssignments"" PRIMARY KEY (""CategoriesId"", ""ItemsId""),
                    CONSTRAINT ""FK_ItemCategoryAssignments_ItemCategories_CategoriesId"" FOREIGN KEY (""CategoriesId"") REFERENCES ""ItemCategories"" (""Id"") ON DELETE CASCADE,
                    CONSTRAINT ""FK_ItemCategoryAssignments_Items_ItemsId"" FOREIGN KEY (""ItemsId"") REFERENCES ""Items"" (""Id"") ON DELETE CASCADE
                );
            ");

            // Only the two key columns are copied, so Id and all sync values are lost. The unique
            // pair index from Up ensures no copied rows collide on the restored composite primary
            // key.
            migrationBuilder.Sql(@"
                INSERT INTO ""ItemCategoryAssignments_old"" (""CategoriesId"", ""ItemsId"")
                SELECT ""CategoryId"", ""ItemId""
                FROM ""ItemCategoryAssignments"";
            ");

            // This drop removes the Up table together with its SyncId and pair indexes.
            migrationBuilder.Sql(@"DROP TABLE ""ItemCategoryAssignments"";");
            // Renaming after the drop restores the original table name.
            migrationBuilder.Sql(@"ALTER TABLE ""ItemCategoryAssignments_old"" RENAME TO ""ItemCategoryAssignments"";");
            // Only ItemsId needs its own index, because CategoriesId leads the composite primary
            // key and lookups on it can use that key.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_ItemCategoryAssignments_ItemsId"" ON ""ItemCategoryAssignments"" (""ItemsId"");");

            // Same for ItemTemplateCategoryAssignments
            migrationBuilder.Sql(@"
                CREATE TABLE ""ItemTemplateCategoryAssignments_old"" (
                    ""CategoriesId"" INTEGER NOT NULL,
                    ""ItemTemplatesId"" INTEGER NOT NULL,
                    CONSTRAINT ""PK_ItemTemplateCategoryAssignments"" PRIMARY KEY (""CategoriesId"", ""ItemTemplatesId""),
                    CONSTRAINT ""FK_ItemTemplateCategoryAssignments_ItemCategories_CategoriesId"" FOREIGN KEY (""CategoriesId"") REFERENCES ""ItemCategories"" (""Id"") ON DELETE CASCADE,
                    CONSTRAINT ""FK_ItemTemplateCategoryAssignments_ItemTemplates_ItemTemplatesId"" FOREIGN KEY (""ItemTemplatesId"") REFERENCES ""ItemTemplates"" (""Id"") ON DELETE CASCADE
                );
            ");

            // As with the other table, the Id and sync columns are dropped here, and the pair
            // uniqueness from Up keeps the composite-key insert from conflicting.
            migrationBuilder.Sql(@"
                INSERT INTO ""ItemTemplateCategoryAssignments_old"" (""CategoriesId"", ""ItemTemplatesId"")
                SELECT ""CategoryId"", ""ItemTemplateId""
                FROM ""ItemTemplateCategoryAssignments"";
            ");

            // Dropping this table also removes the indexes Up created on it.
            migrationBuilder.Sql(@"DROP TABLE ""ItemTemplateCategoryAssignments"";");
            // The rename comes after the drop so the original name is available again.
            migrationBuilder.Sql(@"ALTER TABLE ""ItemTemplateCategoryAssignments_old"" RENAME TO ""ItemTemplateCategoryAssignments"";");
            // CategoriesId is already covered as the leading primary-key column, so only
            // ItemTemplatesId gets a separate index.
            migrationBuilder.Sql(@"CREATE INDEX ""IX_ItemTemplateCategoryAssignments_ItemTemplatesId"" ON ""ItemTemplateCategoryAssignments"" (""ItemTemplatesId"");");
        }
    }
}
