/*
 * Declares organization-scoped global variables: lookups by id or name take an organization id,
 * create and update take the entity, delete returns a success flag with a message, and usage
 * checks and dependent-property recalculation go by id.
 */
using Flex.Models;

namespace Flex.Services;

public interface IGlobalVariableService
{
    Task<List<GlobalVariable>> GetAllAsync(int organizationId);
    Task<GlobalVariable?> GetByIdAsync(int id, int organizationId);
    Task<GlobalVariable?> GetByNameAsync(string name, int organizationId);
    Task<GlobalVariable> CreateAsync(GlobalVariable variable);
    Task<GlobalVariable> UpdateAsync(GlobalVariable variable);
    Task<(bool success, string errorMessage)> DeleteAsync(int id, int organizationId);
    Task<bool> IsInUseAsync(int id, int organizationId);
    Task<int> GetUsageCountAsync(int id, int organizationId);
    Task RecalculateDependentPropertiesAsync(int globalVariableId, int organizationId);
}
