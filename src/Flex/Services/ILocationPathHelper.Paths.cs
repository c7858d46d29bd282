using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Helper service for building location hierarchy paths (e.g., "Warehouse A / Level 1 / Aisle XIV-M").
    /// Useful for displaying location hierarchies in SO items and transfers.
    /// </summary>
    public interface ILocationPathHelper
    {
        /// <summary>
        /// Builds the full hierarchy path for a location by traversing ParentLocationId.
        /// Returns a formatted string like "Warehouse A / Level 1 / Aisle XIV-M".
        /// Stops at root locations or when reaching excludeRoot if specified.
        /// </summary>
        /// <param name="location">The location to build the path for.</param>
        /// <param name="excludeRoot">If specified, stop traversal before reaching this location (useful for scheduling paths where warehouse root should be excluded).</param>
        Task<string> GetFullPathAsync(Location location, Location excludeRoot = null);

        /// <summary>
        /// Builds the full hierarchy path for a location by ID by traversing ParentLocationId.
        /// More efficient when you only have the location ID.
        /// </summary>
        /// <param name="locationId">The location ID to build the path for.</param>
        /// <param name="excludeRootId">If specified, stop traversal before reaching this location ID.</param>
        /// <returns>Formatted path string with " / " separator, or "Unknown Location" if not found.</returns>
        Task<string> GetFullPathAsync(int locationId, int? excludeRootId = null);

        /// <summary>
        /// Builds the location path as a list of location entities (not a string).
        /// Useful when you need to construct URLs with location segments.
        /// Returns locations ordered from root to current (e.g., [Warehouse, Level 1, Aisle XIV-M]).
        /// </summary>
        /// <param name="locationId">The location ID to build the path for.</param>
        /// <returns>List of locations from root to current, or empty list if not found.</returns>
        Task<List<Location>> GetLocationPathAsync(int locationId);
    }
}
