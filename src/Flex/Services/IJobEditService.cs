using Flex.Models;
using Flex.ViewModels.Jobs;

namespace Flex.Services
{
    /// <summary>
    /// Service for handling job/order editing operations including core fields,
    /// crews, assignments, and hierarchy management.
    /// </summary>
    public interface IJobEditService
    {
        /// <summary>
        /// Updates core job fields (cost center, job type, dates, notes, etc.)
        /// </summary>
        Task<JobEditResult> UpdateCoreFieldsAsync(int jobId, UpdateJobCoreFieldsRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
    }
}
