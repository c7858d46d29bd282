using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Job statuses combine fixed system statuses with per-organization custom definitions.
    /// UpdateJobStatusAsync accepts either kind through its definition id. Display name and color
    /// are resolved from the job itself.
    /// </summary>
    public interface IJobStatusService
    {
        // Get status definitions for an organization
        Task<List<JobStatusDefinition>> GetStatusDefinitionsAsync(int organizationId);
        /// <summary>
        /// Looks up a status definition by id alone, with no organization filter.
        /// </summary>
        Task<JobStatusDefinition?> GetStatusDefinitionAsync(int id);
        /// <summary>
        /// Finds the organization's definition that backs a given system status, or returns null if
        /// there is none.
        /// </summary>
        Task<JobStatusDefinition?> GetSystemStatusDefinitionAsync(int organizationId, JobStatus systemStatus);

        // Initialize default statuses for an organization
        Task InitializeDefaultStatusesAsync(int organizationId, string userId);

        // Create custom status (for pro users with organizations)
        Task<JobStatusDefinition> CreateCustomStatusAsync(JobStatusDefinition status);

        // Update status definition
        Task<JobStatusDefinition> UpdateStatusDefinitionAsync(JobStatusDefinition status);

        // Delete custom status
        Task<bool> DeleteStatusAsync(int id);

        // Update job status (handles both system and custom statuses)
        Task UpdateJobStatusAsync(Job job, int statusDefinitionId, string userId);

        // Get display name for status
        string GetStatusDisplayName(Job job);

        // Get color for status
        string GetStatusColor(Job job);
    }
}
