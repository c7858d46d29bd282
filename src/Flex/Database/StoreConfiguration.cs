/*
 * Maps Store to the Stores table with text limits, a unique normalized name, two-decimal figures,
 * operating days, a default location, and links to users and locations. Operating days are saved
 * as a JSON array of day names, so [Monday, Friday] becomes ["Monday","Friday"], and they are read
 * back with Enum.Parse, which throws on any name that is not a DayOfWeek. Its value comparer
 * matches the lists element by element and keeps a copied snapshot, so EF Core detects days added
 * or removed in place. Deleting the default location clears the store's pointer, and users or
 * locations still linked block deleting the store.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Flex.Models;
using Flex.Models.Enums;
using System.Text.Json;

namespace Flex.Database;

public class StoreConfiguration : IEntityTypeConfiguration<Store>
{
    public void Configure(EntityTypeBuilder<Store> builder)
    {
        builder.ToTable("Stores");

        builder.HasKey(s => s.Id);

        builder.Property(s => s.Name)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(s => s.NormalizedName)
            .IsRequired()
            .HasMaxLength(100);

        // Uniqueness is enforced on NormalizedName, not Name, so two stores clash only when their
        // normalized forms are equal.
        builder.HasIndex(s => s.NormalizedName)
            .IsUnique();

        builder.Property(s => s.Address)
            .HasMaxLength(200);

        builder.Property(s => s.City)
            .HasMaxLength(100);

        builder.Property(s => s.State)
            .HasMaxLength(100);

        builder.Property(s => s.ZipCode)
            .HasMaxLength(20);

        builder.Property(s => s.Country)
            .HasMaxLength(100);

        builder.Property(s => s.PhoneNumber)
            .HasMaxLength(20);

        builder.Property(s => s.Email)
            .HasMaxLength(200);

        builder.Property(s => s.ManagerName)
            .HasMaxLength(100);

        builder.Property(s => s.ManagerEmail)
            .HasMaxLength(200);

        builder.Property(s => s.ManagerPhoneNumber)
            .HasMaxLength(20);

        // decimal(18,2) rounds to two places, so a margin goal of 12.345 is stored as 12.35.
        builder.Property(s => s.MarginGoalPercentage)
            .HasColumnType("decimal(18,2)");

        builder.Property(s => s.LaborBudgetPercentage)
            .HasColumnType("decimal(18,2)");

        builder.Property(s => s.DailyTransactionTarget)
            .HasColumnType("decimal(18,2)");

        builder.Property(s => s.AverageTransactionValue)
            .HasColumnType("decimal(18,2)");

        // PreferredCurrency allows ten characters, the same limit as the Currency columns of
        // StorageFee and TimeEntry.
        builder.Property(s => s.PreferredCurrency)
            .HasMaxLength(10);

        builder.Property(s => s.CreatedByUserId)
            .HasMaxLength(450);

        builder.Property(s => s.LastModifiedByUserId)
            .HasMaxLength(450);

        // JSON conversion for OperatingDays list
        builder.Property(s => s.OperatingDays)
            .HasConversion(
                v => JsonSerializer.Serialize(v.Select(d => d.ToString()), (JsonSerializerOptions?)null),
                v => JsonSerializer.Deserialize<List<string>>(v, (JsonSerializerOptions?)null)!
                    .Select(d => Enum.Parse<DayOfWeek>(d))
                    .ToList(),
                new ValueComparer<List<DayOfWeek>>(
                    (c1, c2) => c1 == null ? c2 == null : c2 != null && c1.SequenceEqual(c2),
                    c => c == null ? 0 : c.Aggregate(0, (a, d) => HashCode.Combine(a, d.GetHashCode())),
                    c => c == null ? null! : c.ToList()));

        // WithMany() with no argument means a location keeps no collection of the stores that use
        // it as their default.
        builder.HasOne(s => s.DefaultLocation)
            .WithMany()
            .HasForeignKey(s => s.DefaultLocationId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasMany(s => s.Users)
            .WithOne(u => u.Store)
            .HasForeignKey(u => u.StoreId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasMany(s => s.Locations)
            .WithOne(l => l.Store)
            .HasForeignKey(l => l.StoreId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
