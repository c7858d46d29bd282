/*
 * Adds soft-delete columns to the TemplateBuilderProperties table. Up adds a nullable DeletedAt
 * timestamp and a non-null IsDeleted flag, and Down drops both again.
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
    [Migration("20260302235426_AddSoftDeleteToTemplateBuilderProperty")]
    public partial class AddSoftDeleteToTemplateBuilderProperty : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no value and keep DeletedAt empty.
            migrationBuilder.AddColumn<DateTime>(
                name: "DeletedAt",
                table: "TemplateBuilderProperties",
                type: "TEXT",
                nullable: true);

            // Non-nullable, so the false default is needed to fill rows that already exist, which
            // leaves them marked as not deleted.
            migrationBuilder.AddColumn<bool>(
                name: "IsDeleted",
                table: "TemplateBuilderProperties",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops both columns and discards any deletion state recorded in them.
            migrationBuilder.DropColumn(
                name: "DeletedAt",
                table: "TemplateBuilderProperties");

            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "TemplateBuilderProperties");
        }
    }
}
