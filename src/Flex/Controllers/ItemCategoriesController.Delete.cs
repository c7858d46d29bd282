/*
 * Builds the confirmation page shown before an item category is deleted. It loads the category
 * within the signed-in user's organization and turns system categories away with a redirect. It
 * then counts the item templates, template-based items and directly assigned items that reference
 * the category, and collects up to ten sample names of each kind for display. Nothing is changed
 * in the database here.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using System.Security.Claims;

namespace Flex.Controllers
{
    public partial class ItemCategoriesController : Controller
    {
        /// <summary>
        /// Any id that does not belong to the user's organization gets NotFound, the same response
        /// as an id that does not exist.
        /// </summary>
        public async Task<IActionResult> Delete(int? id)
        {
            if (!id.HasValue)
                return NotFound();

            // Signed-in users whose claim matches no user row get Unauthorized.
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            if (user == null)
                return Unauthorized();

            var category = await _context.ItemCategories
                .Include(c => c.ParentCategory)
                .Include(c => c.ChildCategories)
                .Include(c => c.Items)
                .FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId);

            if (category == null)
                return NotFound();

            // TempData keeps the message across the redirect so that Index can show it.
            if (category.IsSystemCategory)
            {
                TempData["ErrorMessage"] = "System categories cannot be deleted.";
                return RedirectToAction(nameof(Index));
            }

            var viewModel = new DeleteCategoryViewModel { Category = category };

            // Check for item templates using this category
            viewModel.ItemTemplatesCount = await _context.ItemTemplates
                .Where(it => it.CategoryId == id && it.OrganizationId == user.OrganizationId)
                .CountAsync();

            // Names are queried only when the count is above zero. The list is capped at ten, so a
            // count of 25 still shows only 10 names.
            if (viewModel.ItemTemplatesCount > 0)
            {
                viewModel.ItemTemplateNames = await _context.ItemTemplates
                    .Where(it => it.CategoryId == id && it.OrganizationId == user.OrganizationId)
                    .OrderBy(it => it.Name)
                    .Take(10) // Limit to 10 for display
                    .Select(it => it.Name)
                    .ToListAsync();
            }

            // Check for items using templates from this category
            viewModel.ItemsFromTemplatesCount = await _context.Items
                .Where(i => i.TemplateId != null &&
                           !i.IsDeleted &&
                           i.OrganizationId == user.OrganizationId &&
                           _context.ItemTemplates.Any(it => it.Id == i.TemplateId && it.CategoryId == id))
                .CountAsync();

            // Check for items directly assigned to this category
            viewModel.DirectlyAssignedItemsCount = await _context.Items
                .Where(i => i.Categories.Any(c => c.Id == id) &&
                           i.TemplateId == null && // Only count items not from templates
                           !i.IsDeleted &&
                           i.OrganizationId == user.OrganizationId)
                .CountAsync();

            // Get some example item names if there are affected items
            if (viewModel.TotalItemsCount > 0)
            {
                // The two branches split on TemplateId being null or not, so an item can match
                // only one of them. These are the same rules used by the two counts above.
                // TotalItemsCount is computed by the view model from those counts.
                viewModel.ItemNames = await _context.Items
                    .Where(i => !i.IsDeleted &&
                               i.OrganizationId == user.OrganizationId &&
                               ((i.Categories.Any(c => c.Id == id) && i.TemplateId == null) ||
                                (i.TemplateId != null &&
                                 _context.ItemTemplates.Any(it => it.Id == i.TemplateId && it.CategoryId == id))))
                    .OrderBy(i => i.Name)
                    .Take(10) // Limit to 10 for display
                    .Select(i => i.Name)
                    .ToListAsync();
            }

            // Only renders the view; this action deletes nothing.
            return View(viewModel);
        }
    }
}
