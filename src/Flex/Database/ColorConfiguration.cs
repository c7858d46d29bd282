/*
 * Maps Color to the Colors table with audit links to the creating and last-modifying users and
 * one-to-many links to items and item templates. Every relationship here is Restrict, so a color
 * still used by any item or template cannot be deleted, and neither can a user still named as a
 * color's creator or modifier.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Flex.Models;

namespace Flex.Database;

public class ColorConfiguration : IEntityTypeConfiguration<Color>
{
    public void Configure(EntityTypeBuilder<Color> builder)
    {
        builder.ToTable("Colors");
        
        builder.HasKey(c => c.Id);
        
        builder.Property(c => c.Name)
            .IsRequired()
            .HasMaxLength(50);
            
        // Seven characters fits a hex code such as "#1A2B3C": the hash sign plus six hex digits.
        builder.Property(c => c.HexCode)
            .IsRequired()
            .HasMaxLength(7);
            
        builder.Property(c => c.CssClass)
            .HasMaxLength(50);
            
        builder.Property(c => c.IconCode)
            .HasMaxLength(10);
            
        builder.Property(c => c.CreatedByUserId)
            .HasMaxLength(450);
            
        builder.Property(c => c.LastModifiedByUserId)
            .HasMaxLength(450);
            
        // The CreatedByUserId column, capped at 450 above, doubles as this foreign key;
        // LastModifiedByUserId does the same below.
        builder.HasOne(c => c.Creator)
            .WithMany(u => u.CreatedColors)
            .HasForeignKey(c => c.CreatedByUserId)
            .OnDelete(DeleteBehavior.Restrict);
            
        builder.HasOne(c => c.LastModifier)
            .WithMany(u => u.ModifiedColors)
            .HasForeignKey(c => c.LastModifiedByUserId)
            .OnDelete(DeleteBehavior.Restrict);
            
        builder.HasMany(c => c.Items)
            .WithOne(i => i.Color)
            .HasForeignKey(i => i.ColorId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasMany(c => c.ItemTemplates)
            .WithOne(it => it.Color)
            .HasForeignKey(it => it.ColorId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
