using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Service to handle translating stored role identifiers to display names.
/// Resolves the ID-to-name mapping for custom roles in a single, batched query.
/// </summary>
public class RoleDisplayService : IRoleDisplayService
{
    private readonly ApplicationDbContext _context;
    private readonly ILogger<RoleDisplayService> _logger;

    /// <summary>
    /// Constructor for dependency injection
    /// </summary>
    public RoleDisplayService(ApplicationDbContext context, ILogger<RoleDisplayService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Gets the display name for a single role identifier
    /// </summary>
    public async Task<string> GetRoleDisplayNameAsync(string roleName)
    {
        // A non-numeric suffix, a missing row, a null Name or any exception falls through to
        // returning roleName unchanged.
        if (roleName.StartsWith(RoleAdministrationService.CustomRolePrefix))
        {
            try
            {
                // Extract the custom role ID from the name (e.g., "CustomRole_123" -> 123)
                var idPart = roleName.Substring(RoleAdministrationService.CustomRolePrefix.Length);
                if (int.TryParse(idPart, out var roleId))
                {
                    // FindAsync may return an entity the context already tracks without issuing a
                    // query.
                    var customRole = await _context.CustomRoles.FindAsync(roleId);
                    if (customRole != null)
                    {
                        return customRole.Name ?? roleName; // Fallback to raw name if Name is null
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Log the error but don't fail - just return the original role name
                _logger.LogError(ex, "Error retrieving custom role name for {RoleName}", roleName);
            }
        }
        
        // Return original name for non-custom roles or if lookup failed
        return roleName;
    }

    /// <summary>
    /// Batch method to get display names for multiple roles
    /// Performs a single database query for all custom role IDs
    /// </summary>
    public async Task<Dictionary<string, string>> GetRoleDisplayNamesAsync(IEnumerable<string> roleNames)
    {
        // Keyed by input name, so duplicate inputs produce a single entry.
        var result = new Dictionary<string, string>();
        var customRoleIds = new List<int>();
        var customRoleMapping = new Dictionary<int, string>();
        
        // First pass: identify custom role IDs and fill in non-custom roles directly
        foreach (var roleName in roleNames)
        {
            // A prefixed name with a non-numeric suffix, such as "CustomRole_x", maps to itself
            // without a query.
            if (roleName.StartsWith(RoleAdministrationService.CustomRolePrefix))
            {
                var idPart = roleName.Substring(RoleAdministrationService.CustomRolePrefix.Length);
                if (int.TryParse(idPart, out var roleId))
                {
                    customRoleIds.Add(roleId);
                    // Keyed by id so query results can be mapped back to the stored role name.
                    customRoleMapping[roleId] = roleName;
                }
                else
                {
                    // If parsing fails, use original name
                    result[roleName] = roleName;
                }
            }
            else
            {
                // Non-custom roles - just use the original name
                result[roleName] = roleName;
            }
        }
        
        // If we have custom roles to look up, do a single database query
        if (customRoleIds.Any())
        {
            try
            {
                // Query all custom roles at once
                var customRoles = await _context.CustomRoles
                    .Where(cr => customRoleIds.Contains(cr.Id))
                    .ToDictionaryAsync(cr => cr.Id, cr => cr.Name);
                
                // Update the result dictionary with custom role names
                foreach (var roleId in customRoleIds)
                {
                    // Ids with no matching row keep their raw name as the display name.
                    if (customRoles.TryGetValue(roleId, out var displayName) 
                        && customRoleMapping.TryGetValue(roleId, out var originalName))
                    {
                        result[originalName] = displayName;
                    }
                    else
                    {
                        // If role not found or mapping not found, fall back to original name
                        if (customRoleMapping.TryGetValue(roleId, out var fallbackName))
                        {
                            result[fallbackName] = fallbackName;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Error retrieving custom role names");
                // In case of error, just use the original role names
                foreach (var kvp in customRoleMapping)
                {
                    // Entries already written are kept. Only custom names still unresolved get
                    // their raw form.
                    if (!result.ContainsKey(kvp.Value))
                    {
                        result[kvp.Value] = kvp.Value;
                    }
                }
            }
        }
        
        return result;
    }
}
