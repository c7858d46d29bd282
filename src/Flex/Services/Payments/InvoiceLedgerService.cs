/*
 * Keeps a ledger of payment and store-credit entries in agreement with the paid and credit totals
 * stored on invoices and customers. CheckAsync sums the entries per invoice and per customer and
 * reports each stored figure that differs from its sum. BackfillAsync writes, once, the opening
 * entries that make those sums match current balances. AcceptDifferenceAsync records an operator
 * adjustment that closes one reported difference. Both writing paths take a table lock through
 * BeginExclusiveAsync on PostgreSQL and then re-read inside that transaction. All three share one
 * DbContext and the Load and Totals helpers, and stored figures are rounded to cents before any
 * comparison.
 */
using System.Security.Cryptography;
using System.Text;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;

namespace Flex.Services.Payments;

public sealed class InvoiceLedgerService : IInvoiceLedgerService
{
    /// A namespace of our own for backfill's deterministic ids.
    private static readonly Guid Namespace = new("6f1b0c52-5f0e-4c86-9d0b-2a7f7f0e9c41");

    private readonly ApplicationDbContext _context;

    public InvoiceLedgerService(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<LedgerReport> CheckAsync(CancellationToken ct = default)
    {
        // A snapshot, or the rows and the sums read at different times show as
        // false differences.
        await using IDbContextTransaction? snapshot = _context.Database.IsNpgsql()
            ? await _context.Database.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct)
            : null;

        return await CompareAsync(ct);
    }

    /// <summary>
    /// Works inside whatever transaction the caller holds, so CheckAsync and AcceptDifferenceAsync
    /// each compare against their own consistent view.
    /// </summary>
    private async Task<LedgerReport> CompareAsync(CancellationToken ct)
    {
        List<InvoiceRow> invoices = await LoadInvoicesAsync(ct);
        List<CustomerRow> customers = await LoadCustomersAsync(ct);
        List<EntryRow> entries = await LoadEntriesAsync(ct);
        (Dictionary<Guid, (decimal Paid, decimal Credit)> perInvoice, Dictionary<Guid, decimal> perCustomer) = Totals(entries);

        List<LedgerDifference> differences = [];

        foreach (var invoice in invoices)
        {
            (decimal paid, decimal credit) = perInvoice.GetValueOrDefault(invoice.SyncId);
            if (paid != invoice.AmountPaid)
                differences.Add(new LedgerDifference(invoice.OrganizationId, nameof(Invoice), invoice.Id,
                    invoice.SyncId, nameof(Invoice.AmountPaid), invoice.AmountPaid, paid));
            if (credit != invoice.StoreCreditApplied)
                differences.Add(new LedgerDifference(invoice.OrganizationId, nameof(Invoice), invoice.Id,
                    invoice.SyncId, nameof(Invoice.StoreCreditApplied), invoice.StoreCreditApplied, credit));
        }

        foreach (var customer in customers)
        {
            decimal credit = perCustomer.GetValueOrDefault(customer.SyncId);
            // Example: a stored balance of 25.00 with entries summing to 20.00 yields a difference
            // with Stored 25.00 and Derived 20.00.
            if (credit != customer.StoreCreditBalance)
                differences.Add(new LedgerDifference(customer.OrganizationId, nameof(Customer), customer.Id,
                    customer.SyncId, nameof(Customer.StoreCreditBalance), customer.StoreCreditBalance, credit));
        }

        return new LedgerReport(
            Backfilled: entries.Any(e => e.Source == InvoiceLedgerSource.Backfill),
            Invoices: invoices.Count,
            Customers: customers.Count,
            Entries: entries.Count,
            Unclassified: entries.Count(e => e.Kind == InvoiceLedgerKind.Unclassified),
            Differences: differences);
    }

