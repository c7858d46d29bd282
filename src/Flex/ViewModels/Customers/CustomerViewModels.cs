using System.ComponentModel.DataAnnotations;
using Flex.Models;
using Flex.ViewModels.Requests;

namespace Flex.ViewModels.Customers
{
    /// <summary>
    /// Request payload for creating or updating a customer.
    /// </summary>
    public class SaveCustomerRequest
    {
        /// <summary>Display name; required (max 200 chars).</summary>
        [Required, StringLength(200)]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// StringLength, EmailAddress and Phone all accept null, so these optional fields are
        /// checked only when a value is supplied.
        /// </summary>
        [StringLength(200)] public string? CompanyName { get; set; }
        /// <summary>
        /// This enum and the ones below are not nullable. An omitted value binds to the member with
        /// value 0, not to "unchanged".
        /// </summary>
        public CustomerType CustomerType { get; set; }
        [StringLength(100)] public string? PrimaryContact { get; set; }
        [EmailAddress, StringLength(256)] public string? Email { get; set; }
        [Phone, StringLength(20)] public string? Phone { get; set; }
        [Phone, StringLength(20)] public string? MobilePhone { get; set; }
        [StringLength(200)] public string? Address { get; set; }
        [StringLength(200)] public string? Address2 { get; set; }
        [StringLength(100)] public string? City { get; set; }
        [StringLength(50)] public string? State { get; set; }
        [StringLength(20)] public string? PostalCode { get; set; }
        [StringLength(100)] public string? Country { get; set; }
        [StringLength(50)] public string? TaxId { get; set; }
        /// <summary>
        /// Nullable, unlike IsActive. What null means for the stored flag is decided by the
        /// service.
        /// </summary>
        public bool? IsTaxExempt { get; set; }

        /// <summary>
        /// Membership flag. Null on existing callers (every code path that
        /// did not opt in) means "preserve the current value"; pass false to clear, true to set.
        /// Setting this to true does not populate <see cref="MembershipExpiresOn"/> — that value is
        /// seeded by the service from the tenant's default annual lifecycle setting
        /// (<see cref="Flex.Models.TenantSetting.DefaultMembershipLifecycleMonths"/>) unless
        /// the caller also supplies a non-null date.
        /// </summary>
        public bool? IsMember { get; set; }

        /// <summary>
        /// Explicit membership expiration date. When null and <see cref="IsMember"/> is true on a
        /// create, the service computes a default from CreatedAt + lifecycle months; when null on
        /// an edit, the existing value is preserved.
        /// </summary>
        public DateTime? MembershipExpiresOn { get; set; }
        public PriceTier PriceTier { get; set; }
        public PaymentTerms PaymentTerms { get; set; }
        /// <summary>
        /// No range attribute, so model validation lets a negative or zero limit through.
        /// </summary>
        public decimal CreditLimit { get; set; }
        public CustomerStatus CustomerStatus { get; set; }
        /// <summary>
        /// Defaults to true, so a payload that omits it asks for an active customer. There is no
        /// null "preserve" state here, unlike IsMember.
        /// </summary>
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Optional dispatcher-facing call-ahead warning.
        /// Trimmed and capped at 1000 characters by the service; null or blank
        /// remains a valid customer edit and is treated as "clear warning" by the structural
        /// compare. Editable by every customer-edit caller (the customers backend exposes the
        /// dedicated <c>[CustomerWarningRole]</c> read/edit privilege for downstream consumers,
        /// but the entity-edit path does not require the warning role on its own — the warning
        /// is part of the customer record alongside <see cref="PaymentTerms"/> and
        /// <see cref="CreditLimit"/>, which were already editable by customer-edit callers).
        /// </summary>
        [StringLength(1000)] public string? WarningNotes { get; set; }

        /// <summary>
        /// Unlike WarningNotes, no StringLength is applied, so model validation does not bound the
        /// length.
        /// </summary>
        public string? Notes { get; set; }

