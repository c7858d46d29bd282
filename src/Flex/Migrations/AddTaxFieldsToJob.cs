/*
 * Adds per-job tax settings to the Jobs table and fills them for existing jobs from each job's
 * organization settings, and Down removes them again. Up must add all four columns before the
 * UPDATE that writes to them.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260226174553_AddTaxFieldsToJob")]
    public partial class AddTaxFieldsToJob : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default lets this non-null column be added to rows that already exist; the
            // UPDATE below then overwrites it on every existing job.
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

            // The decimal rate is stored as TEXT and defaults to 0.
            migrationBuilder.AddColumn<decimal>(
                name: "TaxRate",
                table: "Jobs",
                type: "TEXT",
                nullable: false,
                defaultValue: 0m);

            // With no WHERE clause, every job row is updated. Each value comes from the
            // OrganizationSettings row with the same OrganizationId. If no row matches, or its
            // value is NULL, COALESCE supplies a fallback: such a job ends with TaxRate 0,
            // TaxMaterials 1 (taxed), and labor and custom charges untaxed.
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
            // Dropping the columns discards the per-job values written in Up; applying Up again
            // re-copies them from the current organization settings.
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
}
