using Flex.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Identity;

namespace Flex.Controllers;

/// <summary>
/// The action attributes repeat this class-level policy, so both must allow the user.
/// </summary>
[Authorize(Policy = "ManageOrganizations")]
public class SetupController : Controller
{
    private readonly ApplicationDbContext _context;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<SetupController> _logger;
    private readonly IFinancialReportService _financialReportService;

    public SetupController(
        ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        ILogger<SetupController> logger,
        IFinancialReportService financialReportService)
    {
        _context = context;
        _userManager = userManager;
        _logger = logger;
        _financialReportService = financialReportService;
    }

    /// <summary>
    /// One-time fix: Recalculate all payment statuses based on actual payments received.
    /// Useful after importing historical data or if statuses got out of sync.
    /// </summary>
    [Authorize(Policy = "ManageOrganizations")]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RecalculatePaymentStatuses()
    {
        // A signed-in principal with no matching user record gets a JSON failure rather than an
        // error page.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Json(new { success = false, message = "User not found" });
        }

        try
        {
            // Scope is limited to the caller's organization; other organizations are never
            // touched.
            var (jobsUpdated, salesOrdersUpdated) = await _financialReportService.RecalculateAllPaymentStatusesAsync(user.OrganizationId);

            _logger.LogInformation("User {UserId} recalculated payment statuses: {JobsUpdated} jobs updated, {SalesOrdersUpdated} sales orders updated",
                user.Id, jobsUpdated, salesOrdersUpdated);

            return Json(new
            {
                success = true,
                message = $"Successfully updated {jobsUpdated} jobs and {salesOrdersUpdated} sales orders.",
                jobsUpdated = jobsUpdated,
                salesOrdersUpdated = salesOrdersUpdated
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error recalculating payment statuses");
            // The exception message is returned to the caller as well as logged.
            return Json(new { success = false, message = "An error occurred: " + ex.Message });
        }
    }

    /// <summary>
    /// One-time fix: Correct jobs whose workflow status holds the invalid value 6 ("Paid").
    /// Changes the workflow status to Invoiced or Completed and ensures PaymentStatus = "Paid".
    /// </summary>
    [Authorize(Policy = "ManageOrganizations")]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> FixJobStatusPaidIssue()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Json(new { success = false, message = "User not found" });
        }

        try
        {
            // Get all jobs where workflow status is invalidly set to "Paid"
            var jobs = await _context.Jobs
                .Include(j => j.Invoices)
                .Where(j => j.OrganizationId == user.OrganizationId && j.Status == (JobStatus)6) // Where Paid wasn't properly removed
                .ToListAsync();

            // Every loaded job is rewritten; the filter above is the only selection, and an empty
            // result still saves and reports zero.
            var jobsToFix = jobs;
            var updatedCount = 0;

            foreach (var job in jobsToFix)
            {
                // Default to Completed as the workflow status
                var newStatus = JobStatus.Completed;

                // If there are active invoices, mark as Invoiced
                if (job.Invoices?.Any(i => i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled) == true)
                {
                    newStatus = JobStatus.Invoiced;
                }
                // If completed date set, keep as Completed
                else if (job.CompletedDate.HasValue)
                {
                    newStatus = JobStatus.Completed;
                }
                else
                {
                    // If no completed date, set it
                    newStatus = JobStatus.Completed;
                    // A job taken off status 6 with no completed date gets the current UTC time,
                    // so every Completed job leaves with a date set.
                    job.CompletedDate = DateTime.UtcNow;
                }

                _logger.LogInformation("Fixing Job {JobId}: Status changing from Paid to {NewStatus}", job.Id, newStatus);

                job.Status = newStatus;

                // Make sure PaymentStatus is set to Paid so it's clear this job has been paid for
                if (string.IsNullOrEmpty(job.PaymentStatus) || job.PaymentStatus == "Unpaid")
                {
                    job.PaymentStatus = "Paid";
                }

                job.ModifiedBy = "System - FixJobStatusPaidIssue";
                var statusNote = $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm}] Workflow status automatically corrected from 'Paid' to '{newStatus}'. PaymentStatus field now tracks payment status separately.";
                // The note is appended after a blank line rather than replacing earlier notes, so
                // running this again adds no note because no job still holds status 6.
                job.Notes = string.IsNullOrWhiteSpace(job.Notes) ? statusNote : job.Notes + "\n\n" + statusNote;
                updatedCount++;
            }

            // All changes go out in one save after the loop; if it throws, the catch reports
            // failure and no job in this batch is written.
            await _context.SaveChangesAsync();

            _logger.LogInformation("User {UserId} fixed JobStatus.Paid issue: {Count} jobs updated",
                user.Id, updatedCount);

            return Json(new
            {
                success = true,
                message = $"Successfully fixed {updatedCount} jobs with incorrect 'Paid' workflow status.",
                updatedCount = updatedCount
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fixing JobStatus.Paid issue");
            return Json(new { success = false, message = "An error occurred: " + ex.Message });
        }
    }

}
