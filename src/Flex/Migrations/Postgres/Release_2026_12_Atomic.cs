/*
 * Reverts this migration's PostgreSQL schema changes through EF Core's MigrationBuilder, which
 * runs Down when the migration is rolled back. It removes foreign keys first, then whole tables,
 * then indexes, and finally the added columns on existing tables. The order matters: constraints
 * must be gone before the tables they point at, and each index must be gone before its column.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations.Postgres
{
    /// <summary>
    /// Unified migration covering every backend change since the last released baseline —
    /// progress tags, rate type, lead sources, customer tags, member flags,
    /// required pre-inspection items, primary address labeling, report prefs, and
    /// the schedule settings page.
    /// </summary>
    public partial class Release_2026_12_Atomic : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both foreign keys go first because they point from Customers and Jobs into
            // LeadSources and JobProgressTags, and PostgreSQL refuses to drop a table that a
            // foreign key still references.
            migrationBuilder.DropForeignKey(
                name: "FK_Customers_LeadSources_LeadSourceId",
                table: "Customers");

            migrationBuilder.DropForeignKey(
                name: "FK_Jobs_JobProgressTags_ProgressTagId",
                table: "Jobs");

            // Dropping a table discards every row in it, so the tag, lead source and report
            // preference data is lost and is not restored by applying the migration again.
            migrationBuilder.DropTable(
                name: "CustomerTags");

            migrationBuilder.DropTable(
                name: "JobProgressTags");

            migrationBuilder.DropTable(
                name: "JobTags");

            migrationBuilder.DropTable(
                name: "LeadSources");

            migrationBuilder.DropTable(
                name: "UserReportPreferences");

            migrationBuilder.DropTable(
                name: "Tags");

            // Each index is dropped before its column, because PostgreSQL removes an index
            // together with its column, and a later DropIndex on a missing index would fail.
            migrationBuilder.DropIndex(
                name: "IX_Jobs_ProgressTagId",
                table: "Jobs");

            migrationBuilder.DropIndex(
                name: "IX_Customers_LeadSourceId",
                table: "Customers");

            // These three OrganizationSettings columns lose their stored values for every
            // organization row.
            migrationBuilder.DropColumn(
                name: "DefaultScheduleWindowMinutes",
                table: "OrganizationSettings");

            migrationBuilder.DropColumn(
                name: "RequireCompletionNotes",
                table: "OrganizationSettings");

            migrationBuilder.DropColumn(
                name: "ScheduleTimeSlots",
                table: "OrganizationSettings");

            // MemberRate and the IsMemberPrice flags are removed from each table separately, and
            // nothing copies their values elsewhere first.
            migrationBuilder.DropColumn(
                name: "MemberRate",
                table: "LaborRates");

            migrationBuilder.DropColumn(
                name: "IsMemberPrice",
                table: "LaborItems");

            migrationBuilder.DropColumn(
                name: "CreatedAs",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "ProgressTagChangedUtc",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "ProgressTagId",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "ProgressTagSyncId",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "IsMemberPrice",
                table: "JobItems");

            // IsRequired is dropped from both the per-estimate items and the template items.
            migrationBuilder.DropColumn(
                name: "IsRequired",
                table: "JobEstimatePreInspectionItems");

            migrationBuilder.DropColumn(
                name: "IsMemberPrice",
                table: "JobEstimateOptionMaterials");

            migrationBuilder.DropColumn(
                name: "IsMemberPrice",
                table: "JobEstimateOptionLabors");

            migrationBuilder.DropColumn(
                name: "IsRequired",
                table: "EstimatePreInspectionTemplateItems");

            migrationBuilder.DropColumn(
                name: "IsMember",
                table: "Customers");

            // The foreign key and index on LeadSourceId were already removed earlier in this
            // method, so nothing still depends on this column.
            migrationBuilder.DropColumn(
                name: "LeadSourceId",
                table: "Customers");

            migrationBuilder.DropColumn(
                name: "LeadSourceSyncId",
                table: "Customers");

            migrationBuilder.DropColumn(
                name: "MembershipExpiresOn",
                table: "Customers");

            migrationBuilder.DropColumn(
                name: "IsPrimary",
                table: "CustomerAddresses");
        }
    }
}
