/*
 * Updates a job's core fields with partial-update rules and then reprices the job. The job is
 * found by id and hidden from other organizations unless the actor is a system admin. It is
 * refused once its status is outside the editable set. Customer and address ids are checked
 * against the job's organization before any field changes, and pricing runs only after the saved
 * row is committed.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// Core-field edit boundary. Updates only fields that are explicitly provided.
/// </summary>
public sealed class JobEditService(ApplicationDbContext context, IJobPricingService pricing) : IJobEditService
{
    private readonly ApplicationDbContext _context = context;
    private readonly IJobPricingService _pricing = pricing;

    /// <summary>
    /// This set is narrower than the checklist's: InProgress jobs can't have core fields edited
    /// here.
    /// </summary>
    private static bool IsEditable(JobStatus status) =>
        status is JobStatus.Draft or JobStatus.Estimated or JobStatus.Scheduled or JobStatus.InspectionInProgress;

    public async Task<JobEditResult> UpdateCoreFieldsAsync(
        int jobId,
        UpdateJobCoreFieldsRequest request,
        ApplicationUser actor,
        bool actorIsSystemAdmin,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        var job = await _context.Jobs.FirstOrDefaultAsync(j => j.Id == jobId, ct);
        if (job is null) return JobEditResult.NotFound("The requested job does not exist.");
        // Uses the same not-found message, so a job in another organization can't be told apart
        // from a missing one.
        if (!actorIsSystemAdmin && job.OrganizationId != actor.OrganizationId)
            return JobEditResult.NotFound("The requested job does not exist.");
        if (!IsEditable(job.Status))
            return JobEditResult.BadRequest("Only draft or estimated jobs can be edited.");

        // Validates against the job's organization rather than the actor's, which matters when an
        // admin edits across organizations.
        var orgId = job.OrganizationId;
        var effectiveCustomerId = request.CustomerId ?? job.CustomerId;
        if (request.CustomerId.HasValue && !await _context.Customers.AnyAsync(c => c.Id == request.CustomerId.Value && c.OrganizationId == orgId, ct))
            return JobEditResult.BadRequest("Please select a valid customer.");
        // The address is checked against the requested customer if one is given, otherwise the
        // current one. Example: customer 5 with address 9 requires address 9 to belong to customer
        // 5.
        if (request.CustomerAddressId.HasValue && !await _context.CustomerAddresses.AnyAsync(a => a.Id == request.CustomerAddressId.Value && a.CustomerId == effectiveCustomerId, ct))
            return JobEditResult.BadRequest("The selected address does not belong to this customer.");

        // Null leaves a field as it is, while an empty string clears it. ScheduledDate can be set
        // here but never cleared.
        if (request.JobType is not null) job.JobType = request.JobType;
        if (request.Description is not null) job.Description = request.Description;
        if (request.Notes is not null) job.Notes = request.Notes;
        if (request.ScheduledDate.HasValue) job.ScheduledDate = request.ScheduledDate;
        // A new customer without a new address drops the previous customer's address.
        if (request.CustomerId.HasValue && request.CustomerId.Value != job.CustomerId && !request.CustomerAddressId.HasValue)
            job.CustomerAddressId = null;
        // Assigned only after the address rule above, which compares the request against the old
        // customer id.
        if (request.CustomerId.HasValue) job.CustomerId = request.CustomerId.Value;
        if (request.CustomerAddressId.HasValue) job.CustomerAddressId = request.CustomerAddressId.Value;

        job.ModifiedBy = actor.Email;
        job.IsPendingSync = true;
        await _context.SaveChangesAsync(ct);

        // Pricing is recalculated only after the core row is saved.
        await _pricing.RepriceJobAsync(job.Id, ct);
        // If repricing throws, the core changes are already saved.
        return JobEditResult.Ok();
    }
}
