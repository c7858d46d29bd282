using System.Threading;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Flex.Services.Pricing;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    /// <summary>
    /// Answers "what is already on an invoice, and what is left to bill?" for the
    /// invoice feature (read-side, no behavior change).
    ///
    ///   - Invoice is a real normal-job model — JobId nullable, NotePad,
    ///     CustomerName, DeletedByUserName — with an admin UI, a real detail page and a
    ///     sales-order-safe creation guard.
    ///   - Standalone invoices — create with the job optional.
    ///   - Generate Invoice — wholesale materialization,
    ///     the fulfillment dependency, finalization and the
    ///     Counter Sales auto-publish.
    ///   - THIS SERVICE is the shared brick the others build on.
    ///
    /// This is the brick that everything else leans on: a definitive
    /// answer to "what is already on an invoice, and what is left to bill?"
    ///
    /// THE STAMP, and where it stops: InvoiceItem carries JobItemId/PropertyItemId/
    /// LaborItemId/FormulaId/ChargeId, stamped at creation, with a unique index on each.
    /// The tier-credit variation reuses VariationId so the join
    /// carries no dead columns. Tier credits are NEGATIVE line items
    /// description "Tier price adjustment", amount = -unitPrice * qty) that have NO
    /// stamp
    /// (there is no stampable job line to credit) — they are recognized by the Charge's
    /// group, whose single description exists only for these lines.
    ///
    /// BILLED PRESENCE VERSUS BILLED QUANTITY: the stamps answer "which job line does
    /// this invoice line bill?" and so recognize PRESENCE — transient, a line is
    /// readable once any NON-voided line stamps it, immutable, a total invoice. Generate Invoice
    /// asks the finer question of how MANY units are billed. That count is persisted:
    /// the estimating-unit column Quantity2 where the line has one (material, labor,
    /// charge), Variation.Quantity otherwise (a size is 1:1 with being invoiced).
    /// ComputeUnbilledDelta fills it in on every line an older invoice left
    /// unstamped or at 1 — reading the credited quantity from its paired negative tier
    /// credit, which per its own description is "X qty at higher tier", so that count
    /// survived the very wholesale materialization later lines discarded. Stamps still
    /// decide which invoice owns a line; they just stop being mistaken for a quantity.
    ///
    /// A NULL id means "not specifically stamped": the invoice was created before stamping,
    /// or it bills a line with no stampable identity (derived material and derived labor
    /// under the JOB_CLOSE tier trigger — those rows leave FormulaId and LaborItemId
    /// NULL). One line with no stamp makes the WHOLE GROUP transient (readable, never
    /// authoritative), and a not-demonstrably-voided invoice counts as billed (never
    /// countable) — over-billing is the worst outcome here.
    ///
    /// READ-SIDE TERRITORY: voided is treated as demonstrably gone, so until void
    /// inversion lands a sold-then-voided line
    /// reads as billed. Ordinary payment states — including bounced, see the
    /// paymentStates comment below — do not count.
    /// </summary>
    public interface IInvoicedLineService
    {
        /// <summary>
        /// Description prefix that marks an invoice line as a tier credit.
        /// </summary>
        public const string TierCreditDescriptionPrefix = "Tier price adjustment";

        /// <summary>
        /// Unbilled delta = current job lines MINUS the combined invoiced sets.
        /// Read-only; never writes job, task, variation, inventory or payment tables.
        /// Does not stamp prices — callers that need resolution supply it. MUST NOT
        /// carry the expected tier credits.
        ///
        /// PRICES: explicitly-null return exactly as ComputeUnbilledDeltaAsync — see that
        /// method for the assumes-explicit-null contract and the PRICE SEAM note at
        /// IItemPricingService. This shape cannot resolve, so its callers — invoice
        /// creation and simulation, and delta reporting — must be null-clean, which invoice creation
        /// is (it pre-resolves and stamps before BuildChargeMapFromDelta and
        /// ComputeUnbilledDelta). DERIVED MATERIAL: always reported UNSTAMPED (the
        /// pre-IsDerived check below), so callers that treat a stamped line as
        /// authoritative must exclude and reconcile derived material; compare
        /// Generate Invoice, which excludes it from this delta and recomputes it via reconcile.
        /// </summary>
        public UnbilledDelta ComputeUnbilledDelta(Job job, BilledLineSets billed);

        /// <summary>
        /// ComputeUnbilledDelta with PRICING RESOLUTION folded into everysibility method:
        /// when job lines carry a null PurchasePrice ("CURRENT prices"),
        /// resolve against the catalog and stamp PurchasePriceSnapshot(At)
        /// in memory — never saved (read-only, brick rule) — so the delta's amounts
        /// carry the CURRENT each line's hash is computed with, AND the invoice's
        /// STORED "as of" price when that invoice line carries one. A stored as-of
        /// price that disagrees with what the catalog would charge NOW is tagged
        /// PriceChangedSinceQuote — read-side tagging only, the stored value is never
        /// overwritten.
        ///
        /// resolvedPrices CONTRACT: a caller that has already resolved pricing (the
        /// quote TotalDelta job hash pass) supplies the line id → price map to snapshot
        /// without recomputing. Prices may be explicitly NULL ("no price found" must
        /// survive an in-memory stamp unchanged); missing ids are skipped. The
        /// no-resolvedPrices path (Generate Invoice) reads UNSTAMPED lines through
        /// PurchasePriceSnapshot ?? the job's now-stored effective resolved price
        /// (per-line priceResolutionLog entries feed each line's EffectiveBasis): a
        /// count-only edit has already restamped each body from the resolver, so the
        /// stored value IS the current catalog price, and the snapshot rules above can
        /// no longer misread that current-ness as a price quoted at add. Only a line
        /// that somehow carries no effective price — unresolved postings that still show
        /// on the job, a pre-resolution-assertions row, a catalog removed without
        /// reconciliation — resolves through
        /// the pricing service and is stamped write-through into the line's priceResolutionLog
        /// entry. EffectiveBasis is a DISPLAY tag only — amounts always price by the
        /// quantity billed NOW, so snapshot price AND tiered formula compose.
        /// (The brick's quote/bundle ladder chain remains
        /// future work.)
        ///
        /// PRICE SEAM: stamping repoints the UnbilledDelta record fields only; job
        /// lines stay untouched, so hash callers — which share the job lines with
        /// TotalDelta — must pass an `override` map or their hash diverges from
        /// TotalDelta.
        /// </summary>
        public System.Threading.Tasks.Task<UnbilledDelta> ComputeUnbilledDeltaAsync(
            Job job,
            BilledLineSets billed,
            System.Collections.Generic.IReadOnlyDictionary<int, decimal?> resolvedPrices,
            System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// The combined set: every unvoided line an invoice has ever charged,
        /// UNION'd across all of a job's invoices. Read-only. Called with the Estimate's
        /// own sheet (JobEstimateService.FillQuoteMetadataAsync) too — which always quotes
        /// AGAINST a job, so its work is deliberately kept.
        ///
        /// THE WORK GATE (brick rule: invoice state only): a JOB_CLOSE tier credit — the
        /// one an invoice CHARGES because the job hit a quantity — is billed only if the
        /// invoice shows the work it talks about. An invoice whose lines include its
        /// NormalInvoice NumberedSequence PARENT (taken only when job.ItemId != null) is the Generate
        /// Invoice shape and always shows work. An invoice billing a tier the job has
        /// PROGRESSED through is equally unconditional: a line credited "at higher tier"
        /// plainly existed on the job at the time. Only the ambiguous case is gated — the
        /// quantity is on the invoice but no tier was charged — and it is billed only when
        /// some non-voided line group is stamped (the standalone shape). The instance this
        /// repairs already left production; a future lookalike (a divert/safety valve
        /// merging an orphan onto a job) meets the same gate. Worst is a job-less invoice
        /// billing AGAINST nothing: over-count, the transient direction, i.e. under-charge
        /// — a judged substitute for crediting nothing at all.
        /// </summary>
        public System.Threading.Tasks.Task<BilledLineSets> GetBilledLineSetsAsync(
            int jobId, System.Threading.CancellationToken cancellationToken = default);
    }
}
