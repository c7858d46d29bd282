/*
 * Maps Location to the Locations table with a self-referencing parent link and one-to-many links
 * to items, to transfers as source and as destination, and to jobs through their out-location. All
 * five links are Restrict, so a location can only be deleted once no sub-location, item, transfer
 * or job refers to it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Flex.Models;
using Flex.Models.Enums;

namespace Flex.Database;

public class LocationConfiguration : IEntityTypeConfiguration<Location>
{
    public void Configure(EntityTypeBuilder<Location> builder)
    {
        builder.ToTable("Locations");
        
        builder.HasKey(l => l.Id);
        
        builder.Property(l => l.Name)
            .IsRequired()
            .HasMaxLength(100);
            
        builder.Property(l => l.Code)
            .IsRequired()
            .HasMaxLength(20);
            
        builder.Property(l => l.Path)
            .HasMaxLength(500);
            
        builder.Property(l => l.Description)
            .HasMaxLength(500);
            
        // Type and Status are stored as enum member names; Status defaults to Active in the
        // database, while Type has no default.
        builder.Property(l => l.Type)
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(l => l.Status)
            .HasConversion<string>()
            .HasMaxLength(20)
            .HasDefaultValue(LocationStatus.Active);

        builder.Property(l => l.Email)
            .HasMaxLength(200);

        builder.Property(l => l.Phone)
            .HasMaxLength(50);

        builder.Property(l => l.CreatedByUserId)
            .HasMaxLength(450);

        builder.Property(l => l.LastModifiedByUserId)
            .HasMaxLength(450);

        // ParentLocationId is optional, so top-level locations hold null here.
        builder.Property(l => l.ParentLocationId)
            .IsRequired(false);

        builder.HasOne(l => l.ParentLocation)
            .WithMany(l => l.SubLocations)
            .HasForeignKey(l => l.ParentLocationId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasMany(l => l.Items)
            .WithOne(i => i.Location)
            .HasForeignKey(i => i.LocationId)
            .OnDelete(DeleteBehavior.Restrict);

        // A transfer refers to locations twice, so each collection is tied to its own foreign key;
        // TransferConfiguration declares the same pair, and both sides must keep the same delete
        // behavior.
        builder.HasMany(l => l.SourceTransfers)
            .WithOne(t => t.SourceLocation)
            .HasForeignKey(t => t.SourceLocationId)
            .OnDelete(DeleteBehavior.Restrict);
            
        builder.HasMany(l => l.DestinationTransfers)
            .WithOne(t => t.DestinationLocation)
            .HasForeignKey(t => t.DestinationLocationId)
            .OnDelete(DeleteBehavior.Restrict);
            
        builder.HasMany(l => l.Jobs)
            .WithOne(j => j.OutLocation)
            .HasForeignKey(j => j.OutLocationId)
            .OnDelete(DeleteBehavior.Restrict);
            
    }
}
