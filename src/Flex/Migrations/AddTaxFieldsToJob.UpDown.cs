/*
 * An Entity Framework Core migration that adds four non-null tax columns to the Jobs table and
 * then fills them from each job's organization settings. Down removes the same four columns.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations;

/// <inheritdoc />
[DbContext(typeof(ApplicationDbContext))]
[Migration("20260226174553_AddTaxFieldsToJob")]
public partial class AddTaxFieldsToJob : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The default of false fills rows that already exist, so the NOT NULL constraint holds
        // before the update below runs.
        migrationBuilder.AddColumn<bool>(
            name: "TaxCustomCharges",
            table: "Jobs",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<bool>(
            name: "TaxLabor",
            table: "Jobs",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<bool>(
            name: "TaxMaterials",
            table: "Jobs",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        // The decimal is stored in a TEXT column. In the update that follows, a job whose
        // organization has no OrganizationSettings row keeps the COALESCE fallbacks: TaxRate 0,
        // TaxMaterials 1 (true), and TaxLabor and TaxCustomCharges 0.
        migrationBuilder.AddColumn<decimal>(
            name: "TaxRate",
            table: "Jobs",
            type: "TEXT",
            nullable: false,
            defaultValue: 0m);

        // Populate from organization settings
        migrationBuilder.Sql(@"
                UPDATE Jobs SET
                    TaxRate = COALESCE((SELECT DefaultTaxRate FROM OrganizationSettings WHERE OrganizationSettings.OrganizationId = Jobs.OrganizationId), 0),
                    TaxMaterials = COALESCE((SELECT TaxMaterials FROM OrganizationSettings WHERE OrganizationSettings.OrganizationId = Jobs.OrganizationId), 1),
                    TaxLabor = COALESCE((SELECT TaxLabor FROM OrganizationSettings WHERE OrganizationSettings.OrganizationId = Jobs.OrganizationId), 0),
                    TaxCustomCharges = COALESCE((SELECT TaxCustomCharges FROM OrganizationSettings WHERE OrganizationSettings.OrganizationId = Jobs.OrganizationId), 0)
            ");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the columns loses the per-job values copied in by Up. OrganizationSettings
        // itself is not changed.
        migrationBuilder.DropColumn(
            name: "TaxCustomCharges",
            table: "Jobs");

        migrationBuilder.DropColumn(
            name: "TaxLabor",
            table: "Jobs");

        migrationBuilder.DropColumn(
            name: "TaxMaterials",
            table: "Jobs");

        migrationBuilder.DropColumn(
            name: "TaxRate",
            table: "Jobs");
    }
}
