/*
 * Manages directed similarity links between item templates, stored as rows in
 * ItemTemplateSimilarities, and queries the templates those links point to. Adding and removing
 * can also create or delete the mirror row in the other direction. The main row and the mirror row
 * are saved by one SaveChangesAsync call. Lookups and conflicts raise InvalidOperationException
 * rather than returning a status. Reads only follow links outward from the given template, by
 * ItemTemplateId.
 */
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public class SimilarItemService : ISimilarItemService
{
    private readonly ApplicationDbContext _context;
    private readonly ILogger<SimilarItemService> _logger;

    public SimilarItemService(
        ApplicationDbContext context,
        ILogger<SimilarItemService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Follows outgoing links only, returning each target template with its Category loaded. A
    /// template with no links yields an empty list.
    /// </summary>
    public async Task<List<ItemTemplate>> GetSimilarItemsAsync(int itemTemplateId)
    {
        // Get similar templates through the similarity relationship table
        var similarTemplates = await _context.ItemTemplateSimilarities
            .Where(s => s.ItemTemplateId == itemTemplateId)
            .Include(s => s.SimilarItemTemplate)
            .ThenInclude(t => t.Category)
            .Select(s => s.SimilarItemTemplate)
            .ToListAsync();

        return similarTemplates;
    }

    /// <summary>
    /// Runs two queries: first the ids of the linked templates, then items whose TemplateId is in
    /// that list. An item counts when it is not deleted and belongs to the location; no quantity is
    /// checked here. Distinct collapses several items of one template into a single template.
    /// </summary>
    public async Task<List<ItemTemplate>> GetSimilarItemsInStockAsync(int itemTemplateId, int locationId)
    {
        // Get similar template IDs
        var similarTemplateIds = await _context.ItemTemplateSimilarities
            .Where(s => s.ItemTemplateId == itemTemplateId)
            .Select(s => s.SimilarItemTemplateId)
            .ToListAsync();

        // Get items that are in stock at the location and belong to similar templates
        var similarItemsInStock = await _context.Items
            .Where(i => !i.IsDeleted && 
                       i.LocationId == locationId &&
                       i.TemplateId != null &&
                       similarTemplateIds.Contains(i.TemplateId.Value))
            .Select(i => i.Template)
            .Distinct()
            .ToListAsync();

        return similarItemsInStock;
    }

    public async Task AddSimilarityAsync(int itemTemplateId, int similarItemTemplateId, string similarityType, decimal score, string notes, string userId, bool isBidirectional = true)
    {
        // Check if relationship already exists
        var existingRelationship = await _context.ItemTemplateSimilarities
            .FirstOrDefaultAsync(s => s.ItemTemplateId == itemTemplateId && s.SimilarItemTemplateId == similarItemTemplateId);

        // The duplicate check runs before the self-link check, so a self-pair that somehow already
        // exists reports "already exists".
        if (existingRelationship != null)
        {
            throw new InvalidOperationException("A similarity relationship already exists between these templates.");
        }

        // Check that we're not trying to create a similarity between the same template
        if (itemTemplateId == similarItemTemplateId)
        {
            throw new InvalidOperationException("An item template cannot be marked as similar to itself.");
        }

        // Create the main relationship
        var similarity = new ItemTemplateSimilarity
        {
            ItemTemplateId = itemTemplateId,
            SimilarItemTemplateId = similarItemTemplateId,
            SimilarityType = similarityType,
            SimilarityScore = score,
            Notes = notes,
            CreatedBy = userId
        };

        _context.ItemTemplateSimilarities.Add(similarity);

        // Create the bi-directional relationship if requested
        if (isBidirectional)
        {
            // Check if reverse relationship already exists
            var reverseRelationship = await _context.ItemTemplateSimilarities
                .FirstOrDefaultAsync(s => s.ItemTemplateId == similarItemTemplateId && s.SimilarItemTemplateId == itemTemplateId);

            // If the reverse row already exists it is left as it is, so its type, score and notes
            // are not overwritten.
            if (reverseRelationship == null)
            {
                // Determine the inverse relationship type for the reverse direction
                var inverseSimilarityType = GetInverseSimilarityType(similarityType);

                // Example: adding A→B as "Upgrade" also adds B→A as "Downgrade". Both rows get the
                // same score, notes and creator.
                var reverseSimilarity = new ItemTemplateSimilarity
                {
                    ItemTemplateId = similarItemTemplateId,
                    SimilarItemTemplateId = itemTemplateId,
                    SimilarityType = inverseSimilarityType,
                    SimilarityScore = score,
                    Notes = notes,
                    CreatedBy = userId
                };

                _context.ItemTemplateSimilarities.Add(reverseSimilarity);
                // This message is logged before the save, so it can appear even when the save
                // below throws.
                _logger.LogInformation("Added bi-directional similarity relationship between templates {TemplateId} and {SimilarTemplateId}", itemTemplateId, similarItemTemplateId);
            }
        }

        // Nothing is written until this call, so the main row and the mirror row are stored
        // together.
        await _context.SaveChangesAsync();

        _logger.LogInformation("Added similarity relationship between templates {TemplateId} and {SimilarTemplateId}", itemTemplateId, similarItemTemplateId);
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "upgrade" is returned unchanged rather than mapped
    /// to "Downgrade".
    /// </summary>
    private string GetInverseSimilarityType(string similarityType)
    {
        return similarityType switch
        {
            "Upgrade" => "Downgrade", // If A is upgraded to B, then B is a downgrade from A
            "Downgrade" => "Upgrade", // If A is downgraded to B, then B is an upgrade from A
            _ => similarityType // For "Similar", "Compatible", etc. keep the same type
        };
    }

    public async Task RemoveSimilarityAsync(int itemTemplateId, int similarItemTemplateId, bool removeBidirectional = true)
    {
        var similarity = await _context.ItemTemplateSimilarities
            .FirstOrDefaultAsync(s => s.ItemTemplateId == itemTemplateId && s.SimilarItemTemplateId == similarItemTemplateId);

        // The forward row is required even when a reverse row exists, so removing B→A alone means
        // calling with the ids swapped and removeBidirectional false.
        if (similarity == null)
        {
            throw new InvalidOperationException("No similarity relationship found between these templates.");
        }

        // Remove the main relationship
        _context.ItemTemplateSimilarities.Remove(similarity);

        // Remove the bi-directional relationship if requested
        if (removeBidirectional)
        {
            var reverseRelationship = await _context.ItemTemplateSimilarities
                .FirstOrDefaultAsync(s => s.ItemTemplateId == similarItemTemplateId && s.SimilarItemTemplateId == itemTemplateId);

            if (reverseRelationship != null)
            {
                _context.ItemTemplateSimilarities.Remove(reverseRelationship);
                _logger.LogInformation("Removed bi-directional similarity relationship between templates {TemplateId} and {SimilarTemplateId}", itemTemplateId, similarItemTemplateId);
            }
        }

        await _context.SaveChangesAsync();

        _logger.LogInformation("Removed similarity relationship between templates {TemplateId} and {SimilarTemplateId}", itemTemplateId, similarItemTemplateId);
    }

    /// <summary>
    /// Results are sorted by type name alphabetically, then by score from highest to lowest within
    /// each type.
    /// </summary>
    public async Task<List<ItemTemplateSimilarity>> GetSimilarityRelationshipsAsync(int itemTemplateId)
    {
        return await _context.ItemTemplateSimilarities
            .Where(s => s.ItemTemplateId == itemTemplateId)
            .Include(s => s.SimilarItemTemplate)
            .ThenInclude(t => t.Category)
            .OrderBy(s => s.SimilarityType)
            .ThenByDescending(s => s.SimilarityScore)
            .ToListAsync();
    }

    /// <summary>
    /// Only the row with this Id changes, so after editing A→B the mirror row B→A keeps its old
    /// type and score.
    /// </summary>
    public async Task UpdateSimilarityAsync(int similarityId, string similarityType, decimal score, string notes, string userId)
    {
        var similarity = await _context.ItemTemplateSimilarities
            .FirstOrDefaultAsync(s => s.Id == similarityId);

        if (similarity == null)
        {
            throw new InvalidOperationException("Similarity relationship not found.");
        }

        similarity.SimilarityType = similarityType;
        similarity.SimilarityScore = score;
        similarity.Notes = notes;
        similarity.UpdatedBy = userId;
        similarity.UpdatedDate = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        _logger.LogInformation("Updated similarity relationship {SimilarityId}", similarityId);
    }
}
