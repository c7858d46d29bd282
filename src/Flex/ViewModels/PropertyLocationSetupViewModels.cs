using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Flex.Models;

namespace Flex.ViewModels
{
    #region Property Editing Request/Response

    /// <summary>
    /// Request model for saving a property value to a template
    /// </summary>
    public class SavePropertyRequest
    {
        /// <summary>
        /// The item ID (null for template-only updates)
        /// </summary>
        public int? ItemId { get; set; }

        /// <summary>
        /// The template ID to update
        /// </summary>
        public int? TemplateId { get; set; }

        /// <summary>
        /// The template item index
        /// </summary>
        public int? TemplateItemIndex { get; set; }

        /// <summary>
        /// The property name to update
        /// </summary>
        [Required]
        public string PropertyName { get; set; } = null!;

        /// <summary>
        /// The new value for the property
        /// </summary>
        public string? PropertyValue { get; set; }

        /// <summary>
        /// The property ID (optional, for direct lookup)
        /// </summary>
        public int? PropertyId { get; set; }

        /// <summary>
        /// Whether this is a dropdown property (editable during save)
        /// </summary>
        public bool IsDropdownProperty { get; set; }

        /// <summary>
        /// Whether to update the template (true) or just the item (false)
        /// </summary>
        public bool IsTemplate { get; set; }

        /// <summary>
        /// Temporary properties to add/update (stored in TempProperties)
        /// </summary>
        public Dictionary<string, string>? TemporaryValues { get; set; }
    }

    #endregion

    #region Location Create/Edit Request/Response

    /// <summary>
    /// Request model for creating or updating a location's editable fields.
    /// </summary>
    public class SaveLocationRequest
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// A plain int, so an omitted type arrives as 0 rather than null.
        /// </summary>
        public int LocationTypeId { get; set; }
        public string? Address { get; set; }
        /// <summary>
        /// Null = leave the parent unchanged (create-at-root on add, or no-op on edit). 0 = explicitly set
        /// parent to null (make it a top-level location). Any other value = reparent under that location.
        /// </summary>
        public int? ParentLocationId { get; set; }
        public LocationStatus Status { get; set; }