    /// <summary>
    /// Returns null when a backfill already exists, otherwise the number of entries written, which
    /// can be 0.
    /// </summary>
    public async Task<int?> BackfillAsync(CancellationToken ct = default)
    {
        // Open balances as of now: anything that already recorded its own entry
        // is not measured again, or it would be double-counted.
        await using IDbContextTransaction transaction = await BeginExclusiveAsync(ct);

        List<EntryRow> existing = await LoadEntriesAsync(ct);
        if (existing.Any(e => e.Source == InvoiceLedgerSource.Backfill))
            return null;

        List<InvoiceRow> invoices = await LoadInvoicesAsync(ct);
        List<CustomerRow> customers = await LoadCustomersAsync(ct);

        // Payments that already have a ledger entry, of either kind, are excluded below and are
        // not counted twice.
        var recorded = existing.Where(e => e.PaymentSyncId != null).Select(e => e.PaymentSyncId!.Value).ToHashSet();

        var invoicePayments = await _context.InvoicePayments.IgnoreQueryFilters().AsNoTracking()
            .Select(p => new { p.SyncId, p.InvoiceId, p.Amount }).ToListAsync(ct);

        var newInvoicePayments = invoicePayments.Where(p => !recorded.Contains(p.SyncId)).ToLookup(p => p.InvoiceId);

        // Only completed, non-refund payments linked to an invoice count toward that invoice's
        // paid total.
        var squarePayments = await _context.Payments.IgnoreQueryFilters().AsNoTracking()
            .Where(p => p.InvoiceId != null && p.Status == TransactionStatus.Completed && p.IsRefund == false)
            .Select(p => new { p.SyncId, p.InvoiceId, p.Amount })
            .ToListAsync(ct);

        var newSquarePayments = squarePayments.Where(p => !recorded.Contains(p.SyncId)).ToLookup(p => p.InvoiceId!.Value);

        // The sums start from the existing entries, so the opening entries cover only what those
        // entries and the new payments do not explain.
        var (perInvoice, perCustomer) = Totals(existing);

        DateTime now = DateTime.UtcNow;
        List<InvoiceLedgerEntry> added = [];

        foreach (InvoiceRow i in invoices)
        {
            // Captures the current invoice i, so each entry is tied to the invoice being
            // processed.
            void Add(string id, InvoiceLedgerKind kind, decimal paidDelta, decimal creditDelta = 0m, Guid? payment = null)
                => added.Add(new InvoiceLedgerEntry
                {
                    SyncId = DeterministicId(id),
                    OrganizationId = i.OrganizationId,
                    InvoiceSyncId = i.SyncId,
                    Kind = kind,
                    Source = InvoiceLedgerSource.Backfill,
                    PaidDelta = paidDelta,
                    CreditDelta = creditDelta,
                    PaymentSyncId = payment,
                    CreatedDate = now
                });

            (decimal paid, decimal credit) = perInvoice.GetValueOrDefault(i.SyncId);

            // Indexing a lookup with a missing key yields an empty sequence, so invoices without
            // new payments simply skip this loop.
            foreach (var existingPayment in newInvoicePayments[i.Id])
            {
                Add($"{nameof(InvoicePayment)}s:{existingPayment.SyncId}", InvoiceLedgerKind.Payment, Cents(existingPayment.Amount), payment: existingPayment.SyncId);
                paid += Cents(existingPayment.Amount);
            }

            foreach (var square in newSquarePayments[i.Id])
            {
                Add($"{nameof(Payment)}s:{square.SyncId}", InvoiceLedgerKind.SquarePayment, Cents(square.Amount), payment: square.SyncId);
                paid += Cents(square.Amount);
            }

            if (i.StoreCreditApplied != credit)
                Add($"{nameof(Invoice)}s.{nameof(Invoice.StoreCreditApplied)}:{i.SyncId}", InvoiceLedgerKind.CreditApplied, 0m, i.StoreCreditApplied - credit);

            // Example: AmountPaid 150, existing entries 50, one new payment of 60, giving paid 110
            // and an opening entry of 40. When the payments exceed the stored figure, the delta is
            // negative.
            if (i.AmountPaid != paid)
                Add($"{nameof(Invoice)}s.{nameof(Invoice.AmountPaid)}:{i.SyncId}", InvoiceLedgerKind.Opening, i.AmountPaid - paid);
        }

        foreach (CustomerRow customer in customers)
        {
            // Only existing entries are subtracted, so the opening entry is the whole unexplained
            // balance, positive or negative.
            decimal due = customer.StoreCreditBalance - perCustomer.GetValueOrDefault(customer.SyncId);
            if (due != 0m)
                added.Add(new InvoiceLedgerEntry
                {
                    SyncId = DeterministicId($"{nameof(Customer)}s.{nameof(Customer.StoreCreditBalance)}:{customer.SyncId}"),
                    OrganizationId = customer.OrganizationId,
                    CustomerSyncId = customer.SyncId,
                    Kind = InvoiceLedgerKind.Opening,
                    Source = InvoiceLedgerSource.Backfill,
                    CustomerCreditDelta = due,
                    CreatedDate = now
                });
        }

        // Everything is saved in one SaveChanges inside the locked transaction. If any step
        // throws, the transaction is disposed uncommitted and nothing is written.
        _context.InvoiceLedgerEntries.AddRange(added);
        await _context.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);

