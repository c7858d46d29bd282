using System.Threading.Tasks;
using Flex.Models;

namespace Flex.Services;

/// <summary>
/// The return type is non-nullable, so callers get a category without a null check.
/// </summary>
public interface IDefaultCategoryService
{
    /// <summary>
    /// Gets or creates the "Items Without Category" default category for an organization.
    /// This category is used for all items that don't have a category assigned.
    /// </summary>
    /// <param name="organizationId">The organization ID.</param>
    /// <returns>The default category.</returns>
    Task<ItemCategory> GetDefaultCategoryAsync(int organizationId);
}
