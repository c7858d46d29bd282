using System.Collections.Generic;
using System.Threading.Tasks;
using Flex.ViewModels.Items;

namespace Flex.Services;

    /// <summary>
    /// Service for generating item variations from template builders with option selections
    /// </summary>
    public interface IVariationGeneratorService
    {
        /// <summary>
        /// Generates a preview of variations without actually creating them in the database
        /// </summary>
        /// <param name="templateBuilderId">ID of the template builder</param>
        /// <param name="selectedOptions">User's option selections organized by category</param>
        /// <returns>Preview object with combinations, counts, and warnings</returns>
        Task<GenerationPreview> PreviewVariationsAsync(int templateBuilderId, OptionSelection selectedOptions);

        /// <summary>
        /// Generates and persists item variations in the database
        /// </summary>
        /// <param name="templateBuilderId">ID of the template builder</param>
        /// <param name="selectedOptions">User's option selections</param>
        /// <param name="cost">Base cost to apply to all variations</param>
        /// <param name="price">Base price to apply to all variations</param>
        /// <param name="syncCategoriesToExisting">Whether to add new color/size combinations to existing groups (best-effort)</param>
        /// <param name="syncPricingToExisting">Whether to apply the pricing to existing variations</param>
        /// <param name="restoreDeactivated">Whether to restore deactivated variations</param>
        /// <returns>Generation result with success status and details</returns>
        Task<GenerationResult> GenerateVariationsAsync(int templateBuilderId, OptionSelection selectedOptions, decimal? cost, decimal? price, bool syncCategoriesToExisting = false, bool syncPricingToExisting = false, bool restoreDeactivated = false);

        /// <summary>
        /// Calculates all valid combinations without creating persistent templates
        /// </summary>
        /// <param name="templateBuilderId">ID of the template builder</param>
        /// <param name="selectedOptions">User's option selections</param>
        /// <returns>List of valid option combinations</returns>
        Task<List<Dictionary<string, string>>> CalculateCombinationsAsync(int templateBuilderId, OptionSelection selectedOptions);
    }
