/*
 * Maps Transfer and TransferManifest. A transfer runs between two locations, may belong to a
 * manifest that groups transfers, and owns its transfer items, which are deleted with it. Item
 * events outlive the transfer, with their transfer link cleared. A manifest holds route and
 * handler details under a unique manifest number.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Flex.Models;
using Flex.Models.Enums;

namespace Flex.Database;

public class TransferConfiguration : IEntityTypeConfiguration<Transfer>
{
    public void Configure(EntityTypeBuilder<Transfer> builder)
    {
        builder.ToTable("Transfers");
        
        builder.HasKey(t => t.Id);
        
        builder.Property(t => t.Status)
            .HasConversion<string>()
            .HasMaxLength(20);
            
        // HandlerName removed - use HandledByUser.DisplayName instead
            
        builder.Property(t => t.Notes)
            .HasMaxLength(1000);
            
        builder.Property(t => t.CreatedByUserId)
            .HasMaxLength(450);
            
        builder.Property(t => t.LastModifiedByUserId)
            .HasMaxLength(450);
            
        // Source and destination both point at Locations, so each uses its own foreign key and
        // collection, matching the pair declared in LocationConfiguration.
        builder.HasOne(t => t.SourceLocation)
            .WithMany(l => l.SourceTransfers)
            .HasForeignKey(t => t.SourceLocationId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(t => t.DestinationLocation)
            .WithMany(l => l.DestinationTransfers)
            .HasForeignKey(t => t.DestinationLocationId)
            .OnDelete(DeleteBehavior.Restrict);
            
        // On a transfer the handler link is Restrict, so a user still handling any transfer cannot
        // be deleted; the manifest's handler link below uses SetNull instead.
        builder.HasOne(t => t.HandledByUser)
            .WithMany(u => u.AssignedTransfers)
            .HasForeignKey(t => t.HandledByUserId)
            .OnDelete(DeleteBehavior.Restrict)
            .IsRequired(false);
            
        // A manifest cannot be deleted while transfers still refer to it, and transfers without a
        // manifest keep ManifestId null.
        builder.HasOne(t => t.Manifest)
            .WithMany(m => m.Transfers)
            .HasForeignKey(t => t.ManifestId)
            .OnDelete(DeleteBehavior.Restrict)
            .IsRequired(false);
            
        builder.HasMany(t => t.TransferItems)
            .WithOne(ti => ti.Transfer)
            .HasForeignKey(ti => ti.TransferId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(t => t.ItemEvents)
            .WithOne(e => e.Transfer)
            .HasForeignKey(e => e.TransferId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}

public class TransferManifestConfiguration : IEntityTypeConfiguration<TransferManifest>
{
    public void Configure(EntityTypeBuilder<TransferManifest> builder)
    {
        builder.ToTable("TransferManifests");

        builder.HasKey(tm => tm.Id);

        builder.Property(tm => tm.ManifestNumber)
            .IsRequired()
            .HasMaxLength(30);

        // Because of the unique index, saving a manifest with a number that already exists fails.
        builder.HasIndex(tm => tm.ManifestNumber)
            .IsUnique();

        builder.Property(tm => tm.VehiclePlate)
            .HasMaxLength(20);

        builder.Property(tm => tm.HandlerName)
            .HasMaxLength(200);

        builder.Property(tm => tm.CarrierName)
            .HasMaxLength(200);

        builder.Property(tm => tm.Notes)
            .HasMaxLength(1000);

        builder.Property(tm => tm.HandledByUserId)
            .HasMaxLength(450);

        builder.Property(tm => tm.CreatedByUserId)
            .HasMaxLength(450);

        builder.Property(tm => tm.LastModifiedByUserId)
            .HasMaxLength(450);

        // The manifest's location links use WithMany() with no argument, so Location exposes no
        // collection of manifests.
        builder.HasOne(tm => tm.SourceLocation)
            .WithMany()
            .HasForeignKey(tm => tm.SourceLocationId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(tm => tm.DestinationLocation)
            .WithMany()
            .HasForeignKey(tm => tm.DestinationLocationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Deleting the handling user clears HandledByUserId on the manifest, while HandlerName is
        // a separate text column and stays as written.
        builder.HasOne(tm => tm.HandledByUser)
            .WithMany()
            .HasForeignKey(tm => tm.HandledByUserId)
            .OnDelete(DeleteBehavior.SetNull)
            .IsRequired(false);
    }
}
