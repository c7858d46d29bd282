using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Flex.Migrations;

/// <summary>
/// Data-only migration to populate missing RowVersion and CreatedAt values
/// for existing ItemTemplateBarcode records.
/// </summary>
[DbContext(typeof(Flex.Data.ApplicationDbContext))]
[Migration("20251113182002_UpdateExistingTemplateBarcodeRowVersions")]
public partial class UpdateExistingTemplateBarcodeRowVersions : Migration
{
    /// <summary>
    /// Only rows whose RowVersion is NULL or zero-length are touched, so running this again leaves
    /// rows that already hold a token alone. CreatedAt is filled only when missing, using SQLite's
    /// UTC 'now' text.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Set RowVersion for records that don't have it
        // SQLite compatible: Generate random 8-byte BLOB for concurrency control
        migrationBuilder.Sql(@"
                UPDATE ItemTemplateBarcodes
                SET RowVersion = randomblob(8),
                    CreatedAt = COALESCE(CreatedAt, datetime('now'))
                WHERE RowVersion IS NULL OR length(RowVersion) = 0;
            ");
    }

    /// <summary>
    /// Left empty on purpose: reverting does not clear the generated tokens or timestamps.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // No rollback needed - this is a data fix, not a schema change
        // RowVersion and CreatedAt will remain as they are
    }
}
