/*
 * Maps TimeEntry to the TimeEntries table: work records tied to an entity by type and id, with
 * rate, amount, duration and exchange-rate figures, the performing user, and fulfillment details.
 * EntityType and EntityId form a loose reference, not a foreign key, so the composite index is
 * what makes per-entity lookups fast, and the StartDate index serves date filtering.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Flex.Models;
using Flex.Models.Enums;

namespace Flex.Database;

public class TimeEntryConfiguration : IEntityTypeConfiguration<TimeEntry>
{
    public void Configure(EntityTypeBuilder<TimeEntry> builder)
    {
        builder.ToTable("TimeEntries");

        builder.HasKey(te => te.Id);

        builder.Property(te => te.EntityType)
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(te => te.WorkType)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(te => te.Description)
            .HasMaxLength(500);

        builder.Property(te => te.HourlyRate)
            .HasColumnType("decimal(18,2)");

        builder.Property(te => te.Amount)
            .HasColumnType("decimal(18,2)");

        builder.Property(te => te.Currency)
            .IsRequired()
            .HasMaxLength(10);

        // Six decimal places keep exchange rates such as 0.8734 whole.
        builder.Property(te => te.ExchangeRate)
            .HasColumnType("decimal(18,6)");

        // Durations round to two decimal places, so 1.255 hours is stored as 1.26.
        builder.Property(te => te.DurationHours)
            .HasColumnType("decimal(18,2)");

        builder.Property(te => te.PerformedByUserId)
            .IsRequired()
            .HasMaxLength(450);

        builder.Property(te => te.PerformedByUserName)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(te => te.CreatedByUserId)
            .HasMaxLength(450);

        builder.Property(te => te.LastModifiedByUserId)
            .HasMaxLength(450);

        builder.Property(te => te.ExternalWorkOrderNumber)
            .HasMaxLength(50);

        builder.Property(te => te.SupplierName)
            .HasMaxLength(200);

        builder.Property(te => te.ProcessingTimeMinutes)
            .HasDefaultValue(0);

        // Deleting a user is blocked while any time entry names them as performer; the user entity
        // keeps no collection of these entries.
        builder.HasOne(te => te.PerformedBy)
            .WithMany()
            .HasForeignKey(te => te.PerformedByUserId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(te => new { te.EntityType, te.EntityId });
        builder.HasIndex(te => te.StartDate);
    }
}
