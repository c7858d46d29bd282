/*
 * Searches the user's organization for item templates that are not drafts, not deleted and not
 * children, and returns up to 50 of them, each with an in-stock count. One EF Core query is built
 * in stages: a text match, then an optional category filter, then a projection that counts
 * available items per template. The projected list goes to MapInventoryResults for its final
 * shape.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Net.Http.Json;
using System.Text.Json;

namespace Flex.Controllers
{
    [Authorize(Policy = "ViewTemplates")]
    public partial class ItemTemplatesController : Controller
    {
        /// <summary>
        /// An empty catIdList skips the category filter. An empty locIdList counts stock at every
        /// location; it never limits which templates are returned.
        /// </summary>
        private async Task<List<object>> GetMatchingResults(ApplicationUser user, string searchTerm, List<int> catIdList, List<int> locIdList)
        {
            // Stored values are lower-cased before comparison, but searchTerm is used as given. A
            // template matches through its name, description, any barcode, six named identifier
            // properties (such as UPC or SKU), or, for parent templates, a child's name,
            // description or barcode.
            var query = _context.ItemTemplates
                .Include(t => t.Barcodes)
                .Include(t => t.Properties)
                .Include(t => t.Category)
                .Where(t => t.OrganizationId == user.OrganizationId && !t.IsDraft && !t.IsDeleted && t.ParentTemplateId == null &&
                    (t.Name.ToLower().Contains(searchTerm) ||
                     (t.Description != null && t.Description.ToLower().Contains(searchTerm)) ||
                     t.Barcodes.Any(b => b.BarcodeValue.ToLower().Contains(searchTerm)) ||
                     t.Properties.Any(p => (p.PropertyName == "UPC" && p.PropertyValue.ToLower().Contains(searchTerm)) ||
                                          (p.PropertyName == "SKU" && p.PropertyValue.ToLower().Contains(searchTerm)) ||
                                          (p.PropertyName == "Part Number" && p.PropertyValue.ToLower().Contains(searchTerm)) ||
                                          (p.PropertyName == "Manufacturer UPC" && p.PropertyValue.ToLower().Contains(searchTerm)) ||
                                          (p.PropertyName == "Manufacturer SKU" && p.PropertyValue.ToLower().Contains(searchTerm)) ||
                                          (p.PropertyName == "Vendor Part Number" && p.PropertyValue.ToLower().Contains(searchTerm))) ||
                     (t.IsParentTemplate && t.ChildTemplates.Any(c => c.Name.ToLower().Contains(searchTerm) ||
                                                                      (c.Description != null && c.Description.ToLower().Contains(searchTerm)) ||
                                                                      c.Barcodes.Any(b => b.BarcodeValue.ToLower().Contains(searchTerm))))));

            // A template passes if it is assigned one of the categories directly, or if any of its
            // non-deleted items is.
            if (catIdList.Any())
                query = query.Where(t => _context.ItemTemplateCategoryAssignments.Any(a => a.ItemTemplateId == t.Id && catIdList.Contains(a.CategoryId)) ||
                                         _context.Items.Any(i => i.TemplateId == t.Id && !i.IsDeleted && _context.ItemCategoryAssignments.Any(ica => ica.ItemId == i.Id && catIdList.Contains(ica.CategoryId))));

            // Sorting by name before Take(50) keeps the 50 alphabetically first matches. An item
            // counts as in stock if it is not deleted, not in a transfer that is still open, not
            // tied to a job item, and not at a job-site or consuming location. For example, with
            // locIdList [3], only items whose LocationId is 3 are counted.
            var matchingTemplates = await query
                .OrderBy(t => t.Name)
                .Take(50)
                .Select(t => new
                {
                    t.Id,
                    t.Name,
                    t.Description,
                    CategoryName = t.Category != null ? t.Category.Name : null,
                    Properties = t.Properties.ToList(),
                    InStock = _context.Items.Count(i => i.TemplateId == t.Id && !i.IsDeleted &&
                        (i.ActiveTransferId == null || !_context.LocationTransferLogs.Any(l => l.Id == i.ActiveTransferId && l.Status != TransferStatus.Rejected && l.Status != TransferStatus.Received && l.Status != TransferStatus.Cancelled)) &&
                        !_context.JobItems.Any(ji => ji.ActualItemId == i.Id) &&
                        !_context.Locations.Any(l => l.Id == i.LocationId && l.LocationType != null && (l.LocationType.IsJobSite || l.LocationType.ConsumesInventory)) &&
                        (!locIdList.Any() || (i.LocationId.HasValue && locIdList.Contains(i.LocationId.Value))))
                })
                .ToListAsync();

            // The anonymous projections are handed over as they are.
            return MapInventoryResults(matchingTemplates);
        }
    }
}
