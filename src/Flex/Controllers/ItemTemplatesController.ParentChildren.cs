/*
 * Returns, as JSON, the child templates of one parent template in the signed-in user's
 * organization, each with a count of items available in stock. It runs one database query for the
 * children and their counts, then passes the rows through helpers in a fixed order: mapping,
 * unique-item detection, optional preferred allocations, combo enrichment and oversold marking.
 * Any exception is logged and turned into a 500 response.
 */
using System.Linq;
using System.Security.Claims;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using QuestPDF.Helpers;
using Flex.Extensions;

namespace Flex.Controllers
{
    public partial class ItemTemplatesController : Controller
    {
        /// <summary>
        /// Only templates that are not drafts, not deleted and directly under parentId are
        /// returned, ordered by name.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> SearchInventoryParentChildren(int parentId, string? locationIds, int? jobId = null, int? salesOrderId = null)
        {
            try
            {
                var user = await _userManager.GetUserAsync(User);
                if (user == null)
                {
                    // A missing user gets an empty list rather than an error status.
                    return Json(Array.Empty<object>());
                }

                var locIdList = ParseIntList(locationIds);
                // An empty location list means no location filter, because the InStock query
                // accepts every item when locIdList has no entries.
                if (locIdList.Any())
                {
                    // Items at sub-locations of a chosen location count as well.
                    locIdList = await GetSelfAndDescendantLocationIdsAsync(user.OrganizationId, locIdList);
                }

                // InStock counts an item only when all of these hold: it is not deleted, it has no
                // active transfer or its transfer log is Received, Rejected or Cancelled, no job
                // item uses it as its actual item, and its location type is neither a job site nor
                // one that consumes inventory.
                var rows = await _context.ItemTemplates
                    .Include(t => t.Properties)
                    .Include(t => t.Category)
                    .Where(t => t.OrganizationId == user.OrganizationId
                        && !t.IsDraft
                        && !t.IsDeleted
                        && t.ParentTemplateId == parentId)
                    .OrderBy(t => t.Name)
                    .Select(t => new
                    {
                        Id = t.Id,
                        Name = t.Name,
                        Description = t.Description,
                        CategoryName = t.Category != null ? t.Category.Name : null,
                        Properties = t.Properties.ToList(),
                        InStock = _context.Items.Count(i =>
                            i.TemplateId == t.Id
                            && !i.IsDeleted
                            && (i.ActiveTransferId == null
                                || !_context.LocationTransferLogs.Any(lt =>
                                    lt.Id == i.ActiveTransferId
                                    && lt.Status != TransferStatus.Received
                                    && lt.Status != TransferStatus.Rejected
                                    && lt.Status != TransferStatus.Cancelled))
                            && !_context.JobItems.Any(ji => ji.ActualItemId == i.Id)
                            && !_context.Locations.Any(l =>
                                l.Id == i.LocationId
                                && l.LocationType != null
                                && (l.LocationType.IsJobSite || l.LocationType.ConsumesInventory))
                            && (!locIdList.Any()
                                || (i.LocationId.HasValue && locIdList.Contains(i.LocationId.Value))))
                    })
                    .ToListAsync();

                var data = MapInventoryResults(rows);

                // An empty list is passed as the second list argument.
                data = await DetectUniqueItems(data, locIdList, new List<int>(), user.OrganizationId);

                if (jobId.HasValue || salesOrderId.HasValue)
                {
                    // This step runs only when a job or sales order is given.
                    data = await ApplyPreferredAllocationsAsync(data, user.OrganizationId, locIdList, jobId, salesOrderId);
                }

                var enriched = await EnrichTemplatesWithComboInfoAsync(data, user.OrganizationId);
                // The same location list is reused here, so this step sees the same location scope
                // as the counts above.
                enriched = await ApplyOversoldToRowsAsync(enriched, user.OrganizationId, locIdList);
                return Json(enriched);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in SearchInventoryParentChildren for parent {ParentId}", parentId);
                // The client gets a fixed message, and the exception details go only to the log.
                return StatusCode(500, new { error = "An error occurred while loading the item's variants" });
            }
        }
    }
}
