/*
 * Turns loaded job, customer and invoice entities into the flat records the MCP tools return,
 * reading only the properties and navigations already on each entity. Null navigations become an
 * empty name for jobs but stay null for invoice summaries, and missing modified dates on jobs fall
 * back to the creation date.
 */
using System.Linq.Expressions;
using Flex.Models;
using Flex.Services;
using Microsoft.EntityFrameworkCore;

namespace Flex.Mcp;

/// <summary>
/// Projections for the MCP tools: status names via <c>ToString()</c>, a definition-name fallback for the
/// custom job status, and each line's persisted total rather than a recomputed product.
/// </summary>
internal static class McpMappers
{
    /// <summary>
    /// Duration defaults only for scheduled jobs: with a scheduled date and no stored minutes it
    /// reports 120, while an unscheduled job reports null even if minutes are stored.
    /// </summary>
    public static McpJobSummary JobSummary(Job job) => new(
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
        job.ScheduledDate == null ? null : job.ScheduledDurationMinutes ?? 120,
        job.StartDate,
        job.CompletedDate,
        job.TotalPrice,
        job.CreatedDate,
        job.ModifiedDate ?? job.CreatedDate);

    /// <summary>
    /// Assignments, material lines and labor lines skip rows flagged IsDeleted and are ordered by
    /// Id, so repeated calls list them in the same order. The site address is null when the job has
    /// no CustomerAddress.
    /// </summary>
    public static McpJobDetail JobDetail(Job job) => new(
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
        job.CustomerAddress is null ? null : new McpJobSiteAddress(
            job.CustomerAddress.Id,
            job.CustomerAddress.Name,
            job.CustomerAddress.Address,
            job.CustomerAddress.Address2,
            job.CustomerAddress.City,
            job.CustomerAddress.State,
            job.CustomerAddress.PostalCode,
            job.CustomerAddress.Country),
        job.ScheduledDate,
        job.ScheduledDate == null ? null : job.ScheduledDurationMinutes ?? 120,
        job.StartDate,
        job.CompletedDate,
        job.MaterialPrice,
        job.LaborPrice,
        job.CustomChargesTotal,
        job.TotalPrice,
        job.Assignments
            .Where(a => !a.IsDeleted)
            .OrderBy(a => a.Id)
            .Select(a => new McpJobAssignee(
                a.UserId,
                JobWorkflowService.UserDisplayName(a.User),
                a.ScheduleGroupId,
                a.ScheduleGroup?.Name))
            .ToList(),
        job.Items
            .Where(i => !i.IsDeleted)
            .OrderBy(i => i.Id)
            .Select(i => new McpJobMaterialLine(
                i.Id,
                i.ItemTemplateId,
                i.ItemTemplate?.Name ?? "",
                i.Quantity,
                i.UnitPrice,
                i.DiscountPercent,
                i.TotalPrice,
                i.Status.ToString()))
            .ToList(),
        job.LaborItems
            .Where(l => !l.IsDeleted)
            .OrderBy(l => l.Id)
            .Select(l => new McpJobLaborLine(
                l.Id,
                l.Description,
                l.EstimatedHours,
                l.CustomerRate,
                l.CustomerTotal))
            .ToList(),
        job.CreatedDate,
        job.ModifiedDate ?? job.CreatedDate);

    /// <summary>
    /// Enums are rendered as their names, and ModifiedDate is passed through as-is, so unlike the
    /// job mappers it can be null.
    /// </summary>
    public static McpCustomer Customer(Customer c) => new(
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
        c.ModifiedDate);

    /// <summary>
    /// The optional names are used only when the Customer or Job navigation is null, so a caller
    /// that did not load them can pass them in; if both the navigation and the argument are null,
    /// the summary carries null rather than an empty string.
    /// </summary>
    public static McpInvoiceSummary InvoiceSummary(
        Invoice i,
        string? customerName = null,
        string? jobNumber = null) => new(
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

/// <summary>
/// One page of tool results plus the cursor for the next page.
/// </summary>
public sealed record McpPage<T>(IReadOnlyList<T> Items, string? NextCursor);
