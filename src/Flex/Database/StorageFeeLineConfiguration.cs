/*
 * Maps StorageFeeLine, the child rows of a StorageFee, which are deleted together with their fee.
 * Each line points at a revenue item, whose deletion is blocked. It may also point at three job
 * items, and deleting one of those clears the matching foreign key instead of removing the line.
 */
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Flex.Database;

public class StorageFeeLineConfiguration : IEntityTypeConfiguration<StorageFeeLine>
{
    public void Configure(EntityTypeBuilder<StorageFeeLine> builder)
    {
        builder.ToTable("StorageFeeLines");

        builder.HasKey(sfl => sfl.Id);

        builder.HasOne(sfl => sfl.StorageFee)
            .WithMany(sf => sf.Lines)
            .HasForeignKey(sfl => sfl.StorageFeeId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(sfl => sfl.RevenueItem)
            .WithMany()
            .HasForeignKey(sfl => sfl.RevenueItemId)
            .OnDelete(DeleteBehavior.Restrict);

        // SetNull needs a nullable foreign key column, so these three ids must stay nullable.
        builder.HasOne(sfl => sfl.LateTransferJobItem)
            .WithMany()
            .HasForeignKey(sfl => sfl.LateTransferJobItemId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasOne(sfl => sfl.FreeTransferJobItem)
            .WithMany()
            .HasForeignKey(sfl => sfl.FreeTransferJobItemId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasOne(sfl => sfl.AbandonmentJobItem)
            .WithMany()
            .HasForeignKey(sfl => sfl.AbandonmentJobItemId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
