/*
 * Adds a nullable PendingTemplateName text column, capped at 200 characters, to the ImportJobs
 * table when migrating up, and removes it when migrating down.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations;

/// <inheritdoc />
[DbContext(typeof(ApplicationDbContext))]
[Migration("20251002172152_AddPendingTemplateNameToImportJob")]
public partial class AddPendingTemplateNameToImportJob : Migration
{
  /// <inheritdoc />
  protected override void Up(MigrationBuilder migrationBuilder)
  {
    // Because the column is nullable, existing rows need no default value and read as null.
    _ = migrationBuilder.AddColumn<string>(
        name: "PendingTemplateName",
        table: "ImportJobs",
        type: "TEXT",
        maxLength: 200,
        nullable: true);
  }

  /// <inheritdoc />
  protected override void Down(MigrationBuilder migrationBuilder)
  {
    // Dropping the column discards any values stored in it.
    _ = migrationBuilder.DropColumn(
        name: "PendingTemplateName",
        table: "ImportJobs");
  }
}
