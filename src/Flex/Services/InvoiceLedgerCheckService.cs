using Flex.Services.Payments;

namespace Flex.Services;

/// <summary>
/// The daily settlement check. Once the backfill has run, every lifecycle
/// transition posts to the ledger as it happens, so recomputation should come
/// back empty; if it does not, something posted wrongly or was edited
/// directly in the database, and the only value of noticing is before the
/// reports do.
///
/// Nothing is corrected here. A ledger that quietly rewrites itself hides the
/// fault; an entry that repeatedly posts the same wrong amount is the evidence
/// the fix needs. The log line is the point.
/// </summary>
public sealed class InvoiceLedgerCheckService : BackgroundService
{
    private const int MaxLogged = 50;

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<InvoiceLedgerCheckService> _logger;

    public InvoiceLedgerCheckService(
        IServiceScopeFactory scopes,
        ILogger<InvoiceLedgerCheckService> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The first check waits two minutes after start. Cancellation during the wait ends
            // quietly through the filter below.
            await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken);
            using var timer = new PeriodicTimer(TimeSpan.FromHours(24));
            do
            {
                // The do-while runs a check straight after the delay instead of a full day later.
                // The timer ticks every 24 hours regardless of run length, and missed ticks don't
                // queue up.
                await RunAsync(stoppingToken);
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            // A fresh scope per run, disposed at its end, keeps scoped services from living as
            // long as the host.
            using var scope = _scopes.CreateScope();
            var ledger = scope.ServiceProvider.GetRequiredService<IInvoiceLedgerService>();
            var report = await ledger.CheckAsync(ct);
            if (!report.Backfilled)
            {
                _logger.LogInformation(
                    "Invoice ledger: not backfilled yet, nothing compared ({Entries} entries recorded)",
                    report.Entries);
                return;
            }
            _logger.LogInformation(
                "Invoice ledger: {Invoices} invoices, {Customers} customers, {Entries} entries ({Unclassified} unclassified), {Differences} differences",
                report.Invoices, report.Customers, report.Entries,
                report.Unclassified, report.Differences.Count);
            // Only the first 50 differences are logged, to bound log volume. The summary line
            // above already carries the full count.
            foreach (var difference in report.Differences.Take(MaxLogged))
            {
                _logger.LogWarning(
                    "Invoice ledger difference: org {Org} {Subject} {RowId} {Column} stored {Stored}, entries {Derived}",
                    difference.OrganizationId, difference.Subject, difference.RowId,
                    difference.Column, difference.Stored, difference.Derived);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown is rethrown so ExecuteAsync's filter ends the loop. Any other failure is
            // logged, and the next tick tries again.
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Invoice ledger check failed");
        }
    }
}
