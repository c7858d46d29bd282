/*
 * Stores per-organization numeric reference values, found by a Type and Key pair, each with an
 * effective date and an optional expiry date. The value is kept as a decimal with two places.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

public class ReferenceTable : ISyncable
{
    public int Id { get; set; }
    [Required]
    public string Type { get; set; } = null!; // e.g., "PurchaseCostPerPound", "RetailCostPerPound"
    [Required]
    public string Key { get; set; } = null!; // e.g., "KITCO24K"
    [Required]
    [Precision(18, 2)]
    public decimal Value { get; set; }
    public DateTime EffectiveDate { get; set; }
    public DateTime? ExpiryDate { get; set; }

    public int OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
