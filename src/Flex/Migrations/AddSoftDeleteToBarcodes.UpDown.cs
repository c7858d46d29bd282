/*
 * Adds soft-delete columns to the item barcode and item template barcode tables, and makes the
 * unique barcode index on item barcodes apply only to rows not marked deleted. Up drops that
 * index, adds the columns, then rebuilds the index with a filter on IsDeleted. Down removes the
 * filtered index and the columns, then restores the unfiltered unique index.
 */
#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260303150140_AddSoftDeleteToBarcodes")]
    public partial class AddSoftDeleteToBarcodes : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The index is dropped first because it is recreated with a filter on IsDeleted, and
            // that column must exist before the filter can refer to it.
            migrationBuilder.DropIndex(
                name: "IX_ItemBarcode_Item_Value_Type",
                table: "ItemBarcodes");

            migrationBuilder.AddColumn<System.DateTime>(
                name: "DeletedAt",
                table: "ItemTemplateBarcodes",
                type: "TEXT",
                nullable: true);

            // With the default of false, existing rows become 0 and count as live, so the filtered
            // index still covers them.
            migrationBuilder.AddColumn<bool>(
                name: "IsDeleted",
                table: "ItemTemplateBarcodes",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<System.DateTime>(
                name: "DeletedAt",
                table: "ItemBarcodes",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "IsDeleted",
                table: "ItemBarcodes",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Only rows with IsDeleted = 0 are checked. A deleted row and a live row may share
            // ItemId, BarcodeValue and Type, but two live rows may not.
            migrationBuilder.CreateIndex(
                name: "IX_ItemBarcode_Item_Value_Type",
                table: "ItemBarcodes",
                columns: new[] { "ItemId", "BarcodeValue", "Type" },
                unique: true,
                filter: "\"IsDeleted\" = 0");
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The filter refers to IsDeleted, so this index is dropped before that column is
            // removed.
            migrationBuilder.DropIndex(
                name: "IX_ItemBarcode_Item_Value_Type",
                table: "ItemBarcodes");

            migrationBuilder.DropColumn(
                name: "DeletedAt",
                table: "ItemTemplateBarcodes");

            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "ItemTemplateBarcodes");

            migrationBuilder.DropColumn(
                name: "DeletedAt",
                table: "ItemBarcodes");

            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "ItemBarcodes");

            // Creating this index fails if any ItemId, BarcodeValue and Type combination occurs
            // more than once, for example a soft-deleted row repeating a live one.
            migrationBuilder.CreateIndex(
                name: "IX_ItemBarcode_Item_Value_Type",
                table: "ItemBarcodes",
                columns: new[] { "ItemId", "BarcodeValue", "Type" },
                unique: true);
        }
    }
}
