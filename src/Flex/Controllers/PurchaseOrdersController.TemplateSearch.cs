/*
 * Two GET endpoints return up to 50 bundle or item templates as JSON for autocomplete, limited to
 * the signed-in user's organization. Each resolves the user, answers 401 when none is found,
 * builds a filtered query, orders it by name, keeps the first 50 and projects each row to a small
 * anonymous object. The bundle endpoint also drops templates already referenced by items of the
 * given purchase order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Flex.Models;
using Flex.Services;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;

namespace Flex.Controllers
{
    public partial class PurchaseOrdersController : Controller
    {
        // API endpoints for autocomplete
        [HttpGet]
        public async Task<IActionResult> GetBundleTemplates(int? purchaseOrderId, string search = "")
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            try
            {
                var query = _context.BundleTemplates
                    .Include(bt => bt.Items)
                    .Where(bt => bt.OrganizationId == user.OrganizationId);

                // If we're editing a purchase order, exclude already used templates
                if (purchaseOrderId.HasValue)
                {
                    // The used template ids are loaded first so the later Contains becomes a SQL
                    // IN list; items with no bundle template are skipped because their null id
                    // cannot be unwrapped with Value.
                    var existingBundleTemplateIds = await _context.PurchaseOrderItems
                        .Where(poi => poi.PurchaseOrderId == purchaseOrderId.Value && poi.BundleTemplateId != null)
                        .Select(poi => poi.BundleTemplateId.Value)
                        .ToListAsync();
                    
                    query = query.Where(bt => !existingBundleTemplateIds.Contains(bt.Id));
                }

                // Null, empty or whitespace-only search text adds no filter, so the first 50
                // templates by name come back.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    query = query.Where(bt => 
                        bt.Name.Contains(search) || 
                        bt.Description.Contains(search));
                }

                // Ordering comes before Take, so the 50 rows kept are the alphabetically first
                // matches; itemCount is computed in the query rather than from loaded items.
                var bundleTemplates = await query
                    .OrderBy(bt => bt.Name)
                    .Take(50)
                    .Select(bt => new 
                    {
                        id = bt.Id,
                        name = bt.Name,
                        description = bt.Description,
                        itemCount = bt.Items.Count
                    })
                    .ToListAsync();

                return Json(bundleTemplates);
            }
            catch
            {
                // Any exception, including a database failure, yields an empty JSON array, so the
                // caller sees no matches rather than an error status.
                return Json(new List<object>());
            }
        }

        [HttpGet]
        public async Task<IActionResult> GetItemTemplates(int? purchaseOrderId, string search = "")
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            try
            {
                var query = _context.ItemTemplates
                    .Where(it => it.OrganizationId == user.OrganizationId);

                if (!string.IsNullOrWhiteSpace(search))
                {
                    // Besides name and description, the SKU prefix is matched, so typing part of a
                    // SKU finds its template.
                    query = query.Where(it => 
                        it.Name.Contains(search) || 
                        it.Description.Contains(search) ||
                        it.SkuPrefix.Contains(search));
                }

                var itemTemplates = await query
                    .OrderBy(it => it.Name)
                    .Take(50)
                    .Select(it => new 
                    {
                        id = it.Id,
                        name = it.Name,
                        description = it.Description,
                        skuPrefix = it.SkuPrefix,
                        unitPrice = it.UnitPrice
                    })
                    .ToListAsync();

                return Json(itemTemplates);
            }
            catch
            {
                return Json(new List<object>());
            }
        }
    }
}
