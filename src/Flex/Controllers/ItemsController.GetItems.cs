/*
 * Returns one page of the signed-in user's organization's item templates as JSON. It starts from
 * BuildItemsQuery, scoped by organization, template builder, unassigned flag and search term. It
 * then narrows the query by property values, categories, stock status, vendor, price and cost,
 * sorts it, counts it, pages it and turns the page into cards with BuildItemCards. Price and cost
 * are stored as text, so those filters parse the values in memory and feed the matching template
 * ids back into the query.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;
using Flex.Services;

namespace Flex.Controllers
{
    [Authorize]
    public partial class ItemsController : Controller
    {
        /// <summary>
        /// Optional surrounding whitespace, an optional minus sign, digits and an optional decimal
        /// fraction: " 12.50 " matches, while "$5" and "1e3" do not.
        /// </summary>
        private const string NumericText = @"^\s*-?[0-9]+(\.[0-9]+)?\s*$";

        public async Task<IActionResult> GetItems([FromBody] ItemsFilterRequest request)
        {
            // A request with no resolvable user gets 401 before any query is built.
            ApplicationUser? user = await this._userManager.GetUserAsync(this.User);
            if (user == null)
                return this.Unauthorized();

            IQueryable<ItemTemplate> query = this.BuildItemsQuery(user.OrganizationId, request.TemplateBuilderId, request.ShowUnassigned, request.SearchTerm);

            if (request.PropertyFilters != null && request.PropertyFilters.Any())
            {
                // Filters with no selected values are skipped. Each remaining filter adds its own
                // Where, so filters combine with AND while the values inside one filter combine
                // with OR: {"Color":["Red","Blue"],"Size":["L"]} keeps templates that have Color
                // Red or Blue and also Size L.
                foreach (KeyValuePair<string, List<string>> filter in request.PropertyFilters.Where(f => f.Value.Any()))
                {
                    string propertyName = filter.Key;
                    List<string> selectedValues = filter.Value;
                    query = query.Where(it => it.Properties.Any(p => p.PropertyName == propertyName && selectedValues.Contains(p.PropertyValue)));
                }
            }

            if (request.CategoryIds != null && request.CategoryIds.Any())
            {
                // A template matches if any one of its categories is among the requested ids.
                query = query.Where(it => it.Categories.Any(c => request.CategoryIds.Contains(c.Id)));
            }

            if (request.StockStatuses != null && request.StockStatuses.Any())
            {
                // LowStock has no separate test here and is treated exactly like InStock.
                bool inStockSelected = request.StockStatuses.Contains(StockStatus.InStock) || request.StockStatuses.Contains(StockStatus.LowStock);
                bool outOfStockSelected = request.StockStatuses.Contains(StockStatus.OutOfStock);

                // Once any status is chosen, misc and parent templates drop out, even when both
                // in-stock and out-of-stock are chosen.
                query = query.Where(it => !it.IsMiscItem && !it.IsParentTemplate);

                List<int> oversoldOut = await this.GetOversoldOutOfStockTemplateIdsAsync(user.OrganizationId);

                // A template counts as in stock when it has a non-deleted item with no location or
                // a non-job-site location, unless it is in the oversold list. When both or neither
                // side is selected, no stock test is added.
                if (inStockSelected && !outOfStockSelected)
                {
                    query = query.Where(it => !oversoldOut.Contains(it.Id) && this._context.Items.Any(i => i.TemplateId == it.Id && !i.IsDeleted && (i.Location == null || !i.Location.LocationType.IsJobSite)));
                }
                else if (outOfStockSelected && !inStockSelected)
                {
                    query = query.Where(it => oversoldOut.Contains(it.Id) || !this._context.Items.Any(i => i.TemplateId == it.Id && !i.IsDeleted && (i.Location == null || !i.Location.LocationType.IsJobSite)));
                }
            }

            if (request.VendorId.HasValue)
            {
                // Templates with no import job never match a vendor filter.
                query = query.Where(it => it.ImportJob != null && it.ImportJob.VendorId == request.VendorId.Value);
            }

            if (request.MinPrice.HasValue || request.MaxPrice.HasValue)
            {
                // Loads every Unit Price row in the organization and parses it with
                // decimal.TryParse. Values that don't parse are dropped, and both bounds are
                // inclusive: with Min 10 and Max 20, "20" is kept and "abc" is not.
                List<int> matchingIds = (await this._context.ItemTemplateProperties
                    .Where(p => p.PropertyName == "Unit Price" && p.ItemTemplate.OrganizationId == user.OrganizationId)
                    .Select(p => new { p.ItemTemplateId, p.PropertyValue })
                    .ToListAsync())
                    .Where(p => decimal.TryParse(p.PropertyValue, out decimal price) &&
                                (!request.MinPrice.HasValue || price >= request.MinPrice.Value) &&
                                (!request.MaxPrice.HasValue || price <= request.MaxPrice.Value))
                    .Select(p => p.ItemTemplateId)
                    .Distinct()
                    .ToList();
                query = query.Where(it => matchingIds.Contains(it.Id));
            }

            if (request.MinCost.HasValue || request.MaxCost.HasValue)
            {
                // Same approach as the price filter, applied to the Cost property.
                List<int> matchingIds = (await this._context.ItemTemplateProperties
                    .Where(p => p.PropertyName == "Cost" && p.ItemTemplate.OrganizationId == user.OrganizationId)
                    .Select(p => new { p.ItemTemplateId, p.PropertyValue })
                    .ToListAsync())
                    .Where(p => decimal.TryParse(p.PropertyValue, out decimal cost) &&
                                (!request.MinCost.HasValue || cost >= request.MinCost.Value) &&
                                (!request.MaxCost.HasValue || cost <= request.MaxCost.Value))
                    .Select(p => p.ItemTemplateId)
                    .Distinct()
                    .ToList();
                query = query.Where(it => matchingIds.Contains(it.Id));
            }

            // Misc items always come first and parent templates next; the requested sort only
            // orders within those groups.
            IOrderedQueryable<ItemTemplate> sortedQuery = query.OrderByDescending(it => it.IsMiscItem).ThenByDescending(it => it.IsParentTemplate);
            // SortBy is compared case-insensitively, and any value other than price or created
            // sorts by name.
            sortedQuery = request.SortBy.ToLower() switch
            {
                // Prices are stored as text: a value that reads as a number sorts by that number, any other by none.
                "price" => request.SortDescending ? sortedQuery.ThenByDescending(it => it.Properties.Where(p => p.PropertyName == "Unit Price").Select(p => Regex.IsMatch(p.PropertyValue, NumericText) ? (decimal?)Convert.ToDecimal(p.PropertyValue) : null).FirstOrDefault()) : sortedQuery.ThenBy(it => it.Properties.Where(p => p.PropertyName == "Unit Price").Select(p => Regex.IsMatch(p.PropertyValue, NumericText) ? (decimal?)Convert.ToDecimal(p.PropertyValue) : null).FirstOrDefault()),
                "created" => request.SortDescending ? sortedQuery.ThenByDescending(it => it.CreatedAt) : sortedQuery.ThenBy(it => it.CreatedAt),
                _ => request.SortDescending ? sortedQuery.ThenByDescending(it => it.Name) : sortedQuery.ThenBy(it => it.Name)
            };

            // The count is taken before paging so it covers every match.
            int totalItems = await sortedQuery.CountAsync();
            // Rounds up: 45 matches with PageSize 20 gives 3 pages.
            int totalPages = (int)Math.Ceiling((double)totalItems / request.PageSize);

            // Page is 1-based: page 3 with PageSize 20 skips 40 and returns the last 5 of 45.
            List<ItemTemplate> items = await sortedQuery
                .Skip((request.Page - 1) * request.PageSize)
                .Take(request.PageSize)
                .ToListAsync();

            List<ItemCardViewModel> itemViewModels = await this.BuildItemCards(items, user.OrganizationId);

            bool hasGeneratableProperties = false;

            if (request.TemplateBuilderId.HasValue)
            {
                // Stays false when no template builder is selected; otherwise it is true only if
                // some property of that builder joins combinations and has a visible option.
                hasGeneratableProperties = await this._context.TemplateBuilderProperties
                    .AnyAsync(p => p.TemplateBuilderId == request.TemplateBuilderId.Value
                                && p.TemplateBuilder.OrganizationId == user.OrganizationId
                                && !p.ExcludeFromCombinations
                                && p.Options.Any(o => !o.IsHidden));
            }

            return Json(new ItemsFilterResponse
            {
                Items = itemViewModels,
                TotalItems = totalItems,
                TotalPages = totalPages,
                CurrentPage = request.Page,
                SelectedTBHasGeneratableProperties = hasGeneratableProperties,
                SelectedTemplateBuilderId = request.TemplateBuilderId
            });
        }
    }
}
