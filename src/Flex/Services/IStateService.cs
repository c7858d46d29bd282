using Microsoft.AspNetCore.Mvc.Rendering;

namespace Flex.Services;

/// <summary>
/// Service for managing state-related operations including blocked states checking.
/// This service centralizes the logic for retrieving available states and checking state restrictions.
/// </summary>
public interface IStateService
{
    /// <summary>
    /// Gets all available US states and territories as SelectListItem for dropdown
    /// </summary>
    /// <param name="organizationId">The organization ID to check settings for</param>
    Task<List<SelectListItem>> GetAvailableStatesAsync(int organizationId);

    /// <summary>
    /// Gets the list of blocked state codes for a specific organization
    /// </summary>
    /// <param name="organizationId">The organization ID to get settings for</param>
    Task<List<string>> GetBlockedStatesAsync(int organizationId);

    /// <summary>
    /// Checks if a state is blocked for a specific organization
    /// </summary>
    /// <param name="stateCode">The state code to check</param>
    /// <param name="blockedStates">The list of blocked state codes</param>
    bool IsStateBlocked(string stateCode, List<string> blockedStates);
}
