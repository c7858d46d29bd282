/*
 * Searches one organization's item templates for a keyword query and returns the best ten matches
 * as JSON, leaving out deleted items, drafts and sub-units. ExecuteAsync first counts the items
 * containing every term and gathers candidate ids through CandidatesAsync. When no item has every
 * term and there are several, it counts each item's term hits and fills candidates tier by tier
 * instead. The candidates are reloaded, ordered by hit count, then Rank, then name, and enriched
 * with open stock alerts and preferred vendor names. The hits dictionary is empty on the all-words
 * path, so there the first sort key is zero for every item.
 */
using System.Text.Json;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services.Assistant.Tools;

public sealed class FindItemsTool : IAssistantTool
{
    /// <summary>
    /// Shown caps the returned items and also the exact-match candidate query. CandidateCap bounds
    /// each of the other candidate queries, which keeps the id lists later passed to Contains
    /// limited.
    /// </summary>
    private const int Shown = 10;
    private const int CandidateCap = 200;

    public string Name => "find_items";
    public string Description =>
        "Search the organization's inventory items by keywords: name, description, vendor part number, " +
        "barcode or category. Short keywords work best (one to three distinctive words or a part number); " +
        "every word must appear somewhere in the item, in any order. Returns the total number of matches " +
        "and the best 10 with item id, name, vendor part number, preferred vendor and whether the item is " +
        "flagged low on stock. If nothing matches, retry with fewer or different words before telling the " +
        "user an item does not exist. Use the item id with draft_purchase_order, and with get_item_stock " +
        "for on-hand quantity by location and cost.";
    public bool IsWrite => false;
    public JsonElement InputSchema { get; } = ToolSchema.Parse("""
        {"type":"object","properties":{
          "query":{"type":"string","description":"Keywords, a vendor part number or a barcode, e.g. 'condenser 3 ton' or 'CU-ELBOW-12'. Word order does not matter."}},
          "required":["query"]}
        """);

