/*
 * Maps Brand to the Brands table with a required name of up to 100 characters and length caps on
 * the optional text columns; it declares no relationships.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Flex.Models;

namespace Flex.Database;

public class BrandConfiguration : IEntityTypeConfiguration<Brand>
{
    public void Configure(EntityTypeBuilder<Brand> builder)
    {
        builder.ToTable("Brands");
        
        builder.HasKey(b => b.Id);
        
        builder.Property(b => b.Name)
            .IsRequired()
            .HasMaxLength(100);
            
        builder.Property(b => b.Icon)
            .HasMaxLength(50);
            
        builder.Property(b => b.Color)
            .HasMaxLength(20);
            
        // 450 characters is the length given to every user-id column in these mappings.
        builder.Property(b => b.CreatedByUserId)
            .HasMaxLength(450);
            
        builder.Property(b => b.LastModifiedByUserId)
            .HasMaxLength(450);
    }
}