        /// <summary>
        /// Per-user RowVersion snapshot the caller's edit was based on, used by the structural
        /// no-op short-circuit to classify "nothing changed"
        /// as success rather than a concurrency conflict when a stale tab triggers an unrelated
        /// RowVersion advance. Null on legacy callers; the service no-op short-circuit runs only
        /// when both this and <see cref="Customer.RowVersion"/> are non-null.
        ///
        /// <para>Populated from <c>CustomerEditViewModel.RowVersion</c> by
        /// <c>CustomerEditPage.OnSaveAsync</c> and Base64-decoded into the wire DTO's byte[]
        /// representation by the desktop API client; staying a byte[] here keeps the service
        /// layer EF-agnostic.</para>
        /// </summary>
        public byte[]? RowVersion { get; set; }

        /// <summary>
        /// Inline multi-address replacement for the customer being edited.
        /// Null = "application did not request an address replacement; leave the existing
        /// <see cref="CustomerAddress"/> rows alone." The service tightens this contract so a
        /// safe rules-of-one-primary check replaces the existing list when non-null. Each
        /// entry carries the trimmed flags and fields after the full-page validator has
        /// already run (so duplicate primaries, etc., have been rejected before this field is
        /// set). Service-side replace overlay still applies: the submitted list replaces
        /// the full collection atomically.
        /// </summary>
        public List<CustomerAddressInput>? Addresses { get; set; }

        /// <summary>
        /// Customer-scoped lead-source tags for the customer being edited.
        /// Null = "application did not request a tag change; leave the
        /// existing CustomerLeadSource join rows alone." When the list is non-null the service
        /// applies it through the StandardChildUpdateTemplate so cross-tenant tag ids,
        /// inactive tags, and JunkedAtUtc tags are rejected before the parent page unloads.
        /// Cancel / navigation-away never reaches the service so the existing tags remain
        /// the persisted set. Each entry is a stable name (the join table's display-name
        /// column); the desktop payload carries names only because LeadSource rows are
        /// per-tenant and ids may differ from the page's preloaded options when restored
        /// drafts cross tenants.
        /// </summary>
        public List<string>? TagNames { get; set; }

        /// <summary>
        /// Lead-source selection for the customer being edited.
        /// Replaces the old free-text
        /// <c>Customer.LeadSource</c> column with a normalized lookup. Three forms:
        /// <list type="bullet">
        ///   <item><description>Null: leave the existing <c>LeadSourceId</c> alone (legacy / no-pick callers).</description></item>
        ///   <item><description>Clear: set <c>LeadSourceId</c> null.</description></item>
        ///   <item><description>ById or ByName: resolve to a canonical row, creating one if absent. Unique by tenant + trimmed case-insensitive name.</description></item>
        /// </list>
        /// </summary>
        public LeadSourceSelection? LeadSource { get; set; }
    }

    /// <summary>
    /// Result of a Customer create / update operation (mirrors the other write-result shapes).
    /// </summary>
    public class CustomerWriteResult
    {
        /// <summary>
        /// Success is the only outcome Ok produces. Every other outcome comes from Fail or an
        /// initializer.
        /// </summary>
        public CustomerWriteOutcome Outcome { get; set; }
        public Customer? Customer { get; set; }
        public string? Message { get; set; }
        public Exception? Error { get; set; }

        /// <summary>
        /// Field-keyed messages. The same field may appear more than once, and neither factory
        /// fills the list.
        /// </summary>
        public List<(string field, string message)> ValidationErrors { get; set; } = new();

        /// <summary>
        /// Sets no Message, so a success toast must supply its own copy.
        /// </summary>
        public static CustomerWriteResult Ok(Customer customer)
            => new() { Outcome = CustomerWriteOutcome.Success, Customer = customer };
        /// <summary>
        /// Leaves Customer null even when the failure concerns a known customer.
        /// </summary>
        public static CustomerWriteResult Fail(CustomerWriteOutcome outcome, string? message = null, Exception? error = null)
            => new() { Outcome = outcome, Message = message, Error = error };
    }

