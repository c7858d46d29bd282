/*
 * Backfills ItemTemplateBarcodes rows that have a null or empty RowVersion with a random 8-byte
 * value, and gives them the current time if CreatedAt is missing; Down leaves the data unchanged.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Flex.Migrations;

[DbContext(typeof(ApplicationDbContext))]
[Migration("20251113182002_UpdateExistingTemplateBarcodeRowVersions")]
public partial class UpdateExistingTemplateBarcodeRowVersions : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // randomblob and datetime('now') are SQLite functions. COALESCE keeps an existing
        // CreatedAt and only fills nulls.
        migrationBuilder.Sql(@"
                UPDATE ItemTemplateBarcodes
                SET RowVersion = randomblob(8),
                    CreatedAt = COALESCE(CreatedAt, datetime('now'))
                WHERE RowVersion IS NULL OR length(RowVersion) = 0;
            ");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // No rollback needed - this is a data migration
    }
}
