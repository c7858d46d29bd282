/*
 * Lists an organization's labor rates and stock locations as read-only, paged MCP tools. Each tool
 * checks a permission and builds an untracked query limited to the caller's organization. It then
 * narrows that query with optional filters and returns one page with a cursor for the next page.
 * Labor rates are paged by the shared McpPaging helper. Locations are paged here by row Id, and
 * the cursor is a location's SyncId.
 */
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Flex.Data;
using Flex.Models;

namespace Flex.Mcp.Tools;

/// <summary>
/// Read-only organization reference data the AI UI uses to populate create/fill forms: labor rates.
/// </summary>
[McpServerToolType]
public sealed class LaborRateTools
{
    private readonly ApplicationDbContext _db;
    /// <summary>
    /// Supplies both the permission check and the organization id that limits every query in this
    /// class.
    /// </summary>
    private readonly IMcpCallerContext _caller;

    public LaborRateTools(ApplicationDbContext db, IMcpCallerContext caller)
    {
        _db = db;
        _caller = caller;
    }

    /// <summary>
    /// List the organization's labor rates (named hourly charges), <b>oldest first; page one at a time</b>.
    /// Retired rates are excluded unless <paramref name="includeInactive"/>. Requires <c>ViewJobs</c>.
    /// </summary>
    [McpServerTool(Name = "list_labor_rates", ReadOnly = true, OpenWorld = false), Description(
        "List the organization's labor rates (named hourly charges) with their ids, hourly rate and type, " +
        "oldest first, one page at a time. Use an id as a job labor line's laborRateId. Retired rates are excluded " +
        "unless includeInactive=true. Requires ViewJobs.")]
    public async Task<McpPage<McpLaborRate>> ListLaborRates(
        [Description("Optional case-insensitive match against name and description.")] string? search = null,
        [Description("Also return retired (inactive) rates (default false).")] bool includeInactive = false,
        [Description("Optional: only rates created or edited at/after this ISO-8601 UTC instant.")] DateTime? updatedSince = null,
        [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")] string? after = null,
        [Description("Optional page size, 1-200 (default 50).")] int? limit = null,
        CancellationToken ct = default)
    {
        // This check runs before any query is built, so a caller without the permission gets no
        // data back.
        _caller.RequirePermission("ViewJobs");

        var organizationId = _caller.OrganizationId;

        // The organization filter is applied first, so each later filter only narrows rows that
        // already belong to the caller's organization.
        IQueryable<LaborRate> query = _db.LaborRates.AsNoTracking().Where(r => r.OrganizationId == organizationId);
        if (!includeInactive) query = query.Where(r => r.IsActive);
        if (updatedSince is { } since)
        {
            // ToUniversalTime treats a DateTimeKind.Unspecified value as local time, so only
            // values already marked Utc are compared unchanged.
            var utc = since.Kind == DateTimeKind.Utc ? since : since.ToUniversalTime();
            // A rate that was never edited is judged by its CreatedDate. A rate created before the
            // cutoff but edited after it still matches.
            query = query.Where(r => (r.ModifiedDate ?? r.CreatedDate) >= utc);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term and both columns are lowercased, which makes the match case-insensitive. A
            // blank or whitespace-only search adds no filter.
            var term = search.Trim().ToLower();
            query = query.Where(r => r.Name.ToLower().Contains(term)
                                     || (r.Description != null && r.Description.ToLower().Contains(term)));
        }

        // SyncId is the cursor key and ToLaborRate maps each returned row.
        return await McpPaging.PageAsync(query, after, limit, r => r.SyncId, ToLaborRate, ct);
    }

    /// <summary>
    /// RateType is sent as its enum name rather than its number.
    /// </summary>
    internal static McpLaborRate ToLaborRate(LaborRate r) => new(
        r.Id, r.Name, r.Description, r.HourlyRate, r.RateType.ToString(), r.IsActive, r.CreatedDate, r.ModifiedDate, r.MemberRate);
}

/// <summary>
/// Stock locations (warehouses/shelves/vehicles), one <c>list_</c> tool per read collection.
/// </summary>
[McpServerToolType]
public sealed class LocationTools
{
    private readonly ApplicationDbContext _db;
    private readonly IMcpCallerContext _caller;

    public LocationTools(ApplicationDbContext db, IMcpCallerContext caller)
    {
        _db = db;
        _caller = caller;
    }

