using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Flex.Models;

namespace Flex.Database;

/// <summary>
/// Maps TransferItem, one line on a transfer. Partial unique indexes limit how many lines can be
/// active at once.
/// </summary>
public class TransferItemConfiguration : IEntityTypeConfiguration<TransferItem>
{
    public void Configure(EntityTypeBuilder<TransferItem> builder)
    {
        builder.ToTable("TransferItems");
        
        builder.HasKey(ti => ti.Id);
        
        // No delete behavior is given, so EF Core's default applies for this required key.
        builder.HasOne(ti => ti.Item)
            .WithMany(i => i.TransferItems)
            .HasForeignKey(ti => ti.ItemId);
            
        builder.HasOne(ti => ti.Transfer)
            .WithMany(t => t.TransferItems)
            .HasForeignKey(ti => ti.TransferId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(ti => ti.JobItem)
            .WithMany(ji => ji.TransferItems)
            .HasForeignKey(ti => ti.JobItemId)
            .OnDelete(DeleteBehavior.Restrict)
            .IsRequired(false);

        // Untracked flow (Sell Package). Item not FK'd; we link to the
        // template so project completion can decrement TrackedQuantity.
        builder.Property(ti => ti.IsUntracked).HasDefaultValue(false);

        // IncludeProperties creates a covering index, a PostgreSQL/Npgsql feature, so ItemId can
        // be read without touching the table.
        builder.HasIndex(ti => ti.JobItemId)
            .IncludeProperties(ti => new { ti.ItemId });

        // Partial unique index — prevents the same item being on multiple active transfers
        builder.HasIndex(ti => ti.ItemId)
            .IsUnique()
            .HasFilter("is_active = true");

        // Capped at 100 characters. The model property has no length attribute, so only this
        // mapping limits it.
        builder.Property(ti => ti.RefillReplacementClass)
            .HasMaxLength(100);

        builder.HasOne(ti => ti.RefillReplacementTemplate)
            .WithMany()
            .HasForeignKey(ti => ti.RefillReplacementTemplateId)
            .OnDelete(DeleteBehavior.SetNull)
            .IsRequired(false);

        // An index only. No foreign key is configured for this id in this file.
        builder.HasIndex(ti => ti.RefillReplacementCoreItemId);

        // Refill loads / unused items are what this transfer's approval section is
        // BUILDING to go out. IsActive stays true while they're still over there
        // (nothing's been physically issued yet — the approval just creates
        // placeholder rows that let timing or a failed fetch claw some of the
        // planned quantity back). Without this they would collide with
        // IX_TransferItems_TransferId_IsActive_Unique below even though they're
        // for the same transfer, which must be allowed.
        builder.Property(ti => ti.IsRefillLoad).HasDefaultValue(false);

        // With the filter, a transfer can hold only one active row that is neither tied to a
        // third-party order nor a refill load. The filter uses snake_case column names, so the
        // column naming convention must produce exactly those names.
        builder.HasIndex(ti => new { ti.TransferId, ti.IsActive })
            .IsUnique()
            .HasFilter("is_active = true AND my_third_party_order_id IS NULL AND is_refill_load = false");

        builder.Property(ti => ti.CustomerSupplied).HasDefaultValue(false);

        // Deleting the order keeps the line and clears its order id.
        builder.HasOne(ti => ti.ThirdPartyOrder)
            .WithMany(tpo => tpo.TransferItems)
            .HasForeignKey(ti => ti.MyThirdPartyOrderId)
            .OnDelete(DeleteBehavior.SetNull)
            .IsRequired(false);

        builder.HasIndex(ti => ti.MyThirdPartyOrderId);
    }
}
