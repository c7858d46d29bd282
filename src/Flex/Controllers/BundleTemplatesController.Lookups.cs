/*
 * Serves JSON lookup lists for the bundle template screens: selectable item templates and item
 * categories, each limited to the signed-in user's organization. Both endpoints first resolve that
 * organization through GetUserOrganizationId, then run a read-only query. Any exception, including
 * the one raised when no user is found, is caught and returned as a JSON body with success set to
 * false and the exception message.
 */
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    public partial class BundleTemplatesController : Controller
    {
        /// <summary>
        /// Data structure for bundle template with child count
        /// </summary>
        public class BundleTemplateWithChildCount
        {
            public BundleTemplate Template { get; set; }
            public int ChildCount { get; set; }
        }
        
        /// <summary>
        /// Data structure for bundle template with children
        /// </summary>
        public class CompositeTemplateStructure
        {
            public BundleTemplateHierarchyViewModel ParentTemplate { get; set; }
            public List<BundleTemplateItemViewModel> SubUnitTemplates { get; set; }
        }

        /// <summary>
        /// Lists item templates a bundle can use, as value/text pairs with category details, sorted
        /// by name.
        /// </summary>
        public async Task<IActionResult> GetAvailableItemTemplates()
        {
            try
            {
                var organizationId = await GetUserOrganizationId();

                // Only finished templates qualify: drafts are excluded, and so is any template
                // whose SubUnitParentTemplateSyncId is set. A template without a category is
                // labelled "No Category".
                var templates = await _context.ItemTemplates
                    .AsNoTracking()
                    .Where(it => it.OrganizationId == organizationId && !it.IsDraft && it.SubUnitParentTemplateSyncId == null)
                    .Include(it => it.Category)
                    .OrderBy(it => it.Name)
                    .Select(it => new
                    {
                        value = it.Id,
                        text = it.Name,
                        category = it.Category != null ? it.Category.Name : "No Category",
                        categoryId = it.CategoryId,
                        hasChildren = false
                    })
                    .ToListAsync();

                _logger.LogInformation("Found {Count} item templates for organization {OrganizationId}", templates.Count, organizationId);

                return Json(new { success = true, templates });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving item templates");
                // Json gives a normal success status here, so callers must check the success flag
                // rather than the HTTP status.
                return Json(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Returns the organization's item categories as value/text pairs for a dropdown.
        /// </summary>
        public async Task<IActionResult> GetCategories()
        {
            try
            {
                _logger.LogInformation("GetCategories API endpoint called");

                var organizationId = await GetUserOrganizationId();
                _logger.LogInformation("User organization ID: {OrganizationId}", organizationId);

                var categories = await _context.ItemCategories
                    .AsNoTracking()
                    .Where(c => c.OrganizationId == organizationId)
                    .Select(c => new { c.Id, c.Name })
                    .OrderBy(c => c.Name)
                    .ToListAsync();

                _logger.LogInformation("Found {Count} categories for organization {OrganizationId}", categories.Count, organizationId);

                return Json(new
                {
                    success = true,
                    categories = categories.Select(c => new { value = c.Id.ToString(), text = c.Name })
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving categories");
                return Json(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the current principal maps to no user. Both
        /// endpoints above catch it and report it as a failed response.
        /// </summary>
        private async Task<int> GetUserOrganizationId()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                throw new InvalidOperationException("User not found or not associated with an organization");
            }
            return user.OrganizationId;
        }
    }
}
