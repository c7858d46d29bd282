/*
 * Creates and removes the SQLite table for price tier group calculations as an Entity Framework
 * Core migration. Up builds the table first, with its key and a cascading foreign key to
 * PriceTierGroups, and only then adds the three indexes, since they need the table to exist. Down
 * reverses it with one table drop.
 */
using System;
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260704101356_AddPriceTierGroupCalculations")]
    public partial class AddPriceTierGroupCalculations : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Booleans are stored as INTEGER 0/1 and DateTime as TEXT. SQLite does not enforce the
            // 300-character maxLength on the description column.
            migrationBuilder.CreateTable(
                name: "PriceTierGroupCalculations",
                schema: null,
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PriceTierGroupId = table.Column<int>(type: "INTEGER", nullable: false),
                    SupplierBillingPeriodMonths = table.Column<string>(type: "TEXT", nullable: true),
                    SupplierBillingInvoiceAmountUSD = table.Column<int>(type: "INTEGER", nullable: false),
                    SupplierBillingChargesDescription = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    SupplierBillingBasisApproximate = table.Column<bool>(type: "INTEGER", nullable: false),
                    SyncId = table.Column<string>(type: "TEXT", nullable: false),
                    SupplierBillingUpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SupplierBillingChargesScope = table.Column<int>(type: "INTEGER", nullable: false),
                    IsPendingSync = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PriceTierGroupCalculations", x => x.Id);
                    // Cascade means deleting a PriceTierGroups row also deletes every calculation
                    // row that points to it.
                    table.ForeignKey(
                        name: "FK_PriceTierGroupCalculations_PriceTierGroups_PriceTierGroupId",
                        column: x => x.PriceTierGroupId,
                        principalTable: "PriceTierGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The index is not unique, so one price tier group can have several calculation rows.
            migrationBuilder.CreateIndex(
                name: "IX_PriceTierGroupCalculation_PriceTierGroupId",
                table: "PriceTierGroupCalculations",
                column: "PriceTierGroupId");

            // A partial index: its filter keeps only rows whose IsPendingSync value is true
            // (stored as 1). Clearing the flag on a row removes that row from the index.
            migrationBuilder.CreateIndex(
                name: "IX_PriceTierGroupCalculations_Pending",
                table: "PriceTierGroupCalculations",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            // Not unique, so two rows may share a SyncId.
            migrationBuilder.CreateIndex(
                name: "IX_PriceTierGroupCalculations_SyncId",
                table: "PriceTierGroupCalculations",
                column: "SyncId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // In SQLite, dropping the table also removes its indexes and its foreign key.
            migrationBuilder.DropTable(
                name: "PriceTierGroupCalculations",
                schema: null);
        }
    }
}
