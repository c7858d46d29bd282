/*
 * Turns loaded domain entities (jobs, progress tags, customers, locations, schedule groups and
 * invoices) into the flat MCP response records, reading only what is already on the entity and its
 * navigations. JobSummary and JobDetail share the same status-name fallback, default-duration rule
 * and tag helpers, so a job reads the same in list and detail views. Soft-deleted child rows are
 * filtered out, and collections are sorted by stable keys so repeated calls give the same order.
 * Missing single navigations such as Customer, JobStatusDefinition or ParentGroup fall back to the
 * raw status, an empty string or null.
 */
using Flex.Models;
using Flex.Services;

namespace Flex.Mcp;

/// <summary>Maps the domain entities onto the MCP response records.</summary>
internal static class McpMappers
{
    /// <summary>
    /// Duration reported for a scheduled job whose ScheduledDurationMinutes is null; an unscheduled
    /// job reports no duration at all.
    /// </summary>
    private const int DefaultDurationMinutes = 120;

    /// <summary>Compact job row; a scheduled job without a duration reads the default duration.</summary>
    public static McpJobSummary JobSummary(Job job)
    {
        // Example: a ScheduledDate with a null duration yields 120, while a null ScheduledDate
        // yields null even when a duration is stored. The status name falls back to the enum text
        // when no status definition is loaded, and ModifiedDate falls back to CreatedDate so the
        // non-nullable field is always filled.
        return new McpJobSummary(
            job.Id,
            job.JobNumber,
            job.JobType,
            job.Status.ToString(),
            job.JobStatusDefinition?.Name ?? job.Status.ToString(),
            job.PaymentStatus,
            job.CustomerId,
            job.Customer?.Name ?? "",
            job.Description,
            job.ScheduledDate,
            job.ScheduledDate.HasValue ? job.ScheduledDurationMinutes ?? DefaultDurationMinutes : (int?)null,
            job.StartDate,
            job.CompletedDate,
            job.TotalPrice,
            job.CreatedDate,
            job.ModifiedDate ?? job.CreatedDate,
            JobProgressTag(job),
            JobTagNames(job));
    }

    /// <summary>The job's work-phase overlay, null when none is set.</summary>
    public static McpJobProgressTag JobProgressTag(Job job)
    {
        // Returning null here leaves the record's ProgressTag empty rather than building an
        // overlay with no identity.
        if (job.ProgressTag == null)
        {
            return null;
        }

        return new McpJobProgressTag(job.ProgressTag.Id, job.ProgressTag.Name, job.ProgressTag.GroupName, job.ProgressTag.ColorHex);
    }

    /// <summary>A work-phase tag definition in full.</summary>
    public static McpJobProgressTagDefinition JobProgressTagDefinition(Flex.Models.JobProgressTag t)
    {
        return new McpJobProgressTagDefinition(t.Id, t.Name, t.GroupName, t.ColorHex, t.DisplayOrder, t.IsActive, t.AutoApplyOn);
    }

