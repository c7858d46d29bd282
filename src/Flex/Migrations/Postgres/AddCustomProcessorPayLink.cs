/*
 * Postgres schema migration. Up adds two payment-link settings columns to OrganizationSettings and
 * a processor-name column to InvoicePayments, then builds a unique index that includes that new
 * column. Down removes the same objects in reverse order.
 */
#pragma warning disable 219, 612, 618
#nullable disable

using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NpgsqlTypes;

namespace Flex.Migrations.Postgres
{
    [DbContext(typeof(PostgresApplicationDbContext))]
    [Migration("20261120201712_AddCustomProcessorPayLink")]
    public partial class AddCustomProcessorPayLink : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing OrganizationSettings rows need a default;
            // they get false when it is added.
            migrationBuilder.AddColumn<bool>(
                name: "PaymentLinkEnabled",
                table: "OrganizationSettings",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "PaymentLinkTemplate",
                table: "OrganizationSettings",
                type: "character varying(1000)",
                maxLength: 1000,
                nullable: true);

            // This must run before CreateIndex below, because the index lists ProcessorName as one
            // of its columns.
            migrationBuilder.AddColumn<string>(
                name: "ProcessorName",
                table: "InvoicePayments",
                type: "character varying(50)",
                maxLength: 50,
                nullable: true);

            // The filter leaves rows with a null ProcessorTransactionId out of the index, so any
            // number of them may share the other values. Under Postgres default rules, rows with a
            // null ProcessorName also never conflict with each other.
            migrationBuilder.CreateIndex(
                name: "IX_InvoicePayments_ProcessorTransaction",
                table: "InvoicePayments",
                columns: new[] { "Processor", "ProcessorName", "ProcessorTransactionId", "InvoiceId" },
                unique: true,
                filter: "\"ProcessorTransactionId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the index before dropping ProcessorName, undoing Up in reverse order.
            migrationBuilder.DropIndex(
                name: "IX_InvoicePayments_ProcessorTransaction",
                table: "InvoicePayments");

            migrationBuilder.DropColumn(
                name: "PaymentLinkEnabled",
                table: "OrganizationSettings");

            migrationBuilder.DropColumn(
                name: "PaymentLinkTemplate",
                table: "OrganizationSettings");

            migrationBuilder.DropColumn(
                name: "ProcessorName",
                table: "InvoicePayments");
        }
    }
}
