/*
 * Suggests how CSV column headers should map onto item properties, categories or barcode types by
 * matching each header against synonym rows stored through the EF Core context, and scores each
 * suggestion with a confidence value. Before any lookup, GetActiveSynonymsAsync makes sure the
 * in-code default list has been written as built-in rows with no organization, guarded by a static
 * flag and a static semaphore shared by every instance in the process. Lookups then read active
 * rows that are either global or belong to the given organization. Organizations can add their own
 * synonyms, while update and delete refuse built-in rows.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Service for interpreting CSV headers and suggesting appropriate import mappings
/// </summary>
public class HeaderInterpretationService : IHeaderInterpretationService
{
    private readonly ApplicationDbContext _context;
    private readonly ILogger<HeaderInterpretationService> _logger;
    /// <summary>
    /// Static and volatile so that every instance shares one answer and an unlocked read sees a
    /// true written by another thread; once set, seeding is skipped for the rest of the process
    /// even if rows are later removed.
    /// </summary>
    private static volatile bool _defaultsSeeded;
    /// <summary>
    /// Lets only one caller at a time run the seeding body; WaitAsync waits without blocking a
    /// thread.
    /// </summary>
    private static readonly SemaphoreSlim SeedGate = new(1, 1);

    // Default synonyms seeded on first use
    private static readonly List<(string Synonym, HeaderMappingType MappingType, string? PropertyName, string? BarcodeType)> DefaultSynonyms = new()
    {
        // Item Name
        ("name", HeaderMappingType.Property, "Name", null),
        ("title", HeaderMappingType.Property, "Name", null),
        ("item", HeaderMappingType.Property, "Name", null),
        ("product", HeaderMappingType.Property, "Name", null),
        ("product name", HeaderMappingType.Property, "Name", null),
        ("item name", HeaderMappingType.Property, "Name", null),
        ("product title", HeaderMappingType.Property, "Name", null),
        
        // Description
        ("description", HeaderMappingType.Property, "Description", null),
        ("desc", HeaderMappingType.Property, "Description", null),
        ("details", HeaderMappingType.Property, "Description", null),
        ("notes", HeaderMappingType.Property, "Description", null),
        ("info", HeaderMappingType.Property, "Description", null),
        ("information", HeaderMappingType.Property, "Description", null),
        ("summary", HeaderMappingType.Property, "Description", null),
        ("specifications", HeaderMappingType.Property, "Description", null),
        ("specs", HeaderMappingType.Property, "Description", null),
        
        // Unit Price
        ("price", HeaderMappingType.Property, "Unit Price", null),
        ("unit price", HeaderMappingType.Property, "Unit Price", null),
        ("msrp", HeaderMappingType.Property, "Unit Price", null),
        ("retail", HeaderMappingType.Property, "Unit Price", null),
        ("retail price", HeaderMappingType.Property, "Unit Price", null),
        ("srp", HeaderMappingType.Property, "Unit Price", null),
        ("selling price", HeaderMappingType.Property, "Unit Price", null),
        
        // Cost
        ("cost", HeaderMappingType.Property, "Cost", null),
        ("unit cost", HeaderMappingType.Property, "Cost", null),
        ("wholesale", HeaderMappingType.Property, "Cost", null),
        ("wholesale price", HeaderMappingType.Property, "Cost", null),
        
        // Category
        ("category", HeaderMappingType.Category, null, null),
        ("categories", HeaderMappingType.Category, null, null),
        ("type", HeaderMappingType.Category, null, null),
        ("class", HeaderMappingType.Category, null, null),
        ("classification", HeaderMappingType.Category, null, null),
        ("group", HeaderMappingType.Category, null, null),
        ("department", HeaderMappingType.Category, null, null),
        ("section", HeaderMappingType.Category, null, null),
        ("kind", HeaderMappingType.Category, null, null),
        ("genre", HeaderMappingType.Category, null, null),
        ("family", HeaderMappingType.Category, null, null),
        
        // Barcodes
        ("sku", HeaderMappingType.Barcode, null, "SKU"),
        ("product sku", HeaderMappingType.Barcode, null, "SKU"),
        ("item sku", HeaderMappingType.Barcode, null, "SKU"),
        ("upc", HeaderMappingType.Barcode, null, "UPC"),
        ("manufacturer upc", HeaderMappingType.Barcode, null, "UPC"),
        ("barcode", HeaderMappingType.Barcode, null, "Barcode"),
        ("bar code", HeaderMappingType.Barcode, null, "Barcode"),
        ("part number", HeaderMappingType.Barcode, null, "Part Number"),
        ("part no", HeaderMappingType.Barcode, null, "Part Number"),
        ("part #", HeaderMappingType.Barcode, null, "Part Number"),
        ("item number", HeaderMappingType.Barcode, null, "Item Number"),
        ("item no", HeaderMappingType.Barcode, null, "Item Number"),
        ("item #", HeaderMappingType.Barcode, null, "Item Number"),
        ("product code", HeaderMappingType.Barcode, null, "Product Code"),
        ("code", HeaderMappingType.Barcode, null, "Product Code"),
        
        // Manufacturer/Brand
        ("manufacturer", HeaderMappingType.Property, "Manufacturer", null),
        ("brand", HeaderMappingType.Property, "Manufacturer", null),
        ("make", HeaderMappingType.Property, "Manufacturer", null),
        ("vendor", HeaderMappingType.Property, "Manufacturer", null),
        ("model", HeaderMappingType.Property, "Model", null),
        ("model number", HeaderMappingType.Property, "Model", null),
        ("model no", HeaderMappingType.Property, "Model", null),
        
        // Dimensions
        ("weight", HeaderMappingType.Property, "Weight", null),
        ("length", HeaderMappingType.Property, "Length", null),
        ("width", HeaderMappingType.Property, "Width", null),
        ("height", HeaderMappingType.Property, "Height", null),
        ("depth", HeaderMappingType.Property, "Length", null),
        ("thickness", HeaderMappingType.Property, "Height", null),
        
        // Stock/Inventory
        ("minimum stock", HeaderMappingType.Property, "Minimum Stock", null),
        ("min stock", HeaderMappingType.Property, "Minimum Stock", null),
        ("maximum stock", HeaderMappingType.Property, "Maximum Stock", null),
        ("max stock", HeaderMappingType.Property, "Maximum Stock", null),
        ("reorder point", HeaderMappingType.Property, "Reorder Point", null),
        ("reorder level", HeaderMappingType.Property, "Reorder Point", null),
        ("lead time", HeaderMappingType.Property, "Lead Time", null),
    };

    public HeaderInterpretationService(
        ApplicationDbContext context,
        ILogger<HeaderInterpretationService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Get a suggestion for a single CSV header
    /// </summary>
    public async Task<HeaderMappingSuggestion?> GetSuggestionAsync(string csvHeader, int? organizationId)
    {
        // Null, empty or whitespace headers return null before any database work, so they never
        // trigger seeding either.
        if (string.IsNullOrWhiteSpace(csvHeader))
            return null;

        // Only the ends are trimmed; inner spacing is kept, so "Unit  Price" with two spaces does
        // not exactly match "unit price" and falls through to the contains step.
        var normalizedHeader = csvHeader.ToLowerInvariant().Trim();
        // Each call runs its own query, so a batch of headers costs one query per header.
        var synonyms = await GetActiveSynonymsAsync(organizationId);

        // First try exact match (case-insensitive)
        var exactMatch = synonyms.FirstOrDefault(s => 
            s.Synonym.Equals(normalizedHeader, StringComparison.OrdinalIgnoreCase));

        // The list comes back sorted by Priority then text, so when a custom synonym (priority 50)
        // and a built-in one (priority 100) have the same text, FirstOrDefault picks the custom
        // one.
        if (exactMatch != null)
        {
            return new HeaderMappingSuggestion
            {
                MappingType = exactMatch.MappingType,
                PropertyName = exactMatch.PropertyName,
                BarcodeType = exactMatch.BarcodeType,
                MatchedSynonym = exactMatch.Synonym,
                Confidence = 100 // Exact match = 100% confidence
            };
        }

        // Then try contains match (header contains synonym or synonym contains header)
        var containsMatches = synonyms
            .Where(s => normalizedHeader.Contains(s.Synonym, StringComparison.OrdinalIgnoreCase) ||
                       s.Synonym.Contains(normalizedHeader, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Category and barcode candidates beat property candidates whatever their length; with
        // only the defaults, "vendor sku" matches "vendor" (property) and "sku" (barcode), and
        // "sku" wins despite being shorter. Among candidates of the same kind, the longest synonym
        // wins, and Priority only breaks ties in length.
        if (containsMatches.Any())
        {
            // Prefer non-property mappings, then longer matches (more specific), then higher priority
            var bestMatch = containsMatches
                .OrderBy(s => s.MappingType == HeaderMappingType.Property ? 1 : 0) // Non-property mappings first
                .ThenByDescending(s => s.Synonym.Length) // Longer matches
                .ThenBy(s => s.Priority) // Lower priority = higher importance
                .First();

            // Calculate confidence based on match length ratio
            var matchedLength = Math.Max(normalizedHeader.Length, bestMatch.Synonym.Length);
            // The score compares lengths only, not how much text actually overlaps; "product
            // names" picks "product name" over "product" and "name", giving 12 / 13 * 100 = 92.3,
            // which truncates to 92.
            var partialMatchLength = Math.Min(normalizedHeader.Length, bestMatch.Synonym.Length);
            var confidence = (int)((double)partialMatchLength / matchedLength * 100);

            // A contains match always scores from 50 to 99. Any shorter ratio is raised to 50, as
            // with "vendor sku" at 3 / 10 = 30. The score can't reach 100 because equal lengths
            // with containment would mean equal text, which the exact step already caught.
            return new HeaderMappingSuggestion
            {
                MappingType = bestMatch.MappingType,
                PropertyName = bestMatch.PropertyName,
                BarcodeType = bestMatch.BarcodeType,
                MatchedSynonym = bestMatch.Synonym,
                Confidence = Math.Max(50, confidence) // Minimum 50% for contains match
            };
        }

        // Neither an exact nor a contains match was found, so the header gets no suggestion.
        return null;
    }

    /// <summary>
    /// Get suggestions for multiple headers at once
    /// </summary>
    public async Task<Dictionary<string, HeaderMappingSuggestion>> GetSuggestionsAsync(
        IEnumerable<string> csvHeaders, 
        int? organizationId)
    {
        // Keys are the headers as given, compared without case, so "Name" and "NAME" share one
        // entry, while "Name" and "Name " (trailing space) stay separate.
        var result = new Dictionary<string, HeaderMappingSuggestion>(StringComparer.OrdinalIgnoreCase);

        foreach (var header in csvHeaders)
        {
            // The headers are awaited one after another because they share one DbContext, which EF
            // Core does not allow to run concurrent operations.
            var suggestion = await GetSuggestionAsync(header, organizationId);
            if (suggestion != null)
            {
                // Headers with no suggestion are left out of the dictionary rather than stored as
                // null.
                result[header] = suggestion;
            }
        }

        return result;
    }

    /// <summary>
    /// Get all active synonyms for an organization (includes built-in defaults)
    /// </summary>
    public async Task<List<HeaderSynonym>> GetSynonymsAsync(int? organizationId)
    {
        // Returns active rows that are global or belong to the organization; with a null
        // organizationId only global rows come back. It does not seed, so it only holds defaults
        // once seeding has run. The Priority-then-text order is what the exact-match step relies
        // on.
        return await _context.HeaderSynonyms
            .Where(s => s.IsActive && (s.OrganizationId == null || s.OrganizationId == organizationId))
            .OrderBy(s => s.Priority)
            .ThenBy(s => s.Synonym)
            .ToListAsync();
    }

    /// <summary>
    /// Get active synonyms, ensuring defaults are seeded
    /// </summary>
    private async Task<List<HeaderSynonym>> GetActiveSynonymsAsync(int? organizationId)
    {
        // Ensure defaults are seeded
        if (!_defaultsSeeded)
        {
            // Unlocked fast path; the seeding method checks the flag again under its gate.
            await SeedDefaultSynonymsAsync();
        }

        return await GetSynonymsAsync(organizationId);
    }

    /// <summary>
    /// Add a custom synonym for an organization
    /// </summary>
    public async Task<HeaderSynonym> AddSynonymAsync(
        string synonym,
        HeaderMappingType mappingType,
        string? propertyName,
        string? barcodeType,
        int organizationId)
    {
        // The text is trimmed and lowercased like lookup input. Priority 50 sorts ahead of the
        // built-in 100 wherever Priority is compared. Nothing checks for an existing row with the
        // same text, so adding it twice stores two rows.
        var newSynonym = new HeaderSynonym
        {
            Synonym = synonym.Trim().ToLowerInvariant(),
            MappingType = mappingType,
            PropertyName = propertyName,
            BarcodeType = barcodeType,
            OrganizationId = organizationId,
            IsBuiltIn = false,
            Priority = 50, // Custom synonyms get medium priority
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };

        _context.HeaderSynonyms.Add(newSynonym);
        await _context.SaveChangesAsync();

        // The log shows the synonym as it was passed in, before trimming and lowercasing.
        _logger.LogInformation("Added custom header synonym: {Synonym} -> {MappingType} for org {OrgId}", 
            synonym, mappingType, organizationId);

        return newSynonym;
    }

    /// <summary>
    /// Update an existing synonym
    /// </summary>
    public async Task<bool> UpdateSynonymAsync(
        int id,
        string synonym,
        HeaderMappingType mappingType,
        string? propertyName,
        string? barcodeType)
    {
        var existing = await _context.HeaderSynonyms.FindAsync(id);
        // Returns false both when the id is unknown and when the row is built-in, so built-in
        // defaults cannot be edited through this method.
        if (existing == null || existing.IsBuiltIn)
            return false;

        // Only text, mapping and barcode fields change; organization, priority and active state
        // keep their stored values.
        existing.Synonym = synonym.Trim().ToLowerInvariant();
        existing.MappingType = mappingType;
        existing.PropertyName = propertyName;
        existing.BarcodeType = barcodeType;
        existing.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Delete a custom synonym (built-in synonyms cannot be deleted)
    /// </summary>
    public async Task<bool> DeleteSynonymAsync(int id)
    {
        var existing = await _context.HeaderSynonyms.FindAsync(id);
        // Same guard as update: missing and built-in rows both give false, and nothing is removed.
        if (existing == null || existing.IsBuiltIn)
            return false;

        _context.HeaderSynonyms.Remove(existing);
        await _context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Seed default built-in synonyms from code that are not yet stored
    /// </summary>
    public async Task SeedDefaultSynonymsAsync()
    {
        // Cheap unlocked check, so callers after the first successful seeding skip the semaphore
        // entirely.
        if (_defaultsSeeded)
            return;

        await SeedGate.WaitAsync();
        try
        {
            // Checked again after taking the gate, because another caller may have finished
            // seeding while this one waited.
            if (_defaultsSeeded)
                return;

            // Materialize existing built-in synonyms into a HashSet so the check is
            // in-memory and immune to any IQueryable translation quirks.
            var existing = (await _context.HeaderSynonyms
                .IgnoreQueryFilters()
                .Where(s => s.IsBuiltIn && s.OrganizationId == null)
                .Select(s => s.Synonym)
                .ToListAsync())
                .Select(s => s.ToLowerInvariant())
                .ToHashSet();

            // Only defaults whose lowercased text is not already stored as a built-in global row
            // are added, so a run against a partly seeded database inserts just the missing ones.
            var toAdd = new List<HeaderSynonym>();
            foreach (var (synonym, mappingType, propertyName, barcodeType) in DefaultSynonyms)
            {
                if (!existing.Contains(synonym.ToLowerInvariant()))
                {
                    // Built-in rows get priority 100, which sorts after custom rows at 50 wherever
                    // Priority is compared.
                    toAdd.Add(new HeaderSynonym
                    {
                        Synonym = synonym,
                        MappingType = mappingType,
                        PropertyName = propertyName,
                        BarcodeType = barcodeType,
                        OrganizationId = null,
                        IsBuiltIn = true,
                        Priority = 100,
                        IsActive = true,
                        CreatedAt = DateTime.UtcNow
                    });
                }
            }

            // When every default already exists, nothing is saved, but the flag below is still
            // set.
            if (toAdd.Any())
            {
                _context.HeaderSynonyms.AddRange(toAdd);
                await _context.SaveChangesAsync();
                _logger.LogInformation("Seeded {Count} default header synonyms", toAdd.Count);
            }

            // Set only after the save succeeds; if SaveChangesAsync throws, the flag stays false
            // and the next call tries again.
            _defaultsSeeded = true;
        }
        finally
        {
            // Released in finally so a failed seeding attempt cannot leave the gate held and stall
            // every later caller.
            SeedGate.Release();
        }
    }
}
