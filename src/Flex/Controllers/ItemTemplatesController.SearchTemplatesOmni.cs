/*
 * Serves a template search endpoint that returns a capped, name-ordered JSON list of the signed-in
 * user's organization's non-draft templates. A blank query skips text matching and lists up to 50
 * templates. Any other query is trimmed, lowercased and matched as a substring against name,
 * description, barcodes and six identifier properties, returning at most 20. Both branches shape
 * each row the same way: id, name, description, category name and five property values looked up
 * by exact property name.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Models;

namespace Flex.Controllers
{
    public partial class ItemTemplatesController : Controller
    {
        /// <summary>
        /// Reached by GET on api/templates/search; query comes from the query string and may be
        /// absent.
        /// </summary>
        [HttpGet]
        [Route("api/templates/search")]
        public async Task<IActionResult> SearchTemplatesOmni(string? query)
        {
            // The organization filter in both branches reads OrganizationId from this user, so
            // this lookup must finish before either query is built.
            var user = await _userManager.GetUserAsync(User);
            _logger.LogInformation($"SearchTemplatesOmni called with query: '{query}', user: {user?.Email}");
            
            // Null, empty and whitespace-only queries all take this listing path instead of the
            // search path.
            if (string.IsNullOrWhiteSpace(query))
            {
                // Templates are sorted by name before the 50-row cap, so the same first 50 names
                // come back on each call while the data is unchanged. Each projected property is
                // the value of the first property with that exact name, or null when the template
                // has none.
                var allTemplates = await _context.ItemTemplates
                    .Include(t => t.Properties)
                    .Where(t => t.OrganizationId == user.OrganizationId && !t.IsDraft)
                    .OrderBy(t => t.Name)
                    .Take(50)
                    .Select(t => new { 
                        id = t.Id, 
                        name = t.Name,
                        description = t.Description,
                        categoryName = t.Category != null ? t.Category.Name : null,
                        manufacturerUPC = t.Properties.FirstOrDefault(p => p.PropertyName == "Manufacturer UPC") != null ? t.Properties.FirstOrDefault(p => p.PropertyName == "Manufacturer UPC").PropertyValue : null,
                        manufacturerSKU = t.Properties.FirstOrDefault(p => p.PropertyName == "Manufacturer SKU") != null ? t.Properties.FirstOrDefault(p => p.PropertyName == "Manufacturer SKU").PropertyValue : null,
                        vendorPartNumber = t.Properties.FirstOrDefault(p => p.PropertyName == "Vendor Part Number") != null ? t.Properties.FirstOrDefault(p => p.PropertyName == "Vendor Part Number").PropertyValue : null,
                        cost = t.Properties.FirstOrDefault(p => p.PropertyName == "Cost") != null ? t.Properties.FirstOrDefault(p => p.PropertyName == "Cost").PropertyValue : null,
                        unitPrice = t.Properties.FirstOrDefault(p => p.PropertyName == "Unit Price") != null ? t.Properties.FirstOrDefault(p => p.PropertyName == "Unit Price").PropertyValue : null
                    })
                    .ToListAsync();

                _logger.LogInformation($"Returning {allTemplates.Count} templates (no query)");
                return Json(allTemplates);
            }

            // Trimming and lowercasing once here lets the filter compare against lowercased
            // columns. For example, the query ' ab12 ' becomes 'ab12' and matches a barcode
            // 'XAB123'.
            var searchTerm = query.Trim().ToLower();
            _logger.LogInformation($"Searching for: '{searchTerm}'");

            var allTemplatesQuery = _context.ItemTemplates
                .Include(t => t.Barcodes)
                .Include(t => t.Properties);
            
            // A template matches when it belongs to the user's organization, is not a draft, and
            // any one of the listed fields contains the term. Cost and Unit Price are returned in
            // each row but are not searched. UPC, SKU and Part Number are searched but not
            // returned.
            var templates = await allTemplatesQuery
                .Where(t => 
                    (t.OrganizationId == user.OrganizationId && !t.IsDraft) &&
                    (
                        t.Name.ToLower().Contains(searchTerm) ||
                        (t.Description != null && t.Description.ToLower().Contains(searchTerm)) ||
                        // Search in barcodes - check if any barcode contains the search term
                        t.Barcodes.Any(b => b.BarcodeValue.ToLower().Contains(searchTerm)) ||
                        // Search in properties - UPC, SKU and part numbers
                        t.Properties.Any(p => 
                            (p.PropertyName == "UPC" && p.PropertyValue.ToLower().Contains(searchTerm)) ||
                            (p.PropertyName == "SKU" && p.PropertyValue.ToLower().Contains(searchTerm)) ||
                            (p.PropertyName == "Part Number" && p.PropertyValue.ToLower().Contains(searchTerm)) ||
                            (p.PropertyName == "Manufacturer UPC" && p.PropertyValue.ToLower().Contains(searchTerm)) ||
                            (p.PropertyName == "Manufacturer SKU" && p.PropertyValue.ToLower().Contains(searchTerm)) ||
                            (p.PropertyName == "Vendor Part Number" && p.PropertyValue.ToLower().Contains(searchTerm))
                        )
                    )
                )
                .OrderBy(t => t.Name)
                .Take(20)
                .Select(t => new { 
                    id = t.Id, 
                    name = t.Name,
                    description = t.Description,
                    categoryName = t.Category != null ? t.Category.Name : null,
                    manufacturerUPC = t.Properties.FirstOrDefault(p => p.PropertyName == "Manufacturer UPC") != null ? t.Properties.FirstOrDefault(p => p.PropertyName == "Manufacturer UPC").PropertyValue : null,
                    manufacturerSKU = t.Properties.FirstOrDefault(p => p.PropertyName == "Manufacturer SKU") != null ? t.Properties.FirstOrDefault(p => p.PropertyName == "Manufacturer SKU").PropertyValue : null,
                    vendorPartNumber = t.Properties.FirstOrDefault(p => p.PropertyName == "Vendor Part Number") != null ? t.Properties.FirstOrDefault(p => p.PropertyName == "Vendor Part Number").PropertyValue : null,
                    cost = t.Properties.FirstOrDefault(p => p.PropertyName == "Cost") != null ? t.Properties.FirstOrDefault(p => p.PropertyName == "Cost").PropertyValue : null,
                    unitPrice = t.Properties.FirstOrDefault(p => p.PropertyName == "Unit Price") != null ? t.Properties.FirstOrDefault(p => p.PropertyName == "Unit Price").PropertyValue : null
                })
                .ToListAsync();

            // Returns an empty JSON array when nothing matches.
            return Json(templates);
        }
    }
}
