/*
 * Maps ItemTemplate to the ItemTemplates table with prices, stock counters defaulting to zero, an
 * active date window, property lists stored as text, audit-user links, and relations to category,
 * color, parent template, items and property definitions. Templates form a tree: deleting a
 * template cascades to its sub-templates and to their property definitions. That cascade fails if
 * any template it reaches still has items, because the item link is Restrict.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Flex.Models;
using Flex.Models.Enums;

namespace Flex.Database;

public class ItemTemplateConfiguration : IEntityTypeConfiguration<ItemTemplate>
{
    public void Configure(EntityTypeBuilder<ItemTemplate> builder)
    {
        builder.ToTable("ItemTemplates");
        
        builder.HasKey(it => it.Id);
        
        builder.Property(it => it.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(it => it.DefaultPrice)
            .HasPrecision(18, 2);

        builder.Property(it => it.CostPrice)
            .HasPrecision(18, 2);

        builder.Property(it => it.HolidayPrice)
            .HasPrecision(18, 2);

        // Both counters are required and default to 0 in the database, so rows inserted without a
        // value start at zero.
        builder.Property(it => it.MinimumStockLevel)
            .IsRequired()
            .HasDefaultValue(0);

        builder.Property(it => it.TrackedQuantity)
            .IsRequired()
            .HasDefaultValue(0);

        builder.Property(it => it.ActiveFrom)
            .HasColumnType("timestamp with time zone");

        builder.Property(it => it.ActiveTo)
            .HasColumnType("timestamp with time zone");

        // Both property lists are converted to their string form and must fit in 100 characters.
        builder.Property(it => it.RequiredProperties)
            .HasConversion<string>()
            .HasMaxLength(100);

        builder.Property(it => it.OptionalProperties)
            .HasConversion<string>()
            .HasMaxLength(100);

        builder.Property(it => it.CreatedByUserId)
            .HasMaxLength(450);

        builder.Property(it => it.LastModifiedByUserId)
            .HasMaxLength(450);

        // StoreId is listed with no options, so it keeps EF Core's conventions for its type.
        builder.Property(it => it.StoreId);

        builder.HasOne(it => it.Category)
            .WithMany(c => c.ItemTemplates)
            .HasForeignKey(it => it.CategoryId)
            .OnDelete(DeleteBehavior.Restrict);
            
        builder.HasOne(it => it.Color)
            .WithMany(c => c.ItemTemplates)
            .HasForeignKey(it => it.ColorId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);
            
        // WithMany() with no argument means the user entity has no collection of templates, so
        // this link can only be navigated from the template side.
        builder.HasOne(it => it.Creator)
            .WithMany()
            .HasForeignKey(it => it.CreatedByUserId)
            .OnDelete(DeleteBehavior.Restrict);
            
        builder.HasOne(it => it.LastModifier)
            .WithMany()
            .HasForeignKey(it => it.LastModifiedByUserId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(it => it.ParentTemplate)
            .WithMany(it => it.SubTemplates)
            .HasForeignKey(it => it.ParentTemplateId)
            .OnDelete(DeleteBehavior.Cascade);
            
        builder.HasMany(it => it.Items)
            .WithOne(i => i.ItemTemplate)
            .HasForeignKey(i => i.ItemTemplateId)
            .OnDelete(DeleteBehavior.Restrict);
            
        builder.HasMany(it => it.PropertyDefinitions)
            .WithOne(pd => pd.ItemTemplate)
            .HasForeignKey(pd => pd.ItemTemplateId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
