/*
 * Schema migration that adds an optional reply-to email column to the organization settings table
 * on Up and removes it on Down, so the two steps undo each other.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260630234008_AddEmailReplyToAddressToOrganizationSettings")]
    public partial class AddEmailReplyToAddressToOrganizationSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no default value and hold null until one is saved.
            migrationBuilder.AddColumn<string>(
                name: "EmailReplyToAddress",
                table: "OrganizationSettings",
                type: "TEXT",
                maxLength: 256,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any reply-to addresses stored in it.
            migrationBuilder.DropColumn(
                name: "EmailReplyToAddress",
                table: "OrganizationSettings");
        }
    }
}
