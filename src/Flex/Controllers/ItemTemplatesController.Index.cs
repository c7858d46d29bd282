using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;

namespace Flex.Controllers;

/// <summary>
/// Manages item templates — predefined structures for item types including custom properties.
/// </summary>
[Authorize(Policy = "ViewTemplates")]
public partial class ItemTemplatesController : Controller
{
  /// <summary>
  /// Displays a list of item templates belonging to the current user's organization.
  /// </summary>
  /// <returns>A view containing a list of <see cref="ItemTemplateListViewModel"/> objects, or an empty list if no templates are found.</returns>
  public async Task<IActionResult> Index()
  {
    var user = await _userManager.GetUserAsync(User);
    // Only non-draft templates of the user's organisation are listed, sorted by name; the whole
    // projection runs as one query, so the item count is a correlated subquery per template rather
    // than a separate load.
    var templates = await _context.ItemTemplates
      .Include(it => it.Category)
      .Include(it => it.Categories)
      .Where(it => it.OrganizationId == user.OrganizationId)
      .Where(it => !it.IsDraft) // Prevent drafts from showing up in the standard index view.
      .OrderBy(it => it.Name)
      .Select(it => new ItemTemplateListViewModel
      {
        Id = it.Id,
        Name = it.Name,
        Description = it.Description,
        CategoryName = it.Categories.Any() ? string.Join(", ", it.Categories.Select(c => c.Name)) : (it.Category != null ? it.Category.Name : "None"),
        ItemCount = _context.Items.Count(i => !i.IsDeleted && i.TemplateId == it.Id &&
                                              (i.Location == null || i.Location.LocationType == null || !i.Location.LocationType.IsJobSite))
      })
      .ToListAsync();

    // An organisation with no templates yields an empty list, never null. Items with no location,
    // or a location without a type, still count; only job-site items are excluded.
    return View(templates);
  }
}