    public async Task<string> ExecuteAsync(JsonElement input, AssistantToolContext context, CancellationToken ct = default)
    {
        if (!context.HasPermission("ViewInventory")) return "You do not have permission to view inventory.";
        // Input that is not an object, has no query, or has a null query becomes an empty string,
        // and the next check rejects it.
        var query = input.ValueKind == JsonValueKind.Object && input.TryGetProperty("query", out var queryEl)
            ? queryEl.GetString() ?? string.Empty : string.Empty;
        if (string.IsNullOrWhiteSpace(query)) return "Provide a search term.";

        // Every word has to appear somewhere in the item. When no item contains them all, items
        // matching any of the words are ranked by how many they contain and reported as 'partial',
        // so the assistant can tell whether it has the item or needs to ask.
        var phrase = query.Trim().ToLowerInvariant();
        var terms = AssistantSearch.Terms(phrase);
        // When Terms yields no words, the trimmed, lowercased phrase becomes the only term, so the
        // Aggregate below still applies at least one filter.
        if (terms.Count == 0) terms.Add(phrase);

        var orgId = context.OrganizationId;
        // Sub-units are the items whose SubUnitParentTemplateSyncId is set. The pool is read-only,
        // so nothing is tracked.
        var pool = context.Db.ItemTemplates.AsNoTracking().Where(t =>
            t.OrganizationId == orgId && !t.IsDeleted && !t.IsDraft && t.SubUnitParentTemplateSyncId == null);
        var matched = "all words";
        var hits = new Dictionary<int, int>();

        // Each word anywhere in the item - name, description, vendor part number, barcode or category.
        var query0 = terms.Aggregate(pool, MatchingWord);
        // Aggregate chains one MatchingWord filter per term, and the filters are ANDed: for
        // 'condenser 3 ton' an item must contain all three words in any order.
        var totalMatches = await query0.CountAsync(ct);
        var candidates = new HashSet<int>();
        if (totalMatches > 0)
        {
            // CandidatesAsync can return the same id from several of its queries; the HashSet
            // collapses them.
            candidates.UnionWith(await CandidatesAsync(query0, phrase, terms, ct));
        }
        else if (terms.Count > 1)
        {
            matched = "partial";
            foreach (var term in terms)
            {
                // This runs one query per term. For terms copper, elbow and 12, an item containing
                // only copper and elbow ends with a count of 2.
                var matchIds = await MatchingWord(pool, term).Select(t => t.Id).ToListAsync(ct);
                foreach (var id in matchIds)
                    hits[id] = (hits.TryGetValue(id, out var seen) ? seen : 0) + 1;
            }
            // Lead with the tiers that match the most words, and within them the most
            // relevant names, rather than filling the cap in insertion order.
            totalMatches = hits.Count;
            // Higher tiers come first. A tier of up to 200 ids is taken whole, and a larger one is
            // narrowed with CandidatesAsync. The loop stops once ten candidates exist, so a lower
            // tier is read only while the higher ones hold fewer than ten. For example, 4 items
            // hitting two words are taken whole, then 500 hitting one word go through
            // CandidatesAsync.
            foreach (var tier in hits.GroupBy(h => h.Value).OrderByDescending(g => g.Key))
            {
                var tierIds = tier.Select(h => h.Key).ToList();
                if (tierIds.Count <= CandidateCap)
                {
                    candidates.UnionWith(tierIds);
                }
                else
                {
                    candidates.UnionWith(await CandidatesAsync(
                        pool.Where(t => tierIds.Contains(t.Id)), phrase, terms, ct));
                }
                if (candidates.Count >= Shown) break;
            }
        }

        // This is reached when nothing has every word and there was only one term, or no item
        // matched any term.
        if (totalMatches == 0)
            return $"No items match '{query.Trim()}'. Drafts and sub-units are not searched. " +
                   "Try one shorter word, a different word, a vendor part number or a barcode before concluding the item does not exist.";

        var candidateList = candidates.ToList();
        // The candidates are reloaded by id with the organization filter. ExactBarcode is
        // evaluated in the database so Rank needs no barcode rows. On the all-words path
        // GetValueOrDefault gives 0 for every id, so Rank decides the order.
        var ranked = await context.Db.ItemTemplates.AsNoTracking()
            .Where(t => t.OrganizationId == orgId && candidateList.Contains(t.Id))
            .Select(t => new
            {
                t.Id, t.Name, t.VendorPartNumber, t.PreferredVendorSyncId,
                ExactBarcode = t.Barcodes.Any(b => !b.IsDeleted && b.BarcodeValue.ToLower() == phrase),
            })
            .ToListAsync(ct);

        // Items hitting the most words lead, then exact phrase, part number and barcode matches,
        // then names starting with or containing the phrase, then the rest by name.
        var ordered = ranked.OrderByDescending(c => hits.GetValueOrDefault(c.Id))
            .ThenBy(c => Rank(c.Name, c.VendorPartNumber, c.ExactBarcode, phrase, terms))
            .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .Take(Shown)
            .ToList();
        var ids = ordered.Select(i => i.Id).ToList();

        // An item counts as low on stock when it has any alert with Status 0. Distinct collapses
        // several such alerts into one id.
        var lowIds = await context.Db.StockAlerts.AsNoTracking()
            .Where(a => a.OrganizationId == orgId && a.Status == 0 && ids.Contains(a.ItemTemplateId))
            .Select(a => a.ItemTemplateId).Distinct().ToListAsync(ct);

        var vendors = await ItemVendorLink.LoadAsync(context.Db, orgId,
            ordered.Select(i => i.PreferredVendorSyncId), ct);

        var items = ordered.Select(i =>
        {
            string? vendor = null;
            // vendor stays null when the item has no preferred vendor or the id is missing from
            // the loaded map. An inactive vendor is still named, but marked.
            if (i.PreferredVendorSyncId is { } syncId && vendors.TryGetValue(syncId, out var v))
                vendor = v.IsActive ? v.Name : $"{v.Name} (inactive)";
            return new { itemId = i.Id, name = i.Name, vendorPartNumber = i.VendorPartNumber, preferredVendor = vendor,
                lowStock = lowIds.Contains(i.Id) };
        }).ToList();

        string? note = null;
        // The partial note takes precedence. Otherwise the narrowing note appears only when
        // matches exceed those shown, such as 37 matches with 10 shown.
        if (matched == "partial") note = "No item has every word; these match some of them (most words first). Check the names before using one.";
        else if (totalMatches > items.Count) note = $"Showing the best {items.Count} of {totalMatches} - add a word or use a part number to narrow.";

        return ToolSchema.Json(new { matches = totalMatches, shown = items.Count, matched, note, items });
    }

