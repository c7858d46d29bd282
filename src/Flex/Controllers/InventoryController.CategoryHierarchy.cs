/*
 * Turns a flat list of item categories into a depth-first list of selection view models. The
 * recursive walk gives each entry its nesting level, its selected flag, its ancestor ids from
 * GetAncestorIds and its descendant ids.
 */
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers
{
    public partial class InventoryController : Controller
    {
        /// <summary>
        /// Returns ids in pre-order, without the starting id; siblings keep their list order.
        /// Example: 1 has children 2 and 3, and 2 has child 4, so id 1 gives [2, 4, 3].
        /// </summary>
        private List<int> GetAllDescendants(int categoryId, List<ItemCategory> allCategories)
        {
            var descendants = new List<int>();
            
            // Find direct children of this category
            var children = allCategories.Where(c => c.ParentCategoryId == categoryId).ToList();
            
            foreach (var child in children)
            {
                descendants.Add(child.Id);
                // Recursively get descendants of this child
                descendants.AddRange(GetAllDescendants(child.Id, allCategories));
            }
            
            return descendants;
        }

        /// <summary>
        /// A category counts as a root if it has no parent or its parent id is absent from
        /// categoryDict.
        /// </summary>
        private bool IsRootCategory(ItemCategory category, Dictionary<int, ItemCategory> categoryDict)
        {
            if (category.ParentCategoryId.HasValue)
            {
                return !categoryDict.ContainsKey(category.ParentCategoryId.Value);
            }
            return true;
        }

        private void AddCategoryWithHierarchyEfficient(ItemCategory category, List<ItemCategory> allCategories, 
            Dictionary<int, ItemCategory> categoryDict, List<CategorySelectionViewModel> result, 
            int level, HashSet<int> selectedIds)
        {
            // The parent is added before its children, so Level is the nesting depth.
            result.Add(new CategorySelectionViewModel
            {
                Id = category.Id,
                Name = category.Name,
                ParentId = category.ParentCategoryId,
                Level = level,
                IsSelected = selectedIds.Contains(category.Id),
                IsTemplateBuilderCategory = category.TemplateBuilderId.HasValue,
                AncestorIds = GetAncestorIds(category.Id, categoryDict),
                DescendantIds = GetAllDescendants(category.Id, allCategories)
            });

            // Siblings are sorted by name here, unlike in GetAllDescendants.
            var children = allCategories.Where(c => c.ParentCategoryId == category.Id).OrderBy(c => c.Name).ToList();
            foreach (var child in children)
            {
                AddCategoryWithHierarchyEfficient(child, allCategories, categoryDict, result, level + 1, selectedIds);
            }
        }
    }
}
