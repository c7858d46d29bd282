/*
 * Rolls the schema back by undoing what this release added, and is run when the migration is
 * reverted. Down first removes the foreign keys from Customers and Jobs and then drops six tables.
 * It then drops two indexes and the nineteen added columns across settings, pricing, job,
 * estimate, customer and address tables. Each step depends on the one before it, so the calls have
 * to stay in this order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    public partial class Release_2026_12_Atomic : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraints from Customers and Jobs are removed first, because the database
            // would refuse to drop the LeadSources and JobProgressTags tables while a constraint
            // still referenced them.
            migrationBuilder.DropForeignKey(
                name: "FK_Customers_LeadSources_LeadSourceId",
                table: "Customers");

            migrationBuilder.DropForeignKey(
                name: "FK_Jobs_JobProgressTags_ProgressTagId",
                table: "Jobs");

            // Dropping these tables deletes every row they hold, so rolling back cannot be undone
            // without a backup.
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

            // Both indexes cover ProgressTagId and LeadSourceId and are dropped before those
            // columns, since many providers reject dropping an indexed column.
            migrationBuilder.DropIndex(
                name: "IX_Jobs_ProgressTagId",
                table: "Jobs");

            migrationBuilder.DropIndex(
                name: "IX_Customers_LeadSourceId",
                table: "Customers");

            // Column drops discard their stored values, so settings, prices and member flags do
            // not survive a later reapply.
            migrationBuilder.DropColumn(
                name: "DefaultScheduleWindowMinutes",
                table: "OrganizationSettings");

            migrationBuilder.DropColumn(
                name: "RequireCompletionNotes",
                table: "OrganizationSettings");

            migrationBuilder.DropColumn(
                name: "ScheduleTimeSlots",
                table: "OrganizationSettings");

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

            // LeadSourceId is now free of its foreign key and index, so this drop can succeed.
            migrationBuilder.DropColumn(
                name: "LeadSourceId",
                table: "Customers");

            migrationBuilder.DropColumn(
                name: "LeadSourceSyncId",
                table: "Customers");

            migrationBuilder.DropColumn(
                name: "MembershipExpiresOn",
                table: "Customers");

            // Dropping IsPrimary is the last step, and it leaves the schema as it was before this
            // release.
            migrationBuilder.DropColumn(
                name: "IsPrimary",
                table: "CustomerAddresses");
        }
    }
}
