using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Service interface for managing item similarity relationships and finding replacement items
/// </summary>
public interface ISimilarItemService
{
    /// <summary>
    /// Gets all items that are marked as similar to the specified item template
    /// </summary>
    /// <param name="itemTemplateId">The item template ID</param>
    /// <returns>List of similar item templates</returns>
    Task<List<ItemTemplate>> GetSimilarItemsAsync(int itemTemplateId);

    /// <summary>
    /// Gets similar items that are currently in stock at a specific location
    /// </summary>
    /// <param name="itemTemplateId">The item template ID</param>
    /// <param name="locationId">The location ID to check stock at</param>
    /// <returns>List of similar items in stock at the specified location</returns>
    Task<List<ItemTemplate>> GetSimilarItemsInStockAsync(int itemTemplateId, int locationId);

    /// <summary>
    /// Adds a similarity relationship between two item templates
    /// </summary>
    /// <param name="itemTemplateId">The source item template ID</param>
    /// <param name="similarItemTemplateId">The similar item template ID</param>
    /// <param name="similarityType">Type of similarity (Replacement, Alternative, Equivalent, Comparable)</param>
    /// <param name="score">Similarity score (0-100)</param>
    /// <param name="notes">Optional notes</param>
    /// <param name="userId">The user creating the relationship</param>
    /// <param name="isBidirectional">Whether to create a reverse relationship</param>
    Task AddSimilarityAsync(int itemTemplateId, int similarItemTemplateId, string similarityType, 
        decimal score, string? notes, string userId, bool isBidirectional = true);

    /// <summary>
    /// Removes a similarity relationship
    /// </summary>
    /// <param name="itemTemplateId">The source item template ID</param>
    /// <param name="similarItemTemplateId">The similar item template ID</param>
    /// <param name="removeBidirectional">Whether to also remove the reverse relationship</param>
    Task RemoveSimilarityAsync(int itemTemplateId, int similarItemTemplateId, bool removeBidirectional = true);

    /// <summary>
    /// Gets all similarity relationships for an item template
    /// </summary>
    /// <param name="itemTemplateId">The item template ID</param>
    /// <returns>List of similarity relationships</returns>
    Task<List<ItemTemplateSimilarity>> GetSimilarityRelationshipsAsync(int itemTemplateId);

    /// <summary>
    /// Updates a similarity relationship
    /// </summary>
    /// <param name="similarityId">The similarity relationship ID</param>
    /// <param name="similarityType">New similarity type</param>
    /// <param name="score">New similarity score</param>
    /// <param name="notes">New notes</param>
    /// <param name="userId">The user making the update</param>
    Task UpdateSimilarityAsync(int similarityId, string similarityType, decimal score, string? notes, string userId);
}
