/*
 * Extends the lead schema with nullable columns for recording feedback on a lead and delivery
 * details on each lead message. Up adds nine columns to Leads and three to LeadMessages, and Down
 * drops exactly those twelve, returning both tables to their earlier shape. Every column is
 * nullable with no default, so existing rows hold NULL in each new field and no backfill is
 * needed. The Migration attribute's identifier orders this step among ApplicationDbContext's other
 * migrations.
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
    [Migration("20261111214004_AddLeadWriteBack")]
    public partial class AddLeadWriteBack : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The bool maps to an INTEGER column, and because it is nullable, existing leads read
            // back as null rather than false, so callers must treat null as a separate state.
            migrationBuilder.AddColumn<bool>(
                name: "ExternalFeedbackSubmitted",
                table: "Leads",
                type: "INTEGER",
                nullable: true);

            // Answer, credit decision and reason share a 40-character limit, so a longer value
            // exceeds the column width declared for it.
            migrationBuilder.AddColumn<string>(
                name: "FeedbackAnswer",
                table: "Leads",
                type: "TEXT",
                maxLength: 40,
                nullable: true);

            // Sized at 450, the same as SentByUserId on LeadMessages, so both columns can hold the
            // same user identifier.
            migrationBuilder.AddColumn<string>(
                name: "FeedbackByUserId",
                table: "Leads",
                type: "TEXT",
                maxLength: 450,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FeedbackComment",
                table: "Leads",
                type: "TEXT",
                maxLength: 1000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FeedbackCreditDecision",
                table: "Leads",
                type: "TEXT",
                maxLength: 40,
                nullable: true);

            // Error text is capped at 500 characters here and in LeadMessages.DeliveryError.
            migrationBuilder.AddColumn<string>(
                name: "FeedbackError",
                table: "Leads",
                type: "TEXT",
                maxLength: 500,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FeedbackReason",
                table: "Leads",
                type: "TEXT",
                maxLength: 40,
                nullable: true);

            // The DateTime is stored in a TEXT column rather than a numeric one.
            migrationBuilder.AddColumn<DateTime>(
                name: "FeedbackSentUtc",
                table: "Leads",
                type: "TEXT",
                nullable: true);

            // Stored as a plain INTEGER, with null for leads that have no feedback status yet.
            migrationBuilder.AddColumn<int>(
                name: "FeedbackStatus",
                table: "Leads",
                type: "INTEGER",
                nullable: true);

            // The remaining three columns belong to LeadMessages rather than Leads.
            migrationBuilder.AddColumn<string>(
                name: "DeliveryError",
                table: "LeadMessages",
                type: "TEXT",
                maxLength: 500,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "DeliveryStatus",
                table: "LeadMessages",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SentByUserId",
                table: "LeadMessages",
                type: "TEXT",
                maxLength: 450,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each drop mirrors one AddColumn in Up, so a column removed from Up must also be
            // removed here, or Down fails on a column that does not exist.
            migrationBuilder.DropColumn(
                name: "ExternalFeedbackSubmitted",
                table: "Leads");

            migrationBuilder.DropColumn(
                name: "FeedbackAnswer",
                table: "Leads");

            migrationBuilder.DropColumn(
                name: "FeedbackByUserId",
                table: "Leads");

            migrationBuilder.DropColumn(
                name: "FeedbackComment",
                table: "Leads");

            migrationBuilder.DropColumn(
                name: "FeedbackCreditDecision",
                table: "Leads");

            migrationBuilder.DropColumn(
                name: "FeedbackError",
                table: "Leads");

            migrationBuilder.DropColumn(
                name: "FeedbackReason",
                table: "Leads");

            migrationBuilder.DropColumn(
                name: "FeedbackSentUtc",
                table: "Leads");

            migrationBuilder.DropColumn(
                name: "FeedbackStatus",
                table: "Leads");

            migrationBuilder.DropColumn(
                name: "DeliveryError",
                table: "LeadMessages");

            migrationBuilder.DropColumn(
                name: "DeliveryStatus",
                table: "LeadMessages");

            // Dropping these columns discards any feedback and delivery data stored in them, and
            // running Up again restores the columns empty.
            migrationBuilder.DropColumn(
                name: "SentByUserId",
                table: "LeadMessages");
        }
    }
}