    /// <summary>
    /// Runs five queries in falling relevance: exact name, part number or barcode (up to Shown);
    /// name prefix; name or part number containing the phrase; names containing every term; then
    /// any pool item by name (each up to CandidateCap). The last query gives candidates even when
    /// items match only through description, barcode or category. The result can hold up to 810
    /// ids, with duplicates.
    /// </summary>
    private static async Task<List<int>> CandidatesAsync(
        IQueryable<ItemTemplate> pool, string phrase, List<string> terms, CancellationToken ct)
    {
        var ids = new List<int>();
        ids.AddRange(await pool
            .Where(t => t.Name.ToLower() == phrase
                || (t.VendorPartNumber != null && t.VendorPartNumber.ToLower() == phrase)
                || t.Barcodes.Any(b => !b.IsDeleted && b.BarcodeValue.ToLower() == phrase))
            .Select(t => t.Id).Take(Shown).ToListAsync(ct));
        ids.AddRange(await pool.Where(t => t.Name.ToLower().StartsWith(phrase))
            .OrderBy(t => t.Name).Select(t => t.Id).Take(CandidateCap).ToListAsync(ct));
        ids.AddRange(await pool
            .Where(t => t.Name.ToLower().Contains(phrase)
                || (t.VendorPartNumber != null && t.VendorPartNumber.ToLower().Contains(phrase)))
            .OrderBy(t => t.Name).Select(t => t.Id).Take(CandidateCap).ToListAsync(ct));
        ids.AddRange(await terms.Aggregate(pool, (q, w) => q.Where(t => t.Name.ToLower().Contains(w)))
            .OrderBy(t => t.Name).Select(t => t.Id).Take(CandidateCap).ToListAsync(ct));
        ids.AddRange(await pool.OrderBy(t => t.Name).Select(t => t.Id).Take(CandidateCap).ToListAsync(ct));
        return ids;
    }

    /// <summary>
    /// w is already lowercased, so every field is lowercased before Contains to make matching
    /// case-insensitive. Soft-deleted barcodes and categories are ignored. An item can match
    /// through its primary Category or any entry in Categories.
    /// </summary>
    private static IQueryable<ItemTemplate> MatchingWord(IQueryable<ItemTemplate> query, string w) => query.Where(t =>
        t.Name.ToLower().Contains(w)
        || (t.Description != null && t.Description.ToLower().Contains(w))
        || (t.VendorPartNumber != null && t.VendorPartNumber.ToLower().Contains(w))
        || (t.AutoGeneratedName != null && t.AutoGeneratedName.ToLower().Contains(w))
        || t.Barcodes.Any(b => !b.IsDeleted && b.BarcodeValue.ToLower().Contains(w))
        || (t.Category != null && !t.Category.IsDeleted && t.Category.Name.ToLower().Contains(w))
        || t.Categories.Any(c => !c.IsDeleted && c.Name.ToLower().Contains(w)));

    /// <summary>
    /// Returns 0 for an exact name, part number or barcode; 1 when the name starts with the phrase;
    /// 2 when the name or part number contains it; 3 when the name holds every term; otherwise 4.
    /// For example, phrase 'copper elbow' against name 'Copper Elbow 1/2' gives 1.
    /// </summary>
    private static int Rank(string name, string? partNumber, bool exactBarcode, string phrase, List<string> terms)
    {
        var lowerName = name.ToLowerInvariant();
        var lowerPart = partNumber?.ToLowerInvariant();
        if (lowerName == phrase || lowerPart == phrase || exactBarcode) return 0;
        if (lowerName.StartsWith(phrase, StringComparison.Ordinal)) return 1;
        if (lowerName.Contains(phrase, StringComparison.Ordinal)
            || (lowerPart != null && lowerPart.Contains(phrase, StringComparison.Ordinal))) return 2;
        // lowerName.Contains here is the ordinal string overload. terms are lowercase, so this
        // check is effectively case-insensitive.
        return terms.All(lowerName.Contains) ? 3 : 4;
    }
}