        return added.Count;
    }

    public async Task<bool> AcceptDifferenceAsync(Guid syncId, string column, decimal seenDifference, string note, CancellationToken ct = default)
    {
        // Held same as a sale, or the check returns the difference we are about
        // to record and we store a second adjustment for it.
        await using IDbContextTransaction transaction = await BeginExclusiveAsync(ct);

        // Running the comparison inside the lock means the difference is checked against data no
        // other writer can change before the entry is saved.
        LedgerDifference? current = (await CompareAsync(ct)).Differences.SingleOrDefault(d => d.SyncId == syncId && d.Column == column);
        // Returns false when the difference has vanished or changed since the operator saw it. A
        // column other than the three compared never matches, so it also returns false.
        if (current == null || current.Stored - current.Derived != seenDifference)
            return false;

        // The delta equals Stored minus Derived. For example, stored 100 and derived 90 give an
        // entry of 10, after which the sum equals the stored figure and the difference is gone.
        _context.InvoiceLedgerEntries.Add(new InvoiceLedgerEntry
        {
            SyncId = Guid.NewGuid(),
            OrganizationId = current.OrganizationId,
            InvoiceSyncId = column == nameof(Customer.StoreCreditBalance) ? null : syncId,
            CustomerSyncId = column == nameof(Customer.StoreCreditBalance) ? syncId : null,
            Kind = InvoiceLedgerKind.Adjustment,
            Source = InvoiceLedgerSource.Operator,
            PaidDelta = column == nameof(Invoice.AmountPaid) ? seenDifference : 0m,
            CreditDelta = column == nameof(Invoice.StoreCreditApplied) ? seenDifference : 0m,
            CustomerCreditDelta = column == nameof(Customer.StoreCreditBalance) ? seenDifference : 0m,
            Note = note.Length <= 300 ? note : note[..300],
            CreatedDate = DateTime.UtcNow
        });

        await _context.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return true;
    }

    /// Waits and lets go of our place in line rather than holding everyone else
    /// behind ours.
    private async Task<IDbContextTransaction> BeginExclusiveAsync(CancellationToken ct)
    {
        for (int attempt = 1; ; attempt++)
        {
            // On providers other than PostgreSQL no lock is taken, and the plain transaction is
            // returned on the first attempt.
            IDbContextTransaction transaction = await _context.Database.BeginTransactionAsync(ct);
            try
            {
                // NOWAIT, and polled from here. A driver whose cancellation does
                // not actually stop waiting - EF Core warns of this - would
                // otherwise be able to hang us past anything that looks like a
                // budget. 100 attempts is ~20s, inside one HTTP call.
                if (_context.Database.IsNpgsql())
                    await _context.Database.ExecuteSqlRawAsync(
                        $"LOCK TABLE \"{nameof(Customer)}s\", \"{nameof(Invoice)}s\", \"{nameof(InvoicePayment)}s\", \"{nameof(Payment)}s\", \"InvoiceLedgerEntries\" IN SHARE ROW EXCLUSIVE MODE NOWAIT", ct);
                return transaction;
            }
            catch (PostgresException exception) when (exception.SqlState == "55P03")
            {
                // The failed transaction is released before waiting, so each retry starts from a
                // fresh transaction.
                await transaction.DisposeAsync();
                // Gives up after the hundredth failed attempt and keeps the lock error as the
                // inner exception.
                if (attempt >= 100)
                    throw new TimeoutException("The balances are busy. Try again in a moment.", exception);
                // The wait is random, from 20 up to 149 ms, so competing callers do not retry in
                // step. Cancellation during the wait throws after the transaction is already
                // disposed.
                await Task.Delay(Random.Shared.Next(20, 150), ct);
            }
            catch
            {
                // Any other failure also releases the transaction before rethrowing, so the caller
                // never receives or leaks a half-opened one.
                await transaction.DisposeAsync();
                throw;
            }
        }
    }

    /// Numbers off the books - a double somewhere, a parsed figure - are not
    /// always exact to the cent, and an inexact total must not be reported as a
    /// difference.
    internal static decimal Cents(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Builds a name-based UUID in the version 5 layout. The namespace bytes and the UTF-8 name are
    /// hashed with SHA-1, and the version and variant bits are set in the first 16 bytes of the
    /// hash. Because of this, re-running over the same source row yields the same id.
    /// </summary>
    internal static Guid DeterministicId(string name)
    {
        byte[] hash = SHA1.HashData(Namespace.ToByteArray(true).Concat(Encoding.UTF8.GetBytes(name)).ToArray());
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash.AsSpan(0, 16), true);
    }

    private async Task<List<InvoiceRow>> LoadInvoicesAsync(CancellationToken ct)
        => (await _context.Invoices.IgnoreQueryFilters().AsNoTracking()
            .OrderBy(i => i.Id)
            .Select(i => new InvoiceRow(i.Id, i.SyncId, i.OrganizationId, i.AmountPaid, i.StoreCreditApplied))
            .ToListAsync(ct))
        .Select(i => i with { AmountPaid = Cents(i.AmountPaid), StoreCreditApplied = Cents(i.StoreCreditApplied) }).ToList();

    private async Task<List<CustomerRow>> LoadCustomersAsync(CancellationToken ct)
        => (await _context.Customers.IgnoreQueryFilters().AsNoTracking()
            .OrderBy(c => c.Id)
            .Select(c => new CustomerRow(c.Id, c.SyncId, c.OrganizationId, c.StoreCreditBalance))
            .ToListAsync(ct))
        .Select(c => c with { StoreCreditBalance = Cents(c.StoreCreditBalance) }).ToList();

    /// <summary>
    /// Entry deltas are summed exactly as stored, with no cent rounding.
    /// </summary>
    private Task<List<EntryRow>> LoadEntriesAsync(CancellationToken ct)
        => _context.InvoiceLedgerEntries.IgnoreQueryFilters().AsNoTracking()
            .Select(e => new EntryRow(e.InvoiceSyncId, e.CustomerSyncId, e.PaymentSyncId, e.Kind, e.Source, e.PaidDelta, e.CreditDelta, e.CustomerCreditDelta))
            .ToListAsync(ct);

    /// <summary>
    /// An entry with an invoice id counts toward that invoice, and an entry with a customer id
    /// counts toward that customer. An entry with both ids counts toward both, and one with neither
    /// is ignored.
    /// </summary>
    private static (Dictionary<Guid, (decimal, decimal)>, Dictionary<Guid, decimal>) Totals(List<EntryRow> entries)
        => (entries.Where(e => e.InvoiceSyncId != null).GroupBy(e => e.InvoiceSyncId!.Value)
                .ToDictionary(g => g.Key, g => (g.Sum(e => e.PaidDelta), g.Sum(e => e.CreditDelta))),
            entries.Where(e => e.CustomerSyncId != null).GroupBy(e => e.CustomerSyncId!.Value)
                .ToDictionary(g => g.Key, g => g.Sum(e => e.CustomerCreditDelta)));

    /// <summary>
    /// Projections read without tracking, so changes to them are never saved.
    /// </summary>
    private sealed record InvoiceRow(int Id, Guid SyncId, int OrganizationId, decimal AmountPaid, decimal StoreCreditApplied);
    private sealed record CustomerRow(int Id, Guid SyncId, int OrganizationId, decimal StoreCreditBalance);
    private sealed record EntryRow(Guid? InvoiceSyncId, Guid? CustomerSyncId, Guid? PaymentSyncId, InvoiceLedgerKind Kind,
        InvoiceLedgerSource Source, decimal PaidDelta, decimal CreditDelta, decimal CustomerCreditDelta);
}
