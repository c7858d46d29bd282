/*
 * Maps Category to the Categories table with text limits, four enums saved as member names with
 * database defaults, and four relationships: a self-reference for sub-categories, an optional
 * default barcode type, the owning organization settings, and the category's items. Deleting
 * organization settings cascades to its categories. The Restrict links mean a category that still
 * has sub-categories or items cannot be removed, so such a cascade fails.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Flex.Models;
using Flex.Models.Enums;

namespace Flex.Database;

public class CategoryConfiguration : IEntityTypeConfiguration<Category>
{
    public void Configure(EntityTypeBuilder<Category> builder)
    {
        builder.ToTable("Categories");
        
        builder.HasKey(c => c.Id);
        
        builder.Property(c => c.Name)
            .IsRequired()
            .HasMaxLength(100);
            
        builder.Property(c => c.ShortCode)
            .IsRequired()
            .HasMaxLength(10);
            
        // With a database default, EF Core leaves this column out of the INSERT when the property
        // holds the enum's default (zero) value, so the row gets Both even if zero was set on
        // purpose.
        builder.Property(c => c.DefaultItemType)
            .HasConversion<string>()
            .HasMaxLength(20)
            .HasDefaultValue(ItemType.Both)
            .IsRequired();

        builder.Property(c => c.InventoryMethod)
            .HasConversion<string>()
            .HasMaxLength(20)
            .HasDefaultValue(InventoryMethod.None)
            .IsRequired();

        // Unlike the other three enums here, HolidayPricingOption is not marked required.
        builder.Property(c => c.HolidayPricingOption)
            .HasConversion<string>()
            .HasMaxLength(20)
            .HasDefaultValue(HolidayPricingOption.InheritDefault);

        builder.Property(c => c.BarcodeWorkflow)
            .HasConversion<string>()
            .HasMaxLength(30)
            .HasDefaultValue(BarcodeWorkflow.Default)
            .IsRequired();

        builder.Property(c => c.CreatedByUserId)
            .HasMaxLength(450);

        builder.Property(c => c.LastModifiedByUserId)
            .HasMaxLength(450);

        builder.HasOne(c => c.ParentCategory)
            .WithMany(c => c.SubCategories)
            .HasForeignKey(c => c.ParentCategoryId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(c => c.DefaultBarcodeType)
            .WithMany(bt => bt.DefaultForCategories)
            .HasForeignKey(c => c.DefaultBarcodeTypeId)
            .OnDelete(DeleteBehavior.Restrict)
            .IsRequired(false);

        builder.HasOne(c => c.OrganizationSettings)
            .WithMany(os => os.Categories)
            .HasForeignKey(c => c.OrganizationSettingsId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(c => c.Items)
            .WithOne(i => i.Category)
            .HasForeignKey(i => i.CategoryId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
