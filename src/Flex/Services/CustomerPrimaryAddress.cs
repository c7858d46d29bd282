using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    /// <summary>
    /// Keeps a customer's flat <c>Customer.Address/City/State/PostalCode</c> snapshot derived from its
    /// <see cref="CustomerAddress"/> book, which stays the source of truth. Pure-functional selection +
    /// mirror rules, plus an idempotent <c>EnsureAsync</c> self-heal for legacy customers that have a flat
    /// address but no address-book rows.
    /// </summary>
    public static class CustomerPrimaryAddress
    {
        /// <summary>
        /// Already-resolved primary, or null. Preference: the active book row whose flat values match the
        /// customer (covers the two-rows-stamped-primary case) -> first IsMailingAddress active row (lowest
        /// CreatedDate, then Id) -> oldest active. Null only when no active row.
        /// </summary>
        public static CustomerAddress Choose(Customer customer, IEnumerable<CustomerAddress> addresses)
        {
            // Id breaks ties between rows with the same CreatedDate, so the choice is stable.
            var book = addresses
                .Where(a => a.IsActive)
                .OrderBy(a => a.CreatedDate)
                .ThenBy(a => a.Id)
                .ToList();

            if (book.Count == 0)
            {
                return null;
            }

            // A blank flat address skips matching. Otherwise Norm would let a blank book row match
            // blank flats.
            if (!string.IsNullOrWhiteSpace(customer.Address))
            {
                // Matching uses only Address, City and PostalCode, trimmed and case-insensitive.
                // State and Address2 are ignored. For example, "12 Main St " matches "12 main st".
                var byFlat = book.FirstOrDefault(a => MatchesFlat(customer, a));
                if (byFlat != null)
                {
                    return byFlat;
                }
            }

            return book.FirstOrDefault(a => a.IsMailingAddress)
                ?? book[0];
        }

        public static bool MatchesFlat(Customer customer, CustomerAddress a)
            => string.Equals(Norm(a.Address), Norm(customer.Address), StringComparison.OrdinalIgnoreCase)
            && string.Equals(Norm(a.City), Norm(customer.City), StringComparison.OrdinalIgnoreCase)
            && string.Equals(Norm(a.PostalCode), Norm(customer.PostalCode), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Copy the primary's values into the flat fields (null primary -> null the flats). Country is
        /// never nulled: only overwritten when the primary actually carries one (keeps existing behavior).
        /// </summary>
        public static void Mirror(Customer customer, CustomerAddress primary)
        {
            customer.Address = primary?.Address;
            customer.Address2 = primary?.Address2;
            customer.City = primary?.City;
            customer.State = primary?.State;
            customer.PostalCode = primary?.PostalCode;

            // Country is only ever overwritten, never cleared. A null primary takes the null
            // branch, but the ?? keeps the existing Country. A primary with no Country skips the
            // branch entirely.
            if (primary?.Country != null || primary == null)
            {
                customer.Country = primary?.Country ?? customer.Country;
            }
        }

        /// <summary>
        /// Enforce "exactly one IsPrimary" across <paramref name="addresses"/> and re-mirror the flats.
        /// Doesn't touch IsMailingAddress (only one is primary at a time, so billing can't collide).
        /// Returns true if anything changed. Callers save the context.
        /// </summary>
        public static bool SetPrimary(Customer customer, IEnumerable<CustomerAddress> addresses, CustomerAddress primary)
        {
            var changed = false;

            foreach (var a in addresses)
            {
                // Matching is by reference, so primary must be the same instance held in
                // addresses. A separately loaded copy with the same Id would leave every row
                // unstamped.
                var want = ReferenceEquals(a, primary);
                if (a.IsPrimary != want)
                {
                    a.IsPrimary = want;
                    changed = true;
                }
            }

            // This covers a primary that is not in addresses. It is still stamped, even though the
            // loop never visited it.
            if (primary != null && !primary.IsPrimary)
            {
                primary.IsPrimary = true;
                changed = true;
            }

            // Mirror runs only when the flats differ, so an unchanged record does not report a
            // change. FlatEquals skips Country when the primary has none, which matches Mirror
            // leaving it alone.
            if (!FlatEquals(customer, primary))
            {
                Mirror(customer, primary);
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Self-heal run on every edit of a customer: stamps a primary when the book has none, keeps a single
        /// primary when several rows are stamped (preferring the one matching the flats), or — for a legacy
        /// customer with a flat address but no book rows — seeds a "Primary Address" mailing+primary row from
        /// the flats. No-op when neither exists (never fabricate an address). Saves only when something changed.
        /// </summary>
        public static async Task EnsureAsync(ApplicationDbContext context, int customerId, int orgId, string actorEmail, CancellationToken ct = default)
        {
            // The organization filter means an Id from another organization returns silently.
            var customer = await context.Customers
                .FirstOrDefaultAsync(c => c.Id == customerId && c.OrganizationId == orgId, ct);

            if (customer == null)
            {
                return;
            }

            // Only active rows are loaded, so inactive rows keep whatever IsPrimary they have.
            var book = await context.CustomerAddresses
                .Where(a => a.CustomerId == customerId && a.IsActive)
                .ToListAsync(ct);

            var changed = false;

            if (book.Count == 0)
            {
                // With no rows and no flat address there is nothing to seed, so nothing is saved.
                if (string.IsNullOrWhiteSpace(customer.Address))
                {
                    return;
                }

                context.CustomerAddresses.Add(new CustomerAddress
                {
                    CustomerId = customerId,
                    CustomerSyncId = customer.SyncId == Guid.Empty ? (Guid?)null : customer.SyncId,
                    Name = "Primary Address",
                    Address = customer.Address,
                    Address2 = customer.Address2,
                    City = customer.City,
                    State = customer.State,
                    PostalCode = customer.PostalCode,
                    Country = customer.Country,
                    IsPrimary = true,
                    IsMailingAddress = true,
                    IsActive = true,
                    CreatedBy = actorEmail,
                    RowVersion = BitConverter.GetBytes(0)
                });
                changed = true;
            }
            else
            {
                var stampedPrimaries = book
                    .Where(a => a.IsPrimary)
                    .OrderBy(a => a.CreatedDate)
                    .ThenBy(a => a.Id)
                    .ToList();

                if (stampedPrimaries.Count == 0)
                {
                    // This is never null here, because book is non-empty and holds only active
                    // rows.
                    Choose(customer, book).IsPrimary = true;
                    changed = true;
                }
                else if (stampedPrimaries.Count > 1)
                {
                    // With several stamped rows, the one matching the flats is kept, else the
                    // oldest by CreatedDate then Id.
                    var keep = stampedPrimaries.FirstOrDefault(a => MatchesFlat(customer, a)) ?? stampedPrimaries[0];
                    foreach (var a in stampedPrimaries.Where(a => !ReferenceEquals(a, keep)))
                    {
                        a.IsPrimary = false;
                    }
                    changed = true;
                }
            }

            if (changed)
            {
                await context.SaveChangesAsync(ct);
            }
        }

        private static bool FlatEquals(Customer c, CustomerAddress a)
        {
            if (a == null)
            {
                // Country is not checked here because Mirror never nulls it.
                return c.Address == null && c.Address2 == null && c.City == null
                    && c.State == null && c.PostalCode == null;
            }

            return c.Address == a.Address
                && c.Address2 == a.Address2
                && c.City == a.City
                && c.State == a.State
                && c.PostalCode == a.PostalCode
                && (a.Country == null || c.Country == a.Country);
        }

        // Compare/match on trimmed values; keep originals stored.
        private static string Norm(string s) => (s ?? string.Empty).Trim();
    }
}
