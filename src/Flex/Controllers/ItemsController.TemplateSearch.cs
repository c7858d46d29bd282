/*
 * Searches the signed-in user's organization for item templates whose names resemble a query and
 * returns up to ten of them as JSON, each with per-location stock. The query is split into tokens,
 * and every eligible template is scored in memory using token hits, substring containment and a
 * string-similarity value. For the top matches, item counts are grouped by template and location,
 * with job-site locations left out. Oversold counts are added only when the organization allows
 * negative inventory. Location paths are looked up once per distinct location before the results
 * are built.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Flex.Helpers;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.Extensions.Logging;
using Flex.Services;

namespace Flex.Controllers
{
    public partial class ItemsController : Controller
    {
        [HttpGet("[controller]/templatesearch")]
        public async Task<IActionResult> TemplateSearch(string name)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // Normalize the query on the server side
            name = (name ?? string.Empty).Trim();
            // A blank or whitespace-only query returns an empty list and never touches the
            // database.
            if (name.Length == 0)
                return Json(new { success = true, data = Array.Empty<object>() });

            // Both query and candidates are lowercased with the invariant culture, so all later
            // Contains checks are case-insensitive.
            var lower = name.ToLowerInvariant();

            // Generic tokens we shouldn't base fuzzy matches on
            var stopWords = new HashSet<string>
            {
                "the", "and", "with", "for", "pair", "single", "per", "piece", "misc"
            };

            // Break the query into tokens
            var tokens = Regex
                .Split(lower, @"[^a-z0-9#/'\.]+")
                .Where(t => !string.IsNullOrEmpty(t) && !stopWords.Contains(t))
                .Distinct()
                .ToList();

            // How many tokens we want to match: long queries => require at least half
            int minMatchingTokens = tokens.Count == 0
                ? int.MaxValue
                : Math.Max(1, (tokens.Count + 1) / 2);

            // Pull candidate templates into memory (LINQ-to-Objects for safety)
            var templatesAll = await (
                from t in _context.ItemTemplates
                where t.OrganizationId == user.OrganizationId
                      && !t.IsDeleted
                      && !t.IsDraft
                      && !t.IsMiscItem
                      && !t.IsParentTemplate
                      && t.ParentTemplateId == null
                      && t.SubUnitParentTemplateSyncId == null
                select new
                {
                    t.Id,
                    t.Name,
                    TemplateBuilderName = t.TemplateBuilder != null ? t.TemplateBuilder.Name : null
                }
            ).ToListAsync();

            var scored = new List<(int Id, string Name, string TemplateBuilderName, double Score)>();

            foreach (var t in templatesAll)
            {
                var candidateLower = (t.Name ?? string.Empty).Trim().ToLowerInvariant();
                if (candidateLower.Length == 0)
                    continue;

                // Tokens are matched as substrings, so "10" matches "100". With 3 tokens,
                // minMatchingTokens is (3+1)/2 = 2; with 4 tokens it is also 2. When every token
                // was a stop word, the threshold is int.MaxValue, and only containment or
                // similarity can admit a candidate.
                int tokenMatches = tokens.Count(tok => candidateLower.Contains(tok));
                // Containment works both ways, so a short template name that appears inside a
                // longer query also counts as a full match.
                bool containsFullQuery = candidateLower.Contains(lower) || lower.Contains(candidateLower);
                var sim = StringSimilarity.Similarity(lower, candidateLower);

                // A candidate is dropped only when all three tests fail: too few token hits, no
                // containment either way, and similarity below 0.80.
                if (tokenMatches < minMatchingTokens && !containsFullQuery && sim < 0.80)
                    continue;

                // The score adds similarity, a flat 1.0 for containment and the fraction of tokens
                // matched. For example, similarity 0.6 with containment and 2 of 3 tokens gives
                // 0.6 + 1.0 + 0.667 = 2.267.
                double score = sim + (containsFullQuery ? 1.0 : 0.0) + (tokens.Count > 0 ? (double)tokenMatches / tokens.Count : 0.0);
                scored.Add((t.Id, t.Name ?? string.Empty, t.TemplateBuilderName, score));
            }

            // Equal scores are ordered by name, so the ten results chosen stay stable between
            // calls.
            var top = scored.OrderByDescending(x => x.Score).ThenBy(x => x.Name).Take(10).ToList();

            if (top.Count == 0)
                return Json(new { success = true, data = Array.Empty<object>() });

            var ids = top.Select(x => x.Id).ToList();

            // When negative inventory is not allowed, the empty dictionary makes every oversold
            // value 0.
            var oversold = await _inventoryStockService.AllowsNegativeInventoryAsync(user.OrganizationId)
                ? await _inventoryStockService.GetOversoldByTemplateAsync(user.OrganizationId, ids)
                : new Dictionary<int, int>();

            // Get item count per template per location, excluding items at job sites
            var templateLocationStock = await _context.Items
                .Where(i => i.TemplateId != null
                         && ids.Contains(i.TemplateId.Value)
                         && !i.IsDeleted
                         && (i.Location == null || !i.Location.LocationType.IsJobSite))
                .GroupBy(i => new { i.TemplateId, i.LocationId })
                .Select(g => new
                {
                    TemplateId = g.Key.TemplateId,
                    LocationId = g.Key.LocationId,
                    Count = g.Count()
                })
                .ToListAsync();

            // Cache location paths for all locations
            var locationPaths = new Dictionary<int, string>();
            // Paths are fetched one at a time, once per distinct location ID. Rows with no
            // location skip this step and later show as "In Transit".
            foreach (var loc in templateLocationStock.Where(r => r.LocationId.HasValue).Select(r => r.LocationId!.Value).Distinct())
                locationPaths[loc] = await _locationPathHelper.GetFullPathAsync(loc);

            // Build results with per-location stock breakdown
            var results = top.Select(x => new
            {
                id = x.Id,
                name = x.Name,
                templateBuilderName = x.TemplateBuilderName,
                oversold = oversold.TryGetValue(x.Id, out var ov) ? ov : 0,
                locations = templateLocationStock
                    .Where(r => r.TemplateId == x.Id)
                    .Select(r => new
                    {
                        locationId = r.LocationId,
                        locationPath = r.LocationId.HasValue && locationPaths.TryGetValue(r.LocationId.Value, out var p) ? p : "In Transit",
                        count = r.Count
                    })
                    .OrderBy(r => r.locationPath)
                    .ToList()
            }).ToList();

            // Each result holds its own location list sorted by path. A template with no counted
            // items gets an empty list.
            return Json(new { success = true, data = results });
        }

    }
}
