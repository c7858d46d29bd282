using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Hubs;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Flex.ViewModels.Items;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Flex.Controllers
{
    [Authorize]
    public partial class ItemsController : Controller
    {
        [HttpGet]
        public async Task<IActionResult> GetRelatedTemplates(int parentId)
        {
            // The app's own user record is needed for OrganizationId, and every query below is
            // scoped to it.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Unauthorized();
            
            // The parent must belong to the caller's organization and be marked as a parent. Any
            // other id gets the same "not found" reply, so ids from other organizations are not
            // revealed.
            var parent = await _context.ItemTemplates
                .FirstOrDefaultAsync(t => t.Id == parentId && t.OrganizationId == user.OrganizationId && t.IsParentTemplate);
            
            if (parent == null)
                return Json(new { success = false, message = "Parent item not found" });
            
            // Extract search terms from parent name
            var stopWords = new HashSet<string> { "the", "and", "with", "for", "pair", "single", "per", "piece", "misc" };
            // The name is lowercased and split on any run of characters outside a-z, 0-9, '#',
            // '/', apostrophe and '.', so sizes such as "1/2" or "12oz." survive as single tokens.
            // Empty pieces, tokens under three characters and stop words are then dropped.
            var tokens = Regex.Split(parent.Name.ToLower(), @"[^a-z0-9#/'\.]+")
                .Where(t => !string.IsNullOrWhiteSpace(t) && t.Length >= 3 && !stopWords.Contains(t))
                .Distinct()
                .ToList();
            
            // Without tokens nothing could score above zero, so an empty success response is
            // returned without querying the candidates.
            if (!tokens.Any())
                return Json(new { success = true, templates = Array.Empty<object>() });
            
            // Get candidate templates (same organization, not draft, not misc, not a parent itself)
            var candidates = await _context.ItemTemplates
                .Where(t => t.OrganizationId == user.OrganizationId 
                    && !t.IsDraft 
                    && !t.IsMiscItem 
                    && !t.IsParentTemplate
                    && t.ParentTemplateId == null
                    && t.SubUnitParentTemplateSyncId == null
                    && t.Id != parentId) // Exclude the parent itself
                .Select(t => new { t.Id, t.Name })
                .ToListAsync();
            
            // Score templates based on keyword overlap
            var related = candidates
                .Select(t =>
                {
                    var candidateNameLower = t.Name.ToLower();
                    // The score is the number of distinct parent tokens found as substrings of the
                    // candidate name, so a token can match inside a longer word. Tokens were
                    // deduplicated, which means a repeated word in the parent name does not count
                    // twice.
                    var score = tokens.Count(token => candidateNameLower.Contains(token));
                    return new { t.Id, t.Name, Score = score };
                })
                .Where(x => x.Score > 0) // Only include templates with at least one keyword match
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Name)
                .Take(25) // Limit to top 25 matches
                .Select(x => new
                {
                    id = x.Id,
                    name = x.Name
                })
                .ToList();
            
            return Json(new { success = true, templates = related });
        }

        /// <summary>
        /// Only active vendors with at least one non-draft template from one of their import jobs
        /// are listed. This matches the vendor filter in Index, which filters by ImportJob.VendorId
        /// and not by the template's Vendor.
        /// </summary>
        private async Task<List<VendorFilterItem>> GetVendorsForSidebarAsync(int organizationId)
        {
            return await _context.Vendors
                .Where(v => v.OrganizationId == organizationId && v.IsActive &&
                    _context.ItemTemplates.Any(it =>
                        it.OrganizationId == organizationId &&
                        !it.IsDraft &&
                        it.ImportJob != null &&
                        it.ImportJob.VendorId == v.Id))
                .OrderBy(v => v.Name)
                .Select(v => new VendorFilterItem { Id = v.Id, Name = v.Name })
                .ToListAsync();
        }
        [HttpGet]
        public async Task<IActionResult> Index(bool showUnassigned = false, string? search = null, int page = 1, int pageSize = 20, int? templateBuilderId = null)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Unauthorized();

            var viewModel = new ItemsIndexViewModel
            {
                ShowUnassigned = showUnassigned,
                SearchQuery = search,
                PageSize = pageSize,
                CurrentPage = page
            };

            var query = _context.ItemTemplates
                .Where(t => t.OrganizationId == user.OrganizationId && !t.IsDraft)
                .Include(t => t.Household)
                .Include(t => t.Pantry)
                .Include(t => t.Vendor)
                .Include(t => t.Subcategory)
                    .ThenInclude(s => s.Category)
                .Include(t => t.EnteredByUser)
                .Include(t => t.History)
                    .ThenInclude(h => h.ChangedByUser)
                .Include(t => t.LoadList)
                .Include(t => t.ImportJob)
                .AsQueryable();

            // Apply filters
            if (showUnassigned)
            {
                // Exclude items from import jobs
                // These items will only be accessible via the import job detail page
                query = query.Where(t => t.Subcategory == null && t.ImportJob == null);
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                search = search.ToLower();
                // Name, Description and UnitType are lowercased to match the lowered search text.
                // The barcodes are compared as they are, so letters in a barcode must match the
                // search after it has been lowercased.
                query = query.Where(t => 
                    t.Name.ToLower().Contains(search) || 
                    (t.Description != null && t.Description.ToLower().Contains(search)) ||
                    (t.UnitType != null && t.UnitType.ToLower().Contains(search)) ||
                    (t.Barcode != null && t.Barcode.Contains(search)) ||
                    (t.PackBarcode != null && t.PackBarcode.Contains(search)));
            }

            // The total is counted after search and the unassigned filter but before the sidebar
            // filters, so it can be larger than the filtered result set.
            viewModel.TotalItems = await query.CountAsync();

            // If templateBuilderId is provided and no search query, find the template's actual position in the full query
            if (templateBuilderId.HasValue && string.IsNullOrWhiteSpace(search))
            {
                var template = await _context.ItemTemplates
                    .Where(t => t.Id == templateBuilderId.Value 
                        && t.OrganizationId == user.OrganizationId 
                        && !t.IsDraft
                        && (!showUnassigned || (t.Subcategory == null && t.ImportJob == null)))
                    .FirstOrDefaultAsync();

                if (template != null)
                {
                    // Sort by Name ascending (primary), then by UpdatedAt descending (secondary) - same as main query
                    // Count items before this template in the sorted list
                    var position = await _context.ItemTemplates
                        .Where(t => t.OrganizationId == user.OrganizationId 
                            && !t.IsDraft
                            && (!showUnassigned || (t.Subcategory == null && t.ImportJob == null)))
                        .Where(t => t.Name.CompareTo(template.Name) < 0 || 
                                   (t.Name == template.Name && t.UpdatedAt.CompareTo(template.UpdatedAt) > 0))
                        .CountAsync();
                    
                    // The position is zero-based, so adding one before dividing gives the page
                    // that holds it. With 45 earlier items and a page size of 20, (45 + 1) / 20
                    // rounds up to page 3. This runs only when there is no search, and before the
                    // sidebar filters are applied, so the page is worked out from the
                    // name-then-UpdatedAt order over the unfiltered list.
                    page = Math.Max(1, (int)Math.Ceiling((position + 1.0) / pageSize));
                }
            }

            // Apply filters from ItemFilters
            var filters = viewModel.Filters ?? new ItemFiltersViewModel();
            
            if (filters.HouseholdId.HasValue)
            {
                query = query.Where(t => t.HouseholdId == filters.HouseholdId.Value);
            }
            
            if (filters.PantryId.HasValue)
            {
                query = query.Where(t => t.PantryId == filters.PantryId.Value);
            }
            
            if (filters.VendorId.HasValue)
            {
                // Vendor filtering goes through the import job, so items with no import job never
                // match a vendor.
                query = query.Where(t => t.ImportJob != null && t.ImportJob.VendorId == filters.VendorId.Value);
            }

            if (filters.CategoryId.HasValue)
            {
                query = query.Where(t => t.Subcategory != null && t.Subcategory.CategoryId == filters.CategoryId.Value);
            }
            
            if (filters.SubcategoryId.HasValue)
            {
                query = query.Where(t => t.SubcategoryId == filters.SubcategoryId.Value);
            }

            if (filters.Servings.HasValue)
            {
                query = query.Where(t => t.Servings == filters.Servings.Value);
            }
            
            if (filters.MinPrice.HasValue)
            {
                query = query.Where(t => t.DefaultPrice >= filters.MinPrice.Value);
            }
            
            if (filters.MaxPrice.HasValue)
            {
                query = query.Where(t => t.DefaultPrice <= filters.MaxPrice.Value);
            }

            // Apply sort
            var sortedQuery = filters.SortBy switch
            {
                ItemSortOption.NameAscending => query.OrderBy(t => t.Name),
                ItemSortOption.NameDescending => query.OrderByDescending(t => t.Name),
                ItemSortOption.VendorAscending => query.OrderBy(t => t.ImportJob == null ? null : t.ImportJob.Vendor == null ? null : t.ImportJob.Vendor.Name),
                ItemSortOption.VendorDescending => query.OrderByDescending(t => t.ImportJob == null ? null : t.ImportJob.Vendor == null ? null : t.ImportJob.Vendor.Name),
                ItemSortOption.DateAddedNewest => query.OrderByDescending(t => t.CreatedAt),
                ItemSortOption.DateAddedOldest => query.OrderBy(t => t.CreatedAt),
                ItemSortOption.DateUpdatedNewest => query.OrderByDescending(t => t.UpdatedAt),
                ItemSortOption.DateUpdatedOldest => query.OrderBy(t => t.UpdatedAt),
                ItemSortOption.GroceryCategory => query.OrderBy(t => t.Subcategory == null ? null : t.Subcategory.Category == null ? null : (int?)t.Subcategory.Category.SortOrder).ThenBy(t => t.Subcategory == null ? null : (int?)t.Subcategory.SortOrder),
                ItemSortOption.PriceAscending => query.OrderBy(t => t.DefaultPrice),
                ItemSortOption.PriceDescending => query.OrderByDescending(t => t.DefaultPrice),
                ItemSortOption.PricePerServingAscending => query.OrderBy(t => t.Servings > 0 ? t.DefaultPrice / t.Servings : 0),
                ItemSortOption.PricePerServingDescending => query.OrderByDescending(t => t.Servings > 0 ? t.DefaultPrice / t.Servings : 0),
                ItemSortOption.HouseholdAscending => query.OrderBy(t => t.Household == null ? null : t.Household.Name),
                ItemSortOption.HouseholdDescending => query.OrderByDescending(t => t.Household == null ? null : t.Household.Name),
                ItemSortOption.PantryAscending => query.OrderBy(t => t.Pantry == null ? null : t.Pantry.Name),
                ItemSortOption.PantryDescending => query.OrderByDescending(t => t.Pantry == null ? null : t.Pantry.Name),
                _ => query.OrderBy(t => t.Name) // Default sort by Name ascending
            };

            // Secondary sort by UpdatedAt descending for items with same name (or as default sort)
            sortedQuery = sortedQuery.ThenByDescending(t => t.UpdatedAt);

            // A page number below 1 gives a negative Skip. Page and pageSize are used exactly as
            // received from the query string.
            viewModel.Templates = await sortedQuery
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync();

            // Load attachments for all templates on this page
            var templateIds = viewModel.Templates.Select(t => t.Id).ToList();
            // The attachments are fetched in one query for the whole page and not per template.
            // Templates with no attachments get no key in the dictionary.
            var attachments = await _context.TemplateAttachments
                .Where(a => templateIds.Contains(a.ItemTemplateId))
                .OrderBy(a => a.ItemTemplateId)
                .ThenBy(a => a.AttachmentType)
                .ToListAsync();

            viewModel.TemplateAttachments = attachments
                .GroupBy(a => a.ItemTemplateId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Load data for filters
            viewModel.Households = await _context.Households
                .Where(h => h.OrganizationId == user.OrganizationId)
                .OrderBy(h => h.Name)
                .ToListAsync();

            viewModel.Pantries = await _context.Pantries
                .Where(p => p.OrganizationId == user.OrganizationId)
                .OrderBy(p => p.Name)
                .ToListAsync();

            viewModel.Vendors = await GetVendorsForSidebarAsync(user.OrganizationId);

            viewModel.Categories = await _context.GroceryCategories
                .Where(c => c.OrganizationId == user.OrganizationId && c.IsActive)
                .OrderBy(c => c.SortOrder)
                .ToListAsync();

            // Load default location IDs for editing
            var defaultInventory = await _context.DefaultInventoryLocations
                .Where(di => di.OrganizationId == user.OrganizationId && 
                           (di.HouseholdId == null || di.EnteredByUserId == user.Id))
                .OrderByDescending(di => di.HouseholdId != null)
                .FirstOrDefaultAsync();

            if (defaultInventory != null)
            {
                viewModel.DefaultPantryId = defaultInventory.PantryId;
                viewModel.DefaultHouseholdId = defaultInventory.HouseholdId;
            }

            // This uses the same name-then-newest-update order as the main list, so the builder
            // list lines up with the paging position computed above.
            viewModel.TemplateBuilderList = await _context.ItemTemplates
                .AsNoTracking()
                .Where(t => t.OrganizationId == user.OrganizationId && !t.IsDraft)
                .OrderBy(t => t.Name)
                .ThenByDescending(t => t.UpdatedAt)
                .Select(t => new TemplateBuilderListItem { Id = t.Id, Name = t.Name })
                .ToListAsync();
            // The result is null when the organization has no sequence row, because of the cast to
            // int?.
            viewModel.TemplateBuilderNextCatalogNumber = await _context.CatalogNextNumberSequences
                .Where(c => c.OrganizationId == user.OrganizationId)
                .Select(c => (int?)c.NextNumericValue)
                .FirstOrDefaultAsync();
            // The catalog number field is shown for items with no vendor only when the
            // organization has no vendors at all.
            viewModel.TemplateBuilderShowCatalogNumberForNoVendor = !await _context.Vendors.AnyAsync(v => v.OrganizationId == user.OrganizationId);
            // This replaces the Filters read earlier with the options for the view. The filters
            // applied above were already taken from the default object.
            viewModel.Filters = await BuildItemFiltersViewModelAsync(user.OrganizationId);

            if (templateBuilderId.HasValue)
            {
                // The builder template is reloaded with the same organization and non-draft
                // checks, so an id that fails them leaves TemplateBuilderLoadFamily null.
                var templateBuilderItems = await _context.ItemTemplates
                    .Where(t => t.Id == templateBuilderId.Value && t.OrganizationId == user.OrganizationId && !t.IsDraft)
                    .Select(t => new
                    {
                        t.Id,
                        t.Name,
                        t.Description,
                        t.Size,
                        t.DefaultPrice,
                        t.Barcode,
                        t.PackBarcode,
                        t.CaseUpc,
                        t.CaseSize,
                        t.Servings,
                        t.UnitType,
                        t.IsMiscItem,
                        t.IsVariablePriceItem,
                        t.HouseholdId,
                        t.PantryId,
                        t.SubcategoryId
                    })
                    .FirstOrDefaultAsync();
                if (templateBuilderItems != null)
                {
                    viewModel.TemplateBuilderLoadFamily = new TemplateBuilderLoadFamilyViewModel
                    {
                        ItemTemplateId = templateBuilderItems.Id,
                        Name = templateBuilderItems.Name,
                        Description = templateBuilderItems.Description ?? "",
                        Size = templateBuilderItems.Size ?? "",
                        DefaultPrice = templateBuilderItems.DefaultPrice,
                        Barcode = templateBuilderItems.Barcode ?? "",
                        PackBarcode = templateBuilderItems.PackBarcode ?? "",
                        CaseUpc = templateBuilderItems.CaseUpc ?? "",
                        CaseCount = templateBuilderItems.CaseSize != null ? templateBuilderItems.CaseSize.ToString() ?? "" : "",
                        Servings = templateBuilderItems.Servings,
                        UnitType = templateBuilderItems.UnitType ?? "",
                        IsMiscItem = templateBuilderItems.IsMiscItem,
                        IsVariablePriceItem = templateBuilderItems.IsVariablePriceItem,
                        HouseholdId = templateBuilderItems.HouseholdId,
                        PantryId = templateBuilderItems.PantryId,
                        SubcategoryId = templateBuilderItems.SubcategoryId
                    };
                }

                // The URL and custom-field queries check organization ownership on their own. If
                // they return rows, an empty load model is created even when the template query
                // found nothing.
                var webUrlList = await _context.ItemTemplateWebsiteUrlLinks
                    .AsNoTracking()
                    .Where(l => l.ItemTemplateId == templateBuilderId.Value
                        && _context.ItemTemplates.Any(t => t.Id == l.ItemTemplateId && t.OrganizationId == user.OrganizationId))
                    .Select(l => l.Url)
                    .ToListAsync();
                if (webUrlList.Count > 0)
                {
                    if (viewModel.TemplateBuilderLoadFamily == null)
                        viewModel.TemplateBuilderLoadFamily = new TemplateBuilderLoadFamilyViewModel();
                    viewModel.TemplateBuilderLoadFamily.WebsiteUrls = webUrlList;
                }

                var customFields = await _context.ItemTemplateCustomFields
                    .AsNoTracking()
                    .Where(f => f.ItemTemplateId == templateBuilderId.Value
                        && _context.ItemTemplates.Any(t => t.Id == f.ItemTemplateId && t.OrganizationId == user.OrganizationId))
                    .OrderBy(f => f.SortOrder)
                    .ThenBy(f => f.Id)
                    .Select(f => new { f.Label, f.ValueType, f.Value, f.BooleanValue, f.SortOrder })
                    .ToListAsync();
                if (customFields.Count > 0)
                {
                    if (viewModel.TemplateBuilderLoadFamily == null)
                        viewModel.TemplateBuilderLoadFamily = new TemplateBuilderLoadFamilyViewModel();
                    // ValueType is sent as its name string. The fields keep their SortOrder order,
                    // with Id breaking ties.
                    viewModel.TemplateBuilderLoadFamily.CustomFields = customFields.Select(f => new CustomFieldItemDto
                    {
                        Label = f.Label,
                        ValueType = f.ValueType.ToString(),
                        StringValue = f.Value,
                        BooleanValue = f.BooleanValue,
                        SortOrder = f.SortOrder
                    }).ToList();
                }
            }

            viewModel.DefaultCaptureLocations = await LoadDefaultLocationsForInventoryOperationAsync(user.Id);

            return View(viewModel);
        }
    }
}