    /// <summary>
    /// Input row for the full-page add/edit customer flow's multi-address section.
    /// The application flow populates these from the inline editor below; the
    /// service-side multi-add / multi-edit code path builds the corresponding
    /// <see cref="Flex.Models.CustomerAddress"/> rows inside the same tenant transaction
    /// that persists the customer. <see cref="Id"/> is non-null only on edits; null on creates.
    /// </summary>
    public class CustomerAddressInput
    {
        /// <summary>Null on a create row; set on an edit row that targets a CustomerAddress id.</summary>
        public int? Id { get; set; }

        /// <summary>
        /// None of these strings carry annotations; the page validator checks them. Name, State and
        /// Country are left out of IsBlank, so a row holding only those still counts as blank.
        /// </summary>
        public string? Name { get; set; }

        public string? Address { get; set; }

        public string? Address2 { get; set; }

        public string? City { get; set; }

        public string? State { get; set; }

        public string? PostalCode { get; set; }

        public string? Country { get; set; }

        /// <summary>
        /// Plain bool per row. The one-primary rule spans the whole list and is checked by the page
        /// validator and the service, not here.
        /// </summary>
        public bool IsPrimary { get; set; }
        public bool IsMailingAddress { get; set; }

        /// <summary>
        /// Convenience accessor for the UI editor — true when every visible address field is
        /// effectively empty. The page surfaces an inline validation summary pointing at unfilled
        /// rows so the staff user knows to remove a blank row or fill it before saving.
        /// </summary>
        public bool IsBlank => string.IsNullOrWhiteSpace(Address)
                               && string.IsNullOrWhiteSpace(Address2)
                               && string.IsNullOrWhiteSpace(City)
                               && string.IsNullOrWhiteSpace(PostalCode);
    }

    /// <summary>
    /// Result of <c>ICustomerService.DeleteAsync</c>. Either the customer was deleted (Success)
    /// or it was blocked by jobs / invoices / finance entries (HasJobs / HasInvoices /
    /// HasTransactions) — or the full-page delete contract added one more blocker shape: the
    /// customer is referenced by Sales Orders. The desktop UI uses <see cref="Outcome"/> to pick
    /// the alert copy and (for the blocked cases) the navigation target (jobs list vs invoices
    /// list).
    /// </summary>
    public class CustomerDeleteResult
    {
        /// <summary>
        /// Blocked is the only outcome that fills Blockers. Ok and Fail leave the list empty.
        /// </summary>
        public CustomerDeleteOutcome Outcome { get; set; }
        public Customer? Customer { get; set; }
        public string? Message { get; set; }
        public Exception? Error { get; set; }

        /// <summary>
        /// Deterministic list of blocker phrases for the contractual messages — Jobs /
        /// Invoices / Sales Orders, in that order. Each entry is the count plural formatted
        /// (e.g. <c>"1 Invoice"</c> or <c>"3 Jobs"</c>). Always populated for the Blocked
        /// outcome; empty otherwise.
        /// </summary>
        public List<string> Blockers { get; set; } = new();

        /// <summary>
        /// Blockers stays at its empty default on success.
        /// </summary>
        public static CustomerDeleteResult Ok(Customer customer, string message)
            => new() { Outcome = CustomerDeleteOutcome.Success, Customer = customer, Message = message };
        /// <summary>
        /// Stores the caller's list as given, without copying or sorting. The caller must build it
        /// in Jobs, Invoices, Sales Orders order.
        /// </summary>
        public static CustomerDeleteResult BlockedBy(Customer customer, List<string> blockers, string message)
            => new() { Outcome = CustomerDeleteOutcome.Blocked, Customer = customer, Blockers = blockers, Message = message };
        /// <summary>
        /// Customer stays null and Blockers stays empty.
        /// </summary>
        public static CustomerDeleteResult Fail(CustomerDeleteOutcome outcome, string? message = null, Exception? error = null)
            => new() { Outcome = outcome, Message = message, Error = error };
    }