    /// <summary>The job's live tag names, distinct and sorted case-insensitively.</summary>
    public static IReadOnlyList<string> JobTagNames(Job job)
    {
        // Join rows whose Tag is null or soft-deleted are skipped, and names that differ only by
        // case collapse to the first one seen, so "Urgent" and "urgent" give a single entry.
        // Case-insensitive ordering then keeps the list order stable.
        return job.JobTags
            .Where(t => t.Tag != null && !t.Tag.IsDeleted)
            .Select(t => t.Tag.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The customer's live tag names, distinct and sorted case-insensitively.</summary>
    public static IReadOnlyList<string> CustomerTagNames(Customer c)
    {
        // Applies the same filtering, de-duplication and ordering rules as JobTagNames to the
        // customer's tags.
        return c.CustomerTags
            .Where(t => t.Tag != null && !t.Tag.IsDeleted)
            .Select(t => t.Tag.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Full job view with its live assignees, material lines, labor lines and charges.</summary>
    public static McpJobDetail JobDetail(Job job)
    {
        var address = job.CustomerAddress;
        // No site address is reported when the job's CustomerAddress navigation is null.
        var siteAddress = address == null
            ? null
            : new McpJobSiteAddress(address.Id, address.Name, address.Address, address.Address2, address.City, address.State, address.PostalCode, address.Country);

        // Deleted assignments are dropped, and ordering by Id keeps the assignee list stable
        // between calls; a missing schedule group leaves its name null.
        var assignees = job.Assignments
            .Where(a => !a.IsDeleted)
            .OrderBy(a => a.Id)
            .Select(a => new McpJobAssignee(a.UserId, JobWorkflowService.UserDisplayName(a.User), a.ScheduleGroupId, a.ScheduleGroup?.Name))
            .ToList();

        // Deleted material lines are skipped, and Quantity is converted explicitly to decimal for
        // the record; an item without a loaded template gets an empty name.
        var materialLines = job.Items
            .Where(i => !i.IsDeleted)
            .OrderBy(i => i.Id)
            .Select(i => new McpJobMaterialLine(i.Id, i.ItemTemplateId, i.ItemTemplate?.Name ?? "", (decimal)i.Quantity, i.UnitPrice, i.DiscountPercent, i.TotalPrice, i.Status.ToString()))
            .ToList();

        var laborLines = job.LaborItems
            .Where(l => !l.IsDeleted)
            .OrderBy(l => l.Id)
            .Select(l => new McpJobLaborLine(l.Id, l.Description, l.EstimatedHours, l.CustomerRate, l.CustomerTotal))
            .ToList();

        // Charges follow their SortOrder, and Id breaks ties between charges that share the same
        // SortOrder.
        var charges = job.CustomCharges
            .Where(c => !c.IsDeleted)
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Id)
            .Select(c => new McpJobCharge(c.Id, c.Name, c.Description, c.Price, c.DiscountPercent, c.DiscountAmount, c.EffectivePrice))
            .ToList();

        // Price totals come from the job's stored MaterialPrice, LaborPrice, CustomChargesTotal
        // and TotalPrice, not from sums of the filtered line lists above. The arguments are
        // positional and must follow McpJobDetail's parameter order.
        return new McpJobDetail(
            job.Id,
            job.JobNumber,
            job.JobType,
            job.Status.ToString(),
            job.JobStatusDefinition?.Name ?? job.Status.ToString(),
            job.PaymentStatus,
            job.CustomerId,
            job.Customer?.Name ?? "",
            job.Description,
            job.Notes,
            siteAddress,
            job.ScheduledDate,
            job.ScheduledDate.HasValue ? job.ScheduledDurationMinutes ?? DefaultDurationMinutes : (int?)null,
            job.StartDate,
            job.CompletedDate,
            job.MaterialPrice,
            job.LaborPrice,
            job.CustomChargesTotal,
            job.TotalPrice,
            assignees,
            materialLines,
            laborLines,
            charges,
            job.CreatedDate,
            job.ModifiedDate ?? job.CreatedDate,
            null,
            JobProgressTag(job),
            JobTagNames(job));
    }

    /// <summary>Full customer view.</summary>
    public static McpCustomer Customer(Customer c)
    {
        // Enum fields are rendered with ToString, and LeadSourceName stays null when no lead
        // source is loaded.
        return new McpCustomer(
            c.Id,
            c.Name,
            c.CompanyName,
            c.CustomerType.ToString(),
            c.PrimaryContact,
            c.Email,
            c.Phone,
            c.MobilePhone,
            c.Address,
            c.Address2,
            c.City,
            c.State,
            c.PostalCode,
            c.Country,
            c.TaxId,
            c.IsTaxExempt,
            c.CustomerStatus.ToString(),
            c.CreditLimit,
            c.CurrentBalance,
            c.StoreCreditBalance,
            c.IsActive,
            c.CreatedDate,
            c.ModifiedDate,
            c.IsMember,
            c.MembershipExpiresOn,
            CustomerTagNames(c),
            c.LeadSource?.Name);
    }

    /// <summary>One service location of a customer.</summary>
    public static McpCustomerLocation CustomerLocation(CustomerAddress a)
    {
        return new McpCustomerLocation(a.Id, a.CustomerId, a.Name, a.Address, a.Address2, a.City, a.State, a.PostalCode, a.Country, a.IsMailingAddress, a.IsActive, a.Notes, a.CreatedDate, a.ModifiedDate, a.IsPrimary);
    }

    /// <summary>
    /// Schedule group detail; members are the live rows of active users, leads first, then by display
    /// order and first name.
    /// </summary>
    public static McpScheduleGroup ScheduleGroup(ScheduleGroup g)
    {
        // A member is dropped when it is soft-deleted, has no loaded user, or its user is
        // inactive. Descending on IsLead puts leads first, because true sorts above false.
        // DisplayOrder and then first name order the remaining members.
        var members = g.Members
            .Where(m => !m.IsDeleted && m.User != null && m.User.IsActive)
            .OrderByDescending(m => m.IsLead)
            .ThenBy(m => m.DisplayOrder)
            .ThenBy(m => m.User.FirstName)
            .Select(m => new McpScheduleGroupMember(m.UserId, JobWorkflowService.UserDisplayName(m.User), m.IsLead))
            .ToList();

        // ParentGroupName is null for a top-level group or when the parent navigation is not
        // loaded.
        return new McpScheduleGroup(g.Id, g.Name, g.Description, g.ColorHex, g.ParentGroupId, g.ParentGroup?.Name, g.DisplayOrder, members, g.CreatedAt, g.UpdatedAt);
    }

    /// <summary>
    /// Compact invoice row; the loaded customer and job win over the supplied display strings.
    /// </summary>
    public static McpInvoiceSummary InvoiceSummary(Invoice i, string customerName = null, string jobNumber = null)
    {
        // A loaded Customer or Job navigation takes precedence over the matching parameter.
        // customerName and jobNumber are used only when that navigation is null, so a
        // caller-supplied name never overrides a loaded one.
        return new McpInvoiceSummary(
            i.Id,
            i.InvoiceNumber,
            i.Status.ToString(),
            i.CustomerId,
            i.Customer?.Name ?? customerName,
            i.JobId,
            i.Job?.JobNumber ?? jobNumber,
            i.Description,
            i.InvoiceDate,
            i.DueDate,
            i.Subtotal,
            i.TaxAmount,
            i.Total,
            i.AmountPaid,
            i.StoreCreditApplied,
            i.BalanceDue,
            i.SentDate,
            i.PaidDate,
            i.CreatedDate,
            i.ModifiedDate);
    }
}
