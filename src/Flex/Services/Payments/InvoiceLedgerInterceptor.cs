using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging;

namespace Flex.Services.Payments;

/// <summary>
/// Records an <see cref="InvoiceLedgerEntry"/> for every change a save makes to an invoice's
/// settlement position or a customer's store credit balance, in the same save that made the change.
/// </summary>
public sealed class InvoiceLedgerInterceptor : SaveChangesInterceptor
{
    public const int DeviceLedgerVersion = 1;

    private readonly ILogger<InvoiceLedgerInterceptor> _logger;
    private readonly InvoiceLedgerSource _source;

    public InvoiceLedgerInterceptor(
        ILogger<InvoiceLedgerInterceptor> logger,
        InvoiceLedgerSource source = InvoiceLedgerSource.Web)
    {
        _logger = logger;
        _source = source;
    }

    /// <summary>Whether this interceptor is registered on the given context.</summary>
    public static bool IsAttachedTo(DbContext context)
    {
        // Only interceptors registered in the context's options count, so this is true just where
        // this class is in that list.
        var options = context.GetService<IDbContextOptions>().FindExtension<CoreOptionsExtension>();
        return options?.Interceptors?.OfType<InvoiceLedgerInterceptor>().Any() == true;
    }

    public override InterceptionResult<int> SavingChanges(
        DbContextEventData eventData,
        InterceptionResult<int> result)
    {
        Record(eventData.Context);
        // The save's result is returned unchanged, so recording never stops or replaces the save.
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        Record(eventData.Context);
        return ValueTask.FromResult(result);
    }

    private void Record(DbContext? context)
    {
        if (context is not ApplicationDbContext db)
            return;

        // A device sets this while it applies a pull: the server already recorded that movement once,
        // and recording it again would put the same movement into both histories.
        if (_source == InvoiceLedgerSource.Device && db.SuppressSyncFieldUpdates)
            return;

        // Changes are detected once up front so the states and values read below reflect every
        // edit. Auto-detection is then switched off so reading and adding entries does not detect
        // again midway. The finally block restores the caller's setting.
        var autoDetect = db.ChangeTracker.AutoDetectChangesEnabled;
        if (autoDetect)
            db.ChangeTracker.DetectChanges();
        db.ChangeTracker.AutoDetectChangesEnabled = false;

        try
        {
            // Rows this source already added are replaced by the ones collected from this save's
            // changes, so a movement is not recorded twice.
            foreach (var writer in db.ChangeTracker.Entries<InvoiceLedgerEntry>().Where(e =>
                         e.State == EntityState.Added && e.Entity.Source == _source).ToList())
            {
                // Only this source's own unsaved rows are dropped; rows added under another source
                // stay.
                writer.State = EntityState.Detached;
            }

            db.InvoiceLedgerEntries.AddRange(Collect(db, _source));
        }
        catch (Exception ex)
        {
            // A journal that cannot be written must not take the payment with it.
            _logger.LogError(ex, "Invoice ledger: could not record this save's balance changes");
        }
        finally
        {
            db.ChangeTracker.AutoDetectChangesEnabled = autoDetect;
        }
    }