    /// <summary>
    /// One read-model row exposed by <c>ILeadSourceService.GetActiveOptionsAsync</c>: the
    /// slim shape the customer-edit page renders as a select-one dropdown. <see cref="IsActive"/>
    /// is included so the page can hide inactive rows but still tolerate a customer's existing
    /// link to a now-inactive source (the chosen value stays on the row; the inactivated
    /// option just won't appear as a new pick).
    /// </summary>
    public sealed record LeadSourceOption(int Id, string Name, bool IsActive);

    /// <summary>
    /// One row in the <c>GetAllWithCustomerCountAsync</c> settings list: the lookup row itself
    /// plus a customer-count badge so an admin can see which sources are in use vs ready to
    /// retire. Counted from non-deleted customers with <c>LeadSourceId</c> pointing at the row.
    /// </summary>
    public sealed record LeadSourceUsage(int Id, string Name, int DisplayOrder, bool IsActive, int CustomerCount);

    /// <summary>
    /// Lead-source selection carried by <see cref="SaveCustomerRequest.LeadSource"/>. Three
    /// disjoint states: <see cref="Clear"/> sets <c>Customer.LeadSourceId</c> to null;
    /// <see cref="ById"/> reuses an existing canonical row by id; <see cref="ByName"/> resolves
    /// (and creates-if-needed) by tenant + trimmed case-insensitive name. The page sends
    /// <see cref="ById"/> on the "pick existing" path and <see cref="ByName"/> on the
    /// "Add 'X' anyway" path so the server's "create-if-missing" behavior is preserved.
    /// </summary>
    public sealed class LeadSourceSelection
    {
        /// <summary>
        /// Cleared selection sentinel: <see cref="Id"/> and <see cref="Name"/> both null. The
        /// service distinguishes a cleared LeadSourceSelection from "leave alone" by the
        /// service-side caller passing the field as a non-null record vs. a null record.
        /// </summary>
        public static LeadSourceSelection Clear { get; } = new();

        /// <summary>Pick an existing lookup by id. Wins over <see cref="Name"/> when both are set.</summary>
        public int? Id { get; init; }

        /// <summary>Resolve by trimmed case-insensitive name; create-if-missing semantics.</summary>
        public string? Name { get; init; }

        /// <summary>
        /// A zero or negative Id counts as no Id, and a whitespace-only Name counts as no Name. For
        /// example, ById(0) and ByName("  ") both report IsClear.
        /// </summary>
        public bool IsClear => (Id is null or <= 0) && string.IsNullOrWhiteSpace(Name);

        /// <summary>
        /// Non-positive ids become null, so ById(-3) and ById(null) give a selection that reads as
        /// clear.
        /// </summary>
        public static LeadSourceSelection ById(int? id) => new() { Id = (id is > 0) ? id : null };
        /// <summary>
        /// Stores the name untrimmed; trimming and case-folding happen at resolution. ByName(null)
        /// reads as clear.
        /// </summary>
        public static LeadSourceSelection ByName(string? name) => new() { Name = name };
    }

    /// <summary>
    /// Outcome of a <see cref="LeadSourceSelection"/> resolution: the canonical
    /// <see cref="LeadSource"/> row the caller should point <c>Customer.LeadSourceId</c> at,
    /// whether this resolution created the row (true) or reused an existing one (false), and
    /// (on the failure path) an error message. Surfaces from
    /// <c>CustomerService.ResolveLeadSourceAsync</c>.
    /// </summary>
    public sealed class LeadSourceResolution
    {
        /// <summary>
        /// Stored rather than derived from an outcome, unlike the other results here. Ok sets it
        /// true and Fail sets it false.
        /// </summary>
        public bool Succeeded { get; init; }
        public LeadSource? Source { get; init; }
        public bool Created { get; init; }
        public string? Error { get; init; }

        /// <summary>
        /// created defaults to false, the reuse case. Pass true only when this resolution inserted
        /// the row.
        /// </summary>
        public static LeadSourceResolution Ok(LeadSource source, bool created = false)
            => new() { Succeeded = true, Source = source, Created = created };
        /// <summary>
        /// Source stays null and Created stays false on failure.
        /// </summary>
        public static LeadSourceResolution Fail(string error)
            => new() { Succeeded = false, Error = error };
    }
}
