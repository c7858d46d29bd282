using Flex.Data;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services.Barcodes;

/// <summary>
/// Resolves a scanned code to its item or template in two passes — preferred catalog first, the other as fallback — and
/// collapses several rows for the same record so they are not read as ambiguous. Both lookups are scoped to the
/// organization.
/// </summary>
public class BarcodeLookupService : IBarcodeLookupService
{
    private readonly ApplicationDbContext _context;

    public BarcodeLookupService(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<BarcodeLookupResult> ResolveAsync(
        string code,
        int organizationId,
        BarcodeLookupOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // A null code is treated as empty, and surrounding whitespace never takes part in
        // matching.
        var trimmed = (code ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            // Blank input never queries the database.
            return BarcodeLookupResult.NotFound(string.Empty);
        }

        options ??= BarcodeLookupOptions.Default;
        // A blank type means no type filter; otherwise the trimmed type must match exactly.
        var type = string.IsNullOrWhiteSpace(options.Type) ? null : options.Type.Trim();
        var productFirst = options.Prefer == BarcodePreference.Product;

        var preferred = productFirst
            ? await FindTemplatesAsync(trimmed, organizationId, type, cancellationToken)
            : await FindItemsAsync(trimmed, organizationId, type, cancellationToken);

        // A non-null result from the preferred catalog, single or ambiguous, ends the search, so
        // the fallback catalog is only queried when the preferred one has no rows.
        var hit = Resolve(trimmed, preferred);
        if (hit is not null)
        {
            return hit;
        }

        var fallback = productFirst
            ? await FindItemsAsync(trimmed, organizationId, type, cancellationToken)
            : await FindTemplatesAsync(trimmed, organizationId, type, cancellationToken);

        return Resolve(trimmed, fallback) ?? BarcodeLookupResult.NotFound(trimmed);
    }

    public async Task<bool> HasCatalogAsync(int organizationId, CancellationToken cancellationToken = default)
    {
        // An organization with no barcode rows on either templates or items has nothing to resolve.
        var hasCodes = await _context.ItemTemplateBarcodes.AsNoTracking().AnyAsync(
            b => b.OrganizationId == organizationId && !b.IsDeleted, cancellationToken);

        // The item table is only queried when templates have no codes.
        if (!hasCodes)
        {
            hasCodes = await _context.ItemBarcodes.AsNoTracking().AnyAsync(
                b => b.OrganizationId == organizationId && !b.IsDeleted, cancellationToken);
        }

        return hasCodes;
    }

    private static BarcodeLookupResult? Resolve(string code, List<BarcodeCandidate> candidates)
    {
        if (candidates.Count == 0)
        {
            return null;
        }

        // Several barcode rows can point at the same record. Counting the records rather than the rows is what
        // keeps those from reading as an ambiguous match.
        var distinct = candidates.GroupBy(c => c.Id).Select(g => g.First()).ToList();

        return distinct.Count == 1
            ? BarcodeLookupResult.Single(code, distinct[0])
            : BarcodeLookupResult.FromAmbiguous(code, distinct);
    }

    // Two separate queries, each filtered by organization.

    private Task<List<BarcodeCandidate>> FindItemsAsync(string code, int organizationId, string? type, CancellationToken ct)
    {
        // Rows are excluded when either the barcode row or the item it points to is soft-deleted.
        return _context.ItemBarcodes.AsNoTracking()
            .Where(b => b.OrganizationId == organizationId && !b.IsDeleted && b.BarcodeValue == code
                        && (type == null || b.Type == type) && !b.Item.IsDeleted)
            .OrderByDescending(b => b.IsPrimary).ThenBy(b => b.Id)
            .Select(b => new BarcodeCandidate
            {
                Kind = BarcodeMatchKind.Item,
                Id = b.ItemId,
                Name = b.Item.Name,
                BarcodeType = b.Type,
                IsPrimary = b.IsPrimary
            })
            .ToListAsync(ct);
    }

    private Task<List<BarcodeCandidate>> FindTemplatesAsync(string code, int organizationId, string? type, CancellationToken ct)
    {
        // Same filters as the item query, applied to template barcodes and their templates.
        return _context.ItemTemplateBarcodes.AsNoTracking()
            .Where(b => b.OrganizationId == organizationId && !b.IsDeleted && b.BarcodeValue == code
                        && (type == null || b.Type == type) && !b.ItemTemplate.IsDeleted)
            .OrderByDescending(b => b.IsPrimary).ThenBy(b => b.Id)
            .Select(b => new BarcodeCandidate
            {
                Kind = BarcodeMatchKind.ItemTemplate,
                Id = b.ItemTemplateId,
                Name = b.ItemTemplate.Name,
                BarcodeType = b.Type,
                IsPrimary = b.IsPrimary
            })
            .ToListAsync(ct);
    }
}
