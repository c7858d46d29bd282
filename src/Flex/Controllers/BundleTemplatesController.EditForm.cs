/*
 * Builds the edit form for one bundle template and returns 404 when no view model is prepared. For
 * each template item it makes a parent dropdown from all items of the same template, disabling
 * candidates that would close a loop. It then fills the category and vendor lists, limited to the
 * current user's organization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc.Rendering;
using Flex.Models;
using Flex.ViewModels;
using Flex.Services;
using Flex.Extensions;
using Microsoft.Extensions.Caching.Memory;

namespace Flex.Controllers
{
    public partial class BundleTemplatesController : Controller
    {
        public async Task<IActionResult> Edit(int id)
        {
            var viewModel = await PrepareEditViewModel(id);
            if (viewModel == null)
                return NotFound();

            // Loaded once, so the ancestor walks below run in memory instead of querying at each
            // step.
            var allItems = await _context.BundleTemplateItems
                .Where(i => i.BundleTemplateId == id)
                .ToListAsync();

            // Keyed by item id, with that item's parent choices as the value.
            ViewBag.ParentDropdowns = new Dictionary<int, List<SelectListItem>>();

            foreach (var item in viewModel.Items)
            {
                var dropdown = new List<SelectListItem>
            {
                new SelectListItem { Value = "", Text = "-- None --" }
            };

                foreach (var candidate in allItems)
                {
                    if (candidate.Id == item.Id)
                        continue;

                    // A candidate is disabled when walking up from it reaches the item. Example:
                    // with A(1), B(2, parent 1) and C(3, parent 2), editing A walks from C to B,
                    // whose parent is 1, so C is disabled.
                    bool wouldCreateCircularRef = false;
                    var parent = candidate;
                    var visited = new HashSet<int>();

                    while (parent != null)
                    {
                        // A repeated id means the stored chain already loops, so the walk stops
                        // here.
                        if (!visited.Add(parent.Id))
                        {
                            wouldCreateCircularRef = true;
                            break;
                        }

                        if (parent.ParentTemplateItemId == item.Id)
                        {
                            wouldCreateCircularRef = true;
                            break;
                        }

                        // Gives null when there is no parent id or it isn't among the loaded
                        // items, which ends the walk.
                        parent = allItems.FirstOrDefault(i => i.Id == parent.ParentTemplateItemId);
                    }

                    var selectItem = new SelectListItem
                    {
                        Value = candidate.Id.ToString(),
                        Text = candidate.Name,
                        Selected = item.ParentTemplateItemId == candidate.Id,
                        Disabled = wouldCreateCircularRef
                    };

                    if (wouldCreateCircularRef)
                        selectItem.Text += " (would create circular reference)";

                    dropdown.Add(selectItem);
                }

                ViewBag.ParentDropdowns[item.Id] = dropdown;
            }

            var userOrgId = await GetUserOrganizationId();

            var categories = await _context.ItemCategories.AsNoTracking()
                .Where(c => c.OrganizationId == userOrgId)
                .OrderBy(c => c.Name)
                .Select(c => new { c.Id, c.Name })
                .ToListAsync();
            ViewBag.Categories = new SelectList(categories, "Id", "Name");

            var vendors = await _context.Vendors
                .Where(v => v.OrganizationId == userOrgId && v.IsActive)
                .OrderBy(v => v.Name)
                .Select(v => new { v.Id, v.Name })
                .ToListAsync();
            // The template's current vendor is preselected.
            ViewBag.Vendors = new SelectList(vendors, "Id", "Name", viewModel.VendorId);

            return View(viewModel);
        }
    }
}
