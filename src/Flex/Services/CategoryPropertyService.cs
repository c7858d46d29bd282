/*
 * Handles the reading, adding, updating and deleting of the properties on an item category, with
 * every query limited to the caller's organization. The write methods take a strict or a
 * permissive path, chosen by the input's Strict flag or, for delete, the strict argument. The
 * strict path trims and validates the name, the options and the default through the private Strict
 * helpers and TemplatePropertyRules. The permissive path stores the input mostly as given. Both
 * paths set the override flag through ParentHasAsync, which reads the parent's effective
 * properties from ICategoryService, and then persist through the shared DbContext.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// Property authoring for item categories. A strict caller can only touch a category in the caller's own
/// organization that isn't a system one, and reads/writes the strict name + vocabulary + default contract.
/// A permissive caller keeps the admin rules: organization-scoped rows, no system-category guard, bare names.
/// </summary>
public sealed class CategoryPropertyService : ICategoryPropertyService
{
    /// <summary>
    /// Both paths return this message for a blank name, so callers see the same wording whether the
    /// request was strict or not.
    /// </summary>
    public const string NameRequiredMessage = "Property name is required.";

    private readonly ApplicationDbContext _context;

    private readonly ICategoryService _categoryService;

    public CategoryPropertyService(ApplicationDbContext context, ICategoryService categoryService)
    {
        _context = context;
        _categoryService = categoryService;
    }

    /// <summary>
    /// Returns null when the category is missing, belongs to another organization or is a system
    /// category. The read path always hides system categories, whichever path the writes take.
    /// </summary>
    public async Task<IReadOnlyList<EffectiveCategoryProperty>?> GetPropertiesAsync(
        int categoryId,
        int organizationId,
        CancellationToken ct = default)
    {
        var exists = await _context.ItemCategories
            .AsNoTracking()
            .AnyAsync(c => c.Id == categoryId && c.OrganizationId == organizationId && !c.IsSystemCategory, ct);
        if (!exists)
        {
            return null;
        }

        // A row counts as inherited when its CategoryId points at some other category, which must
        // be an ancestor in the effective list.
        var effective = await _categoryService.GetEffectivePropertiesAsync(categoryId);
        return effective
            .Select(p => new EffectiveCategoryProperty { Property = p, IsInherited = p.CategoryId != categoryId })
            .ToList();
    }

    public async Task<CategoryPropertyWriteResult> AddAsync(
        int categoryId,
        CategoryPropertyInput input,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Loading Properties lets the duplicate check and the next DisplayOrder work on the
        // in-memory collection without another query.
        var category = await _context.ItemCategories
            .Include(c => c.Properties)
            .FirstOrDefaultAsync(c => c.Id == categoryId && c.OrganizationId == actor.OrganizationId, ct);
        // To a strict caller a system category looks the same as a missing one, so both get the
        // same NotFound.
        if (category is null || (input.Strict && category.IsSystemCategory))
        {
            return CategoryPropertyWriteResult.NotFound("Category not found");
        }

        CategoryProperty property;
        if (input.Strict)
        {
            var (name, nameError) = StrictName(input.PropertyName);
            if (nameError is not null)
            {
                return nameError;
            }
            // SameName trims and ignores case, so adding "color " next to an existing "Color" is a
            // duplicate.
            if (category.Properties.Any(p => SameName(p.PropertyName, name)))
            {
                return CategoryPropertyWriteResult.Duplicate();
            }

            // An omitted DataType falls back to the enum's default value.
            var dataType = input.DataType.GetValueOrDefault();
            // Passing null as the current vocabulary means an omitted option list leaves a new
            // property with no options.
            var (options, optionsError) = StrictOptions(input.OptionList, dataType, null);
            if (optionsError is not null)
            {
                return optionsError;
            }

            var isRequired = input.IsRequired == true;
            var (strictDefault, valueError) = StrictDefault(name, dataType, options, isRequired, input.DefaultValue);
            if (valueError is not null)
            {
                return valueError;
            }
            // A null DisplayOrder passes here because a lifted comparison with null is false, and
            // the append rule below then applies.
            if (input.DisplayOrder < 0)
            {
                return CategoryPropertyWriteResult.Invalid("displayOrder must be 0 or more.", "displayOrder");
            }

            property = new CategoryProperty
            {
                CategoryId = categoryId,
                PropertyName = name,
                DefaultValue = strictDefault,
                DataType = dataType,
                IsRequired = isRequired,
                Options = options,
                // Omitted = append at the end, so repeated adds don't all land on 0 and scramble the order the UI shows.
                DisplayOrder = input.DisplayOrder ?? (category.Properties.Count == 0 ? 0 : category.Properties.Max(p => p.DisplayOrder) + 1),
                OverridesParentProperty = await ParentHasAsync(category, name, ignoreCase: true),
            };
        }
        else
        {
            // In the permissive path the exact ordinal duplicate check runs before the blank-name
            // check. A blank name that already exists is therefore reported as a duplicate.
            if (category.Properties.Any(p => p.PropertyName == input.PropertyName))
            {
                return CategoryPropertyWriteResult.Duplicate();
            }
            if (string.IsNullOrWhiteSpace(input.PropertyName))
            {
                return CategoryPropertyWriteResult.Invalid(NameRequiredMessage, "name");
            }

            var dataType = input.DataType.GetValueOrDefault();
            var isRequired = input.IsRequired == true;
            property = new CategoryProperty
            {
                CategoryId = categoryId,
                PropertyName = input.PropertyName,
                DefaultValue = NormalizeDefault(isRequired, dataType, input.DefaultValue),
                DataType = dataType,
                IsRequired = isRequired,
                DisplayOrder = input.DisplayOrder ?? 0,
                Options = input.Options,
                ValidationPattern = input.ValidationPattern,
                OverridesParentProperty = input.OverridesParentProperty,
            };
            // The parent check can only turn the override flag on. A caller-supplied true stays
            // true even when no parent has the name.
            if (await ParentHasAsync(category, property.PropertyName, ignoreCase: false))
            {
                property.OverridesParentProperty = true;
            }
        }

        // Server-derived: copied from the category on add.
        property.CategorySyncId = category.SyncId;

        _context.CategoryProperties.Add(property);
        await _context.SaveChangesAsync(ct);
        return CategoryPropertyWriteResult.Ok(property);
    }

    public async Task<CategoryPropertyWriteResult> UpdateAsync(
        int categoryId,
        int propertyId,
        CategoryPropertyInput input,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Properties are not included here, so the strict duplicate check below queries the
        // database instead.
        var category = await _context.ItemCategories
            .FirstOrDefaultAsync(c => c.Id == categoryId && c.OrganizationId == actor.OrganizationId, ct);
        if (category is null || (input.Strict && category.IsSystemCategory))
        {
            return CategoryPropertyWriteResult.NotFound("Category not found");
        }
        // Matching on categoryId as well stops a property id from another category being edited
        // through this one.
        var existing = await _context.CategoryProperties
            .FirstOrDefaultAsync(p => p.Id == propertyId && p.CategoryId == categoryId, ct);
        if (existing is null)
        {
            return CategoryPropertyWriteResult.NotFound("Property not found");
        }

        if (input.Strict)
        {
            // This is a partial update: an omitted name keeps the stored one, and only a supplied
            // name is validated and checked for clashes.
            var name = existing.PropertyName;
            if (input.PropertyName is not null)
            {
                var (newName, nameError) = StrictName(input.PropertyName);
                if (nameError is not null)
                {
                    return nameError;
                }
                // The property being edited is left out, so renaming "Color" to "color" on the
                // same row is not a duplicate.
                var otherNames = await _context.CategoryProperties
                    .AsNoTracking()
                    .Where(p => p.CategoryId == categoryId && p.Id != propertyId)
                    .Select(p => p.PropertyName)
                    .ToListAsync(ct);
                if (otherNames.Any(n => SameName(n, newName)))
                {
                    return CategoryPropertyWriteResult.Duplicate();
                }

                name = newName;
            }

            var dataType = input.DataType ?? existing.DataType;
            // The type change: options only travel with an option type; keeping them on a type swap would reject a Text property that used to be a Dropdown.
            var (options, optionsError) = StrictOptions(
                input.OptionList,
                dataType,
                TemplatePropertyRules.HasOptions(dataType) ? existing.Options : null);
            if (optionsError is not null)
            {
                return optionsError;
            }

            var isRequired = input.IsRequired ?? existing.IsRequired;
            // An omitted default falls back to the stored one, which is then checked again against
            // the new type and options. For example, changing a Text property whose default is
            // "abc" to a Number type is judged on "abc".
            var (strictDefault, valueError) = StrictDefault(name, dataType, options, isRequired, input.DefaultValue ?? existing.DefaultValue);
            if (valueError is not null)
            {
                return valueError;
            }
            // As in AddAsync, a null DisplayOrder skips this check and keeps the stored order.
            if (input.DisplayOrder < 0)
            {
                return CategoryPropertyWriteResult.Invalid("displayOrder must be 0 or more.", "displayOrder");
            }

            existing.PropertyName = name;
            existing.DataType = dataType;
            existing.Options = options;
            existing.IsRequired = isRequired;
            existing.DefaultValue = strictDefault;
            existing.DisplayOrder = input.DisplayOrder ?? existing.DisplayOrder;
            // The parent's effective list can change under an override (a rename, a delete, admin editing the parent
            // template), so the flag is re-derived on every save.
            existing.OverridesParentProperty = await ParentHasAsync(category, name, ignoreCase: true);
        }
        else
        {
            // The permissive path replaces the whole row. Omitted fields reset: DataType to its
            // default, IsRequired to false, DisplayOrder to 0 and Options to null.
            if (existing.PropertyName != input.PropertyName
                && await _context.CategoryProperties.AnyAsync(p => p.CategoryId == categoryId && p.PropertyName == input.PropertyName && p.Id != propertyId, ct))
            {
                return CategoryPropertyWriteResult.Duplicate();
            }
            if (string.IsNullOrWhiteSpace(input.PropertyName))
            {
                return CategoryPropertyWriteResult.Invalid(NameRequiredMessage, "name");
            }

            var dataType = input.DataType.GetValueOrDefault();
            var isRequired = input.IsRequired == true;
            existing.PropertyName = input.PropertyName;
            existing.DefaultValue = NormalizeDefault(isRequired, dataType, input.DefaultValue);
            existing.DataType = dataType;
            existing.IsRequired = isRequired;
            existing.DisplayOrder = input.DisplayOrder ?? 0;
            existing.Options = input.Options;
            existing.OverridesParentProperty = input.OverridesParentProperty;
            // The parent is only asked when the input leaves the flag false. This promotes the
            // flag to true and never clears it.
            if (!existing.OverridesParentProperty && await ParentHasAsync(category, input.PropertyName, ignoreCase: false))
            {
                existing.OverridesParentProperty = true;
            }
        }

        await _context.SaveChangesAsync(ct);
        return CategoryPropertyWriteResult.Ok(existing);
    }

    public async Task<CategoryPropertyWriteResult> DeleteAsync(
        int categoryId,
        int propertyId,
        ApplicationUser actor,
        bool strict = false,
        CancellationToken ct = default)
    {
        // The organization check goes through the Category navigation, which is loaded so the
        // system-category guard can read it.
        var property = await _context.CategoryProperties
            .Include(p => p.Category)
            .FirstOrDefaultAsync(
                p => p.Id == propertyId && p.CategoryId == categoryId && p.Category.OrganizationId == actor.OrganizationId,
                ct);
        // A system category's property is hidden only when strict is set. Permissive deletes may
        // remove it.
        if (property is null || (strict && property.Category.IsSystemCategory))
        {
            return CategoryPropertyWriteResult.NotFound("Property not found");
        }

        _context.CategoryProperties.Remove(property);
        await _context.SaveChangesAsync(ct);
        return CategoryPropertyWriteResult.Ok(property);
    }

    /// <summary>
    /// An optional property stores an empty string for a blank value. Other required types keep the
    /// value unchanged unless they are option types with a blank value.
    /// </summary>
    internal static string? NormalizeDefault(bool isRequired, PropertyDataType type, string? value)
    {
        if (!isRequired)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value;
        }

        // A required Boolean always has a concrete value, default to false.
        if (type == PropertyDataType.Boolean)
        {
            // Any value other than "true", in any casing, becomes "false". For example, "TRUE"
            // gives "true", while "yes" or "1" gives "false".
            return string.IsNullOrWhiteSpace(value) ? "false" : (value.ToLower() == "true" ? "true" : "false");
        }

        // A required option (dropdown/multiselect) property with no options has no value to
        // pre-fill, so its default is empty rather than something unusable.
        return TemplatePropertyRules.HasOptions(type) && string.IsNullOrWhiteSpace(value) ? string.Empty : value;
    }

    /// <summary>
    /// Both values are trimmed and compared ordinally ignoring case. Two nulls compare equal, and a
    /// null never equals a non-null value.
    /// </summary>
    private static bool SameName(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the category's parent chain already exposes <paramref name="name"/>, so the caller stamps
    /// <see cref="CategoryProperty.OverridesParentProperty"/>. Permissive callers pass <c>ignoreCase: false</c>, so adding
    /// "role" beside a parent's "Role" stays a plain bare property.
    /// </summary>
    private async Task<bool> ParentHasAsync(ItemCategory category, string name, bool ignoreCase)
    {
        // A category without a parent can never override anything, so the flag ends up false on
        // strict saves.
        if (category.ParentCategoryId is not { } parentId)
        {
            return false;
        }
        // The lookup uses the parent's effective list rather than only its own rows, so a name
        // defined higher up the chain also counts.
        var effective = await _categoryService.GetEffectivePropertiesAsync(parentId);
        return ignoreCase
            ? effective.Any(p => SameName(p.PropertyName, name))
            : effective.Any(p => p.PropertyName == name);
    }

    private static (string? Name, CategoryPropertyWriteResult? Error) StrictName(string? raw)
    {
        // The length limit applies after trimming, so "  Size  " is stored as "Size" and its
        // padding doesn't count toward the 100.
        var name = raw?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return (null, CategoryPropertyWriteResult.Invalid(NameRequiredMessage, "name"));
        }
        if (name.Length > 100)
        {
            return (null, CategoryPropertyWriteResult.Invalid("Property name is at most 100 characters.", "name"));
        }
        // TemplatePropertyRules decides which names count as pricing. Such names are refused here
        // before any duplicate check runs.
        if (TemplatePropertyRules.IsPricing(name))
        {
            return (null, CategoryPropertyWriteResult.Invalid("Cost and Unit Price are reserved: every item already has them.", "name"));
        }

        return (name, null);
    }

    /// <summary>
    /// The option vocabulary is an option-type concern, so a strict write either validates it (option types) or
    /// rejects the list rather than silently dropping it: submitting options for a Text property is a caller bug the
    /// UI should hear about. An omitted list keeps the property's current vocabulary on update.
    /// </summary>
    private static (string? Options, CategoryPropertyWriteResult? Error) StrictOptions(IReadOnlyList<string>? list, PropertyDataType type, string? current)
    {
        if (list is null)
        {
            return (current, null);
        }
        // The type check applies only to a non-empty list. An empty list on a Text property passes
        // on to OptionsError instead of failing here.
        if (list.Count > 0 && !TemplatePropertyRules.HasOptions(type))
        {
            return (null, CategoryPropertyWriteResult.Invalid("Options are only for Dropdown and MultiSelect properties.", "options"));
        }
        // The count cap comes before OptionsError, so an oversized list is refused without
        // examining its entries.
        if (list.Count > 200)
        {
            return (null, CategoryPropertyWriteResult.Invalid("At most 200 options.", "options"));
        }
        // The stored value is what OptionsError produces in its out parameter, not the raw list.
        var error = TemplatePropertyRules.OptionsError(list, out var options);
        return error is null ? (options, null) : (null, CategoryPropertyWriteResult.Invalid(error, "options"));
    }

    /// <summary>
    /// Validates the default against the property's type and options, then normalizes it for the required flag.
    /// </summary>
    private static (string? DefaultValue, CategoryPropertyWriteResult? Error) StrictDefault(string name, PropertyDataType type, string? options, bool isRequired, string? value)
    {
        // The length check runs before the type check, and a null value passes it.
        if (value is { Length: > 4000 })
        {
            return (null, CategoryPropertyWriteResult.Invalid("defaultValue is at most 4000 characters.", "defaultValue"));
        }

        // The reduced value from StrictValueError, not the raw input, is what NormalizeDefault
        // sees and what gets stored.
        var error = TemplatePropertyRules.StrictValueError(name, type, options, value, out var reduced);
        return error is null ? (NormalizeDefault(isRequired, type, reduced), null) : (null, CategoryPropertyWriteResult.Invalid(error, "defaultValue"));
    }
}
