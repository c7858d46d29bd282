/*
 * Serves one company's item templates through an MVC controller: the edit form, a delete
 * confirmation page and the delete post. Each lookup filters on the signed-in user's CompanyId,
 * and each action runs ItemTemplateValidator before doing anything, returning 403 with the errors
 * joined by newlines when it reports any. Edit collects the company's categories and properties
 * into view-bag data, which holds per-property view models, a JSON map of category ids to property
 * ids, properties of array categories and calculation references, plus a suggested next code from
 * GetNextItemTemplateCodeAsync. Deleting is refused while any item still uses the template, and it
 * removes the template's definition along with it.
 */
using Flex.Helpers;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

/// <summary>
/// The ViewTemplates policy covers every action here, so the Delete actions need both it and
/// DeleteTemplates.
/// </summary>
[Authorize(Policy = "ViewTemplates")]
public class ItemTemplatesController(ApplicationDbContext context, UserManager<ApplicationUser> userManager, IConsentCategoryService consentCategoryService) : Controller
{
    /// <summary>
    /// Either id loads an existing template or, when it is null, a new one is started; categoryId
    /// only takes effect for new templates, because an existing template's stored category replaces
    /// it.
    /// </summary>
    public async Task<IActionResult> Edit(int? id, int? categoryId)
    {
        var user = await userManager.GetUserAsync(User);
        ItemTemplate? entity;
        if (id != null)
        {
            // Because the filter includes CompanyId, an id that belongs to another company throws
            // the same not-found exception as an id that does not exist.
            entity = await context.ItemTemplates
                .Include(e => e.ItemProperties)
                .Include(e => e.ItemCategory).ThenInclude(e => e!.ItemProperties)
                .FirstOrDefaultAsync(e => e.Id == id && e.CompanyId == user!.CompanyId) ?? throw new Exception($"Nema šablona s id-em: {id} u Vašoj firmi.");
            categoryId = entity.ItemCategoryId;
        }
        else
        {
            entity = new();
        }

        if (categoryId != null)
        {
            entity.ItemCategoryId = (int)categoryId;
        }

        // Validation runs after the category is set, so a new template is checked against the
        // category requested in the query.
        var validationErrors = ItemTemplateValidator.Validate(User, entity, user!.Id, context);
        if (validationErrors.Count > 0)
        {
            return StatusCode(403, string.Join(Environment.NewLine, validationErrors));
        }

        ViewBag.ItemCategories = consentCategoryService.GetConsentCategories(context.ItemCategories, user!, CaslPermissions.ViewTemplates, CaslPermissions.EditTemplates);

        // Load categories with their properties
        var categories = await context.ItemCategories
            .Where(c => c.CompanyId == user!.CompanyId)
            .Include(c => c.ItemProperties)
            .OrderBy(c => c.Name)
            .ToListAsync();

        var categoryPropertiesDict = new Dictionary<string, List<string>>();
        var partnerProperties = new Dictionary<string, CategoryProperty>();
        var propertyViewModels = new List<ItemPropertyViewModel>();

        List<CalculationPropertyReference> calcRefs = [];

        // In edit mode every company category contributes view models, not only the template's own
        // category. For example, if the template saved property 7 of category 3, the view model
        // for 7 gets IsChecked true and all other properties get false.
        if (id != null)
        {
            // Edit mode: always load ALL categories + all saved property values
            var allCategories = categories;
            var savedProperties = entity.ItemProperties;

            foreach (var cat in allCategories)
            {
                var catProps = cat.ItemProperties.OrderBy(p => p.Name);
                var key = cat.Id.ToString();
                categoryPropertiesDict[key] = cat.ItemProperties.Select(p => p.Id.ToString()).ToList();

                foreach (var prop in catProps)
                {
                    // This scans the saved properties once for each category property.
                    var isChecked = savedProperties.Any(ip => ip.CategoryPropertyId == prop.Id);
                    propertyViewModels.Add(new()
                    {
                        PropertyId = prop.Id,
                        PropertyName = prop.Name,
                        CategoryId = cat.Id,
                        CategoryName = cat.Name,
                        Definition = prop.Definition,
                        PropertyType = prop.PropertyType,
                        Options = prop.Options,
                        DecimalPlaces = prop.DecimalPlaces,
                        Section = prop.Section,
                        IsChecked = isChecked,
                        RequiredForApts = prop.RequiredForApts,
                        RequiredForJwm = prop.RequiredForJwm
                    });
                }
            }

            // Load partner properties (IsArray categories)
            foreach (var cat in allCategories.Where(c => c.IsArray))
            {
                // Only categories flagged IsArray contribute here; the entries are keyed by
                // property id as a string, so the view can look them up by the same keys used in
                // the JSON map.
                foreach (var prop in cat.ItemProperties.OrderBy(p => p.Name))
                {
                    partnerProperties[prop.Id.ToString()] = prop;
                }
            }

            // Load calculation property references
            calcRefs = await context.CalculationPropertyReferences
                .Where(r => r.ItemTemplateId == entity.Id)
                .ToListAsync();
        }
        else
        {
            // Create mode: load only base template category (always active)
            var baseCategory = categories.FirstOrDefault(c => c.Id == entity.ItemCategoryId);
            // If the requested category is not one of the company's categories, no property view
            // models are built and the form opens with no properties.
            if (baseCategory != null)
            {
                var catProps = baseCategory.ItemProperties.OrderBy(p => p.Name);
                var key = baseCategory.Id.ToString();
                categoryPropertiesDict[key] = baseCategory.ItemProperties.Select(p => p.Id.ToString()).ToList();

                foreach (var prop in catProps)
                {
                    // A new template starts with none of its base category's properties selected.
                    propertyViewModels.Add(new()
                    {
                        PropertyId = prop.Id,
                        PropertyName = prop.Name,
                        CategoryId = baseCategory.Id,
                        CategoryName = baseCategory.Name,
                        Definition = prop.Definition,
                        PropertyType = prop.PropertyType,
                        Options = prop.Options,
                        DecimalPlaces = prop.DecimalPlaces,
                        Section = prop.Section,
                        IsChecked = false,
                        RequiredForApts = prop.RequiredForApts,
                        RequiredForJwm = prop.RequiredForJwm
                    });
                }
            }
        }

        // Always load ALL categories for JS (needed for picker to activate other categories)
        var allCatsForJs = categories;

        // Clear and rebuild JS dict with ALL categories
        categoryPropertiesDict.Clear();
        // The map is rebuilt from every company category in both modes, so entries added in the
        // branches above are replaced. For example, category 3 with properties 7 and 9 gives the
        // entry "3": ["7", "9"].
        foreach (var cat in allCatsForJs)
        {
            var key = cat.Id.ToString();
            categoryPropertiesDict[key] = cat.ItemProperties.Select(p => p.Id.ToString()).ToList();
        }

        // The map is serialized to a JSON string so the view can embed it in script as it is.
        ViewBag.CategoryProperties = System.Text.Json.JsonSerializer.Serialize(categoryPropertiesDict);
        ViewBag.PartnerProperties = partnerProperties;
        ViewBag.PropertyViewModels = propertyViewModels;
        ViewBag.AllCategories = allCatsForJs;
        // A suggested code is computed in both modes, including when an existing template is being
        // edited.
        ViewBag.NextItemTemplateCode = await GetNextItemTemplateCodeAsync(user.CompanyId);
        ViewBag.CalculationProperties = calcRefs;

        return View(entity);
    }

