using Flex.Models;
using Flex.ViewModels.Jobs;

namespace Flex.Services;

/// <summary>
/// The organization's job-type list — what a <c>Job.JobType</c> string is drawn from.
///
/// `Job.JobType` has always been free text (`Job.cs:106`); the HTML job form offered a
/// masked datalist over a list held in `sessionStorage`, per browser, with no server
/// source. Two things fall out of that: the mobile client had no types at all, and a
/// user could save whatever they liked. This service is that server source, and both
/// clients read it.
/// </summary>
public interface IJobTypeService
{
    /// <summary>
    /// currentType is nullable because a new job has no type yet. Job.JobType is free text, so an
    /// existing job can hold a value that is not in this list.
    /// </summary>
    Task<List<OrganizationJobType>> GetOptionsForJobAsync(int organizationId, string? currentType, CancellationToken ct = default);

    /// <summary>
    /// Not a pure read. When it finds the list empty, it seeds the defaults through
    /// EnsureDefaultsAsync, because an organization created by SQL can have no job types.
    /// </summary>
    Task<IReadOnlyList<JobTypeListRow>> ListAsync(int organizationId, CancellationToken ct = default);
    Task<List<OrganizationJobType>> GetActiveAsync(int organizationId, CancellationToken ct = default);

    /// <summary>
    /// Seeds the shipped default list for an organization that has no job types yet.
    ///
    /// **Called where the org is created**, not from migration 032. Each organization has an own
    /// copy of its job types, so a one-shot seed inside the migration would seed only the
    /// databases that exist at the moment the migration runs, and would run past migrate-only
    /// mode on every deploy thereafter. `CompanySetupService.CreateOrganizationAsync` calls this;
    /// the
    /// view (<see cref="IJobTypeService.ListAsync"/>) also calls it when it finds a list empty, because
    /// `AspNetUsers.OrganizationId` is a plain string with no foreign key — an organization
    /// can be created by SQL, and a user assigned to it, and have no job types.
    ///
    /// Returns <c>true</c> when rows were written.
    /// </summary>
    Task<bool> EnsureDefaultsAsync(int organizationId, string createdBy, CancellationToken ct = default);

    Task<JobTypeWriteResult> CreateAsync(JobTypeWriteRequest request, ApplicationUser actor, CancellationToken ct = default);
    Task<JobTypeWriteResult> UpdateAsync(int id, JobTypeWriteRequest request, ApplicationUser actor, CancellationToken ct = default);
    Task<JobTypeWriteResult> SetActiveAsync(int id, bool active, ApplicationUser actor, CancellationToken ct = default);
    /// <summary>
    /// up is a bool here, while the progress-tag and lead-source moves take a signed int.
    /// </summary>
    Task<JobTypeWriteResult> MoveAsync(int id, bool up, ApplicationUser actor, CancellationToken ct = default);
}