    /// <summary>
    /// List the organization's stock locations (warehouses, shelves, vehicles). Job-site locations are
    /// excluded unless <paramref name="includeJobSites"/>; non-active statuses unless <paramref name="includeInactive"/>.
    /// Requires <c>ViewInventory</c>.
    /// </summary>
    [McpServerTool(Name = "list_locations", ReadOnly = true, OpenWorld = false), Description(
        "List the organization's stock locations (warehouses, shelves, vehicles) with their ids, types and parent. " +
        "Job sites are excluded unless includeJobSites=true. Requires ViewInventory.")]
    public async Task<McpPage<McpLocation>> ListLocations(
        [Description("Optional case-insensitive match against name and address.")] string? search = null,
        [Description("Also return job-site locations (default false).")] bool includeJobSites = false,
        [Description("Also return locations whose status is not Active (default false).")] bool includeInactive = false,
        [Description("Optional: only direct children of this location id; 0 for top-level locations only.")] int? parentLocationId = null,
        [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")] string? after = null,
        [Description("Optional page size, 1-200 (default 50).")] int? limit = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ViewInventory");

        var organizationId = _caller.OrganizationId;

        // LocationType is loaded because both the job-site filter and ToLocation read it.
        // Soft-deleted rows are always excluded, even when includeInactive is true.
        IQueryable<Location> query = _db.Locations.AsNoTracking()
            .Include(l => l.LocationType)
            .Where(l => l.OrganizationId == organizationId && !l.IsDeleted);

        if (!includeJobSites) query = query.Where(l => !l.LocationType.IsJobSite);
        if (!includeInactive) query = query.Where(l => l.Status == LocationStatus.Active);
        if (parentLocationId is { } parent)
        {
            // A parent of 0 or less means top-level locations, where ParentLocationId is null. A
            // positive id returns only direct children, not deeper descendants.
            query = parent <= 0
                ? query.Where(l => l.ParentLocationId == null)
                : query.Where(l => l.ParentLocationId == parent);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim().ToLower();
            query = query.Where(l => l.Name.ToLower().Contains(term)
                                     || (l.Address != null && l.Address.ToLower().Contains(term)));
        }

        var take = McpPaging.NormalizeLimit(limit);
        IQueryable<Location> page = query;
        if (!string.IsNullOrWhiteSpace(after))
        {
            // The cursor must parse as a Guid, otherwise the call fails with an McpException.
            if (!Guid.TryParse(after.Trim(), out var afterSyncId))
                throw new McpException("The 'after' cursor is not a valid SyncId.");

            // The cursor is looked up inside the same filtered query. A SyncId from another
            // organization, a deleted location, or a row hidden by the current filters is
            // therefore rejected, so callers must keep the same filters across pages.
            var afterId = await query.Where(l => l.SyncId == afterSyncId).Select(l => (int?)l.Id)
                .FirstOrDefaultAsync(ct);
            if (afterId is null)
                throw new McpException("The 'after' cursor does not refer to a location in this collection.");

            var afterIdValue = afterId.Value;
            // Paging works on Id, not SyncId. For example, if the cursor row has Id 40, the next
            // page starts at the first row with an Id above 40.
            page = page.Where(l => l.Id > afterIdValue);
        }

        // One extra row is fetched so the code can tell whether more rows exist without a count
        // query. With take 50, getting 51 rows sets hasMore, the 51st row is dropped, and the 50th
        // row's SyncId becomes the next cursor.
        var rows = await page.OrderBy(l => l.Id).Take(take + 1).ToListAsync(ct);
        var hasMore = rows.Count > take;
        if (hasMore) rows.RemoveAt(rows.Count - 1);

        var items = rows.Select(ToLocation).ToList();
        // A null cursor tells the caller this is the last page.
        return new McpPage<McpLocation>(items, hasMore && rows.Count > 0 ? rows[^1].SyncId.ToString() : null);
    }

    /// <summary>
    /// If LocationType was not loaded, the mapping falls back to an empty name and false flags.
    /// </summary>
    internal static McpLocation ToLocation(Location l) => new(
        l.Id, l.Name, l.Address, l.ParentLocationId,
        l.LocationType?.Name ?? string.Empty,
        l.LocationType?.IsJobSite ?? false,
        l.LocationType?.IsTransportVehicle ?? false,
        l.IsSystemLocation,
        l.Status.ToString(),
        l.JobId);
}
