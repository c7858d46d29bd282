using System.Linq.Expressions;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    /// <summary>
    /// Membership status + member-discount repricing for job line items, so a
    /// member's job stops being silently re-priced at regular cost by whatever
    /// price happened to be typed into the row.
    /// </summary>
    public static class MemberPricing
    {
        /// <summary>
        /// A membership is active through its expiry date inclusive. A null expiry
        /// means active.
        /// </summary>
        public static bool IsActiveMember(bool isMember, DateTime? membershipExpiresOn,
            DateTime? today = null)
        {
            if (!isMember) return false;
            // Only dates are compared, so a membership expiring today is still active. The default
            // reference date is the local DateTime.Today.
            return !membershipExpiresOn.HasValue
                || membershipExpiresOn.Value.Date >= (today ?? DateTime.Today).Date;
        }

        public static bool IsActiveMember(Customer? customer, DateTime? today = null)
            => customer is not null && IsActiveMember(customer.IsMember, customer.MembershipExpiresOn, today);

        public static async Task<bool> IsCustomerActiveMemberAsync(ApplicationDbContext context,
            int? customerId, CancellationToken ct = default)
        {
            // Null, zero or negative ids mean no customer, and no query is issued.
            if (!customerId.HasValue || customerId.Value <= 0) return false;
            // Global query filters are bypassed, so a customer excluded by them still resolves. A
            // missing customer yields false.
            var c = await context.Customers.IgnoreQueryFilters().AsNoTracking()
                .Where(c => c.Id == customerId.Value)
                .Select(c => new { c.IsMember, c.MembershipExpiresOn })
                .FirstOrDefaultAsync(ct);
            return c is not null && IsActiveMember(c.IsMember, c.MembershipExpiresOn);
        }

        public static async Task<bool> IsJobCustomerActiveMemberAsync(ApplicationDbContext context,
            int jobId, CancellationToken ct = default)
        {
            // A missing job yields no customer id, which then yields false.
            var customerId = await context.Jobs.IgnoreQueryFilters().AsNoTracking()
                .Where(j => j.Id == jobId)
                .Select(j => j.CustomerId)
                .FirstOrDefaultAsync(ct);
            return await IsCustomerActiveMemberAsync(context, customerId, ct);
        }

        /// <summary>
        /// Parses a stored "Member Price" property value: non-numeric or
        /// non-positive values are treated as unset. Prices round to cents.
        /// </summary>
        public static decimal? ParseMemberPrice(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw) || !decimal.TryParse(raw, out var d)) return null;
            // Rounding happens before the positivity check, so a value that rounds to zero counts
            // as unset.
            d = PriceTierFormula.RoundToCent(d);
            return d > 0 ? d : null;
        }

        /// <summary>
        /// Parsed Member Price properties for N templates in one scoped query.
        /// Only templates carrying a positive parseable price appear in the result.
        /// </summary>
        public static async Task<Dictionary<int, decimal>> GetItemMemberPricesAsync(
            ApplicationDbContext context, IEnumerable<int> itemTemplateIds,
            CancellationToken ct = default)
        {
            // Duplicate ids are collapsed, and an empty input returns without querying.
            var ids = itemTemplateIds.Distinct().ToList();
            var map = new Dictionary<int, decimal>();
            if (ids.Count == 0) return map;

            var props = await context.ItemTemplateProperties.AsNoTracking()
                .Where(p => ids.Contains(p.ItemTemplateId) && p.PropertyName == "Member Price")
                .Select(p => new { p.Id, p.ItemTemplateId, p.PropertyValue })
                .ToListAsync(ct);

            // a template may carry more than one member-price property — the
            // lowest property Id wins
            foreach (var p in props.OrderBy(r => r.Id))
            {
                // Only a successful parse fills the slot. An unparseable or non-positive lower-Id
                // value does not block a later valid one.
                if (map.ContainsKey(p.ItemTemplateId)) continue;
                if (ParseMemberPrice(p.PropertyValue) is { } mp)
                    map[p.ItemTemplateId] = mp;
            }
            return map;
        }

        public static async Task<decimal?> GetItemMemberPriceAsync(ApplicationDbContext context,
            int itemTemplateId, CancellationToken ct = default)
            => (await GetItemMemberPricesAsync(context, new[] { itemTemplateId }, ct))
               .TryGetValue(itemTemplateId, out var p) ? p : null;

        /// <summary>
        /// The template's regular unit price (the "Unit Price" property — first
        /// Id wins).
        /// </summary>
        public static async Task<decimal?> GetItemBasePriceAsync(ApplicationDbContext context,
            int itemTemplateId, CancellationToken ct = default)
        {
            var raw = await context.ItemTemplateProperties.AsNoTracking()
                .Where(p => p.ItemTemplateId == itemTemplateId && p.PropertyName == "Unit Price")
                .OrderBy(p => p.Id)
                .Select(p => p.PropertyValue)
                .FirstOrDefaultAsync(ct);
            // Unlike the member price, this is neither rounded nor checked for being positive.
            return raw is not null && decimal.TryParse(raw, out var d) ? d : null;
        }

        /// <summary>
        /// The authoritative unit price for a template line on a job. One-off
        /// miscellaneous items and parent (group-header) templates reprice to the
        /// client's posted value. Everything else reprices from the template list
        /// price: the member price for an active member (falling back to the
        /// regular price when none is set), else the regular price.
        /// </summary>
        public static async Task<MemberLinePrice> ResolveItemLinePriceAsync(
            ApplicationDbContext context, int itemTemplateId, bool activeMember,
            decimal? postedUnitPrice, CancellationToken ct = default)
        {
            var flags = await context.ItemTemplates.IgnoreQueryFilters().AsNoTracking()
                .Where(t => t.Id == itemTemplateId)
                .Select(t => new { t.IsMiscItem, t.IsParentTemplate })
                .FirstOrDefaultAsync(ct);

            // A template that no longer resolves keeps the posted price and is flagged neither
            // member-priced nor overridden.
            if (flags is null || flags.IsMiscItem || flags.IsParentTemplate)
                return new MemberLinePrice(postedUnitPrice ?? 0m, false, false);

            // The regular price is fetched even for members, so that a posted regular price is
            // recognised and replaced by the member price.
            var regular = await GetItemBasePriceAsync(context, itemTemplateId, ct);
            // For a non-member, the member price stays null. A posted value equal to the
            // template's member price then matches nothing and is locked as an override.
            var member = activeMember
                ? await GetItemMemberPriceAsync(context, itemTemplateId, ct)
                : null;
            return ResolveLinePrice(regular, member, postedUnitPrice);
        }

        /// <summary>
        /// The customer labor rate for a labor line: the rate's own member
        /// figure for an active member (falling back to hourly * multiplier when
        /// unset), else hourly * multiplier. Unknown/removed rate falls back to
        /// the line's posted customer rate.
        /// </summary>
        public static MemberLinePrice ResolveLaborLineRate(LaborRate? rate, bool activeMember,
            decimal? postedCustomerRate, decimal multiplier = 1m)
        {
            if (rate is null)
                return new MemberLinePrice(postedCustomerRate ?? 0m, false, false);
            // The multiplier applies to both figures. With hourly 80, member 70 and multiplier
            // 1.5, the rates are 120 and 105, and a posted rate must match these scaled values to
            // avoid being treated as an override.
            var hourly = rate.HourlyRate * multiplier;
            decimal? member = activeMember && rate.MemberRate.HasValue
                ? rate.MemberRate.Value * multiplier : null;
            return ResolveLinePrice(hourly, member, postedCustomerRate);
        }

        /// <summary>
        /// LaborRate row fetch + <see cref="ResolveLaborLineRate(LaborRate?, bool, decimal?, decimal)"/>
        /// for callers that only hold the rate's id. The fetch is scoped to the
        /// job's organization: a rate id belonging to another organization falls
        /// back to the posted customer rate.
        /// </summary>
        public static async Task<MemberLinePrice> ResolveLaborLineRateAsync(
            ApplicationDbContext context, int? laborRateId, int organizationId,
            bool activeMember, decimal? postedCustomerRate, decimal multiplier = 1m,
            CancellationToken ct = default)
        {
            LaborRate? rate = null;
            // A null or non-positive id, or a rate from another organization, leaves the rate null
            // and falls back to the posted rate.
            if (laborRateId.HasValue && laborRateId.Value > 0)
                rate = await context.LaborRates.AsNoTracking()
                    .FirstOrDefaultAsync(r => r.Id == laborRateId.Value
                        && r.OrganizationId == organizationId, ct);
            return ResolveLaborLineRate(rate, activeMember, postedCustomerRate, multiplier);
        }

        /// <summary>
        /// Resolves pricing for a newly created template line and writes the
        /// derived fields onto it.
        /// </summary>
        public static async Task ApplyToNewJobItemAsync(ApplicationDbContext context,
            JobItem line, bool activeMember, decimal? postedUnitPrice,
            CancellationToken ct = default)
        {
            var resolved = await ResolveItemLinePriceAsync(
                context, line.ItemTemplateId, activeMember, postedUnitPrice, ct);
            line.UnitPrice = resolved.UnitPrice;
            line.IsMemberPrice = resolved.IsMemberPrice;
            line.IsPriceOverridden = resolved.IsManualOverride;
        }

        /// <summary>
        /// Resolves pricing for a newly created labor line and writes the rate
        /// fields onto it. A line carrying a CustomerPriceOverride is not flagged
        /// as member-priced.
        /// </summary>
        public static void ApplyToNewLaborItem(LaborItem line, LaborRate? rate,
            bool activeMember, decimal? postedCustomerRate, decimal multiplier = 1m)
        {
            var resolved = ResolveLaborLineRate(rate, activeMember, postedCustomerRate, multiplier);
            line.CustomerRate = resolved.UnitPrice;
            // A CustomerPriceOverride suppresses the member flag even when the resolved rate is
            // the member rate.
            line.IsMemberPrice = resolved.IsMemberPrice && !line.CustomerPriceOverride.HasValue;
        }

        /// <summary>
        /// Applies an explicit price edit to a template line: the price is locked
        /// against repricing (IsPriceOverridden) when it differs from the resolved
        /// price. Lines without a resolved price just clear IsMemberPrice.
        /// </summary>
        public static void ApplyEditedItemPrice(JobItem line, decimal newUnitPrice,
            decimal? resolvedPrice)
        {
            if (resolvedPrice.HasValue)
            {
                // Editing back to exactly the resolved price clears the lock, but IsMemberPrice is
                // not restored to true here.
                line.IsPriceOverridden = newUnitPrice != resolvedPrice.Value;
                if (line.IsPriceOverridden) line.IsMemberPrice = false;
            }
            else
            {
                // IsPriceOverridden is left unchanged when no resolved price is known.
                line.IsMemberPrice = false;
            }
            line.UnitPrice = newUnitPrice;
        }

        /// <summary>
        /// The regular-versus-member decision, nullable-aware. A member gets the
        /// member price when one is set, else the regular price; any other client
        /// gets the regular price. A posted price that matches neither (and isn't
        /// a zero posted where no regular price exists) was typed deliberately —
        /// a manual override the caller must preserve and lock.
        /// </summary>
        internal static MemberLinePrice ResolveLinePrice(decimal? regular, decimal? member,
            decimal? posted)
        {
            // A posted price counts as not deliberately typed when it is absent, equals either
            // list price, or is zero with no regular price. For example, with regular 50 and
            // member 45, posting 50 or 45 leaves the line to be repriced, while posting 40 is kept
            // as an override.
            var unset = posted is null
                || posted == regular
                || posted == member
                || (regular == null && posted == 0m);
            if (unset)
                return member.HasValue
                    ? new MemberLinePrice(member.Value, true, false)
                    : new MemberLinePrice(posted ?? regular ?? 0m, false, false);
            // The line is only flagged as a manual override when a list price existed to differ
            // from. A typed price with no list prices is kept but not locked.
            return new MemberLinePrice(posted!.Value, false, regular.HasValue || member.HasValue);
        }
    }
}
