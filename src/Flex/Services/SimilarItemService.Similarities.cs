/*
 * Manages one-way similarity links between item templates, stored as ItemTemplateSimilarities rows
 * that each point from one template to another. Adding and removing can act on a link and its
 * reverse row together; both changes are queued on the shared context and written by a single save
 * call. Lookups read only the outgoing links of one template and return the linked templates, the
 * link rows themselves in sorted order, or only those linked templates that have live items at a
 * given location. An update changes one link row, found by its id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;

namespace Flex.Services
{
    public class SimilarItemService : ISimilarItemService
    {
        /// <summary>
        /// Shared by every method; each write method queues its changes here and ends with
        /// SaveChangesAsync.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly Microsoft.Extensions.Logging.ILogger<SimilarItemService> _logger;

        public SimilarItemService(
            ApplicationDbContext context,
            Microsoft.Extensions.Logging.ILogger<SimilarItemService> logger)
        {
            _context = context;
            _logger = logger;
        }

        public async Task<List<ItemTemplate>> GetSimilarItemsAsync(int itemTemplateId)
        {
            // Follows only outgoing rows, where the given id is ItemTemplateId; a template that
            // appears only as a target is not found this way. If it has no such rows, the result
            // is an empty list.
            return await _context.ItemTemplateSimilarities
                .Where(s => s.ItemTemplateId == itemTemplateId)
                .Include(s => s.SimilarItemTemplate)
                    .ThenInclude(t => t.Category)
                .Select(s => s.SimilarItemTemplate)
                .ToListAsync();
        }

        public async Task<List<ItemTemplate>> GetSimilarItemsInStockAsync(int itemTemplateId, int locationId)
        {
            // The ids are loaded into memory first so that the Contains call in the next query can
            // be translated to an SQL IN list. An empty list matches no items, so the result is
            // empty.
            var similarTemplateIds = await _context.ItemTemplateSimilarities
                .Where(s => s.ItemTemplateId == itemTemplateId)
                .Select(s => s.SimilarItemTemplateId)
                .ToListAsync();

            // Deleted items and items with a null TemplateId are filtered out before .Value is
            // read. Distinct makes a template with three live items at the location appear once.
            return await _context.Items
                .Where(i => !i.IsDeleted && 
                           i.LocationId == locationId && 
                           i.TemplateId != null && 
                           similarTemplateIds.Contains(i.TemplateId.Value))
                .Select(i => i.Template)
                .Distinct()
                .ToListAsync();
        }

        /// <summary>
        /// The duplicate check covers only the forward direction. An existing reverse row is not an
        /// error; it is just left in place.
        /// </summary>
        public async Task AddSimilarityAsync(int itemTemplateId, int similarItemTemplateId, string similarityType, decimal score, string notes, string userId, bool isBidirectional = true)
        {
            // Check if relationship already exists
            var existing = await _context.ItemTemplateSimilarities
                .FirstOrDefaultAsync(s => s.ItemTemplateId == itemTemplateId && s.SimilarItemTemplateId == similarItemTemplateId);

            if (existing != null)
            {
                throw new InvalidOperationException($"A similarity relationship already exists between these templates.");
            }

            // Check if templates are the same
            if (itemTemplateId == similarItemTemplateId)
            {
                throw new InvalidOperationException($"An item template cannot be marked as similar to itself.");
            }

            var similarity = new ItemTemplateSimilarity
            {
                ItemTemplateId = itemTemplateId,
                SimilarItemTemplateId = similarItemTemplateId,
                SimilarityType = similarityType,
                SimilarityScore = score,
                Notes = notes,
                CreatedBy = userId
            };

            // Add only marks the row for insertion; nothing is written until SaveChangesAsync at
            // the end.
            _context.ItemTemplateSimilarities.Add(similarity);

            // Add bi-directional relationship if requested
            if (isBidirectional)
            {
                var reverseExisting = await _context.ItemTemplateSimilarities
                    .FirstOrDefaultAsync(s => s.ItemTemplateId == similarItemTemplateId && s.SimilarItemTemplateId == itemTemplateId);

                // If a reverse row is found, it keeps its own type, score and notes.
                if (reverseExisting == null)
                {
                    // Determine inverse similarity type
                    var inverseType = GetInverseSimilarityType(similarityType);

                    // The reverse row copies the score, notes and user; only the type is inverted,
                    // so a forward "Upgrade" gives a reverse "Downgrade".
                    var reverseSimilarity = new ItemTemplateSimilarity
                    {
                        ItemTemplateId = similarItemTemplateId,
                        SimilarItemTemplateId = itemTemplateId,
                        SimilarityType = inverseType,
                        SimilarityScore = score,
                        Notes = notes,
                        CreatedBy = userId
                    };

                    _context.ItemTemplateSimilarities.Add(reverseSimilarity);
                    _logger.LogInformation("Added bi-directional similarity relationship between templates {TemplateId} and {SimilarTemplateId}", 
                        itemTemplateId, similarItemTemplateId);
                }
            }

            // One save call persists the forward row together with any reverse row.
            await _context.SaveChangesAsync();
            _logger.LogInformation("Added similarity relationship between templates {TemplateId} and {SimilarTemplateId}", 
                itemTemplateId, similarItemTemplateId);
        }

        /// <summary>
        /// The match is exact and case-sensitive: "upgrade" in lower case falls to the default arm
        /// and is returned unchanged.
        /// </summary>
        private string GetInverseSimilarityType(string similarityType)
        {
            return similarityType switch
            {
                "Upgrade" => "Downgrade",
                "Downgrade" => "Upgrade",
                _ => similarityType // All other types keep the same type
            };
        }

        /// <summary>
        /// A missing forward row throws even when the reverse row exists. A missing reverse row is
        /// skipped without error.
        /// </summary>
        public async Task RemoveSimilarityAsync(int itemTemplateId, int similarItemTemplateId, bool removeBidirectional = true)
        {
            var similarity = await _context.ItemTemplateSimilarities
                .FirstOrDefaultAsync(s => s.ItemTemplateId == itemTemplateId && s.SimilarItemTemplateId == similarItemTemplateId);

            if (similarity == null)
            {
                throw new InvalidOperationException($"No similarity relationship found between these templates.");
            }

            _context.ItemTemplateSimilarities.Remove(similarity);

            // Remove bi-directional relationship if requested
            if (removeBidirectional)
            {
                var reverseSimilarity = await _context.ItemTemplateSimilarities
                    .FirstOrDefaultAsync(s => s.ItemTemplateId == similarItemTemplateId && s.SimilarItemTemplateId == itemTemplateId);

                if (reverseSimilarity != null)
                {
                    _context.ItemTemplateSimilarities.Remove(reverseSimilarity);
                    _logger.LogInformation("Removed bi-directional similarity relationship between templates {TemplateId} and {SimilarTemplateId}", 
                        itemTemplateId, similarItemTemplateId);
                }
            }

            await _context.SaveChangesAsync();
            _logger.LogInformation("Removed similarity relationship between templates {TemplateId} and {SimilarTemplateId}", 
                itemTemplateId, similarItemTemplateId);
        }

        public async Task<List<ItemTemplateSimilarity>> GetSimilarityRelationshipsAsync(int itemTemplateId)
        {
            // Sorts by type text ascending, then by score descending, so rows (Upgrade 0.5,
            // Downgrade 0.9, Upgrade 0.8) come back as Downgrade 0.9, Upgrade 0.8, Upgrade 0.5.
            return await _context.ItemTemplateSimilarities
                .Where(s => s.ItemTemplateId == itemTemplateId)
                .Include(s => s.SimilarItemTemplate)
                    .ThenInclude(t => t.Category)
                .OrderBy(s => s.SimilarityType)
                .ThenByDescending(s => s.SimilarityScore)
                .ToListAsync();
        }

        public async Task UpdateSimilarityAsync(int similarityId, string similarityType, decimal score, string notes, string userId)
        {
            // Looks the row up by its own id, not by template pair.
            var similarity = await _context.ItemTemplateSimilarities
                .FirstOrDefaultAsync(s => s.Id == similarityId);

            if (similarity == null)
            {
                throw new InvalidOperationException($"Similarity relationship not found.");
            }

            // Only this row changes; the reverse row of a bidirectional pair keeps its old values,
            // and no inverse type is computed. CreatedBy is left as it was.
            similarity.SimilarityType = similarityType;
            similarity.SimilarityScore = score;
            similarity.Notes = notes;
            similarity.UpdatedBy = userId;
            similarity.UpdatedDate = DateTime.UtcNow;

            await _context.SaveChangesAsync();
            _logger.LogInformation("Updated similarity relationship {SimilarityId}", similarityId);
        }
    }
}
