/*
 * Builds a per-order profitability report for one organization. Completed or delivered sales
 * orders in a date window are loaded with their customer and line items. Each order becomes a
 * SalesOrderDetailedBreakdown whose MaterialCost is summed from its lines, and the list is
 * returned sorted by Profit, highest first.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Flex.Services;

public partial class PdfReportService : IPdfReportService
{
    public async Task<List<SalesOrderDetailedBreakdown>> GetDetailedSalesOrderBreakdownAsync(int organizationId, DateTime startDate, DateTime endDate)
    {
        // Adding a day to the end date's midnight makes the range cover the whole end day: an
        // endDate of 17:45 becomes midnight at the start of the next day, used as an exclusive
        // bound.
        var endDateInclusive = endDate.Date.AddDays(1);

        // Use the actual delivery date when present, otherwise fall back to the order date
        var salesOrders = await _context.SalesOrders
            .Include(so => so.Customer)
            .Include(so => so.Items)
                .ThenInclude(soi => soi.Item)
            .Include(so => so.Items)
                .ThenInclude(soi => soi.ItemTemplate)
            .Include(so => so.Invoices)
            .Where(so => so.OrganizationId == organizationId &&
                   (so.Status == "Complete" || so.Status == "Delivered") &&
                   ((so.ActualDeliveryDate != null && so.ActualDeliveryDate >= startDate && so.ActualDeliveryDate < endDateInclusive) ||
                    (so.ActualDeliveryDate == null && so.OrderDate >= startDate && so.OrderDate < endDateInclusive)))
            .ToListAsync();

        var result = new List<SalesOrderDetailedBreakdown>();

        foreach (var so in salesOrders)
        {
            // OutstandingBalance is SubTotal minus AmountPaid, e.g. 500 - 200 = 300, and it goes
            // negative on overpayment. DeliveryDate falls back to the requested date, while the
            // filter above falls back to the order date.
            var breakdown = new SalesOrderDetailedBreakdown
            {
                SalesOrderId = so.Id,
                OrderNumber = so.OrderNumber ?? $"SO-{so.Id}",
                CustomerName = so.Customer?.Name ?? "Unknown",
                Description = so.Notes ?? string.Empty,
                OrderDate = so.OrderDate,
                DeliveryDate = so.ActualDeliveryDate ?? so.RequestedDeliveryDate,
                Status = so.Status.ToString(),
                TotalRevenue = so.SubTotal,
                AmountPaid = so.AmountPaid,
                IsPaid = so.PaymentStatus == "Paid",
                OutstandingBalance = so.SubTotal - so.AmountPaid
            };

            // Calculate material costs and item details
            if (so.Items != null)
            {
                foreach (var soi in so.Items)
                {
                    // Name precedence is a non-empty line description, then the item's name, then
                    // the template's name, then a fixed placeholder.
                    var itemName = !string.IsNullOrEmpty(soi.Description) ? soi.Description : soi.Item?.Name ?? soi.ItemTemplate?.Name ?? "Unknown Item";

                    var itemDetail = new SalesOrderItemDetail
                    {
                        ItemName = itemName,
                        Quantity = (int)soi.QuantityOrdered,
                        UnitCost = soi.UnitCost,
                        UnitPrice = soi.UnitPrice
                    };

                    breakdown.ItemDetails.Add(itemDetail);
                    // Cost uses the uncast quantity, so 2.5 units at 4.00 add 10.00 even though
                    // Quantity above shows 2.
                    breakdown.MaterialCost += soi.UnitCost * soi.QuantityOrdered;
                }
            }

            result.Add(breakdown);
        }

        return result.OrderByDescending(b => b.Profit).ToList();
    }
}
