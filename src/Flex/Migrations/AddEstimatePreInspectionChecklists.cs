/*
 * Reverses the estimate pre-inspection checklist schema change by dropping six tables in a fixed
 * order, templates last, through Entity Framework Core's migration builder.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Flex.Data;

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20251216195352_AddEstimatePreInspectionChecklists")]
    public partial class AddEstimatePreInspectionChecklists : Migration
    {
        /// <summary>
        /// Entity Framework Core calls this when rolling the migration back; dropping the tables
        /// also discards every row stored in them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "JobEstimatePreInspectionItems");

            migrationBuilder.DropTable(
                name: "JobEstimatePreInspectionSnapshots");

            migrationBuilder.DropTable(
                name: "EstimatePreInspectionTemplateItems");

            migrationBuilder.DropTable(
                name: "JobEstimatePreInspections");

            migrationBuilder.DropTable(
                name: "EstimatePreInspectionTemplateSections");

            migrationBuilder.DropTable(
                name: "EstimatePreInspectionTemplates");
        }
    }
}
