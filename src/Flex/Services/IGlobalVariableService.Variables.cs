using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Organization-scoped global variables that formulas reference. Lookups take organizationId so
    /// one organization never resolves another's variable, and name lookup ignores case.
    /// DeleteAsync refuses a variable that is still in use and reports why through ErrorMessage.
    /// After changing a value, call RecalculateDependentPropertiesAsync, because dependent
    /// properties are not refreshed by UpdateAsync alone.
    /// </summary>
    public interface IGlobalVariableService
    {
        /// <summary>
        /// Gets all global variables for an organization.
        /// </summary>
        Task<List<GlobalVariable>> GetAllAsync(int organizationId);

        /// <summary>
        /// Gets a global variable by ID.
        /// </summary>
        Task<GlobalVariable?> GetByIdAsync(int id, int organizationId);

        /// <summary>
        /// Gets a global variable by name (case-insensitive).
        /// </summary>
        Task<GlobalVariable?> GetByNameAsync(string name, int organizationId);

        /// <summary>
        /// Creates a new global variable.
        /// </summary>
        Task<GlobalVariable> CreateAsync(GlobalVariable variable);

        /// <summary>
        /// Updates an existing global variable.
        /// </summary>
        Task<GlobalVariable> UpdateAsync(GlobalVariable variable);

        /// <summary>
        /// Deletes a global variable if not in use.
        /// </summary>
        /// <returns>Success flag and error message if failed</returns>
        Task<(bool Success, string? ErrorMessage)> DeleteAsync(int id, int organizationId);

        /// <summary>
        /// Checks if a global variable is referenced by any formulas.
        /// </summary>
        Task<bool> IsInUseAsync(int id, int organizationId);

        /// <summary>
        /// Gets the count of formulas using this global variable.
        /// </summary>
        Task<int> GetUsageCountAsync(int id, int organizationId);

        /// <summary>
        /// Recalculates all properties that depend on a global variable.
        /// Call this after updating a global variable's value.
        /// </summary>
        Task RecalculateDependentPropertiesAsync(int globalVariableId, int organizationId);
    }
}
