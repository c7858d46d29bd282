/*
 * Two loaders fill the Items list from the same base query (BuildItemsQuery) and the same card
 * builder (BuildItemCards). PopulateDataAsync fills the full page model, including sidebar counts.
 * GetFilteredItemsAsync adds property and category filters on top of that query and returns a
 * plain result. Both count the filtered query before paging, so the total covers every match, and
 * both sort on the same three keys before skipping (page − 1) × size rows.
 */
using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    public partial class ItemsController : Controller
    {
        /// <summary>
        /// Fills the Items page: the sidebar's Template Builders with their item counts, the
        /// unassigned count, and the requested page of item cards (misc items, then parents, then by
        /// name) for the selected builder, the unassigned items, or all items.
        /// </summary>
        private async Task PopulateDataAsync(ItemsIndexViewModel viewModel, int organizationId, int? templateBuilderId, bool showUnassigned)
        {
            // ItemCount is a subquery run in the database with the list; it counts non-draft
            // templates per builder. Deleted builders are left out.
            viewModel.TemplateBuilders = await _context.TemplateBuilders
                .Where(tb => tb.OrganizationId == organizationId && !tb.IsDeleted)
                .OrderBy(tb => tb.Name)
                .Select(tb => new TemplateBuilderListItem
                {
                    Id = tb.Id,
                    Name = tb.Name,
                    ItemCount = _context.ItemTemplates.Count(it => it.TemplateBuilderId == tb.Id && !it.IsDraft)
                })
                .ToListAsync();
            // Read from the list just loaded, so an id that is deleted or belongs to another
            // organization gives a null name instead of a query.
            viewModel.SelectedTemplateBuilderName = viewModel.TemplateBuilders.FirstOrDefault(tb => tb.Id == templateBuilderId)?.Name;
            // This count ignores the selected builder and the search term. It counts templates
            // with no builder, leaving out drafts and templates with a
            // SubUnitParentTemplateSyncId.
            viewModel.UnassignedItemCount = await _context.ItemTemplates.CountAsync(it => it.OrganizationId == organizationId
                && it.TemplateBuilderId == null && !it.IsDraft && it.SubUnitParentTemplateSyncId == null);
            viewModel.Filters.AvailableVendors = await GetVendorFilterOptionsAsync(organizationId);

            var query = BuildItemsQuery(organizationId, templateBuilderId, showUnassigned, viewModel.SearchTerm);
            // Counted before Skip/Take, so it is the number of all matches, not just those on this
            // page.
            viewModel.TotalItems = await query.CountAsync();
            // For example, CurrentPage 3 with PageSize 20 skips 40 rows and takes rows 41–60 in
            // this order.
            var templates = await query
                .OrderByDescending(it => it.IsMiscItem)
                .ThenByDescending(it => it.IsParentTemplate)
                .ThenBy(it => it.Name)
                .Skip((viewModel.CurrentPage - 1) * viewModel.PageSize)
                .Take(viewModel.PageSize)
                .ToListAsync();
            // Only the page's templates become cards.
            viewModel.Items = await BuildItemCards(templates, organizationId);
        }

        /// <summary>
        /// One page of the Items list for the filter panel: the same search, builder, property and
        /// category filters as "select all matching", paged; a page size below 1 is an error.
        /// </summary>
        private async Task<FilteredItemsResult> GetFilteredItemsAsync(ItemsFilterRequest request, int organizationId)
        {
            // Page 0 or PageSize 0 returns this error before any query runs; Items stays empty and
            // the counts stay 0.
            if (request.PageSize < 1 || request.Page < 1)
                return new FilteredItemsResult { Error = "invalid_paging", ErrorMessage = "Page and page size must be at least 1." };

            var query = BuildItemsQuery(organizationId, request.TemplateBuilderId, request.ShowUnassigned, request.SearchTerm);
            // Keys with no selected values are skipped, so an empty selection does not empty the
            // result. Each remaining key adds its own Where, so keys combine as AND and a key's
            // values as OR. For example, {Color:[Red,Blue], Size:[L]} keeps templates that are Red
            // or Blue and also L.
            foreach (var filter in (request.PropertyFilters ?? new()).Where(f => f.Value.Any()))
            {
                var propertyName = filter.Key;
                var selectedValues = filter.Value;
                query = query.Where(it => it.Properties.Any(p => p.PropertyName == propertyName && selectedValues.Contains(p.PropertyValue)));
            }
            // A null list becomes empty, so no category filter applies and SelectedCategoryIds is
            // never null.
            var categoryIds = request.CategoryIds ?? new List<int>();
            // Matching any one selected category keeps the template.
            if (categoryIds.Any())
                query = query.Where(it => it.Categories.Any(c => categoryIds.Contains(c.Id)));

            var totalCount = await query.CountAsync();
            var templates = await query
                .OrderByDescending(it => it.IsMiscItem)
                .ThenByDescending(it => it.IsParentTemplate)
                .ThenBy(it => it.Name)
                .Skip((request.Page - 1) * request.PageSize)
                .Take(request.PageSize)
                .ToListAsync();

            // Page, size and categories are echoed back so the panel can restore its state.
            return new FilteredItemsResult
            {
                Items = await BuildItemCards(templates, organizationId),
                TotalCount = totalCount,
                Page = request.Page,
                PageSize = request.PageSize,
                SelectedCategoryIds = categoryIds
            };
        }

        /// <summary>The description stored with a barcode type the organization uses for the first time.</summary>
        private static string GetDefaultBarcodeTypeDescription(string code) => code.ToUpperInvariant() switch
        {
            "CODE128" => "Code 128",
            "CODE39" => "Code 39",
            "UPC" or "UPC-A" => "Universal Product Code",
            "EAN" or "EAN-13" => "European Article Number",
            "QR" or "QRCODE" or "QR CODE" => "QR code",
            "INTERNAL" => "Internal barcode",
            _ => code
        };

        /// <summary>
        /// Error is null on success; Items then holds the page.
        /// </summary>
        private sealed class FilteredItemsResult
        {
            public string? Error { get; init; }
            public string? ErrorMessage { get; init; }
            public List<ItemCardViewModel> Items { get; init; } = new();
            public int TotalCount { get; init; }
            public int Page { get; init; }
            public int PageSize { get; init; }
            public List<int> SelectedCategoryIds { get; init; } = new();
        }
    }
}
