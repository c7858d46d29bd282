namespace Flex.Services
{
    using Flex.Models;
    using System.Threading.Tasks;

    /// <summary>
    /// Interface for default location operations.
    /// Provides fallback location when job locations are missing in API responses.
    /// </summary>
    public interface IDefaultLocationService
    {
        /// <summary>
        /// Gets or creates the "No Location" default location for an organization.
        /// </summary>
        /// <param name="organizationId">Organization ID</param>
        /// <returns>The "No Location" Location record</returns>
        Task<Location> GetOrCreateNoLocationAsync(int organizationId);
    }
}
