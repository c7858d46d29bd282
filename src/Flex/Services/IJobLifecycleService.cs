using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Job lifecycle orchestration.
    /// </summary>
    public interface IJobLifecycleService
    {
        /// <summary>Pure delegation: LifecycleMaintenanceService
        /// remains the single auto-start gate owner. MUTATES the caller's
        /// entity (IncludeInAutoStart) exactly as the legacy do/else bodies
        /// did. Returns the gate-held flag.</summary>
        Task<bool> AutoStartJobAsync(Job job, string createdBy, string createdByName, string trigger);
    }
}
