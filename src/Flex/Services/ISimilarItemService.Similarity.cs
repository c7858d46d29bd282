using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Similarity links between item templates; add and remove act on both directions unless the
    /// flag is set to false.
    /// </summary>
    public interface ISimilarItemService
    {
        /// <summary>
        /// Gets all similar items for a given item template.
        /// Uses bidirectional queries to find similarities in both directions.
        /// </summary>
        Task<List<ItemTemplate>> GetSimilarItemsAsync(int itemTemplateId);
        
        /// <summary>
        /// Gets similar items with their similarity scores for a given item template.
        /// </summary>
        Task<List<ItemTemplate>> GetSimilarItemsInStockAsync(int itemTemplateId, int locationId);
        
        /// <summary>
        /// Adds a bidirectional similarity relationship between two items.
        /// Validates no cycles, same organization, etc.
        /// </summary>
        Task AddSimilarityAsync(int itemTemplateId, int similarItemTemplateId, string similarityType, decimal score, string notes, string userId, bool isBidirectional = true);
        
        /// <summary>
        /// Removes a bidirectional similarity relationship.
        /// </summary>
        Task RemoveSimilarityAsync(int itemTemplateId, int similarItemTemplateId, bool removeBidirectional = true);
        
        /// <summary>
        /// Gets all similarity relationships for an item template (for management UI).
        /// </summary>
        Task<List<ItemTemplateSimilarity>> GetSimilarityRelationshipsAsync(int itemTemplateId);
        
        /// <summary>
        /// Updates an existing similarity relationship.
        /// </summary>
        Task UpdateSimilarityAsync(int similarityId, string similarityType, decimal score, string notes, string userId);
    }
}
