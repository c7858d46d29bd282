/*
 * Turns stored role names into names for display. Names of the form CustomRole_<number> are looked
 * up by that number in the CustomRoles table and replaced by the stored name. Any other name, an
 * unparsable suffix, a missing row or a database error leaves the original string. The batch
 * method resolves all custom ids with one query instead of one lookup per name.
 */
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;

namespace Flex.Services
{
    public class RoleDisplayService : IRoleDisplayService
    {
        private readonly ApplicationDbContext _context;
        private readonly Microsoft.Extensions.Logging.ILogger<RoleDisplayService> _logger;

        public RoleDisplayService(ApplicationDbContext context, Microsoft.Extensions.Logging.ILogger<RoleDisplayService> logger)
        {
            _context = context;
            _logger = logger;
        }

        public async Task<string> GetRoleDisplayNameAsync(string roleName)
        {
            if (!roleName.StartsWith("CustomRole_"))
                return roleName;

            try
            {
                // Example: 'CustomRole_12' yields '12' and looks up id 12, while 'CustomRole_abc'
                // fails parsing and falls through to the original name.
                var customRoleIdStr = roleName.Substring("CustomRole_".Length);
                if (int.TryParse(customRoleIdStr, out int customRoleId))
                {
                    var customRole = await _context.CustomRoles.FindAsync(customRoleId);
                    // A row with a null Name also yields the original role name.
                    if (customRole != null)
                        return customRole.Name ?? roleName;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so display never fails, and the raw name is
                // returned below.
                _logger.LogError(ex, "Error retrieving custom role name for {RoleName}", roleName);
            }

            return roleName;
        }

        /// <summary>
        /// Every input name gets an entry keyed by the original string, and repeated names collapse
        /// to one key.
        /// </summary>
        public async Task<Dictionary<string, string>> GetRoleDisplayNamesAsync(IEnumerable<string> roleNames)
        {
            var result = new Dictionary<string, string>();
            var customRoleIds = new List<int>();
            var customRoleMapping = new Dictionary<int, string>();

            foreach (var roleName in roleNames)
            {
                if (roleName.StartsWith("CustomRole_"))
                {
                    var customRoleIdStr = roleName.Substring("CustomRole_".Length);
                    if (int.TryParse(customRoleIdStr, out int customRoleId))
                    {
                        customRoleIds.Add(customRoleId);
                        // Maps the parsed id back to the raw name, so the query result, which is
                        // keyed by id, can be written under the original key.
                        customRoleMapping[customRoleId] = roleName;
                    }
                    else
                    {
                        result[roleName] = roleName;
                    }
                }
                else
                {
                    result[roleName] = roleName;
                }
            }

            if (customRoleIds.Any())
            {
                try
                {
                    // Contains over the id list becomes a single IN query for all custom ids.
                    var customRoles = await _context.CustomRoles
                        .Where(cr => customRoleIds.Contains(cr.Id))
                        .ToDictionaryAsync(cr => cr.Id, cr => cr.Name);

                    foreach (var id in customRoleIds)
                    {
                        if (customRoles.TryGetValue(id, out var displayName) && customRoleMapping.TryGetValue(id, out var originalRoleName))
                        {
                            result[originalRoleName] = displayName;
                        }
                        else if (customRoleMapping.TryGetValue(id, out var originalRoleName2))
                        {
                            result[originalRoleName2] = originalRoleName2;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error retrieving custom role names");
                    // On failure, every parsed custom role falls back to its raw name, so callers
                    // still get a complete dictionary.
                    foreach (var kvp in customRoleMapping)
                    {
                        if (!result.ContainsKey(kvp.Value))
                            result[kvp.Value] = kvp.Value;
                    }
                }
            }

            return result;
        }
    }
}
