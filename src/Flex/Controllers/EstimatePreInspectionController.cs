/*
 * Serves an MVC area where an organization manages its checklist templates for pre-inspecting
 * estimates. Its HTML actions list, create, edit, archive, restore and permanently delete
 * templates and set the organization's default. Its JSON actions add, change, delete, reorder and
 * move the sections and items that the Edit page manages. Each action first resolves the signed-in
 * user and returns Unauthorized if there is none. Template, section and item lookups are filtered
 * to that user's organization, either directly or through the parent template. The default flag is
 * cleared through UnsetOtherDefaults on tracked entities, and only the caller's SaveChangesAsync
 * writes that change.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Flex.Controllers;

/// <summary>
/// Every action requires the ManageJobs policy. AutoValidateAntiforgeryToken checks the antiforgery
/// token on every POST, including the JSON endpoints that lack their own attribute, so AJAX callers
/// must send the token as well.
/// </summary>
[Authorize(Policy = "ManageJobs")]
[AutoValidateAntiforgeryToken]
public class EstimatePreInspectionController : Controller
{
    /// <summary>
    /// A single context instance serves a whole request. Entities that a helper loads and changes
    /// stay tracked, so they are written by the next SaveChangesAsync in the calling action.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<EstimatePreInspectionController> _logger;

    public EstimatePreInspectionController(
        ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        ILogger<EstimatePreInspectionController> logger)
    {
        _context = context;
        _userManager = userManager;
        _logger = logger;
    }

    // ==================== CHECKLIST TEMPLATES ====================

    // GET: EstimatePreInspection
    public async Task<IActionResult> Index()
    {
        // GetUserAsync maps the request's claims principal to a stored user. It yields null when
        // no matching user exists, which happens here before any data is touched.
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        // Only active templates are listed, because archived ones appear on the Archived page.
        // Sorting by IsDefault descending puts the single default (true) first and the rest in
        // name order. Sections and items are loaded so the view can show their contents.
        var templates = await _context.EstimatePreInspectionTemplates
            .Where(t => t.OrganizationId == user.OrganizationId && t.IsActive)
            .Include(t => t.Sections)
                .ThenInclude(s => s.Items)
            .OrderByDescending(t => t.IsDefault)
            .ThenBy(t => t.Name)
            .ToListAsync();

        return View(templates);
    }

    // GET: EstimatePreInspection/Create
    public async Task<IActionResult> Create()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        // A new template starts with the YesNo status type preselected.
        var viewModel = new EstimatePreInspectionTemplateViewModel
        {
            StatusFieldType = InspectionStatusFieldType.YesNo
        };

        return View(viewModel);
    }

    // POST: EstimatePreInspection/Create
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(EstimatePreInspectionTemplateViewModel model)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        if (ModelState.IsValid)
        {
            try
            {
                // Custom status options are stored as a JSON array string, so Pass and Fail become
                // ["Pass","Fail"]. A null list is stored as [], and every non-Custom type stores
                // null, discarding any options that were posted.
                var template = new EstimatePreInspectionTemplate
                {
                    OrganizationId = user.OrganizationId,
                    Name = model.Name,
                    Description = model.Description,
                    StatusFieldType = model.StatusFieldType,
                    CustomStatusOptions = model.StatusFieldType == InspectionStatusFieldType.Custom
                        ? JsonSerializer.Serialize(model.CustomStatusOptions ?? new List<string>())
                        : null,
                    IsDefault = model.IsDefault,
                    IsActive = true,
                    CreatedBy = user.Id,
                    CreatedDate = DateTime.UtcNow
                };

                // If this is being set as default, unset other defaults
                if (model.IsDefault)
                {
                    // UnsetOtherDefaults only changes tracked rows. The one SaveChangesAsync below
                    // writes those cleared flags and the new template together. The new template
                    // is not yet in the database, so it is not cleared itself.
                    await UnsetOtherDefaults(user.OrganizationId);
                }

                _context.EstimatePreInspectionTemplates.Add(template);
                await _context.SaveChangesAsync();

                TempData["Success"] = "Pre-inspection checklist template created successfully.";
                // SaveChangesAsync has filled in template.Id by this point. The user goes to Edit
                // because sections and items can only be added there.
                return RedirectToAction(nameof(Edit), new { id = template.Id });
            }
            catch (Exception ex)
            {
                // The exception is logged, and the form is shown again with a generic error and
                // the user's input kept.
                _logger.LogError(ex, "Error creating pre-inspection template");
                ModelState.AddModelError("", "An error occurred while creating the template.");
            }
        }

        return View(model);
    }

    // GET: EstimatePreInspection/Edit/5
    public async Task<IActionResult> Edit(int? id)
    {
        if (id == null) return NotFound();

        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        // The ordered includes return sections and items already sorted by DisplayOrder. The
        // organization filter makes an id belonging to another organization look the same as a
        // missing one, with NotFound.
        var template = await _context.EstimatePreInspectionTemplates
            .Include(t => t.Sections.OrderBy(s => s.DisplayOrder))
                .ThenInclude(s => s.Items.OrderBy(i => i.DisplayOrder))
            .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);

        if (template == null) return NotFound();

        // Stored JSON is turned back into lists. A template that is not Custom, or has no stored
        // options, gets an empty list. An item's override options are read only when its override
        // is Custom and are null otherwise.
        var viewModel = new EstimatePreInspectionTemplateViewModel
        {
            Id = template.Id,
            Name = template.Name,
            Description = template.Description,
            StatusFieldType = template.StatusFieldType,
            CustomStatusOptions = template.StatusFieldType == InspectionStatusFieldType.Custom &&
                !string.IsNullOrEmpty(template.CustomStatusOptions)
                    ? JsonSerializer.Deserialize<List<string>>(template.CustomStatusOptions)
                    : new List<string>(),
            IsDefault = template.IsDefault,
            Sections = template.Sections.Select(s => new EstimatePreInspectionSectionViewModel
            {
                Id = s.Id,
                Name = s.Name,
                DisplayOrder = s.DisplayOrder,
                HasSectionNotes = s.HasSectionNotes,
                Items = s.Items.Select(i => new EstimatePreInspectionItemViewModel
                {
                    Id = i.Id,
                    ItemText = i.ItemText,
                    DisplayOrder = i.DisplayOrder,
                    HasItemNotes = i.HasItemNotes,
                    StatusFieldTypeOverride = i.StatusFieldTypeOverride,
                    CustomStatusOptionsOverride = i.StatusFieldTypeOverride == InspectionStatusFieldType.Custom &&
                        !string.IsNullOrEmpty(i.CustomStatusOptionsOverride)
                            ? JsonSerializer.Deserialize<List<string>>(i.CustomStatusOptionsOverride)
                            : null
                }).ToList()
            }).ToList()
        };

        return View(viewModel);
    }

    // POST: EstimatePreInspection/Edit/5
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(int id, EstimatePreInspectionTemplateViewModel model)
    {
        // The route id must match the posted Id, so the form cannot update a different template
        // from the one in the URL.
        if (id != model.Id) return NotFound();

        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        // This form posts only template-level fields, because sections are changed through the
        // JSON endpoints. Removing the Sections entry keeps its validation result from blocking
        // the save.
        ModelState.Remove("Sections");

        if (ModelState.IsValid)
        {
            try
            {
                // Sections are not loaded here, since only the template's own columns change.
                var template = await _context.EstimatePreInspectionTemplates
                    .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);

                if (template == null) return NotFound();

                template.Name = model.Name;
                template.Description = model.Description;
                template.StatusFieldType = model.StatusFieldType;
                template.CustomStatusOptions = model.StatusFieldType == InspectionStatusFieldType.Custom
                    ? JsonSerializer.Serialize(model.CustomStatusOptions ?? new List<string>())
                    : null;
                template.ModifiedBy = user.Id;
                template.ModifiedDate = DateTime.UtcNow;

                // If this is being set as default, unset other defaults
                if (model.IsDefault && !template.IsDefault)
                {
                    await UnsetOtherDefaults(user.OrganizationId);
                }
                template.IsDefault = model.IsDefault;

                await _context.SaveChangesAsync();

                TempData["Success"] = "Pre-inspection checklist template updated successfully.";
                // Redirecting back to Edit after a save stops a browser refresh from posting the
                // form again.
                return RedirectToAction(nameof(Edit), new { id = id });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating pre-inspection template");
                ModelState.AddModelError("", "An error occurred while updating the template.");
            }
        }

        // The posted model has no sections, so they are reloaded in DisplayOrder before the form
        // is shown again after a validation failure or an exception. The organization check goes
        // through each section's template.
        var template2 = await _context.EstimatePreInspectionTemplateSections
            .Include(s => s.Items.OrderBy(i => i.DisplayOrder))
            .Where(s => s.TemplateId == id && s.Template.OrganizationId == user.OrganizationId)
            .OrderBy(s => s.DisplayOrder)
            .ToListAsync();

        model.Sections = template2.Select(s => new EstimatePreInspectionSectionViewModel
        {
            Id = s.Id,
            Name = s.Name,
            DisplayOrder = s.DisplayOrder,
            HasSectionNotes = s.HasSectionNotes,
            Items = s.Items.Select(i => new EstimatePreInspectionItemViewModel
            {
                Id = i.Id,
                ItemText = i.ItemText,
                DisplayOrder = i.DisplayOrder,
                HasItemNotes = i.HasItemNotes,
                StatusFieldTypeOverride = i.StatusFieldTypeOverride,
                CustomStatusOptionsOverride = i.StatusFieldTypeOverride == InspectionStatusFieldType.Custom &&
                    !string.IsNullOrEmpty(i.CustomStatusOptionsOverride)
                        ? JsonSerializer.Deserialize<List<string>>(i.CustomStatusOptionsOverride)
                        : null
            }).ToList()
        }).ToList();

        return View(model);
    }

    // POST: EstimatePreInspection/Delete/5
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        var template = await _context.EstimatePreInspectionTemplates
            .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);

        if (template == null) return NotFound();

        // Check if any jobs are using this template
        var jobsUsingTemplate = await _context.JobEstimatePreInspections
            .CountAsync(j => j.TemplateId == id);

        // A referenced template is only marked inactive, so the jobs that use it keep their rows.
        // An unreferenced template is removed. One SaveChangesAsync below writes either outcome.
        if (jobsUsingTemplate > 0)
        {
            // Archive instead of permanent delete
            template.IsActive = false;
            template.ModifiedBy = user.Id;
            template.ModifiedDate = DateTime.UtcNow;
            TempData["Success"] = "Checklist has been archived (it was in use by existing jobs). You can restore it from the Archived Checklists page.";
        }
        else
        {
            _context.EstimatePreInspectionTemplates.Remove(template);
            TempData["Success"] = "Checklist deleted successfully.";
        }

        await _context.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }

    // GET: EstimatePreInspection/Archived
    public async Task<IActionResult> Archived()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        // Lists inactive templates only, sorted by name, with sections and items loaded for
        // display.
        var templates = await _context.EstimatePreInspectionTemplates
            .Where(t => t.OrganizationId == user.OrganizationId && !t.IsActive)
            .Include(t => t.Sections)
                .ThenInclude(s => s.Items)
            .OrderBy(t => t.Name)
            .ToListAsync();

        // Get usage counts for each archived template
        var templateIds = templates.Select(t => t.Id).ToList();
        // Groups job references by template into a dictionary from id to count, for example {4:
        // 3}. Archived templates that no job uses have no key, so the view must treat a missing
        // key as zero. An empty template list gives an empty dictionary.
        var usageCounts = await _context.JobEstimatePreInspections
            .Where(j => templateIds.Contains(j.TemplateId))
            .GroupBy(j => j.TemplateId)
            .Select(g => new { TemplateId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.TemplateId, x => x.Count);
        ViewBag.UsageCounts = usageCounts;

        return View(templates);
    }

    // POST: EstimatePreInspection/Restore/5
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Restore(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        var template = await _context.EstimatePreInspectionTemplates
            .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);

        if (template == null) return NotFound();

        // Restoring only makes the template active again. Its default flag and contents are left
        // as they were.
        template.IsActive = true;
        template.ModifiedBy = user.Id;
        template.ModifiedDate = DateTime.UtcNow;
        await _context.SaveChangesAsync();

        TempData["Success"] = $"Checklist \"{template.Name}\" has been restored.";
        return RedirectToAction(nameof(Archived));
    }

    // POST: EstimatePreInspection/PermanentDelete/5
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> PermanentDelete(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        // Only inactive templates match, so an active template must be archived through Delete
        // before it can be removed here. Otherwise the result is NotFound.
        var template = await _context.EstimatePreInspectionTemplates
            .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId && !t.IsActive);

        if (template == null) return NotFound();

        var jobsUsingTemplate = await _context.JobEstimatePreInspections
            .CountAsync(j => j.TemplateId == id);

        // Removal is refused while any job still references the template. For example, with 3
        // references the message reports 3 job(s) and nothing changes.
        if (jobsUsingTemplate > 0)
        {
            TempData["Error"] = $"Cannot permanently delete \"{template.Name}\" because it is still referenced by {jobsUsingTemplate} job(s).";
            return RedirectToAction(nameof(Archived));
        }

        _context.EstimatePreInspectionTemplates.Remove(template);
        await _context.SaveChangesAsync();

        TempData["Success"] = $"Checklist \"{template.Name}\" has been permanently deleted.";
        return RedirectToAction(nameof(Archived));
    }

    // POST: EstimatePreInspection/SetDefault/5
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetDefault(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        var template = await _context.EstimatePreInspectionTemplates
            .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);

        if (template == null) return NotFound();

        // All defaults are cleared first, possibly including this template, and then this one is
        // set. The context returns the same tracked instance for the same key, so the order
        // matters: setting true first would be overwritten by the clear.
        await UnsetOtherDefaults(user.OrganizationId);
        template.IsDefault = true;
        template.ModifiedBy = user.Id;
        template.ModifiedDate = DateTime.UtcNow;
        await _context.SaveChangesAsync();

        TempData["Success"] = $"'{template.Name}' is now the default template.";
        return RedirectToAction(nameof(Index));
    }

    // ==================== SECTIONS ====================

    // POST: EstimatePreInspection/AddSection
    [HttpPost]
    public async Task<IActionResult> AddSection(int templateId, string name, bool hasSectionNotes = false)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        var template = await _context.EstimatePreInspectionTemplates
            .FirstOrDefaultAsync(t => t.Id == templateId && t.OrganizationId == user.OrganizationId);

        if (template == null) return NotFound();

        // Casting to int? makes MaxAsync return null for a section-less template instead of
        // throwing, and null becomes 0. So the first section gets DisplayOrder 1, and with
        // existing orders 0, 1 and 2 the next gets 3.
        var maxOrder = await _context.EstimatePreInspectionTemplateSections
            .Where(s => s.TemplateId == templateId)
            .MaxAsync(s => (int?)s.DisplayOrder) ?? 0;

        var section = new EstimatePreInspectionTemplateSection
        {
            TemplateId = templateId,
            Name = name,
            DisplayOrder = maxOrder + 1,
            HasSectionNotes = hasSectionNotes
        };

        _context.EstimatePreInspectionTemplateSections.Add(section);
        await _context.SaveChangesAsync();

        // The new id and order are returned so the page can render the section without reloading.
        return Json(new { success = true, sectionId = section.Id, displayOrder = section.DisplayOrder });
    }

    // POST: EstimatePreInspection/UpdateSection
    [HttpPost]
    public async Task<IActionResult> UpdateSection(int sectionId, string name, bool hasSectionNotes)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        // The template is included so the organization filter can reach it through the section.
        var section = await _context.EstimatePreInspectionTemplateSections
            .Include(s => s.Template)
            .FirstOrDefaultAsync(s => s.Id == sectionId && s.Template.OrganizationId == user.OrganizationId);

        if (section == null) return NotFound();

        section.Name = name;
        section.HasSectionNotes = hasSectionNotes;
        await _context.SaveChangesAsync();

        return Json(new { success = true });
    }

    // POST: EstimatePreInspection/DeleteSection
    [HttpPost]
    public async Task<IActionResult> DeleteSection(int sectionId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        // The section's items are loaded too, so they are tracked in the context when the section
        // is removed.
        var section = await _context.EstimatePreInspectionTemplateSections
            .Include(s => s.Template)
            .Include(s => s.Items)
            .FirstOrDefaultAsync(s => s.Id == sectionId && s.Template.OrganizationId == user.OrganizationId);

        if (section == null) return NotFound();

        _context.EstimatePreInspectionTemplateSections.Remove(section);
        await _context.SaveChangesAsync();

        return Json(new { success = true });
    }

    // POST: EstimatePreInspection/ReorderSections
    [HttpPost]
    public async Task<IActionResult> ReorderSections([FromBody] List<int> sectionIds)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        // Each id's position in the posted list becomes its 0-based DisplayOrder, so [7,3,9] gives
        // 7→0, 3→1 and 9→2. Ids that are not found, or that belong to another organization, are
        // skipped without an error. There is one query per id and a single save at the end.
        for (int i = 0; i < sectionIds.Count; i++)
        {
            var section = await _context.EstimatePreInspectionTemplateSections
                .Include(s => s.Template)
                .FirstOrDefaultAsync(s => s.Id == sectionIds[i] && s.Template.OrganizationId == user.OrganizationId);

            if (section != null)
            {
                section.DisplayOrder = i;
            }
        }

        await _context.SaveChangesAsync();
        return Json(new { success = true });
    }

    // ==================== ITEMS ====================

    // POST: EstimatePreInspection/AddItem
    [HttpPost]
    public async Task<IActionResult> AddItem(int sectionId, string itemText, int? insertAfterItemId = null,
        InspectionStatusFieldType? statusFieldTypeOverride = null, string? customStatusOptionsOverride = null)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        var section = await _context.EstimatePreInspectionTemplateSections
            .Include(s => s.Template)
            .Include(s => s.Items)
            .FirstOrDefaultAsync(s => s.Id == sectionId && s.Template.OrganizationId == user.OrganizationId);

        if (section == null) return NotFound();

        // An insert after a known item takes the next slot and pushes later items down. If the
        // anchor id is missing, or no anchor is given, the item is appended after the current
        // maximum, or placed at 0 in an empty section.
        int displayOrder;
        if (insertAfterItemId.HasValue)
        {
            // Insert after the specified item
            var insertAfterItem = section.Items.FirstOrDefault(i => i.Id == insertAfterItemId.Value);
            if (insertAfterItem != null)
            {
                // With items at 0, 1 and 2, inserting after the item at 1 gives displayOrder 2.
                // The item at 2 moves to 3. The shifted items are tracked through the include, so
                // they save together with the new item.
                displayOrder = insertAfterItem.DisplayOrder + 1;
                // Shift subsequent items down
                foreach (var item in section.Items.Where(i => i.DisplayOrder >= displayOrder))
                {
                    item.DisplayOrder++;
                }
            }
            else
            {
                displayOrder = section.Items.Any() ? section.Items.Max(i => i.DisplayOrder) + 1 : 0;
            }
        }
        else
        {
            // Add at end
            displayOrder = section.Items.Any() ? section.Items.Max(i => i.DisplayOrder) + 1 : 0;
        }

        // New items always start without item notes, and UpdateItem turns notes on. The override
        // options string is stored exactly as posted, not serialized here. Because Edit
        // deserializes it as a list of strings, callers must send a JSON array.
        var newItem = new EstimatePreInspectionTemplateItem
        {
            SectionId = sectionId,
            ItemText = itemText,
            DisplayOrder = displayOrder,
            HasItemNotes = false,
            StatusFieldTypeOverride = statusFieldTypeOverride,
            CustomStatusOptionsOverride = statusFieldTypeOverride == InspectionStatusFieldType.Custom ? customStatusOptionsOverride : null
        };

        _context.EstimatePreInspectionTemplateItems.Add(newItem);
        await _context.SaveChangesAsync();

        return Json(new { success = true, itemId = newItem.Id, displayOrder = newItem.DisplayOrder });
    }

    // POST: EstimatePreInspection/UpdateItem
    [HttpPost]
    public async Task<IActionResult> UpdateItem(int itemId, string itemText, bool hasItemNotes,
        InspectionStatusFieldType? statusFieldTypeOverride = null, string? customStatusOptionsOverride = null)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        // Loads the item through its section to its template, so an item in another organization
        // gives NotFound.
        var item = await _context.EstimatePreInspectionTemplateItems
            .Include(i => i.Section)
                .ThenInclude(s => s.Template)
            .FirstOrDefaultAsync(i => i.Id == itemId && i.Section.Template.OrganizationId == user.OrganizationId);

        if (item == null) return NotFound();

        item.ItemText = itemText;
        item.HasItemNotes = hasItemNotes;
        // A null override clears any previous override. Options are kept only for a Custom
        // override, and any other type stores null.
        item.StatusFieldTypeOverride = statusFieldTypeOverride;
        item.CustomStatusOptionsOverride = statusFieldTypeOverride == InspectionStatusFieldType.Custom ? customStatusOptionsOverride : null;
        await _context.SaveChangesAsync();

        return Json(new { success = true });
    }

    // POST: EstimatePreInspection/DeleteItem
    [HttpPost]
    public async Task<IActionResult> DeleteItem(int itemId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        var item = await _context.EstimatePreInspectionTemplateItems
            .Include(i => i.Section)
                .ThenInclude(s => s.Template)
            .FirstOrDefaultAsync(i => i.Id == itemId && i.Section.Template.OrganizationId == user.OrganizationId);

        if (item == null) return NotFound();

        // The remaining items keep their DisplayOrder values, so gaps can appear. Sorting by
        // DisplayOrder still gives the right sequence.
        _context.EstimatePreInspectionTemplateItems.Remove(item);
        await _context.SaveChangesAsync();

        return Json(new { success = true });
    }

    // POST: EstimatePreInspection/ReorderItems
    [HttpPost]
    public async Task<IActionResult> ReorderItems(int sectionId, [FromBody] List<int> itemIds)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        // The section is checked against the organization once. Each item is then matched by id
        // and this sectionId, so ids from other sections are ignored.
        var section = await _context.EstimatePreInspectionTemplateSections
            .Include(s => s.Template)
            .FirstOrDefaultAsync(s => s.Id == sectionId && s.Template.OrganizationId == user.OrganizationId);

        if (section == null) return NotFound();

        for (int i = 0; i < itemIds.Count; i++)
        {
            var item = await _context.EstimatePreInspectionTemplateItems
                .FirstOrDefaultAsync(it => it.Id == itemIds[i] && it.SectionId == sectionId);

            if (item != null)
            {
                // Like ReorderSections, the list position becomes a 0-based order. For example,
                // [12,5] sets item 12 to 0 and item 5 to 1.
                item.DisplayOrder = i;
            }
        }

        await _context.SaveChangesAsync();
        return Json(new { success = true });
    }

    // POST: EstimatePreInspection/MoveItemToSection
    [HttpPost]
    public async Task<IActionResult> MoveItemToSection(int itemId, int newSectionId, int newDisplayOrder)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        // The item and the target section are each checked against the user's organization before
        // the move.
        var item = await _context.EstimatePreInspectionTemplateItems
            .Include(i => i.Section)
                .ThenInclude(s => s.Template)
            .FirstOrDefaultAsync(i => i.Id == itemId && i.Section.Template.OrganizationId == user.OrganizationId);

        if (item == null) return NotFound();

        var newSection = await _context.EstimatePreInspectionTemplateSections
            .Include(s => s.Template)
            .FirstOrDefaultAsync(s => s.Id == newSectionId && s.Template.OrganizationId == user.OrganizationId);

        if (newSection == null) return NotFound();

        // Only the moved item changes. Existing items in the old and new sections keep their
        // DisplayOrder values, so the new order can equal one that is already used.
        item.SectionId = newSectionId;
        item.DisplayOrder = newDisplayOrder;
        await _context.SaveChangesAsync();

        return Json(new { success = true });
    }

    // ==================== HELPERS ====================

    private async Task UnsetOtherDefaults(int organizationId)
    {
        // Loads every default template in the organization and clears its flag, but does not save.
        // Each caller writes the change with its own later SaveChangesAsync, which lets the new
        // default be set in the same save.
        var defaultTemplates = await _context.EstimatePreInspectionTemplates
            .Where(t => t.OrganizationId == organizationId && t.IsDefault)
            .ToListAsync();

        foreach (var template in defaultTemplates)
        {
            template.IsDefault = false;
        }
    }
}
