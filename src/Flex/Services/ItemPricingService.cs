/*
 * Applies one cost and/or unit price to the requested item templates in the actor's organization.
 * It can also push those values onto non-deleted inventory items built from those templates,
 * except items at job-site locations. Validation runs first and returns failures without touching
 * the database. Templates are then updated and saved, and after that items are loaded, updated and
 * saved in a second call. Prices are stored as two-decimal strings in properties named "Cost" and
 * "Unit Price". No transaction is opened here, so template changes saved first stay saved if the
 * item step later throws.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Service for bulk updating pricing (cost and unit price) across item templates and inventory items
    /// </summary>
    public class ItemPricingService : IItemPricingService
    {
        #region Private Fields

        /// <summary>
        /// Both SaveChangesAsync calls flush everything this context tracks, including the
        /// templates and items loaded below.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<ItemPricingService> _logger;

        #endregion

        #region Constructor

        public ItemPricingService(
            ApplicationDbContext context,
            ILogger<ItemPricingService> logger)
        {
            _context = context;
            _logger = logger;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Bulk update pricing across item templates and inventory items
        /// </summary>
        public async Task<BulkUpdatePricingResponse> BulkUpdatePricingAsync(
            BulkUpdatePricingRequest request,
            Models.ApplicationUser actor,
            CancellationToken ct = default)
        {
            // Validation
            var errors = new List<string>();

            // A request with neither value is rejected outright, before the negative checks, and
            // reports only this single message.
            if (!request.Cost.HasValue && !request.Price.HasValue)
            {
                return new BulkUpdatePricingResponse
                {
                    Success = false,
                    Errors = new List<string> { "At least one pricing value (cost or price) must be provided" }
                };
            }

            // Negative checks are collected rather than returned one by one, so a request with
            // both values negative gets both messages; zero is accepted.
            if (request.Cost.HasValue && request.Cost.Value < 0)
            {
                errors.Add("Cost cannot be negative");
            }

            if (request.Price.HasValue && request.Price.Value < 0)
            {
                errors.Add("Price cannot be negative");
            }

            if (errors.Any())
            {
                return new BulkUpdatePricingResponse
                {
                    Success = false,
                    Errors = errors
                };
            }

            // Requested ids that do not exist or belong to another organization are silently
            // dropped; an empty id list loads nothing and still returns Success with zero counts.
            try
            {
                // Load all specified item templates
                var templates = await _context.ItemTemplates
                    .Include(it => it.Properties)
                    .Where(it => request.ItemTemplateIds.Contains(it.Id) && it.OrganizationId == actor.OrganizationId)
                    .ToListAsync(ct);

                int updatedTemplateCount = 0;
                foreach (var template in templates)
                {
                    bool isModified = false;

                    if (request.Cost.HasValue)
                    {
                        // "F2" uses the current culture and always gives two decimals, e.g. 12.5
                        // becomes "12.50"; the change check compares strings, so a stored "12.5"
                        // counts as changed.
                        string newCostVal = request.Cost.Value.ToString("F2");
                        // Lookup is by exact, case-sensitive name and takes the first match if
                        // several exist.
                        var costProp = template.Properties.FirstOrDefault(p => p.PropertyName == "Cost");
                        if (costProp == null)
                        {
                            // A template lacking the property gets one created as a Number, marked
                            // overwritten and not local.
                            template.Properties.Add(new ItemTemplateProperty
                            {
                                ItemTemplateId = template.Id,
                                PropertyName = "Cost",
                                PropertyValue = newCostVal,
                                DataType = PropertyDataType.Number,
                                IsOverwritten = true,
                                IsLocalProperty = false
                            });
                            isModified = true;
                        }
                        else if (costProp.PropertyValue != newCostVal)
                        {
                            costProp.PropertyValue = newCostVal;
                            // Marks the template value as explicitly set whenever it actually
                            // changes; an unchanged value leaves the flag as it was.
                            costProp.IsOverwritten = true;
                            isModified = true;
                        }
                    }

                    if (request.Price.HasValue)
                    {
                        string newPriceVal = request.Price.Value.ToString("F2");
                        var priceProp = template.Properties.FirstOrDefault(p => p.PropertyName == "Unit Price");
                        if (priceProp == null)
                        {
                            template.Properties.Add(new ItemTemplateProperty
                            {
                                ItemTemplateId = template.Id,
                                PropertyName = "Unit Price",
                                PropertyValue = newPriceVal,
                                DataType = PropertyDataType.Number,
                                IsOverwritten = true,
                                IsLocalProperty = false
                            });
                            isModified = true;
                        }
                        else if (priceProp.PropertyValue != newPriceVal)
                        {
                            priceProp.PropertyValue = newPriceVal;
                            priceProp.IsOverwritten = true;
                            isModified = true;
                        }
                    }

                    // UpdatedAt and the count move only when some value changed, so repeating the
                    // same request reports 0 updated templates.
                    if (isModified)
                    {
                        template.UpdatedAt = DateTime.UtcNow;
                        updatedTemplateCount++;
                    }
                }

                // Save template updates before touching inventory items
                await _context.SaveChangesAsync(ct);

                int updatedInventoryCount = 0;
                int skippedOverwrittenCount = 0;

                if (request.PushToExistingInventory)
                {
                    // Only the templates that were actually loaded drive the item query, so items
                    // tied to other organizations' templates are never touched.
                    var templateIds = templates.Select(t => t.Id).ToList();

                    // Items without a template map to id 0. Items with no location or no location
                    // type are kept; only those whose location type is a job site are excluded.
                    var items = await _context.Items
                        .Include(i => i.Properties)
                        .Include(i => i.Location)
                        .ThenInclude(l => l!.LocationType)
                        .Where(i => templateIds.Contains(i.TemplateId ?? 0) && !i.IsDeleted)
                        .Where(i => i.Location == null || i.Location.LocationType == null || !i.Location.LocationType.IsJobSite)
                        .ToListAsync(ct);

                    foreach (var item in items)
                    {
                        bool itemModified = false;

                        if (request.Cost.HasValue)
                        {
                            var costProp = item.Properties.FirstOrDefault(p => p.PropertyName == "Cost");
                            // An item value already flagged overwritten is left alone unless
                            // OverwriteCustomPricing is set. The skip count is per property, so an
                            // item skipped for both cost and price adds 2.
                            if (costProp != null && costProp.IsOverwritten && !request.OverwriteCustomPricing)
                            {
                                skippedOverwrittenCount++;
                            }
                            else
                            {
                                string newCostVal = request.Cost.Value.ToString("F2");
                                if (costProp == null)
                                {
                                    // The new item property is created without setting
                                    // IsOverwritten here.
                                    item.Properties.Add(new ItemProperty
                                    {
                                        ItemId = item.Id,
                                        PropertyName = "Cost",
                                        PropertyValue = newCostVal,
                                        DataType = PropertyDataType.Number
                                    });
                                    itemModified = true;
                                }
                                else if (costProp.PropertyValue != newCostVal)
                                {
                                    // Replaces the value but leaves the existing IsOverwritten
                                    // flag unchanged, even when OverwriteCustomPricing forced the
                                    // update.
                                    costProp.PropertyValue = newCostVal;
                                    itemModified = true;
                                }
                            }
                        }

                        if (request.Price.HasValue)
                        {
                            var priceProp = item.Properties.FirstOrDefault(p => p.PropertyName == "Unit Price");
                            if (priceProp != null && priceProp.IsOverwritten && !request.OverwriteCustomPricing)
                            {
                                skippedOverwrittenCount++;
                            }
                            else
                            {
                                string newPriceVal = request.Price.Value.ToString("F2");
                                if (priceProp == null)
                                {
                                    item.Properties.Add(new ItemProperty
                                    {
                                        ItemId = item.Id,
                                        PropertyName = "Unit Price",
                                        PropertyValue = newPriceVal,
                                        DataType = PropertyDataType.Number
                                    });
                                    itemModified = true;
                                }
                                else if (priceProp.PropertyValue != newPriceVal)
                                {
                                    priceProp.PropertyValue = newPriceVal;
                                    itemModified = true;
                                }
                            }
                        }

                        // Counted once per item even when both cost and price changed.
                        if (itemModified)
                        {
                            updatedInventoryCount++;
                        }
                    }

                    // The second save runs only when pushing to inventory.
                    await _context.SaveChangesAsync(ct);
                }

                // Parts are joined with ", ", e.g. "Updated 3 template(s), updated 40 inventory
                // item(s), skipped 2 item(s) with custom pricing"; the inventory parts appear only
                // when pushing.
                var resultMessage = new List<string>();
                resultMessage.Add($"Updated {updatedTemplateCount} template(s)");
                
                if (request.PushToExistingInventory)
                {
                    resultMessage.Add($"updated {updatedInventoryCount} inventory item(s)");
                    if (skippedOverwrittenCount > 0)
                    {
                        resultMessage.Add($"skipped {skippedOverwrittenCount} item(s) with custom pricing");
                    }
                }

                // Only the first 10 requested ids are logged, to keep the entry short for large
                // batches.
                _logger.LogInformation(
                    "Bulk pricing update: {Message} for templates {TemplateIds}",
                    string.Join(", ", resultMessage),
                    string.Join(",", request.ItemTemplateIds.Take(10)));

                return new BulkUpdatePricingResponse
                {
                    Success = true,
                    Message = string.Join(", ", resultMessage),
                    UpdatedTemplateCount = updatedTemplateCount,
                    UpdatedInventoryCount = updatedInventoryCount,
                    SkippedOverwrittenCount = skippedOverwrittenCount
                };
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation through ct, is logged and turned into a
                // failure response carrying the exception message instead of propagating.
                _logger.LogError(ex,
                    "Error in bulk pricing update for {Count} templates",
                    request.ItemTemplateIds.Count);

                return new BulkUpdatePricingResponse
                {
                    Success = false,
                    Errors = new List<string> { $"Error: {ex.Message}" }
                };
            }
        }

        #endregion
    }
}
