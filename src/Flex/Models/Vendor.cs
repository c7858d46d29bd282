/*
 * Supplier record scoped to one organization, holding contact details, a default shipping company,
 * an active flag and audit fields for who created and last updated it. It also holds collections
 * of the vendor's import jobs, import templates, bundle template links and purchase orders.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

public class Vendor : ISyncable
{
    public int Id { get; set; }
    [Required]
    [StringLength(100)]
    public string Name { get; set; }
    [StringLength(500)]
    public string? Description { get; set; }
    [StringLength(100)]
    public string? ContactName { get; set; }
    /// <summary>
    /// EmailAddress checks the format only when validation runs; a null value passes, so the
    /// contact email can be left empty.
    /// </summary>
    [StringLength(100)]
    [EmailAddress]
    public string? ContactEmail { get; set; }
    [StringLength(20)]
    public string? ContactPhone { get; set; }
    [StringLength(500)]
    public string? Website { get; set; }
    [StringLength(100)]
    public string? DefaultShippingCompany { get; set; }
    /// <summary>
    /// Defaults to true, so a newly constructed vendor is active unless set otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public int OrganizationId { get; set; }
    public Organization Organization { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    [StringLength(100)]
    public string CreatedBy { get; set; }
    [StringLength(100)]
    public string UpdatedBy { get; set; }

    // V2 Sync Properties
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }

    // Navigation properties
    public ICollection<ImportJob> ImportJobs { get; set; } = new List<ImportJob>();
    public ICollection<ImportTemplate> ImportTemplates { get; set; } = new List<ImportTemplate>();
    public ICollection<VendorBundleTemplate> BundleTemplates { get; set; } = new List<VendorBundleTemplate>();
    public ICollection<PurchaseOrder> PurchaseOrders { get; set; } = new List<PurchaseOrder>();
}
