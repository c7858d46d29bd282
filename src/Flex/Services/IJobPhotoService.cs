using Flex.Models;
using Flex.ViewModels.Jobs;
using System.Security.Claims;

namespace Flex.Services;

/// <summary>
/// Photos attached to a job — the physical evidence of what `DetailsResponse.Photos`
/// describes. Flex.Admin's `JobPhoto` row + `Media` blob pair becomes one `JobPhoto`
/// table carrying the `MediaHeader` columns and the bytes inline.
///
/// Same service-ownership model as `IJobStatusService`: the service
/// owns resolution, validation and the write; the caller receives a `JobPhotoResult`
/// and fills in whatever HTTP status code suits that caller.
///
/// Reads are the service's too. The API's photo write and the Admin portal's upload
/// read the same files off disk; without this they grew mutually-recursive private
/// copies of the same path method.
/// </summary>
public interface IJobPhotoService
{
    /// <summary>The caller must already have checked that the job exists and belongs to the caller's org.</summary>
    Task<JobPhotoResult> AddPhotoAsync(
        int jobId,
        ApplicationUser actor,
        ClaimsPrincipal caller,
        JobPhotoUpload upload,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The organization id travels with the job id, so a listing is only reached through the job's
    /// own organization.
    /// </summary>
    Task<IReadOnlyList<JobPhotoInfo>> ListPhotosAsync(int organizationId, int jobId, CancellationToken cancellationToken = default);

    /// <summary>The caller checks <see cref="JobPhotoContent.FileMissing"/> and `StoragePath`.</summary>
    Task<JobPhotoContent?> GetPhotoAsync(int organizationId, int jobId, int photoId, bool includeBytes = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// A photo is addressed through its job as well as by its own Id. As with AddPhotoAsync, both
    /// the ApplicationUser and the caller's ClaimsPrincipal are passed.
    /// </summary>
    Task<JobPhotoDeleteResult> DeletePhotoAsync(int jobId, int photoId, ApplicationUser actor, ClaimsPrincipal caller, CancellationToken cancellationToken = default);
}
