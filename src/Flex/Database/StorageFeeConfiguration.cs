/*
 * Maps StorageFee to the StorageFees table with name, description, a required currency code and
 * three links to Item rows for late-transfer, free-transfer and abandonment fees. Each link is
 * Restrict and has no inverse collection on Item, so an item used as a fee item cannot be deleted.
 */
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Flex.Database;

public class StorageFeeConfiguration : IEntityTypeConfiguration<StorageFee>
{
    public void Configure(EntityTypeBuilder<StorageFee> builder)
    {
        builder.ToTable("StorageFees");

        builder.HasKey(sf => sf.Id);

        builder.Property(sf => sf.Name)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(sf => sf.Description)
            .HasMaxLength(500);

        builder.Property(sf => sf.Currency)
            .IsRequired()
            .HasMaxLength(10);

        builder.Property(sf => sf.CreatedByUserId)
            .HasMaxLength(450);

        builder.Property(sf => sf.LastModifiedByUserId)
            .HasMaxLength(450);

        // Three foreign keys point at the same Items table, so each needs its own FK property to
        // keep the links apart.
        builder.HasOne(sf => sf.LateTransferFeeItem)
            .WithMany()
            .HasForeignKey(sf => sf.LateTransferFeeItemId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(sf => sf.FreeTransferFeeItem)
            .WithMany()
            .HasForeignKey(sf => sf.FreeTransferFeeItemId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(sf => sf.AbandonmentFeeItem)
            .WithMany()
            .HasForeignKey(sf => sf.AbandonmentFeeItemId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
