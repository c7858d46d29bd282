/*
 * Maps the BarcodeType entity to the BarcodeTypes table through EF Core's fluent API. It sets
 * column limits, stores Format as text, and links each barcode type to the items that use it. EF
 * Core calls Configure once while it builds the model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Flex.Models;
using Flex.Models.Enums;

namespace Flex.Database;

public class BarcodeTypeConfiguration : IEntityTypeConfiguration<BarcodeType>
{
    public void Configure(EntityTypeBuilder<BarcodeType> builder)
    {
        builder.ToTable("BarcodeTypes");
        
        builder.HasKey(bt => bt.Id);
        
        builder.Property(bt => bt.Name)
            .IsRequired()
            .HasMaxLength(50);
            
        // Format is saved as the enum member's name, not its number, so renaming a member changes
        // the value that existing rows must hold.
        builder.Property(bt => bt.Format)
            .HasConversion<string>()
            .HasMaxLength(20)
            .IsRequired();
            
        builder.Property(bt => bt.Length)
            .IsRequired();
            
        builder.Property(bt => bt.RegexPattern)
            .HasMaxLength(200);
            
        builder.Property(bt => bt.Description)
            .HasMaxLength(500);
        
        builder.HasMany(bt => bt.Items)
            .WithOne(i => i.BarcodeType)
            .HasForeignKey(i => i.BarcodeTypeId)
            .OnDelete(DeleteBehavior.Restrict); // Don't delete barcode type if items exist
    }
}
