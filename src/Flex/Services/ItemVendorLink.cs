using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// Org-scoped resolution + validation for the item-vendor link. The item drawer keys its My
/// Vendors rows by vendor *id* (the id-first pick list) but persists the durable quad identifier —
/// VendorLink.SyncId, the same identifier the Supply intelligence substrate already uses. Every resolution
/// is scoped to the caller's organization, so the link panel is quad-only and the source of truth stays
/// the org's own Vendors table. Keeping this in one place means every caller — the web routes and, later,
/// the vendor MCP tools — enforces the same org scope and the same checks.
/// </summary>
public static class ItemVendorLink
{
    /// <summary>Maximum length of the optional supplier catalog number (matches the VendorLinks column).</summary>
    public const int PartNumberMaxLength = 100;

    /// <summary>
    /// Resolves the vendor a link is written to by its id. Returns the vendor, or a human-readable
    /// rejection reason. The vendor must exist in the caller's organization and be active.
    /// </summary>
    public static async Task<(Vendor? Vendor, string? Error)> ResolveForWriteAsync(
        ApplicationDbContext context, int organizationId, int vendorId, CancellationToken ct = default)
    {
        // Filtering on both id and organization makes another organization's vendor look the same
        // as a missing one: both get this message. The result is untracked, so edits to it are not
        // saved through this context.
        var vendor = await context.Vendors.AsNoTracking()
            .FirstOrDefaultAsync(v => v.Id == vendorId && v.OrganizationId == organizationId, ct);
        if (vendor is null)
        {
            return (null, "No vendor with this id exists in your organization.");
        }
        if (!vendor.IsActive)
        {
            return (null, $"Vendor '{vendor.Name}' is inactive; reactivate it or choose another vendor.");
        }
        return (vendor, null);
    }

    /// <summary>
    /// Trims and validates the optional supplier catalog number. Returns the normalized value (null when
    /// blank) or a human-readable rejection reason.
    /// </summary>
    public static (string? Normalized, string? Error) NormalizePartNumber(string? partNumber)
    {
        var trimmed = partNumber?.Trim();
        // Null, empty and whitespace-only input all mean "no part number" and are accepted. The
        // limit applies after trimming: "  AB-12 " becomes "AB-12", and 101 non-space characters
        // are rejected.
        if (string.IsNullOrEmpty(trimmed))
        {
            return (null, null);
        }
        if (trimmed.Length > PartNumberMaxLength)
        {
            return (null, $"Vendor part number must be {PartNumberMaxLength} characters or fewer.");
        }
        return (trimmed, null);
    }

    /// <summary>
    /// Loads the org's vendors keyed by their durable SyncId, in one pass (the mirror of the AP
    /// VendorLookup — dedupe on SyncId). Used by the GET projection to display quad-resolved vendors.
    /// </summary>
    public static async Task<Dictionary<Guid, Vendor>> LoadAsync(
        ApplicationDbContext context, int organizationId, IEnumerable<Guid?> syncIds, CancellationToken ct = default)
    {
        // Nulls and duplicates are dropped first; with nothing left, the database query is
        // skipped.
        var ids = syncIds.Where(g => g.HasValue).Select(g => g!.Value).Distinct().ToList();
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, Vendor>();
        }
        var vendors = await context.Vendors.AsNoTracking()
            .Where(v => v.OrganizationId == organizationId && ids.Contains(v.SyncId))
            .ToListAsync(ct);
        // Grouping stops ToDictionary from throwing if two of the org's vendors share a SyncId;
        // the first row returned is kept. Ids with no match are simply absent.
        return vendors.GroupBy(v => v.SyncId).ToDictionary(g => g.Key, g => g.First());
    }
}
