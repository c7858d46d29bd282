/*
 * Ranks candidate locations for filling a sales order, builds the next monthly sales order number,
 * and returns a customer's addresses as JSON. Ranking either honors a user-chosen primary location
 * or scores each location by how many ordered templates, and how much of each, it holds in stock
 * that is not in transfer and not deleted. Order numbers take the highest existing number for the
 * organization and current year-month and add one. The address lookup reads the organization from
 * the signed-in user's claims, so only customers of that organization match.
 */
using System.IO.Compression;
using System.Security.Claims;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Flex.Controllers
{
    public partial class SalesOrdersController : Controller
    {
        private async Task<List<(int LocationId, int Priority)>> CalculateLocationPriorities(List<int> locationIds, List<SalesOrderItem> orderItems, int? userSelectedPrimaryId)
        {
            // A chosen primary that is among the candidates skips scoring: it gets priority 1 and
            // the rest follow in input order, e.g. ids [4,7,9] with primary 7 give
            // (7,1),(4,2),(9,3); a primary not in the list falls through to scoring.
            if (userSelectedPrimaryId.HasValue && locationIds.Contains(userSelectedPrimaryId.Value))
            {
                var ordered = new List<(int LocationId, int Priority)>();
                ordered.Add((userSelectedPrimaryId.Value, 1));
                int priority = 2;
                foreach (var otherId in locationIds.Where(id => id != userSelectedPrimaryId.Value))
                {
                    ordered.Add((otherId, priority++));
                }
                return ordered;
            }

            var locationScores = new Dictionary<int, (int ItemCount, decimal TotalQuantity, int UniqueTypes)>();

            foreach (var locationId in locationIds)
            {
                // The stock query matches against this id set rather than the single location id.
                var allLocationIds = await GetAllChildLocationIds(locationId);

                int itemCount = 0;
                decimal totalQuantity = 0;
                var uniqueTemplates = new HashSet<int>();

                foreach (var orderItem in orderItems)
                {
                    if (!orderItem.ItemTemplateId.HasValue)
                        continue;

                    var availableItems = await _context.Items
                        .Where(i => i.TemplateId == orderItem.ItemTemplateId.Value &&
                                    allLocationIds.Contains(i.LocationId ?? 0) &&
                                    i.ActiveTransferId == null &&
                                    !i.IsDeleted)
                        .ToListAsync();

                    var availableCount = availableItems.Count;
                    if (availableCount > 0)
                    {
                        uniqueTemplates.Add(orderItem.ItemTemplateId.Value);
                        // Each template's contribution is capped at the quantity ordered, so
                        // surplus stock adds nothing; ordering 2.5 with 10 available adds 2 here
                        // (the cast truncates) and 2.5 to the total.
                        itemCount += Math.Min(availableCount, (int)orderItem.QuantityOrdered);
                        totalQuantity += Math.Min(availableCount, orderItem.QuantityOrdered);
                    }
                }

                locationScores[locationId] = (itemCount, totalQuantity, uniqueTemplates.Count);
            }

            // Covered templates rank first, then capped quantity, then capped count; remaining
            // ties keep input order, and priorities are numbered from 1.
            var priorities = locationScores
                .OrderByDescending(kvp => kvp.Value.UniqueTypes)
                .ThenByDescending(kvp => kvp.Value.TotalQuantity)
                .ThenByDescending(kvp => kvp.Value.ItemCount)
                .ThenBy(kvp => locationIds.IndexOf(kvp.Key))
                .Select((kvp, index) => (kvp.Key, index + 1))
                .ToList();

            foreach (var entry in priorities)
            {
                var score = locationScores[entry.Item1];
                // The lookup serves only the log line; a missing location logs an empty name.
                var location = await _context.Locations.FindAsync(entry.Item1);
                _logger.LogInformation($"Location '{location?.Name}' (ID: {entry.Item1}): " +
                    $"Priority={entry.Item2}, UniqueTypes={score.UniqueTypes}, " +
                    $"Quantity={score.TotalQuantity}, Items={score.ItemCount}");
            }

            return priorities;
        }

        private async Task<string> GenerateSONumber(int organizationId)
        {
            var prefix = "SO";
            // The prefix is always six characters: "SO", a two-digit year and a zero-padded month.
            var year = DateTime.Now.Year.ToString().Substring(2);
            var month = DateTime.Now.Month.ToString("00");

            var lastOrder = await _context.SalesOrders
                .Where(so => so.OrganizationId == organizationId &&
                            so.OrderNumber.StartsWith($"{prefix}{year}{month}"))
                .OrderByDescending(so => so.OrderNumber)
                .FirstOrDefaultAsync();

            int nextNumber = 1;
            if (lastOrder != null)
            {
                // Skips the six-character prefix; a suffix that fails to parse restarts the
                // sequence at 1.
                var lastNumber = lastOrder.OrderNumber.Substring(6);
                if (int.TryParse(lastNumber, out int number))
                {
                    nextNumber = number + 1;
                }
            }

            // A last suffix of 0041 yields 0042.
            return $"{prefix}{year}{month}{nextNumber:0000}";
        }

        public async Task<IActionResult> GetCustomerAddresses(int customerId)
        {
            var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
            // Without an organization claim the caller gets 401 instead of an empty list.
            if (string.IsNullOrEmpty(organizationIdClaim))
            {
                return Unauthorized();
            }

            var organizationId = int.Parse(organizationIdClaim);

            // Filtering on the customer's organization returns an empty list for another
            // organization's customer.
            var addresses = await _context.CustomerAddresses
                .Where(ca => ca.CustomerId == customerId && ca.Customer.OrganizationId == organizationId)
                .Select(ca => new
                {
                    value = ca.Id,
                    text = $"{ca.Address}, {ca.City}, {ca.State} {ca.PostalCode}"
                })
                .ToListAsync();

            return Json(addresses);
        }
    }
}
