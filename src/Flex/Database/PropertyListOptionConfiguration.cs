/*
 * Maps PropertyListOption to its table with a required value of up to 200 characters, optional
 * display text, audit user ids, and a cascading link so that options are removed with their
 * property definition.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Flex.Models;

namespace Flex.Database;

public class PropertyListOptionConfiguration : IEntityTypeConfiguration<PropertyListOption>
{
    public void Configure(EntityTypeBuilder<PropertyListOption> builder)
    {
        builder.ToTable("PropertyListOptions");
        
        builder.HasKey(plo => plo.Id);
        
        builder.Property(plo => plo.Value)
            .IsRequired()
            .HasMaxLength(200);
            
        builder.Property(plo => plo.DisplayText)
            .HasMaxLength(200);

        builder.Property(plo => plo.CreatedByUserId)
            .HasMaxLength(450);

        builder.Property(plo => plo.LastModifiedByUserId)
            .HasMaxLength(450);

        // This repeats the relationship set in PropertyDefinitionConfiguration, and both must keep
        // Cascade.
        builder.HasOne(plo => plo.PropertyDefinition)
            .WithMany(pd => pd.ListOptions)
            .HasForeignKey(plo => plo.PropertyDefinitionId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
