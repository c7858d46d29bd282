/*
 * Maps the join table between item templates and barcode types. The key is the pair of ids, so a
 * template can list a given barcode type at most once. Deleting a template removes its link rows,
 * while deleting a barcode type fails as long as any template still links to it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Flex.Models;

namespace Flex.Database;

public class ItemTemplateBarcodeTypeConfiguration : IEntityTypeConfiguration<ItemTemplateBarcodeType>
{
    public void Configure(EntityTypeBuilder<ItemTemplateBarcodeType> builder)
    {
        builder.ToTable("ItemTemplateBarcodeTypes");
        
        builder.HasKey(itbt => new { itbt.ItemTemplateId, itbt.BarcodeTypeId });
        
        builder.HasOne(itbt => itbt.ItemTemplate)
            .WithMany(it => it.ItemTemplateBarcodeTypes)
            .HasForeignKey(itbt => itbt.ItemTemplateId)
            .OnDelete(DeleteBehavior.Cascade);
            
        builder.HasOne(itbt => itbt.BarcodeType)
            .WithMany(bt => bt.ItemTemplateBarcodeTypes)
            .HasForeignKey(itbt => itbt.BarcodeTypeId)
            .OnDelete(DeleteBehavior.Restrict);
            
        // Index for better performance
        builder.HasIndex(itbt => itbt.ItemTemplateId);
        builder.HasIndex(itbt => itbt.BarcodeTypeId);
    }
}
