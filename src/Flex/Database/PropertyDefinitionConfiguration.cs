/*
 * Maps PropertyDefinition to its table and places it in a cascade chain: deleting an item template
 * deletes its property definitions, and deleting a definition deletes its list options. Key and
 * DisplayName are required, and Type is saved as the enum member name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Flex.Models;
using Flex.Models.Enums;

namespace Flex.Database;

public class PropertyDefinitionConfiguration : IEntityTypeConfiguration<PropertyDefinition>
{
    public void Configure(EntityTypeBuilder<PropertyDefinition> builder)
    {
        builder.ToTable("PropertyDefinitions");
        
        builder.HasKey(pd => pd.Id);
        
        builder.Property(pd => pd.Key)
            .IsRequired()
            .HasMaxLength(50);
            
        builder.Property(pd => pd.DisplayName)
            .IsRequired()
            .HasMaxLength(100);
            
        builder.Property(pd => pd.Type)
            .HasConversion<string>()
            .HasMaxLength(20);
            
        builder.Property(pd => pd.DefaultValue)
            .HasMaxLength(500);
            
        builder.Property(pd => pd.CreatedByUserId)
            .HasMaxLength(450);
            
        builder.Property(pd => pd.LastModifiedByUserId)
            .HasMaxLength(450);
            
        // ItemTemplateConfiguration declares this same foreign key with Cascade as well; the two
        // declarations describe one relationship and must stay in step.
        builder.HasOne(pd => pd.ItemTemplate)
            .WithMany(it => it.PropertyDefinitions)
            .HasForeignKey(pd => pd.ItemTemplateId)
            .OnDelete(DeleteBehavior.Cascade);
            
        builder.HasMany(pd => pd.ListOptions)
            .WithOne(lo => lo.PropertyDefinition)
            .HasForeignKey(lo => lo.PropertyDefinitionId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
