/*
 * Takes database row locks on the customers, jobs, sales orders and invoices linked to a payment
 * scope, so that concurrent balance updates on them run one after another. It first widens the
 * scope: jobs and orders bring in their invoices, consolidated invoices bring in their source
 * invoices, and invoices bring in their jobs and orders. When IncludeCustomers is set, the
 * customers of all of these are added too. On PostgreSQL it then locks each table's rows. Finally
 * it reloads tracked, unmodified entities in the locked set so they hold data read under the lock.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using System.Text.Json;

namespace Flex.Services.Payments;

public static class BalanceLock
{
    /// <summary>
    /// A non-null result is a transaction opened here, which the caller must commit and dispose.
    /// Null means the provider is non-relational, or an already open transaction holds the locks.
    /// </summary>
    public static async Task<IDbContextTransaction?> BeginAsync(
        ApplicationDbContext context,
        int orgId,
        BalanceLockScope scope,
        CancellationToken ct = default)
    {
        // Non-relational providers, such as the in-memory one, get no transaction, no scope
        // widening and no reload.
        if (!context.Database.IsRelational())
            return null;

        var transaction = context.Database.CurrentTransaction is null
            ? await context.Database.BeginTransactionAsync(ct)
            : null;

        try
        {
            var jobIds = scope.JobIds.ToHashSet();
            var orderIds = scope.SalesOrderIds.ToHashSet();
            var customerIds = scope.CustomerIds.ToHashSet();
            var invoiceIds = scope.InvoiceIds.ToHashSet();

            if (jobIds.Count > 0 || orderIds.Count > 0)
            {
                var invoiceIdsForDocuments = await context.Invoices
                    .AsNoTracking()
                    .Where(i =>
                        i.OrganizationId == orgId &&
                        ((i.JobId != null && jobIds.Contains(i.JobId.Value)) ||
                         (i.SalesOrderId != null && orderIds.Contains(i.SalesOrderId.Value))))
                    .Select(i => i.Id)
                    .ToListAsync(ct);

                invoiceIds.UnionWith(invoiceIdsForDocuments);
            }

            if (invoiceIds.Count > 0)
            {
                // Only consolidated invoices with a non-empty SourceInvoiceIds value are read
                // here.
                var sourceInvoiceJson = await context.Invoices
                    .AsNoTracking()
                    .Where(i =>
                        i.OrganizationId == orgId &&
                        invoiceIds.Contains(i.Id) &&
                        i.IsConsolidatedInvoice &&
                        i.SourceInvoiceIds != null &&
                        i.SourceInvoiceIds != "")
                    .Select(i => i.SourceInvoiceIds!)
                    .ToListAsync(ct);

                foreach (var json in sourceInvoiceJson)
                {
                    // SourceInvoiceIds holds a JSON list of ints, so "[4,7]" adds invoices 4 and
                    // 7. A JSON null adds nothing. Malformed JSON throws and reaches the catch
                    // below.
                    invoiceIds.UnionWith(JsonSerializer.Deserialize<List<int>>(json) ?? []);
                }

                // This query also covers the source invoices added just above.
                var ids = await context.Invoices
                    .AsNoTracking()
                    .Where(i => i.OrganizationId == orgId && invoiceIds.Contains(i.Id))
                    .Select(i => new { i.CustomerId, i.JobId, i.SalesOrderId })
                    .ToListAsync(ct);

                foreach (var row in ids)
                {
                    if (row.JobId is { } jobId) jobIds.Add(jobId);
                    if (row.SalesOrderId is { } orderId) orderIds.Add(orderId);
                    // Customers are collected only when the scope asks for them.
                    if (scope.IncludeCustomers && row.CustomerId is { } customerId) customerIds.Add(customerId);
                }
            }

            if (scope.IncludeCustomers)
            {
                customerIds.UnionWith(
                    await context.Jobs
                        .AsNoTracking()
                        .Where(j => j.OrganizationId == orgId && jobIds.Contains(j.Id))
                        .Select(j => j.CustomerId)
                        .ToListAsync(ct));

                customerIds.UnionWith(
                    await context.SalesOrders
                        .AsNoTracking()
                        .Where(o => o.OrganizationId == orgId && orderIds.Contains(o.Id))
                        .Select(o => o.CustomerId)
                        .ToListAsync(ct));
            }

            // Other relational providers still get the transaction and the reload, but no row
            // locks.
            if (context.Database.IsNpgsql())
            {
                var customerLocks = customerIds.ToArray();
                var jobLocks = jobIds.ToArray();
                var orderLocks = orderIds.ToArray();
                var invoiceLocks = invoiceIds.ToArray();

                if (customerLocks.Length > 0)
                {
                    // Sorting by Id within each table, and locking tables in the fixed order
                    // customers, jobs, orders, invoices, makes concurrent callers take locks in
                    // the same sequence. In PostgreSQL, FOR NO KEY UPDATE blocks other updates and
                    // row locks on these rows but still allows foreign-key checks. Interpolated
                    // values are sent as parameters.
                    await context.Database.ExecuteSqlInterpolatedAsync($@"SELECT 1 FROM ""Customers"" WHERE ""Id"" = ANY({customerLocks}) AND ""OrganizationId"" = {orgId} ORDER BY ""Id"" FOR NO KEY UPDATE", ct);
                }

                if (jobLocks.Length > 0)
                {
                    await context.Database.ExecuteSqlInterpolatedAsync($@"SELECT 1 FROM ""Jobs"" WHERE ""Id"" = ANY({jobLocks}) AND ""OrganizationId"" = {orgId} ORDER BY ""Id"" FOR NO KEY UPDATE", ct);
                }

                if (orderLocks.Length > 0)
                {
                    await context.Database.ExecuteSqlInterpolatedAsync($@"SELECT 1 FROM ""SalesOrders"" WHERE ""Id"" = ANY({orderLocks}) AND ""OrganizationId"" = {orgId} ORDER BY ""Id"" FOR NO KEY UPDATE", ct);
                }

                if (invoiceLocks.Length > 0)
                {
                    await context.Database.ExecuteSqlInterpolatedAsync($@"SELECT 1 FROM ""Invoices"" WHERE ""Id"" = ANY({invoiceLocks}) AND ""OrganizationId"" = {orgId} ORDER BY ""Id"" FOR NO KEY UPDATE", ct);
                }
            }

            // The entries are copied to a list before any reload. Only Unchanged entries are
            // reloaded, so pending edits are never overwritten.
            foreach (var entity in context.ChangeTracker.Entries().Where(e => e.State == EntityState.Unchanged).ToList())
            {
                // An invoice counts as locked if its own id is in the set, or if its job or order
                // is.
                var locked = entity.Entity switch
                {
                    Flex.Models.Invoice invoice => invoiceIds.Contains(invoice.Id) ||
                        (invoice.JobId is { } jobId && jobIds.Contains(jobId)) ||
                        (invoice.SalesOrderId is { } orderId && orderIds.Contains(orderId)),
                    Flex.Models.Job job => jobIds.Contains(job.Id),
                    Flex.Models.SalesOrder order => orderIds.Contains(order.Id),
                    Flex.Models.Customer customer => customerIds.Contains(customer.Id),
                    _ => false
                };

                if (locked)
                    await entity.ReloadAsync(ct);
            }

            return transaction;
        }
        catch
        {
            // Only a transaction begun here is disposed, which rolls it back. A caller's own
            // transaction is left for the caller to handle.
            if (transaction is not null)
                await transaction.DisposeAsync();

            throw;
        }
    }
}
