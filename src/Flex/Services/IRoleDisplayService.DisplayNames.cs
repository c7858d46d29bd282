namespace Flex.Services
{
    /// <summary>
    /// Service for getting custom role display names. Display max 10 chars.
    /// </summary>
    public interface IRoleDisplayService
    {
        /// <summary>
        /// Custom display name for a single role.
        /// </summary>
        Task<string> GetRoleDisplayNameAsync(string roleName);
        /// <summary>
        /// Batch form that returns display names keyed by role name.
        /// </summary>
        Task<Dictionary<string, string>> GetRoleDisplayNamesAsync(IEnumerable<string> roleNames);
    }
}
