namespace Flex.Services
{
    using Flex.Models;

    /// <summary>
    /// Interface for default category operations.
    /// Provides fallback category when job categories are missing in API responses.
    /// </summary>
    public interface IDefaultCategoryService
    {
        /// <summary>
        /// Gets the default category for an organization, creating it if it doesn't exist.
        /// </summary>
        /// <param name="organizationId">The organization ID</param>
        /// <returns>The default category, or null if unavailable</returns>
        Task<ItemCategory?> GetDefaultCategoryAsync(int organizationId);
    }
}