    /// <summary>
    /// The GET Delete repeats Edit's lookup and validation without loading properties and then
    /// shows the confirmation view.
    /// </summary>
    [Authorize(Policy = CaslPermissions.DeleteTemplates)]
    public async Task<IActionResult> Delete(int? id, int? categoryId)
    {
        var user = await userManager.GetUserAsync(User);
        ItemTemplate? entity;
        if (id != null)
        {
            entity = await context.ItemTemplates
                .Include(e => e.ItemTemplateDefinition)
                .FirstOrDefaultAsync(e => e.Id == id && e.CompanyId == user!.CompanyId) ?? throw new Exception($"Nema šablona s id-em: {id} u Vašoj firmi.");
            categoryId = entity.ItemCategoryId;
        }
        else
        {
            entity = new();
        }

        if (categoryId != null)
        {
            entity.ItemCategoryId = (int)categoryId;
        }

        var validationErrors = ItemTemplateValidator.Validate(User, entity, user!.Id, context);
        if (validationErrors.Count > 0)
        {
            return StatusCode(403, string.Join(Environment.NewLine, validationErrors));
        }
        return View(entity);
    }

    [Authorize(Policy = CaslPermissions.DeleteTemplates)]
    [HttpPost]
    public async Task<IActionResult> Delete(int id, [ModelBinder(typeof(TrimModelBinder))] ItemTemplate entity)
    {
        if (!ModelState.IsValid)
        {
            return View(entity);
        }

        var user = await userManager.GetUserAsync(User);
        // The template is reloaded from the database with the company filter, so the delete acts
        // on the stored row and not on the posted values.
        var template = await context.ItemTemplates
            .Include(e => e.ItemTemplateDefinition)
            .FirstOrDefaultAsync(e => e.Id == id && e.CompanyId == user!.CompanyId) ?? throw new Exception($"Nema šablona s id-em: {id} u Vašoj firmi.");

        var validationErrors = ItemTemplateValidator.Validate(User, template, user!.Id, context);
        if (validationErrors.Count > 0)
        {
            return StatusCode(403, string.Join(Environment.NewLine, validationErrors));
        }

        // Check for dependent items
        var relatedItemsCount = await context.Items.CountAsync(e => e.ItemTemplateId == id);

        // Any item that references the template blocks the delete, and the error page shows how
        // many items do so.
        if (relatedItemsCount > 0)
        {
            return View("Error", new ErrorViewModel { Message = $"Šablon '{template.Name}' ne može biti obrisan jer se koristi ({relatedItemsCount}) na proizvodima. Šabloni koji se koriste ne mogu biti obrisani. Da bi se taj šablon mogao obrisati, prvo je potrebno upodobiti stavke koje koriste ovaj šablon." });
        }

        // The definition is removed explicitly, so it is deleted in the same SaveChangesAsync call
        // as the template.
        if (template.ItemTemplateDefinition != null)
        {
            context.ItemTemplateDefinitions.Remove(template.ItemTemplateDefinition);
        }

        context.ItemTemplates.Remove(template);
        await context.SaveChangesAsync();

        // The redirect target comes from the posted entity's ItemCategoryId, not from the reloaded
        // template.
        return RedirectToAction("Index", "ItemCategories", new { id = entity.ItemCategoryId });
    }

    /// <summary>
    /// Builds the next code from the prefix plus one more than the largest numeric suffix among
    /// this company's codes that carry the prefix. For example, suffixes "3", "12" and "x" give 12,
    /// because "x" fails to parse, so the result is the prefix followed by 13; with no matching
    /// codes the result ends in 1.
    /// </summary>
    private async Task<string> GetNextItemTemplateCodeAsync(int companyId)
    {
        var templates = await context.ItemTemplates
            .Where(t => t.CompanyId == companyId && t.Code != null && t.Code.StartsWith("Šab-"))
            .Select(t => t.Code!)
            .ToListAsync();
        int max = 0;
        foreach (var code in templates)
        {
            var n = code["Šab-".Length..];
            if (int.TryParse(n, out int parsed))
                max = Math.Max(max, parsed);
        }
        return $"Šab-{max + 1}";
    }
}
