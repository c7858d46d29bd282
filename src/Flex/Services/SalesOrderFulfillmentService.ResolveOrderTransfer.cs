/*
 * Finds the stock transfer of a sales order that a fulfillment action should act on, within the
 * caller's organization. It first confirms the order belongs to the organization. It then either
 * checks an explicit transfer id or picks the single transfer whose status passes the caller's
 * eligibility test. Each return fills exactly one side of the tuple: the transfer id or the
 * failure.
 */
using Flex.Models;
using Flex.ViewModels.SalesOrders;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public sealed partial class SalesOrderFulfillmentService : ISalesOrderFulfillmentService
{
    /// <inheritdoc />
    public async Task<(int? TransferId, SalesOrderFulfillmentResult? Failure)> ResolveOrderTransferAsync(
        int salesOrderId,
        int? transferId,
        int organizationId,
        string verb,
        Func<TransferStatus, bool> eligible,
        CancellationToken ct = default)
    {
        // Ownership is checked first, so an order from another organization yields NotFound, the
        // same as a missing order.
        bool ownedByOrg = await _context.SalesOrders.AnyAsync(
            so => so.Id == salesOrderId && so.OrganizationId == organizationId, ct);
        if (!ownedByOrg)
            return (null, SalesOrderFulfillmentResult.Fail(SalesOrderFulfillmentOutcome.NotFound, "Sales order not found"));

        if (transferId is int tid)
        {
            // An explicit id skips the eligibility test; it only has to belong to this order and
            // organization.
            bool ok = await _context.LocationTransferLogs.AnyAsync(
                t => t.Id == tid && t.SalesOrderId == salesOrderId && t.OrganizationId == organizationId, ct);

            return ok
                ? (transferId, null)
                : (null, SalesOrderFulfillmentResult.Fail(SalesOrderFulfillmentOutcome.NotFound,
                    "Transfer not found or does not belong to this sales order", salesOrderId));
        }

        var transfers = await _context.LocationTransferLogs
            .Where(t => t.SalesOrderId == salesOrderId && t.OrganizationId == organizationId)
            .Select(t => new { t.Id, t.Status })
            .ToListAsync(ct);

        // The test runs in memory on the loaded statuses. Ids are sorted so the ambiguity message
        // lists them in ascending order, e.g. "(4, 7)".
        List<int> eligibleIds = transfers
            .Where(t => eligible(t.Status))
            .Select(t => t.Id).OrderBy(id => id).ToList();

        // Zero eligible transfers gives Rejected and exactly one is returned. Two or more give
        // Invalid on transferId, asking the caller to choose.
        return eligibleIds.Count switch
        {
            0 => (null, Rejected("The order has no transfer ready to " + verb + ".", salesOrderId)),
            1 => (eligibleIds[0], null),
            _ => (null, SalesOrderFulfillmentResult.Invalid("transferId",
                $"The order has {eligibleIds.Count} transfers ready to {verb} ({string.Join(", ", eligibleIds)}); pass transferId to choose one."))
        };
    }
}