        /// <summary>0 for a new location; the row's id for an edit (ignored on create — the route id wins).</summary>
        public int SelfId { get; set; }
    }

    /// <summary>
    /// Minimal entry used both for quickly spinning up a missing parent location AND by the map node popup's
    /// "Add Child" action — a name + type returns the new row's id (and server-built path for display) without
    /// the full add form bouncing through Index.cshtml or ever losing an in-flight edit.
    /// </summary>
    public class CreateLocationQuickRequest
    {
        /// <summary>
        /// Nullable here, unlike SaveLocationRequest.Name, so consumers must handle a missing name.
        /// </summary>
        public string? Name { get; set; }
        public int LocationTypeId { get; set; }
        public string? Address { get; set; }
        public int? ParentLocationId { get; set; }
    }

    /// <summary>Result of creating or updating a location — either a new/updated row's id, or per-field errors.</summary>
    public class LocationWriteResult
    {
        public bool Success { get; set; }
        public bool NotFound { get; set; }
        /// <summary>
        /// Set only by Ok. It stays null on every failure result.
        /// </summary>
        public int? LocationId { get; set; }
        /// <summary>Server-built "A > B > C" path for display without a client reload.</summary>
        public string? FullPath { get; set; }
        /// <summary>
        /// Always non-null, so callers can check Count without a null test. Ok and MissingRow leave
        /// it empty.
        /// </summary>
        public List<(string Field, string Message)> Errors { get; set; } = new();

        /// <summary>
        /// Success with the row id. FullPath stays null when no path was passed.
        /// </summary>
        public static LocationWriteResult Ok(int id, string? fullPath = null) =>
            new() { Success = true, LocationId = id, FullPath = fullPath };

        /// <summary>
        /// The collection initializer adds to the list the property initializer already created
        /// rather than replacing it. Each call records exactly one field error.
        /// </summary>
        public static LocationWriteResult Invalid(string field, string message) =>
            new() { Success = false, Errors = { (field, message) } };

        /// <summary>For edit — the row no longer exists (or belongs to another org) by the time it saved.</summary>
        public static LocationWriteResult MissingRow() =>
            new() { Success = false, NotFound = true };
    }

    /// <summary>Result of deleting a location — blocked, with a human-readable reason, when still referenced.</summary>
    public class LocationDeleteResult
    {
        public bool Success { get; set; }
        public bool NotFound { get; set; }
        /// <summary>
        /// Set only by Blocked.
        /// </summary>
        public string? Error { get; set; }
        /// <summary>Captured before deletion so the client can show "removed <name>" in its toast/log.</summary>
        public string? LocationName { get; set; }

        /// <summary>
        /// The only result that carries LocationName. Blocked and MissingRow leave it null.
        /// </summary>
        public static LocationDeleteResult Ok(string name) =>
            new() { Success = true, LocationName = name };

        public static LocationDeleteResult Blocked(string error) =>
            new() { Success = false, Error = error };

        /// <summary>
        /// NotFound tells a missing row apart from a blocked delete, since both have Success false
        /// and MissingRow sets no Error.
        /// </summary>
        public static LocationDeleteResult MissingRow() =>
            new() { Success = false, NotFound = true };
    }

    #endregion

    #region Getting Started Checklist

    /// <summary>
    /// Backs a dashboard widget that walks a brand-new organization through the minimum setup an app of this
    /// shape needs before its core value ("estimate a job") works at all: at least one location, one order
    /// template with a labor rate set (the thing estimate pricing keys off — without it every price is 0 and
    /// nothing tells you why), at least one customer with an address, and at least one estimate. Drafts don't
    /// count as done — a draft that exists but has never been estimated didn't actually get anywhere.
    /// Re-checked live on every dashboard load, not persisted, so a step done from a different tab/account
    /// shows up correctly without the server having to push a refresh.
    /// </summary>
    public class OrgSetupChecklistState
    {
        /// <summary>
        /// True once the org has at least one completed-or-terminal import AND is still on its original
        /// starter-template seed (ImportState == Pending). The very first import pull DELETES every existing
        /// template and its properties as a reset (BeginSchemaResetDeletion) — deliberately NOT declaring
        /// Steps' required items done here, because stamping that done-state early just to have the next
        /// import's delete step wipe it again would be pointless churn. Instead the checklist honestly
        /// replaces the template/labor steps with a "run your first schema pull next" step until that pull
        /// actually completes — only then do the template/labor checks below mean something again.
        /// </summary>
        public bool FirstPullPending { get; set; }

        /// <summary>
        /// List order matters. NextStep picks the first match, so required steps placed earlier are
        /// recommended first.
        /// </summary>
        public List<OrgSetupStep> Steps { get; set; } = new();

        /// <summary>
        /// Both counts include optional steps, so progress reaches 100% only once those are done
        /// too.
        /// </summary>
        public int DoneCount => Steps.Count(s => s.Done);
        public int TotalCount => Steps.Count;

        /// <summary>Count of still-incomplete steps that are actually required — what the sidebar nag badges on.</summary>
        public int RequiredRemaining => Steps.Count(s => s.Required && !s.Done);

        /// <summary>
        /// An empty list reports 0 instead of dividing by zero, and 100.0 keeps the division
        /// fractional. Math.Round rounds halves to even: 3 of 7 gives 42.86 → 43, while 1 of 8
        /// gives 12.5 → 12.
        /// </summary>
        public int ProgressPercent => TotalCount == 0 ? 0 : (int)Math.Round(100.0 * DoneCount / TotalCount);

        /// <summary>
        /// The recommended "do this next" step — first incomplete required step, falling back to the first
        /// incomplete optional one once everything required is done. Null only when every step is done.
        /// TenantSetup/TemplatesIndex run in the same org-resolution context as Home, so this is always one
        /// this org is permitted to see — no per-user gating needed here.
        /// </summary>
        public OrgSetupStep? NextStep =>
            Steps.FirstOrDefault(s => !s.Done && s.Required)
            ?? Steps.FirstOrDefault(s => !s.Done);
    }

    /// <summary>One row in the Getting Started checklist — already permission-checked against the viewer at
    /// build time, so <see cref="CanAct"/> false just means "not your job to do this" (still shows, read-only).</summary>
    public class OrgSetupStep
    {
        /// <summary>
        /// Defaults are empty strings, never null, so views can render any unset field without null
        /// checks.
        /// </summary>
        public string Key { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// Fallback icon class for steps that set none.
        /// </summary>
        public string Icon { get; set; } = "fas fa-circle";
        public string Controller { get; set; } = "";
        public string Action { get; set; } = "";
        public string LinkLabel { get; set; } = "";
        public bool CanAct { get; set; }

        /// <summary>
        /// Optional in-place completion action, for steps whose "done" test is a simple presence check the
        /// target page doesn't already gate itself — tenant name is the motivating case: an org can have a
        /// Name with no TenantSubdomain (creation resolves by name, never subdomain), and TenantSetup's
        /// Inline/⚡ edit gate won't offer that field as editable while a name is already present, so there
        /// was no clean way for an admin to finish this step without either leaving/hijacking another org's
        /// context (the Switch pattern, which is really support tooling) or seeing a perpetually unchecked
        /// required step they can't act on. When set, TechnicianController.MarkSetupDone keeps the user
        /// entirely at the dashboard — prompt for a value, mark complete if one is given — consistent with
        /// the "don't whisk admins away mid-flow" reasoning that drove the Switch-to-instance fix.
        /// Null/empty for steps whose "done" test needs operator judgment the org itself is supposed to make
        /// (templates populated, labor rates configured) — those keep the plain Controller/Action link.
        /// </summary>
        public string? SecondaryController { get; set; }
        public string? SecondaryAction { get; set; }
        public string? SecondaryLabel { get; set; }
        /// <summary>Whether the viewer can use <see cref="SecondaryController"/>/<see cref="SecondaryAction"/>.</summary>
        public bool CanActSecondary { get; set; }

        /// <summary>
        /// A step that is both Required and Done drops out of RequiredRemaining and out of
        /// NextStep's first pass.
        /// </summary>
        public bool Done { get; set; }
        public bool Required { get; set; }
    }

    /// <summary>
    /// Backs the clickable shell/sidebar widget that lets the org dismiss Getting Started once it's done
    /// WITHOUT forcing every required step to actually be true first — many real orgs are deliberately set up
    /// without importing an Excel schema at all (seed/starter templates stay), so blocking dismissal on required
    /// completion would leave them stuck. DismissGettingStarted is the sole writer of both flags: a clean,
    /// intended-completion dismiss (Going Live) OR a conscious, acknowledged "hide without completing" dismiss.
    /// </summary>
    public class OrgSetupPermissions
    {
        public bool CanManageInvoices { get; set; }
        /// <summary>Dismissing Getting Started is a finals call, on the same org-wide-admin bar as Schema Import and Migrations — not any location role who could add an item or open a job.</summary>
        public bool CanManageImports { get; set; }
        public bool CanManageLaborRates { get; set; }
        public bool CanManageLocations { get; set; }
        public bool CanManageJobs { get; set; }

        /// <summary>
        /// Senior location leadership who otherwise sit one write-permission level above their role's bar
        /// (spine rule in GetOrgSetupChecklist: they can claim inventory and open a job, so the checklist should
        /// link them straight on to it). Deliberately NOT driven by ItemPermissionRole.CanView, which an ordinary
        /// employee also holds for their customer pairing — watching inventory is CanManageItems, GetCanAdjust.
        /// </summary>
        public bool CanViewInventory { get; set; }
        /// <summary>See <see cref="CanViewInventory"/> — invoices/account need CanManageInvoices, not CanView, which an ordinary employee also holds.</summary>
        public bool CanViewInvoices { get; set; }
        /// <summary>See <see cref="CanViewInventory"/> — jobs/work queue need CanAssignTechnician, not CanView.</summary>
        public bool CanViewJobs { get; set; }
    }

    /// <summary>Outcome of a <see cref="Flex.Services.IOrgSetupCoordinator.TryMarkComplete"/> call — one rejection branch.</summary>
    public class OrgSetupMarkResult
    {
        /// <summary>
        /// Ok leaves Error null. Fail always sets it.
        /// </summary>
        public bool Success { get; set; }
        public string? Error { get; set; }

        public static OrgSetupMarkResult Ok() => new() { Success = true };
        public static OrgSetupMarkResult Fail(string error) => new() { Success = false, Error = error };
    }

    #endregion

    #region Low Stock Alert View Model

    /// <summary>
    /// View model for low stock alerts during import review.
    /// Groups low stock items by vendor for potential reorder planning.
    /// </summary>
    public class LowStockItemViewModel
    {
        public int ItemTemplateId { get; set; }
        /// <summary>
        /// null! only silences the nullable warning. The name stays null until whoever builds the
        /// row assigns it.
        /// </summary>
        public string ItemTemplateName { get; set; } = null!;
        public string? Description { get; set; }
        public int CurrentStock { get; set; }
        public int ThresholdLevel { get; set; }
        /// <summary>
        /// Null when no reorder quantity is set, which is not the same as 0.
        /// </summary>
        public int? ReorderQuantity { get; set; }
        public int? LocationId { get; set; }
        public string? LocationName { get; set; }
    }

    /// <summary>
    /// Groups low stock items by vendor for batch reorder creation.
    /// </summary>
    public class VendorLowStockViewModel
    {
        /// <summary>
        /// Nullable, so items with no vendor id can still be grouped. VendorName must still be set,
        /// because null! supplies no default.
        /// </summary>
        public int? VendorId { get; set; }
        public string VendorName { get; set; } = null!;
        public List<LowStockItemViewModel> LowStockItems { get; set; } = new();
    }

    #endregion

    #region Report Quick Filters

    /// <summary>
    /// Catalog entry for a cross-surface Report Center quick filter — see ReportQuickFilterDefinition. The
    /// Report Center renders these as clickable cards (and chips once one's active); det:/agg: chips that the
    /// OTHER surface doesn't have yet just don't render there, built through the same shared place.
    /// </summary>
    public sealed class ReportQuickFilterDefinition
    {
        /// <summary>
        /// Init-only, so an entry can't be changed after construction.
        /// </summary>
        public ReportQuickFilterKind Kind { get; init; }
        public string Key { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;

        /// <summary>Shown under a card's label — the "as of now / forward-looking" subset, e.g. stale Draft vs Overdue Draft.</summary>
        public string Description { get; init; } = string.Empty;

        /// <summary>Renders its own explanatory subhead ("Right now, not up to a date") instead of the usual "Count as of" ledger-vs-now line — point-in-time questions about right now don't have a date to pick.</summary>
        public bool AsOfNow { get; init; }
    }

    /// <summary>A catalog entry bundled with its current match count — what the Report Center actually renders as a card/chip.</summary>
    public sealed class ReportQuickFilterCount
    {
        /// <summary>
        /// Mirrors the definition's identifying fields and adds Count. Description is not carried
        /// over, so a card that needs it must look up the definition.
        /// </summary>
        public ReportQuickFilterKind Kind { get; init; }
        public string Key { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public bool AsOfNow { get; init; }
        /// <summary>
        /// The count at build time. Being init-only, it refreshes only by building a new instance.
        /// </summary>
        public int Count { get; init; }
    }

    #endregion
}
