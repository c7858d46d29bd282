/*
 * Maps Item to the Items table with two-decimal money columns, enums saved as member names, a
 * jsonb column for property values, time-zone-aware timestamps, and lookup indexes on supplier
 * style. It also links each item to its template, barcode type, location, category and color, and
 * to three child collections. Every parent link is Restrict, so deleting a template, barcode type,
 * location, category or color fails while an item still points at it. The child collections set no
 * delete behavior, so EF Core's convention applies: cascade when the child's foreign key is
 * non-nullable, client-side set-null when it is nullable.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Flex.Models;
using Flex.Models.Enums;

namespace Flex.Database;

public class ItemConfiguration : IEntityTypeConfiguration<Item>
{
    public void Configure(EntityTypeBuilder<Item> builder)
    {
        builder.ToTable("Items");
        
        builder.HasKey(i => i.Id);
        
        builder.Property(i => i.Name)
            .IsRequired()
            .HasMaxLength(200);
            
        // numeric(18,2) keeps 16 digits before the point and 2 after, and PostgreSQL rounds extra
        // decimals on write, so 12.345 is stored as 12.35.
        builder.Property(i => i.Price)
            .HasPrecision(18, 2);

        builder.Property(i => i.CostPrice)
            .HasPrecision(18, 2);

        builder.Property(i => i.PriceOverride)
            .HasPrecision(18, 2);
            
        builder.Property(i => i.StockLevel)
            .IsRequired();
            
        // BarcodeFormat removed - use BarcodeType.Format instead
            
        builder.Property(i => i.BarcodeFormatOverride)
            .HasConversion<string>()
            .HasMaxLength(20)
            .IsRequired(false);
            
        // Status has a database default of Available, so EF Core omits the column when the
        // property holds the enum's zero value and lets the database fill it in.
        builder.Property(i => i.Status)
            .HasConversion<string>()
            .HasMaxLength(20)
            .HasDefaultValue(ItemStatus.Available)
            .IsRequired();
            
        // jsonb makes PostgreSQL parse the value and store it as binary JSON, so invalid JSON is
        // rejected on write.
        builder.Property(i => i.PropertyValues)
            .HasColumnType("jsonb");
            
        builder.Property(i => i.UniqueIdentifier)
            .HasMaxLength(100);

        builder.Property(i => i.CreatedByUserId)
            .HasMaxLength(450);

        builder.Property(i => i.LastModifiedByUserId)
            .HasMaxLength(450);

        builder.Property(i => i.Barcode)
            .HasMaxLength(50);

        builder.Property(i => i.ItemCondition)
            .HasConversion<string>()
            .HasMaxLength(20)
            .HasDefaultValue(ItemCondition.New)
            .IsRequired();

        // timestamp with time zone stores an absolute instant, which PostgreSQL keeps in UTC.
        builder.Property(i => i.AbandonedDate)
            .HasColumnType("timestamp with time zone");

        builder.Property(i => i.WriteOffDate)
            .HasColumnType("timestamp with time zone");

        builder.Property(i => i.ReservedQuantity)
            .HasDefaultValue(0);

        builder.Property(i => i.ReservedForTransferId);

        // === T-SHIRT COMPANY FIELDS ===
        builder.Property(i => i.SizeGroup)
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(i => i.SizeSortOrder)
            .HasDefaultValue(0);

        builder.Property(i => i.CostPrice)
            .HasPrecision(18, 2);

        builder.Property(i => i.DecorationLocation)
            .HasMaxLength(100);

        builder.Property(i => i.DecorationSizeCategory)
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(i => i.PrimaryColorName)
            .HasMaxLength(50);

        builder.Property(i => i.PrimaryColorHex)
            .HasMaxLength(7);

        builder.Property(i => i.DexFileName)
            .HasMaxLength(255);

        // Indexes for efficient lookups
        builder.HasIndex(i => i.SupplierStyleNumber);
        // Both composite indexes lead with SupplierStyleNumber, so a query that filters on style
        // plus size group, or on style plus color name, can be answered with one index lookup.
        builder.HasIndex(i => new { i.SupplierStyleNumber, i.SizeGroup });
        builder.HasIndex(i => new { i.SupplierStyleNumber, i.PrimaryColorName });

        builder.HasOne(i => i.ItemTemplate)
            .WithMany(t => t.Items)
            .HasForeignKey(i => i.ItemTemplateId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(i => i.BarcodeType)
            .WithMany(bt => bt.Items)
            .HasForeignKey(i => i.BarcodeTypeId)
            .OnDelete(DeleteBehavior.Restrict)
            .IsRequired(false);

        builder.HasOne(i => i.Location)
            .WithMany(l => l.Items)
            .HasForeignKey(i => i.LocationId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(i => i.Category)
            .WithMany(c => c.Items)
            .HasForeignKey(i => i.CategoryId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(i => i.Color)
            .WithMany(c => c.Items)
            .HasForeignKey(i => i.ColorId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasMany(i => i.TransferItems)
            .WithOne(ti => ti.Item)
            .HasForeignKey(ti => ti.ItemId);

        builder.HasMany(i => i.JobItems)
            .WithOne(ji => ji.Item)
            .HasForeignKey(ji => ji.ItemId);

        builder.HasMany(i => i.StatusHistory)
            .WithOne(sh => sh.Item)
            .HasForeignKey(sh => sh.ItemId);
    }
}
