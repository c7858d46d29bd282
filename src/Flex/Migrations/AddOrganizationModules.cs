/*
 * Reverts a schema change by removing the OrganizationModules table and the Industry column from
 * OrganizationSettings, and by rebuilding three ItemProperties indexes as unique, filtered
 * indexes.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations;

/// <inheritdoc />
public partial class AddOrganizationModules : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "OrganizationModules");

        // Each index is dropped before it is recreated under the same name below, because creating
        // an index whose name already exists on the table would fail.
        migrationBuilder.DropIndex(
            name: "IX_ItemProperties_BundleTemplateItemId_PropertyName",
            table: "ItemProperties");

        migrationBuilder.DropIndex(
            name: "IX_ItemProperties_ItemId_PropertyName",
            table: "ItemProperties");

        migrationBuilder.DropIndex(
            name: "IX_ItemProperties_KitItemId_PropertyName",
            table: "ItemProperties");

        migrationBuilder.DropColumn(
            name: "Industry",
            table: "OrganizationSettings");

        // Here a property name may appear only once per non-null BundleTemplateItemId; rows whose
        // BundleTemplateItemId is null are excluded by the filter, so two such rows both named
        // Color never collide.
        migrationBuilder.CreateIndex(
            name: "IX_ItemProperties_BundleTemplateItemId_PropertyName",
            table: "ItemProperties",
            columns: new[] { "BundleTemplateItemId", "PropertyName" },
            unique: true,
            filter: "[BundleTemplateItemId] IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_ItemProperties_ItemId_PropertyName",
            table: "ItemProperties",
            columns: new[] { "ItemId", "PropertyName" },
            unique: true,
            filter: "[ItemId] IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_ItemProperties_KitItemId_PropertyName",
            table: "ItemProperties",
            columns: new[] { "KitItemId", "PropertyName" },
            unique: true,
            filter: "[KitItemId] IS NOT NULL");
    }
}
