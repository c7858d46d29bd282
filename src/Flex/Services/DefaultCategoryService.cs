/*
 * Returns the organization's system "No Category" item category, creating and saving it on first
 * request so later calls find the same row.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public class DefaultCategoryService : IDefaultCategoryService
{
    private readonly ApplicationDbContext _context;

    public DefaultCategoryService(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<ItemCategory> GetDefaultCategoryAsync(int organizationId)
    {
        // Matches on organization, system flag and exact name together, so a user-made category
        // called "No Category" without the system flag is ignored.
        var defaultCategory = await _context.ItemCategories
            .FirstOrDefaultAsync(c => 
                c.OrganizationId == organizationId && 
                c.IsSystemCategory && 
                c.Name == "No Category");

        if (defaultCategory == null)
        {
            defaultCategory = new ItemCategory
            {
                Name = "No Category",
                Description = "Default category for uncategorized items",
                OrganizationId = organizationId,
                IsSystemCategory = true
            };

            _context.ItemCategories.Add(defaultCategory);
            await _context.SaveChangesAsync();
        }

        return defaultCategory;
    }
}
