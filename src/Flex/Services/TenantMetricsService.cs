/*
 * Builds one per-organization usage and billing report by running a fixed series of raw SQL
 * queries on the EF Core context's own connection, held open for the whole call. Each query fills
 * a dictionary keyed by organization id. The rows are then assembled in the order of the
 * organization list. Only the first query, which lists the organizations, can abort the call;
 * every other query goes through SafeReadAsync, so if it fails its dictionary stays empty and its
 * columns fall back to defaults. Queries that take the window cutoff bind it as the @from
 * parameter via ReadAsync.
 */
using System.Data.Common;
using Flex.Data;
using Flex.Models;
using Flex.Services.Billing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Cross-tenant snapshot of billing status + usage, computed with raw SQL on the
/// context's connection. Per-tenant counts and sums are aggregated server-side;
/// optional metric queries that fail are logged and skipped.
/// </summary>
public sealed class TenantMetricsService : ITenantMetricsService
{
    /// <summary>
    /// Supplies the connection that GetAsync opens and closes. The service never disposes it.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ILogger<TenantMetricsService> _logger;

    public TenantMetricsService(ApplicationDbContext context, ILogger<TenantMetricsService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<TenantMetricsResult> GetAsync(int windowDays = 30, CancellationToken ct = default)
    {
        // Out-of-range windows are clamped rather than rejected: 0 becomes 1 and 500 becomes 365.
        windowDays = Math.Clamp(windowDays, 1, 365);
        // Computed once, so every windowed query below shares the same cutoff.
        var fromUtc = DateTime.UtcNow.AddDays(-windowDays);

        var connection = _context.Database.GetDbConnection();
        // The finally block below closes the connection even when a query or row callback throws.
        await _context.Database.OpenConnectionAsync(ct);
        try
        {
            // Parent orgs first — the list of tenants we're reporting on.
            var order = new List<int>();
            // The Id order is captured separately because the dictionary does not guarantee
            // enumeration order, and the output must follow ORDER BY "Id".
            var baseByOrg = new Dictionary<int, (string Name, Guid SyncId, int BillingStatus, int IncludedSeats, DateTime? TrialEndsUtc, bool HasSub)>();
            // This query uses ReadAsync directly, so a failure here propagates out of GetAsync
            // instead of being logged and skipped.
            await ReadAsync(connection, ct, @"SELECT ""Id"", ""Name"", ""SyncId"", ""BillingStatus"", ""IncludedSeats"", ""TrialEndsUtc"", ""BillingSubscriptionId""
                      FROM ""Organizations"" ORDER BY ""Id""", null, r =>
            {
                var id = r.GetInt32(0);
                order.Add(id);
                // Null columns get fixed fallbacks. HasSub is true only when the subscription id
                // is present and non-empty.
                baseByOrg[id] = (
                    r.IsDBNull(1) ? "(unnamed)" : r.GetString(1),
                    r.IsDBNull(2) ? Guid.Empty : r.GetGuid(2),
                    r.IsDBNull(3) ? 0 : r.GetInt32(3),
                    r.IsDBNull(4) ? 0 : r.GetInt32(4),
                    r.IsDBNull(5) ? null : r.GetDateTime(5),
                    !r.IsDBNull(6) && !string.IsNullOrEmpty(r.GetString(6)));
            });

            // Organizations missing from this or any later map report 0 through GetValueOrDefault.
            var usersByOrg = await AggIntAsync(connection, ct,
                @"SELECT ""OrganizationId"", COUNT(*) FROM ""AspNetUsers"" WHERE ""IsActive"" = true GROUP BY ""OrganizationId""");
            var moduleCount = new Dictionary<int, int>();
            var moduleMrr = new Dictionary<int, decimal>();
            await SafeReadAsync(connection, ct,
                @"SELECT ""OrganizationId"", COUNT(*), COALESCE(SUM(""MonthlyPrice""), 0)
                      FROM ""OrganizationModules"" WHERE ""IsDeleted"" = false AND ""Status"" = 0 AND ""DeactivatedUtc"" IS NULL GROUP BY ""OrganizationId""",
                null, r =>
                {
                    var id = r.GetInt32(0);
                    // COUNT(*) is read as a 64-bit integer and narrowed to int.
                    moduleCount[id] = (int)r.GetInt64(1);
                    moduleMrr[id] = r.GetDecimal(2);
                });

            // Sums item quantities across transfers created within the window, not the number of
            // transfer logs.
            var products = await AggIntAsync(connection, ct,
                @"SELECT l.""OrganizationId"", COALESCE(SUM(i.""Quantity""), 0)
                      FROM ""LocationTransferLogs"" l JOIN ""LocationTransferItems"" i ON i.""LocationTransferLogId"" = l.""Id""
                      WHERE l.""CreatedAt"" >= @from GROUP BY l.""OrganizationId""", fromUtc);
            var jobs = await AggIntAsync(connection, ct, @"SELECT ""OrganizationId"", COUNT(*) FROM ""Jobs"" WHERE ""CreatedDate"" >= @from GROUP BY ""OrganizationId""", fromUtc);
            var invoices = await AggIntAsync(connection, ct, @"SELECT ""OrganizationId"", COUNT(*) FROM ""Invoices"" WHERE ""CreatedDate"" >= @from GROUP BY ""OrganizationId""", fromUtc);
            var sales = await AggIntAsync(connection, ct, @"SELECT ""OrganizationId"", COUNT(*) FROM ""SalesOrders"" WHERE ""CreatedDate"" >= @from GROUP BY ""OrganizationId""", fromUtc);
            var customers = await AggIntAsync(connection, ct, @"SELECT ""OrganizationId"", COUNT(*) FROM ""Customers"" WHERE ""IsDeleted"" = false GROUP BY ""OrganizationId""");

            // Assistant spend (SUM CostUsd / tokens) for the window.
            var asstCost = new Dictionary<int, decimal>();
            var asstTokens = new Dictionary<int, long>();
            await SafeReadAsync(connection, ct,
                @"SELECT ""OrganizationId"", COALESCE(SUM(""CostUsd""), 0), COALESCE(SUM(""InputTokens"" + ""OutputTokens""), 0)
                      FROM ""AssistantUsageLog"" WHERE ""CreatedUtc"" >= @from GROUP BY ""OrganizationId""", fromUtc, r =>
                {
                    var id = r.GetInt32(0);
                    asstCost[id] = r.GetDecimal(1);
                    // The token sum is read as a decimal and truncated to long by the cast.
                    asstTokens[id] = (long)r.GetDecimal(2);
                });

            // Remaining allowance in USD (included + top-up − used); a period older than a month
            // reports the full limit for the organization's billing status.
            var nowUtc = DateTime.UtcNow;
            var asstRemaining = new Dictionary<int, decimal>();
            var asstSuspended = new Dictionary<int, bool>();
            await SafeReadAsync(connection, ct,
                @"SELECT a.""OrganizationId"", a.""IncludedUsageUsd"", a.""ToppedUpCreditUsd"", a.""UsedUsd"", a.""PeriodStartUtc"", a.""AssistantSuspendedUtc"",
                             COALESCE(o.""BillingStatus"", -1)
                      FROM ""AssistantUsage"" a LEFT JOIN ""Organizations"" o ON o.""Id"" = a.""OrganizationId""",
                null, r =>
                {
                    var id = r.GetInt32(0);
                    var includedUsd = r.GetDecimal(1);
                    var toppedUsd = r.GetDecimal(2);
                    var usedUsd = r.GetDecimal(3);
                    var periodStartUtc = r.GetDateTime(4);
                    // Billing status 0 is treated as active. A missing organization arrives as -1
                    // through COALESCE and counts as inactive.
                    var activeStatus = r.GetInt32(6) == 0;
                    // Active organizations get a limit of 1, all others 35.
                    var limitUsd = activeStatus ? 1m : 35m;
                    decimal remaining;
                    // A period started 40 days ago has passed its one-month mark, so included,
                    // top-up and used amounts are ignored for it.
                    if (periodStartUtc.AddMonths(1) <= nowUtc)
                        remaining = limitUsd;
                    else
                    {
                        // Only active organizations have their included amount capped. For
                        // example, included 5 with active status becomes 1, while inactive keeps
                        // 5.
                        var effectiveIncluded = activeStatus ? Math.Min(includedUsd, limitUsd) : includedUsd;
                        remaining = AssistantBillingRules.Remaining(effectiveIncluded, toppedUsd, usedUsd);
                    }
                    asstRemaining[id] = remaining;
                    // An organization counts as suspended whenever AssistantSuspendedUtc holds any
                    // value.
                    asstSuspended[id] = !r.IsDBNull(5);
                });

            // Signup source per organization — null for unattributed rows.
            var signupSource = new Dictionary<int, string?>();
            // Organizations without a source are absent from the map and come out as null in the
            // row.
            await SafeReadAsync(connection, ct, @"SELECT ""Id"", ""SignupSource"" FROM ""Organizations"" WHERE ""SignupSource"" IS NOT NULL", null,
                r => signupSource[r.GetInt32(0)] = r.IsDBNull(1) ? null : r.GetString(1));

            var rows = new List<TenantMetricsRow>();
            foreach (var orgId in order)
            {
                var b = baseByOrg[orgId];
                rows.Add(new TenantMetricsRow
                {
                    OrganizationId = orgId,
                    Name = b.Name,
                    SyncId = b.SyncId,
                    BillingStatus = ((OrganizationBillingStatus)b.BillingStatus).ToString(),
                    IncludedSeats = b.IncludedSeats,
                    ActiveUsers = usersByOrg.GetValueOrDefault(orgId),
                    TrialEndsUtc = b.TrialEndsUtc,
                    HasSubscription = b.HasSub,
                    ActiveModules = moduleCount.GetValueOrDefault(orgId),
                    ModuleMonthlyRevenueUsd = moduleMrr.GetValueOrDefault(orgId),
                    ProductsMovedWindow = products.GetValueOrDefault(orgId),
                    JobsWindow = jobs.GetValueOrDefault(orgId),
                    InvoicesWindow = invoices.GetValueOrDefault(orgId),
                    SalesOrdersWindow = sales.GetValueOrDefault(orgId),
                    CustomersTotal = customers.GetValueOrDefault(orgId),
                    AssistantCostWindowUsd = asstCost.GetValueOrDefault(orgId),
                    AssistantTokensWindow = asstTokens.GetValueOrDefault(orgId),
                    AssistantRemainingUsd = asstRemaining.TryGetValue(orgId, out var remaining) ? remaining : null,
                    AssistantSuspended = asstSuspended.GetValueOrDefault(orgId),
                    SignupSource = signupSource.GetValueOrDefault(orgId),
                });
            }

            // GeneratedUtc is taken after all queries, so it is later than the instant the window
            // cutoff was derived from.
            return new TenantMetricsResult { Rows = rows, WindowDays = windowDays, GeneratedUtc = DateTime.UtcNow };
        }
        finally
        {
            // Closes only the connection this method opened. The context itself stays alive.
            await _context.Database.CloseConnectionAsync();
        }
    }

    /// <summary>
    /// Expects column 0 to be an int organization id and column 1 a 64-bit count or sum. On a query
    /// failure it returns an empty map.
    /// </summary>
    private async Task<Dictionary<int, int>> AggIntAsync(DbConnection conn, CancellationToken ct, string sql, DateTime? from = null)
    {
        var map = new Dictionary<int, int>();
        // A repeated organization id would overwrite the earlier value, though GROUP BY keeps the
        // ids unique.
        await SafeReadAsync(conn, ct, sql, from, r => map[r.GetInt32(0)] = (int)r.GetInt64(1));
        return map;
    }

    /// <summary>
    /// Swallows any exception from the query or the row callback. Rows read before the failure stay
    /// in the caller's dictionaries.
    /// </summary>
    private async Task SafeReadAsync(DbConnection conn, CancellationToken ct, string sql, DateTime? from, Action<DbDataReader> onRow)
    {
        try { await ReadAsync(conn, ct, sql, from, onRow); }
        catch (Exception ex)
        {
            // Logs only the first line of the SQL to keep the message short.
            _logger.LogWarning(ex, "Tenant metrics query skipped (table/column unavailable): {Sql}", sql.Split('\n')[0].Trim());
        }
    }

    /// <summary>
    /// Streams rows one at a time to onRow. The command and reader are disposed when the method
    /// exits, even on error.
    /// </summary>
    private static async Task ReadAsync(DbConnection conn, CancellationToken ct, string sql, DateTime? from, Action<DbDataReader> onRow)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // The parameter is bound only when from is supplied, so any SQL that mentions @from must
        // be called with a value.
        if (from.HasValue)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = "@from";
            p.Value = from.Value;
            cmd.Parameters.Add(p);
        }
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            onRow(reader);
    }
}
