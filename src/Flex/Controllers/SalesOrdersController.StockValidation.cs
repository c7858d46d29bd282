using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Flex.Services;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.ViewModels.SalesOrders;

namespace Flex.Controllers
{
    public partial class SalesOrdersController : Controller
    {
        /// <summary>
        /// Checks whether there is sufficient stock for all template-based items in the order
        /// at the selected location and its sub-locations. Returns a tuple indicating success
        /// and an error message listing which items are short.
        /// </summary>
        private async Task<(bool Success, string ErrorMessage)> ValidateStockForOrder(
            List<int> locationIds, List<SalesOrderItem> orderItems)
        {
            // Gather the selected location + all its descendants
            var allLocationIds = new List<int>();
            foreach (var locId in locationIds)
            {
                var childIds = await GetAllChildLocationIds(locId);
                allLocationIds.AddRange(childIds);
            }
            // Parents that share descendants would list the same id twice; de-duplicating keeps
            // the location set used in the count query free of repeats.
            allLocationIds = allLocationIds.Distinct().ToList();

            var shortItems = new List<string>();
            var checkedTemplateIds = new HashSet<int>();

            foreach (var orderItem in orderItems)
            {
                // Lines without a template are never checked, so an order made only of such lines
                // always passes.
                if (orderItem.ItemTemplateId == null)
                    continue; // skip non-template lines
                if (!checkedTemplateIds.Add(orderItem.ItemTemplateId.Value))
                    continue; // template already checked with its combined quantity

                // Get the template name for the error message
                var template = await _context.ItemTemplates.FindAsync(orderItem.ItemTemplateId.Value);
                // The name falls back to the id when the template row is missing, so a short line
                // is still reported.
                var templateName = template?.Name ?? $"Template #{orderItem.ItemTemplateId}";

                // Count available (non-deleted, no active transfer) items of this template
                // at the selected location or any child location
                var availableCount = await _context.Items
                    .CountAsync(i =>
                        i.TemplateId == orderItem.ItemTemplateId.Value &&
                        allLocationIds.Contains(i.LocationId ?? 0) &&
                        i.ActiveTransferId == null &&
                        !i.IsDeleted);

                // Lines sharing a template are checked together against their combined quantity.
                var neededQuantity = orderItems
                    .Where(o => o.ItemTemplateId == orderItem.ItemTemplateId)
                    .Sum(o => o.QuantityOrdered);
                if (availableCount < neededQuantity)
                {
                    shortItems.Add($"{templateName} (need {neededQuantity}, have {availableCount})");
                }
            }

            // Any single short line fails the whole order; the message joins every short item,
            // e.g. "Bolt (need 5, have 3), Nut (need 2, have 0)".
            if (shortItems.Any())
            {
                return (false, string.Join(", ", shortItems));
            }

            return (true, string.Empty);
        }
    }
}
