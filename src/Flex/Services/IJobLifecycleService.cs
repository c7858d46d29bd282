using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Job lifecycle orchestration.
    /// </summary>
    public interface IJobLifecycleService
    {
        /// <summary>4b-v F8. Pure delegation: LifecycleMaintenanceService
        /// remains the single auto-start gate owner (F2). MUTATES the caller's
        /// entity (IncludeInAutoStart) exactly as the legacy do/else bodies
        /// did. Returns the gate-held flag.</summary>
        Task<bool> AutoStartJobAsync(Job job, string createdBy, string createdByName, string trigger);
    }
}
