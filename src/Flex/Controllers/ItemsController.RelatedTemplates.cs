/*
 * Suggests existing item templates related to a parent template by word overlap in their names,
 * and lists vendors for a sidebar filter. GetRelatedTemplates finds the parent within the
 * signed-in user's organization and splits its name into search words. It then scores each
 * eligible standalone template against those words and returns the best matches as JSON. The
 * vendor helper keeps active vendors that have imported at least one non-draft template. Every
 * query is limited to one organization.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Flex.ViewModels.Items;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Flex.Controllers
{
    [Authorize]
    public partial class ItemsController : Controller
    {
        [HttpGet]
        public async Task<IActionResult> GetRelatedTemplates(int parentId)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Unauthorized();
            
            var parent = await _context.ItemTemplates
                .FirstOrDefaultAsync(t => t.Id == parentId && t.OrganizationId == user.OrganizationId && t.IsParentTemplate);
            
            // A missing or non-parent template still yields a JSON body with success false rather
            // than an error status, so callers must check the flag.
            if (parent == null)
                return Json(new { success = false, message = "Parent item not found" });
            
            // Extract search terms from parent name
            var stopWords = new HashSet<string> { "the", "and", "with", "for", "pair", "single", "per", "piece", "misc" };
            // The lowercased name is split on anything other than letters, digits, #, /,
            // apostrophe and dot, and pieces shorter than three characters or found in the stop
            // words are dropped, so "Steel Hinge Pair" gives steel and hinge.
            var tokens = Regex.Split(parent.Name.ToLower(), @"[^a-z0-9#/'\.]+")
                .Where(t => !string.IsNullOrWhiteSpace(t) && t.Length >= 3 && !stopWords.Contains(t))
                .Distinct()
                .ToList();
            
            if (!tokens.Any())
                return Json(new { success = true, templates = Array.Empty<object>() });
            
            // Get candidate templates (same organization, not draft, not misc, not a parent itself)
            var candidates = await _context.ItemTemplates
                .Where(t => t.OrganizationId == user.OrganizationId 
                    && !t.IsDraft 
                    && !t.IsMiscItem 
                    && !t.IsParentTemplate
                    && t.ParentTemplateId == null
                    && t.SubUnitParentTemplateSyncId == null
                    && t.Id != parentId) // Exclude the parent itself
                .Select(t => new { t.Id, t.Name })
                .ToListAsync();
            
            // Score templates based on keyword overlap
            var related = candidates
                .Select(t =>
                {
                    var candidateNameLower = t.Name.ToLower();
                    // The score counts the search words found as substrings, so a candidate
                    // "Hinge, Steel 3in" scores 2 and "Hinge Pin" scores 1. Scoring runs in memory
                    // over all loaded candidates.
                    var score = tokens.Count(token => candidateNameLower.Contains(token));
                    return new { t.Id, t.Name, Score = score };
                })
                .Where(x => x.Score > 0) // Only include templates with at least one keyword match
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Name)
                .Take(25) // Limit to top 25 matches
                .Select(x => new
                {
                    id = x.Id,
                    name = x.Name
                })
                .ToList();
            
            return Json(new { success = true, templates = related });
        }

        private async Task<List<VendorFilterItem>> GetVendorsForSidebarAsync(int organizationId)
        {
            // The Any test keeps only vendors linked through an import job to some non-draft
            // template of the same organization, and the result is sorted by name.
            return await _context.Vendors
                .Where(v => v.OrganizationId == organizationId && v.IsActive &&
                    _context.ItemTemplates.Any(it =>
                        it.OrganizationId == organizationId &&
                        !it.IsDraft &&
                        it.ImportJob != null &&
                        it.ImportJob.VendorId == v.Id))
                .OrderBy(v => v.Name)
                .Select(v => new VendorFilterItem { Id = v.Id, Name = v.Name })
                .ToListAsync();
        }
    }
}