    /// <summary>
    /// The journal rows one save's deltas become.
    /// </summary>
    private static List<InvoiceLedgerEntry> Collect(ApplicationDbContext db, InvoiceLedgerSource source)
    {
        var result = new List<InvoiceLedgerEntry>();

        var invoices = db.ChangeTracker.Entries<Invoice>()
            .Where(Changed)
            .Select(e => (Entry: e, Paid: Delta(e, nameof(Invoice.AmountPaid)),
                                    Credit: Delta(e, nameof(Invoice.StoreCreditApplied))))
            .Where(x => (x.Paid != 0m || x.Credit != 0m) && x.Entry.Entity.SyncId != Guid.Empty)
            .ToList();

        // The customers whose store credit balance moved in this save.
        var customers = db.ChangeTracker.Entries<Customer>()
            .Where(Changed)
            .Select(e => (Entry: e, Position: Delta(e, nameof(Customer.StoreCreditBalance))))
            .Where(x => x.Position != 0m && x.Entry.Entity.SyncId != Guid.Empty)
            .ToList();

        if (invoices.Count == 0 && customers.Count == 0)
            return result;

        var now = DateTime.UtcNow;
        // These are save-wide totals for matching customer movements. For example, invoice credit
        // of +20 and a customer balance of -20 make CreditApplied.
        var written = invoices.Sum(i => i.Credit);
        var paidMoved = invoices.Sum(i => i.Paid);

        var payments = db.ChangeTracker.Entries<InvoicePayment>().Where(Changed).ToList();
        // This includes completed payments this save did not touch, so an earlier payment can
        // still be matched by amount.
        var recorded = db.ChangeTracker.Entries<Payment>()
            .Where(e => e.State != EntityState.Deleted && e.Entity.Status == TransactionStatus.Completed && !e.Entity.IsRefund)
            .ToList();

        foreach (var (entry, paid, credit) in invoices)
        {
            var invoice = entry.Entity;

            void Add(InvoiceLedgerKind kind, decimal paidDelta, decimal creditDelta = 0m, Guid? payment = null)
            {
                result.Add(new InvoiceLedgerEntry
                {
                    SyncId = Guid.NewGuid(),
                    OrganizationId = invoice.OrganizationId,
                    InvoiceSyncId = invoice.SyncId,
                    Kind = kind,
                    Source = source,
                    PaidDelta = paidDelta,
                    CreditDelta = creditDelta,
                    PaymentSyncId = payment,
                    CreatedDate = now
                });
            }

            // On a deleted invoice, Delta runs to zero, so this is minus the credit it held.
            if (credit != 0m)
                Add(entry.State == EntityState.Deleted
                        ? InvoiceLedgerKind.InvoiceDeleted
                        : credit > 0m ? InvoiceLedgerKind.CreditApplied : InvoiceLedgerKind.CreditReleased,
                    paidDelta: 0m, creditDelta: credit);

            if (paid == 0m)
                continue;

            // Per-transaction allocations first, each described by its own movement.
            var rest = paid;
            // Example: paid +100 with one allocation of +60 leaves 40 to classify below.
            foreach (var allocation in payments.Where(p => BelongsTo(p, invoice)))
            {
                var delta = Delta(allocation, nameof(InvoicePayment.Amount));
                if (delta == 0m)
                    continue;
                Add(InvoiceLedgerKind.Payment, paidDelta: delta, payment: allocation.Entity.SyncId);
                rest -= delta;
            }

            if (rest == 0m)
                continue;

            // What the allocations leave is matched to a completed payment of exactly that amount
            // on this invoice; otherwise it is classified by the invoice's own state.
            var payment = recorded.FirstOrDefault(p => p.Entity.Amount == rest &&
                                                       (ReferenceEquals(p.Entity.Invoice, invoice) ||
                                                        (invoice.Id > 0 && p.Entity.InvoiceId == invoice.Id)));

            // The branches are tried in order and the first match decides. A matched payment
            // outranks the invoice's own state.
            var kind = payment is not null
                ? InvoiceLedgerKind.Payment
                : entry.State == EntityState.Deleted
                    ? InvoiceLedgerKind.InvoiceDeleted
                    : entry.State == EntityState.Added && invoice.IsConsolidatedInvoice
                        ? InvoiceLedgerKind.TransferIn
                        : invoice.Status == InvoiceStatus.Consolidated || invoice.ConsolidatedIntoInvoiceId.HasValue
                            ? InvoiceLedgerKind.ConsolidatedSettlement
                            : rest < 0m && customers.Any(c => c.Position == -rest || c.Position == -paidMoved)
                                ? InvoiceLedgerKind.RefundToCredit
                                : InvoiceLedgerKind.Adjustment;

            Add(kind, paidDelta: rest, payment: payment?.Entity.SyncId);
        }

        // Every change on a customer's store credit position is recorded against the customer,
        // classified by the invoice movements of the same save.
        foreach (var (entry, position) in customers)
        {
            result.Add(new InvoiceLedgerEntry
            {
                SyncId = Guid.NewGuid(),
                OrganizationId = entry.Entity.OrganizationId,
                CustomerSyncId = entry.Entity.SyncId,
                Kind = position != 0m && position == -written
                    ? written > 0m ? InvoiceLedgerKind.CreditApplied : InvoiceLedgerKind.CreditReleased
                    : position > 0m && position == -paidMoved
                        ? InvoiceLedgerKind.RefundToCredit
                        : position > 0m
                            ? InvoiceLedgerKind.CreditIssued
                            : InvoiceLedgerKind.CreditReduced,
                Source = source,
                CustomerCreditDelta = position,
                CreatedDate = now
            });
        }

        return result;
    }

    private static bool Changed(EntityEntry e) =>
        e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted;

    private static bool BelongsTo(EntityEntry<InvoicePayment> payment, Invoice invoice) =>
        ReferenceEquals(payment.Entity.Invoice, invoice) ||
        (invoice.Id > 0 && invoice.Id ==
            (payment.State == EntityState.Deleted
                ? payment.OriginalValues.GetValue<int>(nameof(InvoicePayment.InvoiceId))
                : payment.Entity.InvoiceId));

    /// <summary>
    /// What a money column changed by in this save, with both sides rounded through
    /// <see cref="InvoiceLedgerService.Cents"/>. An added row counts from zero, a deleted one to zero.
    /// </summary>
    private static decimal Delta(EntityEntry e, string property)
    {
        var member = e.Property(property);
        // An added row has no original value, so it counts from zero.
        var from = e.State == EntityState.Added ? 0m : InvoiceLedgerService.Cents((decimal)member.OriginalValue!);
        var to = e.State == EntityState.Deleted ? 0m : InvoiceLedgerService.Cents((decimal)member.CurrentValue!);
        return to - from;
    }
}
