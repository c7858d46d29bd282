/*
 * Serves the pages and JSON endpoints for template builders. A builder holds ordered properties,
 * each property holds ordered options, options can carry categories, and the builder itself has
 * global categories; the generator service turns selected options into item variations. Actions
 * that read or change data first resolve the signed-in user. Where an action touches a builder,
 * property or option, it checks that the record belongs to that user's organization before calling
 * a service. Form posts redirect with a TempData message, while body-bound endpoints answer with
 * JSON-style objects that carry a success flag. Category edits are stored first and then synced to
 * the builder's item templates, and datatype and option-value changes are validated again just
 * before they are applied.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.TemplateBuilder;
using Flex.ViewModels.Items;
using Flex.Services;

namespace Flex.Controllers;

/// <summary>
/// Every action needs the ViewTemplates policy. Actions that also carry ManageTemplates must pass
/// both policies, because ASP.NET Core requires each stacked Authorize attribute to succeed.
/// </summary>
[Authorize(Policy = "ViewTemplates")]
public class TemplateBuilderController : Controller
{
    /// <summary>
    /// Used directly for counts, soft-deleted lookups, option loads that include their property and
    /// builder, and the builder's global category rows. Other reads and writes go through the
    /// injected services.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ITemplateBuilderService _templateBuilderService;
    private readonly ITemplateBuilderPropertyService _propertyService;
    private readonly ITemplateBuilderOptionService _optionService;
    private readonly IVariationGeneratorService _generatorService;
    private readonly IUnassignedItemService _unassignedItemService;
    private readonly ICategoryPropagationService _categoryPropagationService;
    private readonly IPropertyDatatypeChangeService _datatypeChangeService;
    private readonly IOptionValuePropagationService _optionValuePropagationService;
    private readonly IPropertyDatatypeValidationService _datatypeValidationService;
    private readonly ILogger<TemplateBuilderController> _logger;

    public TemplateBuilderController(
        ApplicationDbContext context,
        ITemplateBuilderService templateBuilderService,
        ITemplateBuilderPropertyService propertyService,
        ITemplateBuilderOptionService optionService,
        IVariationGeneratorService generatorService,
        IUnassignedItemService unassignedItemService,
        ICategoryPropagationService categoryPropagationService,
        IPropertyDatatypeChangeService datatypeChangeService,
        IOptionValuePropagationService optionValuePropagationService,
        IPropertyDatatypeValidationService datatypeValidationService,
        ILogger<TemplateBuilderController> logger)
    {
        _context = context;
        _templateBuilderService = templateBuilderService;
        _propertyService = propertyService;
        _optionService = optionService;
        _generatorService = generatorService;
        _unassignedItemService = unassignedItemService;
        _categoryPropagationService = categoryPropagationService;
        _datatypeChangeService = datatypeChangeService;
        _optionValuePropagationService = optionValuePropagationService;
        _datatypeValidationService = datatypeValidationService;
        _logger = logger;
    }

    /// <summary>
    /// Finds the account whose Id equals the NameIdentifier claim. A null result means no user row
    /// matched, and every caller then answers Unauthorized before reading any organization data.
    /// Each organization check in the controller compares against the OrganizationId of the user
    /// returned here.
    /// </summary>
    private async Task<ApplicationUser?> GetCurrentUserAsync()
    {
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        return await _context.Users.FirstOrDefaultAsync(u => u.Id == userId);
    }

    /// <summary>
    /// Narrows caller-supplied category ids to those that exist in the given organization, so
    /// unknown ids and ids from other organizations are silently dropped. Null input gives an empty
    /// list without a query, and duplicates are removed before querying. Example: [4, 4, 9, 12],
    /// where 12 belongs to another organization, returns 4 and 9 in whatever order the database
    /// yields.
    /// </summary>
    private async Task<List<int>> GetOrganizationCategoryIdsAsync(IEnumerable<int>? categoryIds, int organizationId)
    {
        if (categoryIds == null) return new List<int>();
        var ids = categoryIds.Distinct().ToList();
        // An empty list after de-duplication is returned as is, which skips the database round
        // trip.
        if (ids.Count == 0) return ids;

        return await _context.ItemCategories
            .Where(c => c.OrganizationId == organizationId && ids.Contains(c.Id))
            .Select(c => c.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Builds the flat category list that Details, Edit and the failed Edit post assign to
    /// AvailableCategories. It is a depth-first walk from the root categories, and each entry
    /// carries its depth, its ancestor chain and every descendant id.
    /// </summary>
    private async Task<List<CategorySelectItem>> GetHierarchicalCategoriesAsync(int organizationId)
    {
        // System categories and categories with a TemplateBuilderId are left out. The remaining
        // set is loaded once, and the whole tree is built in memory from it.
        var allCategories = await _context.ItemCategories
            .Where(c => c.OrganizationId == organizationId && !c.IsSystemCategory && c.TemplateBuilderId == null)
            .OrderBy(c => c.Name)
            .Select(c => new { c.Id, c.Name, c.ParentCategoryId })
            .ToListAsync();

        // Id lookup used by the upward walk in GetAncestorIds.
        var categoryDict = allCategories.ToDictionary(c => c.Id);

        // Walks up from a parent id and returns the chain with the root first. The walk stops at a
        // null parent or at a parent outside the loaded set, such as an excluded system category,
        // so the chain is cut at that point. Example: for C under B under root A, passing C's
        // parent B yields [A, B].
        List<int> GetAncestorIds(int? parentId)
        {
            var ancestors = new List<int>();
            var current = parentId;
            while (current.HasValue && categoryDict.ContainsKey(current.Value))
            {
                // Inserting at index 0 while climbing is what puts the root first instead of the
                // nearest parent.
                ancestors.Insert(0, current.Value);
                current = categoryDict[current.Value].ParentCategoryId;
            }
            return ancestors;
        }

        // Collects every category below the given one in depth-first pre-order by scanning the
        // loaded list for direct children and recursing into each. Example: A with children B and
        // D (in that name order) and C under B gives [B, C, D].
        List<int> GetDescendantIds(int categoryId)
        {
            var descendants = new List<int>();
            var directChildren = allCategories.Where(c => c.ParentCategoryId == categoryId).ToList();
            foreach (var child in directChildren)
            {
                descendants.Add(child.Id);
                descendants.AddRange(GetDescendantIds(child.Id));
            }
            return descendants;
        }

        var result = new List<CategorySelectItem>();
        // Appends each category and recurses into it before moving to the next sibling, so
        // children always follow their parent directly in the result. Siblings are sorted by name
        // at every level, and Level counts steps from the roots, starting at 0.
        void AddCategoriesRecursively(int? parentId, int level)
        {
            var children = allCategories.Where(c => c.ParentCategoryId == parentId).OrderBy(c => c.Name).ToList();
            foreach (var category in children)
            {
                result.Add(new CategorySelectItem
                {
                    Id = category.Id,
                    Name = category.Name,
                    ParentCategoryId = category.ParentCategoryId,
                    Level = level,
                    AncestorIds = GetAncestorIds(category.ParentCategoryId),
                    DescendantIds = GetDescendantIds(category.Id)
                });
                AddCategoriesRecursively(category.Id, level + 1);
            }
        }

        // Starting from a null parent means only categories reachable from a root are listed. A
        // category whose parent is not in the loaded set, such as a child of a system category,
        // never appears.
        AddCategoriesRecursively(null, 0);
        return result;
    }

    /// <summary>
    /// Lists the organization's template builders with their property counts and generated item
    /// counts, plus the organization's count of unassigned items.
    /// </summary>
    public async Task<IActionResult> Index()
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var templateBuilders = await _templateBuilderService.GetTemplateBuildersByOrganizationAsync(user.OrganizationId);

        var viewModel = new TemplateBuilderIndexViewModel
        {
            UnassignedItemCount = await _unassignedItemService.GetUnassignedItemCountAsync(user.OrganizationId)
        };

        // Each builder's counts are awaited one at a time, which costs two queries per builder.
        // Keep them sequential, because the CountAsync calls on one DbContext instance must not
        // overlap.
        foreach (var tb in templateBuilders)
        {
            viewModel.TemplateBuilders.Add(new TemplateBuilderListItem
            {
                Id = tb.Id,
                Name = tb.Name,
                Description = tb.Description,
                PropertyCount = await _context.TemplateBuilderProperties.CountAsync(p => p.TemplateBuilderId == tb.Id),
                GeneratedItemCount = await _templateBuilderService.GetGeneratedItemCountAsync(tb.Id),
                CreatedAt = tb.CreatedAt,
                UpdatedAt = tb.UpdatedAt
            });
        }

        return View(viewModel);
    }

    /// <summary>
    /// Shows one builder with its properties and options in display order, each option's
    /// categories, the builder's global categories, the number of soft-deleted properties and the
    /// full category tree.
    /// </summary>
    public async Task<IActionResult> Details(int id)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var tb = await _templateBuilderService.GetTemplateBuilderWithDetailsAsync(id);
        // A builder from another organization answers NotFound, just like a missing one, so ids
        // from other organizations look the same as unknown ids.
        if (tb == null || tb.OrganizationId != user.OrganizationId) return NotFound();

        // IgnoreQueryFilters lifts every global query filter on this query, which lets rows
        // flagged IsDeleted be counted. The OrganizationId condition in the predicate keeps the
        // count scoped to the builder's organization while the filters are off.
        var deletedPropertyCount = await _context.TemplateBuilderProperties
            .IgnoreQueryFilters()
            .CountAsync(p => p.TemplateBuilderId == id && p.IsDeleted && p.TemplateBuilder.OrganizationId == tb.OrganizationId);

        var viewModel = new TemplateBuilderDetailsViewModel
        {
            Id = tb.Id,
            Name = tb.Name,
            Description = tb.Description,
            AdminOnlyCost = tb.AdminOnlyCost,
            AdminOnlyPrice = tb.AdminOnlyPrice,
            LastUsedCost = tb.LastUsedCost,
            LastUsedPrice = tb.LastUsedPrice,
            CategoryId = tb.CategoryId,
            CategoryName = tb.Category?.Name,
            CreatedAt = tb.CreatedAt,
            UpdatedAt = tb.UpdatedAt,
            GeneratedItemCount = await _templateBuilderService.GetGeneratedItemCountAsync(id),
            DeletedPropertyCount = deletedPropertyCount
        };

        // Hidden options are included here with their IsHidden flag, unlike the Generate page,
        // which drops them.
        foreach (var prop in tb.Properties.OrderBy(p => p.DisplayOrder))
        {
            var propVm = new PropertyViewModel
            {
                Id = prop.Id,
                PropertyName = prop.PropertyName,
                DataType = prop.DataType,
                ExcludeFromName = prop.ExcludeFromName,
                ExcludeFromCombinations = prop.ExcludeFromCombinations,
                DefaultValue = prop.DefaultValue,
                DisplayOrder = prop.DisplayOrder
            };

            foreach (var opt in prop.Options.OrderBy(o => o.DisplayOrder))
            {
                propVm.Options.Add(new OptionViewModel
                {
                    Id = opt.Id,
                    Value = opt.Value,
                    DisplayOrder = opt.DisplayOrder,
                    IsHidden = opt.IsHidden,
                    CategoryIds = opt.OptionCategories.Select(oc => oc.CategoryId).ToList(),
                    CategoryNames = opt.OptionCategories.Select(oc => oc.Category.Name).ToList()
                });
            }

            viewModel.Properties.Add(propVm);
        }

        // Add global categories
        foreach (var gc in tb.GlobalCategories)
        {
            viewModel.GlobalCategories.Add(new GlobalCategoryViewModel
            {
                CategoryId = gc.CategoryId,
                CategoryName = gc.Category.Name
            });
        }

        viewModel.AvailableCategories = await GetHierarchicalCategoriesAsync(user.OrganizationId);

        return View(viewModel);
    }

    /// <summary>
    /// Shows an empty create form. No user lookup happens, because nothing is read or written.
    /// </summary>
    [Authorize(Policy = "ManageTemplates")]
    public IActionResult Create()
    {
        return View(new TemplateBuilderCreateViewModel());
    }

    /// <summary>
    /// Creates a builder in the caller's organization and redirects to its Details page. The user
    /// check runs before model validation, so an unresolved user gets Unauthorized even for invalid
    /// input. Any exception is logged, and the form is shown again with a generic message and the
    /// entered values.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> Create(TemplateBuilderCreateViewModel model)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        if (!ModelState.IsValid)
            return View(model);

        try
        {
            var tb = await _templateBuilderService.CreateTemplateBuilderAsync(
                model.Name,
                model.Description,
                user.OrganizationId);

            TempData["Success"] = $"Template Builder '{tb.Name}' created successfully.";
            return RedirectToAction(nameof(Details), new { id = tb.Id });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating Template Builder");
            ModelState.AddModelError("", "An error occurred while creating the Template Builder.");
            return View(model);
        }
    }

    /// <summary>
    /// Loads the builder for the edit form, mapping properties and options the same way as Details.
    /// GlobalCategoryIds holds the stored global category rows; when these were saved through this
    /// controller, they also include the ancestors of the chosen categories.
    /// </summary>
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> Edit(int id)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var tb = await _templateBuilderService.GetTemplateBuilderWithDetailsAsync(id);
        if (tb == null || tb.OrganizationId != user.OrganizationId) return NotFound();

        var availableCategories = await GetHierarchicalCategoriesAsync(user.OrganizationId);

        var viewModel = new TemplateBuilderEditViewModel
        {
            Id = tb.Id,
            Name = tb.Name,
            Description = tb.Description,
            AdminOnlyCost = tb.AdminOnlyCost,
            AdminOnlyPrice = tb.AdminOnlyPrice,
            GlobalCategoryIds = tb.GlobalCategories.Select(gc => gc.CategoryId).ToList(),
            AvailableCategories = availableCategories
        };

        foreach (var prop in tb.Properties.OrderBy(p => p.DisplayOrder))
        {
            var propVm = new PropertyViewModel
            {
                Id = prop.Id,
                PropertyName = prop.PropertyName,
                DataType = prop.DataType,
                ExcludeFromName = prop.ExcludeFromName,
                ExcludeFromCombinations = prop.ExcludeFromCombinations,
                DefaultValue = prop.DefaultValue,
                DisplayOrder = prop.DisplayOrder
            };

            foreach (var opt in prop.Options.OrderBy(o => o.DisplayOrder))
            {
                propVm.Options.Add(new OptionViewModel
                {
                    Id = opt.Id,
                    Value = opt.Value,
                    DisplayOrder = opt.DisplayOrder,
                    IsHidden = opt.IsHidden,
                    CategoryIds = opt.OptionCategories.Select(oc => oc.CategoryId).ToList(),
                    CategoryNames = opt.OptionCategories.Select(oc => oc.Category.Name).ToList()
                });
            }

            viewModel.Properties.Add(propVm);
        }

        return View(viewModel);
    }

    /// <summary>
    /// Saves the basic fields, replaces the builder's global categories and syncs them to its item
    /// templates. The route id must equal the posted model Id, or the action returns BadRequest.
    /// Ownership is checked before validation, so a foreign id gets NotFound rather than a
    /// redisplayed form.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> Edit(int id, TemplateBuilderEditViewModel model)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        if (id != model.Id) return BadRequest();

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(id);
        if (tb == null || tb.OrganizationId != user.OrganizationId) return NotFound();

        if (!ModelState.IsValid)
        {
            // The view needs the category tree again, so it is reloaded before re-rendering; the
            // catch block below does the same.
            model.AvailableCategories = await GetHierarchicalCategoriesAsync(user.OrganizationId);
            return View(model);
        }

        try
        {
            // Runs before the global categories are replaced. No transaction is opened around
            // these steps here, so if a later step throws, anything this call has already stored
            // stays stored.
            await _templateBuilderService.UpdateTemplateBuilderAsync(
                id,
                name: model.Name,
                description: model.Description,
                adminOnlyCost: model.AdminOnlyCost,
                adminOnlyPrice: model.AdminOnlyPrice);

            // All existing global category rows are marked for removal and the new set is added
            // below, and a single SaveChangesAsync writes both. An unchanged category is therefore
            // deleted and re-inserted rather than kept.
            var existingGlobalCategories = await _context.TemplateBuilderGlobalCategories
                .Where(gc => gc.TemplateBuilderId == id)
                .ToListAsync();
            _context.TemplateBuilderGlobalCategories.RemoveRange(existingGlobalCategories);

            // Posted ids are filtered to the caller's organization and de-duplicated. An empty or
            // null selection leaves allCategoryIds empty, which clears every global category for
            // the builder.
            var globalCategoryIds = await GetOrganizationCategoryIdsAsync(model.GlobalCategoryIds, user.OrganizationId);
            var allCategoryIds = new HashSet<int>(globalCategoryIds);

            // Ancestors of each selected category are added, so a stored child category always
            // comes with its parents. The HashSet drops ids that are both selected and ancestors.
            // Example: selecting 7, whose parents are 3 and 1, together with 3 stores rows for 1,
            // 3 and 7.
            if (globalCategoryIds.Any())
            {
                var ancestorIds = await _categoryPropagationService.GetAncestorCategoryIdsAsync(globalCategoryIds);
                foreach (var ancestorId in ancestorIds)
                {
                    allCategoryIds.Add(ancestorId);
                }
            }

            foreach (var categoryId in allCategoryIds)
            {
                _context.TemplateBuilderGlobalCategories.Add(new TemplateBuilderGlobalCategory
                {
                    TemplateBuilderId = id,
                    CategoryId = categoryId
                });
            }

            // The sync is called only after SaveChangesAsync, so the replaced rows are already
            // stored before they are propagated to the item templates.
            await _context.SaveChangesAsync();
            await _categoryPropagationService.SyncTemplateBulderCategoriesToItemTemplatesAsync(id);

            TempData["Success"] = "Template Builder updated successfully.";
            return RedirectToAction(nameof(Details), new { id });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating Template Builder {Id}", id);
            ModelState.AddModelError("", "An error occurred while updating the Template Builder.");
            model.AvailableCategories = await GetHierarchicalCategoriesAsync(user.OrganizationId);
            return View(model);
        }
    }

    /// <summary>
    /// Lists soft-deleted builders of the caller's organization with their property counts and
    /// generated item counts. Restore sends the user back to this list.
    /// </summary>
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> Deleted()
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var deletedBuilders = await _templateBuilderService.GetDeletedTemplateBuildersAsync(user.OrganizationId);

        var viewModel = new DeletedTemplateBuildersViewModel();

        foreach (var tb in deletedBuilders)
        {
            // PropertyCount lifts the global query filters, counts only rows not flagged IsDeleted
            // and matches the organization in its own predicate.
            viewModel.TemplateBuilders.Add(new TemplateBuilderListItem
            {
                Id = tb.Id,
                Name = tb.Name,
                Description = tb.Description,
                PropertyCount = await _context.TemplateBuilderProperties
                    .IgnoreQueryFilters()
                    .CountAsync(p => p.TemplateBuilderId == tb.Id && !p.IsDeleted && p.TemplateBuilder.OrganizationId == user.OrganizationId),
                GeneratedItemCount = await _templateBuilderService.GetGeneratedItemCountAsync(tb.Id),
                DeletedAt = tb.DeletedAt
            });
        }

        return View(viewModel);
    }

    /// <summary>
    /// Restores a soft-deleted builder. The lookup passes includeDeleted so the deleted builder can
    /// be found and its organization checked, and the redirect returns to the Deleted list.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> Restore(int id)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(id, includeDeleted: true);
        if (tb == null || tb.OrganizationId != user.OrganizationId) return NotFound();

        await _templateBuilderService.RestoreTemplateBuilderAsync(id, user.OrganizationId);

        TempData["Success"] = $"Item Template '{tb.Name}' restored successfully.";
        return RedirectToAction(nameof(Deleted));
    }

    /// <summary>
    /// Deletes a builder after the ownership check. The lookup does not include deleted builders,
    /// so deleting one that is already deleted answers NotFound.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> Delete(int id)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(id);
        if (tb == null || tb.OrganizationId != user.OrganizationId) return NotFound();

        await _templateBuilderService.DeleteTemplateBuilderAsync(id);

        TempData["Success"] = $"Template Builder '{tb.Name}' deleted successfully.";
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Inline edit of name and description from a JSON body. Ownership is checked before the name.
    /// Both kinds of failure come back as a JSON message with success false rather than as an HTTP
    /// error status.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> UpdateBasicInfo([FromBody] UpdateBasicInfoRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(request.Id);
        if (tb == null || tb.OrganizationId != user.OrganizationId)
            return Json(new { success = false, message = "Template Builder not found." });

        if (string.IsNullOrWhiteSpace(request.Name))
            return Json(new { success = false, message = "Name is required." });

        try
        {
            // The builder's current AdminOnlyCost and AdminOnlyPrice are passed back unchanged, so
            // this endpoint edits only name and description. Example: the name "  Shirts " is
            // stored and echoed as "Shirts".
            var updated = await _templateBuilderService.UpdateTemplateBuilderAsync(
                request.Id,
                request.Name.Trim(),
                request.Description?.Trim(),
                tb.AdminOnlyCost,
                tb.AdminOnlyPrice);

            // The category name comes from the builder the service returns, while name and
            // description echo the trimmed request values.
            return Json(new
            {
                success = true,
                name = request.Name.Trim(),
                description = request.Description?.Trim(),
                category = updated.Category?.Name
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating basic info for TB {Id}", request.Id);
            return Json(new { success = false, message = "An error occurred while saving." });
        }
    }

    /// <summary>
    /// Adds a property from a form post that may arrive by AJAX or as a normal submission, and each
    /// exit answers in the matching style. For a property excluded from combinations, only a
    /// default value is stored. Otherwise the options text is validated against the datatype and
    /// then turned into options.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> AddProperty(AddPropertyViewModel model)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(model.TemplateBuilderId);
        if (tb == null || tb.OrganizationId != user.OrganizationId) return NotFound();

        // AJAX is detected only by the X-Requested-With header value XMLHttpRequest. A request
        // without that header is treated as a normal form post and gets a redirect.
        bool isAjax = Request.Headers["X-Requested-With"] == "XMLHttpRequest";

        // ReturnAction is compared against one fixed value, so the redirect target can only be
        // Details or Edit. Any other value, including null, falls back to Edit.
        string returnAction = !string.IsNullOrEmpty(model.ReturnAction) && model.ReturnAction == "Details"
            ? "Details"
            : "Edit";

        if (!ModelState.IsValid)
        {
            var msg = "Invalid property data.";
            if (isAjax) return Json(new { success = false, message = msg });
            TempData["Error"] = msg;
            return RedirectToAction(returnAction, new { id = model.TemplateBuilderId });
        }

        // Validate option values against datatype if not excluded from combinations
        if (!model.ExcludeFromCombinations && !string.IsNullOrWhiteSpace(model.Options))
        {
            // Every value is checked before the property is created, so a single bad value leaves
            // nothing stored. The text is split on commas and line breaks, trimmed and cleared of
            // blanks, and case-insensitive duplicates are removed keeping the first spelling.
            // Example: "Red, red\nBlue,," gives ["Red", "Blue"].
            var optionValues = model.Options.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                                           .Select(o => o.Trim())
                                           .Where(o => !string.IsNullOrWhiteSpace(o))
                                           .Distinct(StringComparer.OrdinalIgnoreCase)
                                           .ToList();

            var validationFailures = new List<(string Value, string Error)>();
            foreach (var optionValue in optionValues)
            {
                var validation = _datatypeValidationService.ValidateValue(optionValue, model.DataType);
                if (!validation.IsValid)
                {
                    validationFailures.Add((optionValue, validation.ErrorMessage ?? "Invalid value"));
                }
            }

            // The error lists each failing value in quotes, followed by the service's description
            // of the datatype, and no property is created.
            if (validationFailures.Any())
            {
                var datatypeDescription = _datatypeValidationService.GetDatatypeDescription(model.DataType);
                var failedValues = string.Join(", ", validationFailures.Select(f => $"'{f.Value}'"));
                var errorMessage = $"Cannot create property '{model.PropertyName}' with datatype '{model.DataType}'. " +
                                  $"The following option values are invalid: {failedValues}. {datatypeDescription}";

                if (isAjax) return Json(new { success = false, message = errorMessage });
                TempData["Error"] = errorMessage;
                return RedirectToAction(returnAction, new { id = model.TemplateBuilderId });
            }
        }

        try
        {
            // For ExcludeFromCombinations properties, store value in default_value column
            var defaultValue = model.ExcludeFromCombinations ? model.DefaultValue : null;

            // The result of AddPropertyAsync is not used. The new property is found by re-reading
            // the builder's property list below.
            await _propertyService.AddPropertyAsync(
                model.TemplateBuilderId,
                model.PropertyName,
                model.DataType,
                defaultValue: defaultValue);

            // Takes the last entry of the builder's property list as the property just added. This
            // step relies on GetPropertiesAsync listing the newest property last.
            var properties = await _propertyService.GetPropertiesAsync(model.TemplateBuilderId);
            var property = properties.Last();

            // Update flags if ExcludeFromCombinations
            if (model.ExcludeFromCombinations)
            {
                // Both flags are set from the one ExcludeFromCombinations value, so an excluded
                // property is also left out of generated names.
                await _propertyService.UpdatePropertyAsync(
                    property.Id,
                    excludeFromCombinations: model.ExcludeFromCombinations,
                    excludeFromName: model.ExcludeFromCombinations);
            }

            // Add options if not excluded from combinations and options provided
            if (!model.ExcludeFromCombinations && !string.IsNullOrWhiteSpace(model.Options))
            {
                // Same split as the validation above. The two must stay identical, or values could
                // be stored that were never validated.
                var optionValues = model.Options.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                                               .Select(o => o.Trim())
                                               .Where(o => !string.IsNullOrWhiteSpace(o))
                                               .Distinct(StringComparer.OrdinalIgnoreCase)
                                               .ToList();

                int optionOrder = 0;
                foreach (var optionValue in optionValues)
                {
                    try
                    {
                        // Display order starts at 0 and follows the order typed. The
                        // post-increment runs when the argument is evaluated, so a value rejected
                        // with InvalidOperationException still uses up its number. Example: if the
                        // second of three values is rejected, the stored orders are 0 and 2.
                        await _optionService.AddOptionAsync(property.Id, optionValue, optionOrder++);
                    }
                    catch (InvalidOperationException)
                    {
                        // Skip duplicate options
                    }
                }
            }

            var optionCount = !model.ExcludeFromCombinations && !string.IsNullOrWhiteSpace(model.Options)
                ? model.Options.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length
                : 0;
            var successMsg = optionCount > 0
                ? $"Property '{model.PropertyName}' added with {optionCount} option(s)."
                : $"Property '{model.PropertyName}' added successfully.";

            if (isAjax)
                return Json(new { success = true, message = successMsg, redirectUrl = Url.Action(returnAction, new { id = model.TemplateBuilderId }) });

            TempData["Success"] = successMsg;
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException messages from the services are shown to the user as is.
            // Any other exception is logged and replaced by a generic message.
            if (isAjax) return Json(new { success = false, message = ex.Message });
            TempData["Error"] = ex.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding property to Template Builder {Id}", model.TemplateBuilderId);
            var errMsg = "An error occurred while adding the property.";
            if (isAjax) return Json(new { success = false, message = errMsg });
            TempData["Error"] = errMsg;
        }

        // Non-AJAX requests reach this redirect from the success path and from both catch blocks,
        // each carrying its TempData message.
        return RedirectToAction(returnAction, new { id = model.TemplateBuilderId });
    }

    /// <summary>
    /// Deletes a property by id after checking that the builder belongs to the caller and that the
    /// property belongs to that builder. The action always returns to the Edit page.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> DeleteProperty(int id, int templateBuilderId)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(templateBuilderId);
        if (tb == null || tb.OrganizationId != user.OrganizationId) return NotFound();

        var property = await _propertyService.GetPropertyAsync(id);
        // Tying the property to the builder checked above is what extends the organization check
        // to the property.
        if (property == null || property.TemplateBuilderId != templateBuilderId) return NotFound();

        await _propertyService.DeletePropertyAsync(id);

        TempData["Success"] = "Property deleted successfully.";
        return RedirectToAction(nameof(Edit), new { id = templateBuilderId });
    }

    /// <summary>
    /// Soft-deletes a property from a JSON body. Ownership is taken from the property's own
    /// builder, so the request needs no builder id. The reply reports how many items had the
    /// property, as counted by the service.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> SoftDeleteProperty([FromBody] SoftDeletePropertyRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var property = await _propertyService.GetPropertyAsync(request.PropertyId);
        if (property == null)
            return Json(new { success = false, message = "Property not found." });

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(property.TemplateBuilderId);
        if (tb == null || tb.OrganizationId != user.OrganizationId)
            return Json(new { success = false, message = "Not authorized." });

        var (success, affectedCount) = await _propertyService.SoftDeletePropertyAsync(request.PropertyId);

        if (success)
            return Json(new { success = true, message = $"Property deleted. {affectedCount} item(s) had this property." });

        return Json(new { success = false, message = "Failed to delete property." });
    }

    /// <summary>
    /// Read-only impact count for a property. It counts the distinct item templates of this builder
    /// that have a property with the same name, and the distinct inventory items whose template
    /// belongs to this builder and that have such a property.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> GetPropertyImpact([FromBody] SoftDeletePropertyRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var property = await _propertyService.GetPropertyAsync(request.PropertyId);
        if (property == null)
            return Json(new { success = false, message = "Property not found." });

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(property.TemplateBuilderId);
        if (tb == null || tb.OrganizationId != user.OrganizationId)
            return Json(new { success = false, message = "Not authorized." });

        // Count affected item templates
        var itemTemplateCount = await _context.ItemTemplates
            .Where(t => t.TemplateBuilderId == property.TemplateBuilderId)
            .SelectMany(t => t.Properties)
            .Where(p => p.PropertyName == property.PropertyName)
            .Select(p => p.ItemTemplateId)
            .Distinct()
            .CountAsync();

        // Count affected inventory items
        var inventoryItemCount = await _context.Items
            .Where(i => i.Template != null && i.Template.TemplateBuilderId == property.TemplateBuilderId)
            .SelectMany(i => i.Properties)
            .Where(p => p.PropertyName == property.PropertyName)
            .Select(p => p.ItemId)
            .Distinct()
            .CountAsync();

        // Both counts match on PropertyName, not on a property id. Example: three item templates
        // with a "Color" property give itemTemplateCount 3, and an item with two "Color" rows is
        // still counted once because of Distinct.
        return Json(new {
            success = true,
            itemTemplateCount,
            inventoryItemCount
        });
    }

    /// <summary>
    /// Returns a property's options ordered by DisplayOrder, hidden ones included, each with its
    /// IsHidden flag. Ownership is checked through the property's builder.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> GetPropertyOptions([FromBody] SoftDeletePropertyRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var property = await _propertyService.GetPropertyAsync(request.PropertyId);
        if (property == null)
            return Json(new { success = false, message = "Property not found." });

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(property.TemplateBuilderId);
        if (tb == null || tb.OrganizationId != user.OrganizationId)
            return Json(new { success = false, message = "Not authorized." });

        // Get options with IsHidden status
        var options = property.Options
            .OrderBy(o => o.DisplayOrder)
            .Select(o => new
            {
                id = o.Id,
                value = o.Value,
                isHidden = o.IsHidden
            })
            .ToList();

        return Json(new { success = true, options });
    }

    /// <summary>
    /// Lists a builder's soft-deleted properties ordered by name. The body type is the one named
    /// TemplateBuilderId, and its Id field carries the builder id.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> GetDeletedProperties([FromBody] TemplateBuilderId request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(request.Id);
        if (tb == null || tb.OrganizationId != user.OrganizationId)
            return Json(new { success = false, message = "Not authorized." });

        // Query deleted properties directly from context (bypass query filter)
        var deletedProperties = await _context.TemplateBuilderProperties
            .IgnoreQueryFilters()
            .Where(p => p.TemplateBuilderId == request.Id && p.IsDeleted && p.TemplateBuilder.OrganizationId == user.OrganizationId)
            .OrderBy(p => p.PropertyName)
            .Select(p => new
            {
                id = p.Id,
                propertyName = p.PropertyName,
                deletedAt = p.DeletedAt
            })
            .ToListAsync();

        // Each entry carries id, name and DeletedAt. The organization is matched inside the query
        // because IgnoreQueryFilters turns every global filter off.
        return Json(new { success = true, properties = deletedProperties });
    }

    /// <summary>
    /// Restores a soft-deleted property. The lookup lifts the query filters and requires both
    /// IsDeleted and the caller's organization in one predicate. As a result, a live property, an
    /// unknown id and another organization's property all give "Property not found."
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> RestoreProperty([FromBody] SoftDeletePropertyRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        // Use IgnoreQueryFilters to find the deleted property
        var property = await _context.TemplateBuilderProperties
            .IgnoreQueryFilters()
            .Include(p => p.TemplateBuilder)
            .FirstOrDefaultAsync(p => p.Id == request.PropertyId && p.IsDeleted && p.TemplateBuilder.OrganizationId == user.OrganizationId);

        if (property == null)
            return Json(new { success = false, message = "Property not found." });

        if (property.TemplateBuilder.OrganizationId != user.OrganizationId)
            return Json(new { success = false, message = "Not authorized." });

        // The service also receives the organization id. The property name in the reply comes from
        // the row loaded above.
        var success = await _propertyService.RestorePropertyAsync(request.PropertyId, user.OrganizationId);

        if (success)
            return Json(new { success = true, message = $"Property '{property.PropertyName}' restored." });

        return Json(new { success = false, message = "Failed to restore property." });
    }

    /// <summary>
    /// Saves a new property order from a list of ids in the body, for a builder id taken from the
    /// route or query. Any exception becomes a 400 whose message is the exception text.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> ReorderProperties(int templateBuilderId, [FromBody] ReorderRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(templateBuilderId);
        if (tb == null || tb.OrganizationId != user.OrganizationId) return NotFound();

        try
        {
            await _propertyService.ReorderPropertiesAsync(templateBuilderId, request.OrderedIds);
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reordering properties");
            return BadRequest(new { success = false, message = ex.Message });
        }
    }

    /// <summary>
    /// Dry run of a datatype change, after the property's builder passes the organization check. It
    /// reports whether the change is allowed or needs confirmation, any calculation conflicts,
    /// which option values need cleanup and what they would become, and how many item templates and
    /// inventory items are affected.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> ValidateDatatypeChange([FromBody] ChangeDatatypeRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        try
        {
            var property = await _propertyService.GetPropertyAsync(request.PropertyId);
            if (property == null)
                return Json(new { success = false, message = "Property not found." });

            var tb = await _templateBuilderService.GetTemplateBuilderAsync(property.TemplateBuilderId);
            if (tb == null || tb.OrganizationId != user.OrganizationId)
                return Json(new { success = false, message = "Not authorized." });

            var validationResult = await _datatypeChangeService.ValidateDatatypeChangeAsync(request.PropertyId, request.NewDataType);

            return Json(new
            {
                success = true,
                canChange = validationResult.CanChange,
                requiresConfirmation = validationResult.RequiresConfirmation,
                hasCalculationConflicts = validationResult.HasCalculationConflicts,
                calculationWarnings = validationResult.CalculationWarnings,
                optionsRequiringCleanup = validationResult.OptionsRequiringCleanup.Select(o => new
                {
                    optionId = o.OptionId,
                    currentValue = o.CurrentValue,
                    cleanedValue = o.CleanedValue,
                    invalidCharacters = o.InvalidCharacters,
                    canBeCleanedUp = o.CanBeCleanedUp
                }),
                affectedItemTemplateCount = validationResult.AffectedItemTemplateCount,
                affectedInventoryItemCount = validationResult.AffectedInventoryItemCount,
                errorMessage = validationResult.ErrorMessage
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating datatype change for property {PropertyId}", request.PropertyId);
            return Json(new { success = false, message = "An error occurred while validating the datatype change." });
        }
    }

    /// <summary>
    /// Applies a datatype change after the same ownership checks as the validation endpoint.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> ChangePropertyDatatype([FromBody] ChangeDatatypeRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        try
        {
            var property = await _propertyService.GetPropertyAsync(request.PropertyId);
            if (property == null)
                return Json(new { success = false, message = "Property not found." });

            var tb = await _templateBuilderService.GetTemplateBuilderAsync(property.TemplateBuilderId);
            if (tb == null || tb.OrganizationId != user.OrganizationId)
                return Json(new { success = false, message = "Not authorized." });

            // Final validation
            var validationResult = await _datatypeChangeService.ValidateDatatypeChangeAsync(request.PropertyId, request.NewDataType);
            // The check is repeated at the moment of change, so a change refused now is refused
            // even if an earlier dry run allowed it.
            if (!validationResult.CanChange)
                return Json(new { success = false, message = validationResult.ErrorMessage });

            // Change datatype with cleanup
            var success = await _datatypeChangeService.ChangeDatatypeAsync(request.PropertyId, request.NewDataType, cleanupOptions: true);

            if (success)
            {
                // The counts in this message come from the validation taken before the change, not
                // from the change itself.
                return Json(new { success = true, message = $"Datatype changed successfully. Updated {validationResult.AffectedItemTemplateCount} items and {validationResult.AffectedInventoryItemCount} inventory items." });
            }
            else
            {
                return Json(new { success = false, message = "Failed to change datatype." });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error changing datatype for property {PropertyId}", request.PropertyId);
            return Json(new { success = false, message = "An error occurred while changing the datatype." });
        }
    }

    /// <summary>
    /// Adds one option from a form post. returnAction is limited to Details or Edit as in
    /// AddProperty, and the property must belong to the posted builder id. No display order is
    /// passed, so the option service decides where the option goes.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> AddOption(AddOptionViewModel model, int templateBuilderId, string? returnAction = null)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(templateBuilderId);
        if (tb == null || tb.OrganizationId != user.OrganizationId) return NotFound();

        var redirectAction = !string.IsNullOrEmpty(returnAction) && returnAction == "Details"
            ? "Details"
            : "Edit";

        if (!ModelState.IsValid)
        {
            TempData["Error"] = "Invalid option data.";
            return RedirectToAction(redirectAction, new { id = templateBuilderId });
        }

        var property = await _propertyService.GetPropertyAsync(model.PropertyId);
        if (property == null || property.TemplateBuilderId != templateBuilderId)
            return NotFound();

        try
        {
            await _optionService.AddOptionAsync(model.PropertyId, model.Value);
            TempData["Success"] = $"Option '{model.Value}' added successfully.";
        }
        catch (InvalidOperationException ex)
        {
            TempData["Error"] = ex.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding option to property {PropertyId}", model.PropertyId);
            TempData["Error"] = "An error occurred while adding the option.";
        }

        return RedirectToAction(redirectAction, new { id = templateBuilderId });
    }

    /// <summary>
    /// Adds one option from a JSON body. A blank value is rejected before any lookup, the value is
    /// trimmed before it is stored, and ownership is checked through the property's builder.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> AddOptionAjax([FromBody] AddOptionAjaxRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        if (string.IsNullOrWhiteSpace(request.Value))
            return Json(new { success = false, message = "Option value is required" });

        var property = await _propertyService.GetPropertyAsync(request.PropertyId);
        if (property == null)
            return Json(new { success = false, message = "Property not found." });

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(property.TemplateBuilderId);
        if (tb == null || tb.OrganizationId != user.OrganizationId)
            return Json(new { success = false, message = "Not authorized." });

        try
        {
            var option = await _optionService.AddOptionAsync(request.PropertyId, request.Value.Trim());
            return Json(new
            {
                success = true,
                optionId = option.Id,
                value = option.Value,
                message = $"Option '{option.Value}' added successfully."
            });
        }
        catch (InvalidOperationException ex)
        {
            return Json(new { success = false, message = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding option to property {PropertyId}", request.PropertyId);
            return Json(new { success = false, message = "An error occurred while adding the option." });
        }
    }

    /// <summary>
    /// Previews renaming an option. It reports whether the new value is allowed, the old and new
    /// values, and the affected item template and inventory item counts.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> ValidateOptionValueChange([FromBody] EditOptionValueRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        try
        {
            // The option is loaded with its property and builder in one query, so the organization
            // check needs no further lookup.
            var option = await _context.TemplateBuilderPropertyOptions
                .Include(o => o.TemplateBuilderProperty)
                    .ThenInclude(p => p.TemplateBuilder)
                .FirstOrDefaultAsync(o => o.Id == request.OptionId);

            if (option == null)
                return Json(new { success = false, message = "Option not found." });

            var tb = option.TemplateBuilderProperty.TemplateBuilder;
            if (tb.OrganizationId != user.OrganizationId)
                return Json(new { success = false, message = "Not authorized." });

            var validationResult = await _optionValuePropagationService.ValidateOptionValueChangeAsync(request.OptionId, request.NewValue);

            return Json(new
            {
                success = true,
                canChange = validationResult.CanChange,
                errorMessage = validationResult.ErrorMessage,
                oldValue = validationResult.OldValue,
                newValue = validationResult.NewValue,
                affectedItemTemplateCount = validationResult.AffectedItemTemplateCount,
                affectedInventoryItemCount = validationResult.AffectedInventoryItemCount
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating option value change for option {OptionId}", request.OptionId);
            return Json(new { success = false, message = "An error occurred while validating the change." });
        }
    }

    /// <summary>
    /// Renames an option after repeating the validation, then reports the affected counts taken
    /// from that validation. The reply echoes the new value trimmed.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> EditOptionValue([FromBody] EditOptionValueRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        try
        {
            var option = await _context.TemplateBuilderPropertyOptions
                .Include(o => o.TemplateBuilderProperty)
                    .ThenInclude(p => p.TemplateBuilder)
                .FirstOrDefaultAsync(o => o.Id == request.OptionId);

            if (option == null)
                return Json(new { success = false, message = "Option not found." });

            var tb = option.TemplateBuilderProperty.TemplateBuilder;
            if (tb.OrganizationId != user.OrganizationId)
                return Json(new { success = false, message = "Not authorized." });

            var validationResult = await _optionValuePropagationService.ValidateOptionValueChangeAsync(request.OptionId, request.NewValue);
            if (!validationResult.CanChange)
                return Json(new { success = false, message = validationResult.ErrorMessage });

            var success = await _optionValuePropagationService.ChangeOptionValueAsync(request.OptionId, request.NewValue);

            if (success)
            {
                return Json(new
                {
                    success = true,
                    newValue = request.NewValue.Trim(),
                    message = $"Option value changed. Updated {validationResult.AffectedItemTemplateCount} item(s) and {validationResult.AffectedInventoryItemCount} inventory item(s). Auto-generated names have been updated."
                });
            }

            return Json(new { success = false, message = "Failed to change option value." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error changing option value for option {OptionId}", request.OptionId);
            return Json(new { success = false, message = "An error occurred while changing the option value." });
        }
    }

    /// <summary>
    /// Replaces the categories on one option, then syncs the builder's categories to its item
    /// templates. Unlike global categories, no ancestors are added here; only the filtered ids are
    /// passed on.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> AssignOptionCategories([FromBody] AssignOptionCategoriesRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var option = await _context.TemplateBuilderPropertyOptions
            .Include(o => o.TemplateBuilderProperty)
                .ThenInclude(p => p.TemplateBuilder)
            .FirstOrDefaultAsync(o => o.Id == request.OptionId);

        if (option == null)
            return Json(new { success = false, message = "Option not found" });

        if (option.TemplateBuilderProperty.TemplateBuilder.OrganizationId != user.OrganizationId)
            return Json(new { success = false, message = "Not authorized." });

        try
        {
            // Ids are filtered to the caller's organization first. The filtered list is what gets
            // assigned and also what is returned as categoryIds.
            var categoryIds = await GetOrganizationCategoryIdsAsync(request.CategoryIds, user.OrganizationId);
            await _optionService.AssignCategoriesToOptionAsync(request.OptionId, categoryIds);

            // Names come from a separate query, so their order need not match categoryIds. Ids
            // dropped by the organization filter appear in neither list.
            var categoryNames = await _context.ItemCategories
                .Where(c => c.OrganizationId == user.OrganizationId && categoryIds.Contains(c.Id))
                .Select(c => c.Name)
                .ToListAsync();

            var templateBuilderId = option.TemplateBuilderProperty.TemplateBuilderId;
            // The sync is called after the assignment, so the option's new categories are in place
            // when they are propagated.
            await _categoryPropagationService.SyncTemplateBulderCategoriesToItemTemplatesAsync(templateBuilderId);

            return Json(new
            {
                success = true,
                categoryIds = categoryIds,
                categoryNames = categoryNames,
                message = "Categories updated successfully."
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error assigning categories to option {OptionId}", request.OptionId);
            return Json(new { success = false, message = "An error occurred while updating categories." });
        }
    }

    /// <summary>
    /// JSON version of the global category replacement in the Edit post. Existing rows are removed,
    /// the filtered ids plus their ancestors are added, a single SaveChangesAsync writes both, and
    /// the sync follows.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> UpdateGlobalCategories([FromBody] UpdateGlobalCategoriesRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(request.TemplateBuilderId);
        if (tb == null || tb.OrganizationId != user.OrganizationId)
            return Json(new { success = false, message = "Template Builder not found." });

        try
        {
            var existingCategories = await _context.TemplateBuilderGlobalCategories
                .Where(gc => gc.TemplateBuilderId == request.TemplateBuilderId)
                .ToListAsync();
            _context.TemplateBuilderGlobalCategories.RemoveRange(existingCategories);

            var requestedCategoryIds = await GetOrganizationCategoryIdsAsync(request.CategoryIds, user.OrganizationId);
            var allCategoryIds = new HashSet<int>(requestedCategoryIds);

            if (requestedCategoryIds.Any())
            {
                var ancestorIds = await _categoryPropagationService.GetAncestorCategoryIdsAsync(requestedCategoryIds);
                foreach (var ancestorId in ancestorIds)
                {
                    allCategoryIds.Add(ancestorId);
                }
            }

            foreach (var categoryId in allCategoryIds)
            {
                _context.TemplateBuilderGlobalCategories.Add(new TemplateBuilderGlobalCategory
                {
                    TemplateBuilderId = request.TemplateBuilderId,
                    CategoryId = categoryId
                });
            }

            await _context.SaveChangesAsync();
            await _categoryPropagationService.SyncTemplateBulderCategoriesToItemTemplatesAsync(request.TemplateBuilderId);

            var categoryNames = await _context.ItemCategories
                .Where(c => c.OrganizationId == user.OrganizationId && allCategoryIds.Contains(c.Id))
                .Select(c => c.Name)
                .ToListAsync();

            // The reply returns the full stored set, ancestors included, so it can list more ids
            // than were sent. Example: sending [7], whose parents are 3 and 1, returns 1, 3 and 7
            // in HashSet order.
            return Json(new
            {
                success = true,
                categoryIds = allCategoryIds.ToList(),
                categoryNames = categoryNames,
                message = "Global categories updated successfully."
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating global categories for TB {TemplateBuilderId}", request.TemplateBuilderId);
            return Json(new { success = false, message = "An error occurred while updating global categories." });
        }
    }

    /// <summary>
    /// Asks the propagation service what would change if an option's categories went from the
    /// current set to the new set. Only the builder is checked against the organization; the option
    /// id and both category lists are passed on as sent.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> PreviewCategoryRemoval([FromBody] PreviewCategoryRemovalRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(request.TemplateBuilderId);
        if (tb == null || tb.OrganizationId != user.OrganizationId)
            return Json(new { success = false, message = "Template Builder not found." });

        try
        {
            var preview = await _categoryPropagationService.PreviewCategoryRemovalAsync(
                request.TemplateBuilderId,
                request.OptionId,
                request.CurrentCategoryIds,
                request.NewCategoryIds);

            return Json(new
            {
                success = true,
                categoriesToRemove = preview.CategoriesToRemove.Select(c => new
                {
                    categoryId = c.CategoryId,
                    categoryName = c.CategoryName,
                    affectedTemplateCount = c.AffectedTemplateCount,
                    affectedItemCount = c.AffectedItemCount
                }),
                categoriesKeptFromOtherSources = preview.CategoriesKeptFromOtherSources.Select(c => new
                {
                    categoryId = c.CategoryId,
                    categoryName = c.CategoryName,
                    otherSources = c.OtherSources
                }),
                affectedTemplateCount = preview.AffectedTemplateCount,
                affectedItemCount = preview.AffectedItemCount
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error previewing category removal for TB {TemplateBuilderId}", request.TemplateBuilderId);
            return Json(new { success = false, message = "An error occurred while previewing changes." });
        }
    }

    /// <summary>
    /// Hides an option after loading it with its property and builder. A missing option and one
    /// from another organization both answer NotFound.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> HideOption(int id)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var option = await _context.TemplateBuilderPropertyOptions
            .Include(o => o.TemplateBuilderProperty)
                .ThenInclude(p => p.TemplateBuilder)
            .FirstOrDefaultAsync(o => o.Id == id);

        if (option == null || option.TemplateBuilderProperty.TemplateBuilder.OrganizationId != user.OrganizationId)
            return NotFound();

        await _optionService.HideOptionAsync(id);
        return Ok(new { success = true });
    }

    /// <summary>
    /// Reverses HideOption, using the same lookup and ownership rule.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> UnhideOption(int id)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var option = await _context.TemplateBuilderPropertyOptions
            .Include(o => o.TemplateBuilderProperty)
                .ThenInclude(p => p.TemplateBuilder)
            .FirstOrDefaultAsync(o => o.Id == id);

        if (option == null || option.TemplateBuilderProperty.TemplateBuilder.OrganizationId != user.OrganizationId)
            return NotFound();

        await _optionService.UnhideOptionAsync(id);
        return Ok(new { success = true });
    }

    /// <summary>
    /// Deletes an option under the same lookup and ownership rule as HideOption. The reply carries
    /// no count of affected items.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> DeleteOption(int id)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var option = await _context.TemplateBuilderPropertyOptions
            .Include(o => o.TemplateBuilderProperty)
                .ThenInclude(p => p.TemplateBuilder)
            .FirstOrDefaultAsync(o => o.Id == id);

        if (option == null || option.TemplateBuilderProperty.TemplateBuilder.OrganizationId != user.OrganizationId)
            return NotFound();

        await _optionService.DeleteOptionAsync(id);
        return Ok(new { success = true });
    }

    /// <summary>
    /// Saves a new option order for a property whose builder belongs to the caller. Any failure
    /// becomes a 400 with the exception text.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> ReorderOptions(int propertyId, [FromBody] ReorderRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var property = await _propertyService.GetPropertyAsync(propertyId);
        if (property == null) return NotFound();

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(property.TemplateBuilderId);
        if (tb == null || tb.OrganizationId != user.OrganizationId) return NotFound();

        try
        {
            await _optionService.ReorderOptionsAsync(propertyId, request.OrderedIds);
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reordering options");
            return BadRequest(new { success = false, message = ex.Message });
        }
    }

    /// <summary>
    /// Builds the generation form: properties in display order with their visible options, all
    /// unselected, and cost and price seeded from the builder's last used values.
    /// </summary>
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> Generate(int id)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var tb = await _templateBuilderService.GetTemplateBuilderWithDetailsAsync(id);
        if (tb == null || tb.OrganizationId != user.OrganizationId) return NotFound();

        var viewModel = new GenerateVariationsViewModel
        {
            TemplateBuilderId = tb.Id,
            TemplateBuilderName = tb.Name,
            Cost = tb.LastUsedCost,
            Price = tb.LastUsedPrice
        };

        foreach (var prop in tb.Properties.OrderBy(p => p.DisplayOrder))
        {
            // Properties named Cost, Price, Unit Cost or Unit Price, in any letter case, are left
            // out of the grid. The form carries cost and price in its own Cost and Price fields
            // instead.
            if (prop.PropertyName.Equals("Cost", StringComparison.OrdinalIgnoreCase) ||
                prop.PropertyName.Equals("Price", StringComparison.OrdinalIgnoreCase) ||
                prop.PropertyName.Equals("Unit Cost", StringComparison.OrdinalIgnoreCase) ||
                prop.PropertyName.Equals("Unit Price", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var genProp = new GeneratePropertyViewModel
            {
                PropertyId = prop.Id,
                PropertyName = prop.PropertyName,
                ExcludeFromCombinations = prop.ExcludeFromCombinations
            };

            // Hidden options are not offered for generation. Properties excluded from combinations
            // are still listed, with that flag set.
            foreach (var opt in prop.Options.Where(o => !o.IsHidden).OrderBy(o => o.DisplayOrder))
            {
                genProp.Options.Add(new GenerateOptionViewModel
                {
                    OptionId = opt.Id,
                    Value = opt.Value,
                    IsSelected = false,
                    CategoryNames = opt.OptionCategories.Select(oc => oc.Category.Name).ToList()
                });
            }

            viewModel.Properties.Add(genProp);
        }

        return View(viewModel);
    }

    /// <summary>
    /// Previews a generation run: the counts and names of items that would be new, that already
    /// exist, or that are deactivated for the chosen options.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> PreviewGeneration([FromBody] PreviewVariationsRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(request.TemplateBuilderId);
        if (tb == null || tb.OrganizationId != user.OrganizationId) return NotFound();

        try
        {
            // The request's selections are copied key by key into an OptionSelection, the type the
            // generator service takes.
            var selectedOptions = new OptionSelection();
            foreach (var kvp in request.SelectedOptions)
            {
                selectedOptions[kvp.Key] = kvp.Value;
            }

            var preview = await _generatorService.PreviewVariationsAsync(request.TemplateBuilderId, selectedOptions);

            return Ok(new GenerationPreviewViewModel
            {
                NewCount = preview.NewCount,
                ExistingCount = preview.ExistingCount,
                DeactivatedCount = preview.DeactivatedCount,
                NewItems = preview.NewItemNames.Select(n => new PreviewItemInfo { Name = n }).ToList(),
                ExistingItems = preview.ExistingItemNames.Select(n => new PreviewItemInfo { Name = n }).ToList(),
                DeactivatedItems = preview.DeactivatedItemNames.Select(n => new PreviewItemInfo { Name = n }).ToList()
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error previewing generation");
            return BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// Runs generation with the chosen options, cost, price and the three flags for syncing
    /// categories, syncing pricing and restoring deactivated items, then turns the result into a
    /// summary message.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> GenerateVariations([FromBody] GenerateVariationsRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(request.TemplateBuilderId);
        if (tb == null || tb.OrganizationId != user.OrganizationId) return NotFound();

        try
        {
            var selectedOptions = new OptionSelection();
            foreach (var kvp in request.SelectedOptions)
            {
                selectedOptions[kvp.Key] = kvp.Value;
            }

            var result = await _generatorService.GenerateVariationsAsync(
                request.TemplateBuilderId,
                selectedOptions,
                request.Cost,
                request.Price,
                request.SyncCategoriesToExisting,
                request.SyncPricingToExisting,
                request.RestoreDeactivated);

            // Only non-zero counts are mentioned. Example: 3 created, 1 restored and 2 skipped
            // give "Created 3 item(s), restored 1 deactivated item(s), skipped 2 existing."; all
            // zeros give "No changes made."; a failed run joins its errors with "; ".
            var parts = new List<string>();
            if (result.CreatedCount > 0) parts.Add($"Created {result.CreatedCount} item(s)");
            if (result.RestoredCount > 0) parts.Add($"restored {result.RestoredCount} deactivated item(s)");
            if (result.SkippedCount > 0) parts.Add($"skipped {result.SkippedCount} existing");

            var message = result.Success
                ? (parts.Count > 0 ? string.Join(", ", parts) + "." : "No changes made.")
                : string.Join("; ", result.Errors);

            // When existing items were skipped and a sync flag was set, the message is replaced.
            // Example: 3 created, 2 skipped and both flags set give "Created 3 items, synced
            // categories and pricing on 2 existing items.", and the restored count no longer
            // appears.
            if (result.Success && result.SkippedCount > 0)
            {
                var syncParts = new List<string>();
                if (request.SyncCategoriesToExisting) syncParts.Add("categories");
                if (request.SyncPricingToExisting) syncParts.Add("pricing");
                if (syncParts.Count > 0)
                {
                    message = $"Created {result.CreatedCount} items, synced {string.Join(" and ", syncParts)} on {result.SkippedCount} existing items.";
                }
            }

            return Ok(new GenerationResultViewModel
            {
                Success = result.Success,
                CreatedCount = result.CreatedCount,
                SkippedCount = result.SkippedCount,
                Errors = result.Errors,
                Message = message
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating variations");
            // An exception still yields a GenerationResultViewModel with Success false and the
            // exception text as its only error, so both outcomes share one response shape.
            return BadRequest(new GenerationResultViewModel
            {
                Success = false,
                Errors = new List<string> { ex.Message }
            });
        }
    }

    /// <summary>
    /// Lists the organization's unassigned items along with the organization's builders as
    /// assignment targets, each carrying only id and name.
    /// </summary>
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> UnassignedItems()
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var items = await _unassignedItemService.GetUnassignedItemsAsync(user.OrganizationId);
        var templateBuilders = await _templateBuilderService.GetTemplateBuildersByOrganizationAsync(user.OrganizationId);

        var viewModel = new UnassignedItemsViewModel
        {
            AvailableTemplateBuilders = templateBuilders.Select(tb => new TemplateBuilderListItem
            {
                Id = tb.Id,
                Name = tb.Name
            }).ToList()
        };

        foreach (var item in items)
        {
            // PropertyCount falls back to 0 when an item's Properties collection is null.
            viewModel.Items.Add(new UnassignedItemViewModel
            {
                Id = item.Id,
                Name = item.Name,
                CategoryName = item.Category?.Name,
                PropertyCount = item.Properties?.Count ?? 0,
                CreatedAt = item.CreatedAt
            });
        }

        return View(viewModel);
    }

    /// <summary>
    /// Assigns the chosen items to a builder owned by the caller. The reply passes on the service's
    /// assigned and skipped counts, new options added, warnings and errors, and an exception
    /// becomes a 400 with its text.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> AssignItems([FromBody] AssignItemsRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        var tb = await _templateBuilderService.GetTemplateBuilderAsync(request.TemplateBuilderId);
        if (tb == null || tb.OrganizationId != user.OrganizationId) return NotFound();

        try
        {
            var result = await _unassignedItemService.AssignToTemplateBuilderAsync(
                request.ItemTemplateIds,
                request.TemplateBuilderId);

            return Ok(new
            {
                success = result.Success,
                assignedCount = result.AssignedCount,
                skippedCount = result.SkippedCount,
                newOptionsAdded = result.NewOptionsAdded,
                warnings = result.Warnings,
                errors = result.Errors
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error assigning items");
            return BadRequest(new { success = false, message = ex.Message });
        }
    }

    /// <summary>
    /// Creates a builder from selected items in the caller's organization. A blank name is rejected
    /// with 400 before the service runs, and the reply reports the property count of the created
    /// builder.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> CreateFromItems([FromBody] CreateFromItemsRequest request)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return Unauthorized();

        if (string.IsNullOrWhiteSpace(request.Name))
            return BadRequest(new { success = false, message = "Name is required" });

        try
        {
            var tb = await _unassignedItemService.CreateTemplateBuilderFromItemsAsync(
                request.ItemTemplateIds,
                request.Name,
                request.Description,
                user.OrganizationId);

            return Ok(new
            {
                success = true,
                templateBuilderId = tb.Id,
                message = $"Created Template Builder '{tb.Name}' with {tb.Properties.Count} properties."
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating Template Builder from items");
            return BadRequest(new { success = false, message = ex.Message });
        }
    }
}
