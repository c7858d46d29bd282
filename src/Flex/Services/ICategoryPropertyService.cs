/*
 * Declares reads and writes of a category's properties: the read returns effective properties
 * within an organization, while add, update and delete each take the category id and an acting
 * user.
 */
using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services;

public interface ICategoryPropertyService
{
    Task<IReadOnlyList<EffectiveCategoryProperty>> GetPropertiesAsync(int categoryId, int organizationId, CancellationToken ct = default);
    Task<CategoryPropertyWriteResult> AddAsync(int categoryId, CategoryPropertyInput input, ApplicationUser actor, CancellationToken ct = default);
    Task<CategoryPropertyWriteResult> UpdateAsync(int categoryId, int propertyId, CategoryPropertyInput input, ApplicationUser actor, CancellationToken ct = default);
    Task<CategoryPropertyWriteResult> DeleteAsync(int categoryId, int propertyId, ApplicationUser actor, bool strict = false, CancellationToken ct = default);
}
