/*
 * Maps StatusHistory rows, which record a status change as plain old and new status strings
 * against an entity identified by type and id, together with the user who made the change. The
 * (EntityType, EntityId) index serves per-entity history lookups, and the date index serves
 * time-range queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Flex.Models;
using Flex.Models.Enums;

namespace Flex.Database;

public class StatusHistoryConfiguration : IEntityTypeConfiguration<StatusHistory>
{
    public void Configure(EntityTypeBuilder<StatusHistory> builder)
    {
        builder.ToTable("StatusHistory");
        
        builder.HasKey(sh => sh.Id);
        
        builder.Property(sh => sh.EntityType)
            .HasConversion<string>()
            .HasMaxLength(20);
            
        // OldStatus is optional, so a first recorded status can have no previous value, while
        // NewStatus is required.
        builder.Property(sh => sh.OldStatus)
            .HasMaxLength(20);
            
        builder.Property(sh => sh.NewStatus)
            .IsRequired()
            .HasMaxLength(20);
            
        builder.Property(sh => sh.Notes)
            .HasMaxLength(1000);
            
        builder.Property(sh => sh.PerformedByUserId)
            .IsRequired()
            .HasMaxLength(450);
            
        builder.Property(sh => sh.PerformedByUserName)
            .IsRequired()
            .HasMaxLength(200);
            
        builder.HasOne(sh => sh.PerformedBy)
            .WithMany(u => u.StatusHistoryEntries)
            .HasForeignKey(sh => sh.PerformedByUserId)
            .OnDelete(DeleteBehavior.Restrict);
            
        builder.HasIndex(sh => new { sh.EntityType, sh.EntityId });
        builder.HasIndex(sh => sh.StatusChangedDate);
    }
}
