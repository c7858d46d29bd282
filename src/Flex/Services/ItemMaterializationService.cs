/*
 * Turns item templates into concrete inventory items through three entry points that share one EF
 * Core context. The first creates items from a template using the caller's edited property list
 * and rebuilds their calculations, all inside one database transaction. The second can save a new
 * cost and unit price onto the template and push them to existing items before creating plain
 * copies. The third creates the same quantity for several templates under an organization-wide
 * lock. Lookups of templates, locations, parents and categories are scoped to the caller's
 * organization. Child rows such as properties, calculations, references and barcodes need their
 * parent's database-generated Id, so the code saves each parent before building rows that point to
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// All three methods work through the one injected context, so entities loaded or added early in a
/// method stay tracked and are written by any later SaveChangesAsync in that same method.
/// </summary>
public class ItemMaterializationService : IItemMaterializationService
{
    /// <summary>
    /// Used for every read and write; the template path also hands it to the calculation service
    /// along with the open transaction.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ICalculationService _calculationService;
    private readonly IChangeLogService _changeLogService;
    /// <summary>
    /// Supplies the organization's fallback location when a request names no location.
    /// </summary>
    private readonly IDefaultLocationService _defaultLocationService;
    /// <summary>
    /// Only the bulk path uses this, to hold a per-organization lock while it creates items.
    /// </summary>
    private readonly ISyncService _syncService;
    private readonly ILogger<ItemMaterializationService> _logger;

    public ItemMaterializationService(
        ApplicationDbContext context,
        ICalculationService calculationService,
        IChangeLogService changeLogService,
        IDefaultLocationService defaultLocationService,
        ISyncService syncService,
        ILogger<ItemMaterializationService> logger)
    {
        _context = context;
        _calculationService = calculationService;
        _changeLogService = changeLogService;
        _defaultLocationService = defaultLocationService;
        _syncService = syncService;
        _logger = logger;
    }

    /// <summary>
    /// Builds viewModel.Quantity items from the request's name, description and property list
    /// rather than from the template's own property values, then adds the template's categories and
    /// barcodes. A quantity of zero or less skips the loop and still returns Success with an empty
    /// id list.
    /// </summary>
    public async Task<CreateItemsFromTemplateResult> CreateItemsFromTemplateAsync(CreateItemsFromTemplateRequest viewModel, ApplicationUser user, CancellationToken ct = default)
    {
        try
        {
            // Every write below shares this transaction. Returning before CommitAsync leaves it
            // uncommitted, and disposing an uncommitted EF Core transaction rolls it back.
            using var transaction = await _context.Database.BeginTransactionAsync();

            // Properties are loaded because template calculation references point at template
            // property Ids, which are mapped back to names further down. Barcodes and categories
            // are copied onto every item.
            var itemTemplate = await _context.ItemTemplates
                .Include(it => it.Properties)
                .Include(it => it.Barcodes)
                .Include(it => it.Categories)
                .FirstOrDefaultAsync(it => it.Id == viewModel.TemplateId && it.OrganizationId == user.OrganizationId);

            if (itemTemplate == null)
            {
                return new CreateItemsFromTemplateResult { NotFound = true };
            }

            int locationId;
            // Both null and 0 mean no location was chosen, so the organization's fallback location
            // is used.
            if (viewModel.LocationId is null or 0)
            {
                var noLocation = await _defaultLocationService.GetOrCreateNoLocationAsync(user.OrganizationId);
                locationId = noLocation.Id;
            }
            else
            {
                var requestedLocationId = viewModel.LocationId.Value;
                var locationExists = await _context.Locations
                    .AnyAsync(l => l.Id == requestedLocationId && l.OrganizationId == user.OrganizationId);
                if (!locationExists)
                {
                    // The location only has to exist in the caller's organization; unlike the
                    // inventory paths, a job-site location is not refused here.
                    return new CreateItemsFromTemplateResult { Success = false, ErrorMessage = "Selected location not found" };
                }

                locationId = requestedLocationId;
            }

            // A parent is optional; when given, it is only checked for existence within the same
            // organization.
            if (viewModel.ParentItemId is { } parentItemId)
            {
                var parentExists = await _context.Items
                    .AnyAsync(i => i.Id == parentItemId && i.OrganizationId == user.OrganizationId);
                if (!parentExists)
                {
                    return new CreateItemsFromTemplateResult { Success = false, ErrorMessage = "Parent item not found" };
                }
            }

            var createdItems = new List<Item>();

            for (var index = 0; index < viewModel.Quantity; index++)
            {
                var item = new Item
                {
                    Name = viewModel.Name,
                    Description = viewModel.Description,
                    OrganizationId = user.OrganizationId,
                    LocationId = locationId,
                    ParentItemId = viewModel.ParentItemId,
                    Properties = new List<ItemProperty>(),
                    TemplateId = itemTemplate.Id,
                };

                // Categories go through the item's navigation collection before the first save, so
                // their join rows are written with the item.
                if (itemTemplate.Categories?.Any() == true)
                {
                    foreach (var category in itemTemplate.Categories)
                    {
                        item.Categories.Add(category);
                    }
                }

                _context.Items.Add(item);
                // This save gives the item its database Id, which every ItemProperty below needs
                // for ItemId.
                await _context.SaveChangesAsync();
                createdItems.Add(item);

                // Properties marked deleted in the request are dropped. The same filtered list
                // drives both the creation pass and the calculation pass, so a new calculation
                // never references a deleted property.
                var activeProperties = viewModel.Properties.Where(p => !p.IsDeleted).ToList();
                // Maps property name to the row created for this item, with case-sensitive keys.
                // If two request properties share a name, both rows are saved but the later one
                // replaces the earlier in the map.
                var createdProperties = new Dictionary<string, ItemProperty>();

                foreach (var viewModelProperty in activeProperties)
                {
                    // A calculated property starts at "0" as a placeholder. Its real value is
                    // written by the evaluation pass near the end of the loop, once every
                    // calculation and reference exists.
                    var itemProperty = new ItemProperty
                    {
                        ItemId = item.Id,
                        PropertyName = viewModelProperty.PropertyName,
                        PropertyValue = viewModelProperty.IsCalculated ? "0" : viewModelProperty.PropertyValue,
                        DataType = viewModelProperty.DataType,
                        Options = viewModelProperty.Options,
                    };
                    _context.ItemProperties.Add(itemProperty);
                    // Saved one at a time so each property has an Id before any calculation
                    // reference is built to point at it.
                    await _context.SaveChangesAsync();
                    createdProperties[viewModelProperty.PropertyName] = itemProperty;
                }

                // This second pass covers only calculated properties. It runs after every active
                // property exists, so a reference can target a property that appears later in the
                // list.
                foreach (var viewModelProperty in activeProperties.Where(p => p.IsCalculated))
                {
                    var itemProperty = createdProperties[viewModelProperty.PropertyName];

                    // A property linked to a template property copies that template property's
                    // enabled calculations. Otherwise, a free-text expression from the request is
                    // turned into references. If neither applies, no calculation is created and
                    // the property keeps its "0" placeholder.
                    if (viewModelProperty.TemplatePropertyId.HasValue)
                    {
                        var templateCalculations = await _context.PropertyCalculations
                            .Include(c => c.PropertyReferences)
                            .Where(c => c.ItemTemplatePropertyId == viewModelProperty.TemplatePropertyId.Value && c.IsEnabled)
                            .ToListAsync();

                        foreach (var templateCalculation in templateCalculations)
                        {
                            // Template expressions refer to their inputs as {referenceId}. This
                            // map links each template reference Id to the new reference Id created
                            // for this item.
                            var referenceIdMap = new Dictionary<Guid, Guid>();
                            var expression = templateCalculation.Expression;
                            var newReferences = new List<CalculationPropertyReference>();

                            foreach (var templateRef in templateCalculation.PropertyReferences)
                            {
                                ItemProperty? referencedProperty = null;
                                // A template reference is resolved to this item's property through
                                // the template property's name. The match therefore depends on the
                                // request keeping that name and on the property being active.
                                if (templateRef.ReferencedTemplatePropertyId.HasValue)
                                {
                                    var templateProperty = itemTemplate.Properties.FirstOrDefault(p => p.Id == templateRef.ReferencedTemplatePropertyId.Value);
                                    if (templateProperty != null)
                                    {
                                        createdProperties.TryGetValue(templateProperty.PropertyName, out referencedProperty);
                                    }
                                }

                                // A reference whose target cannot be resolved is not copied and
                                // gets no entry in the id map.
                                if (referencedProperty != null)
                                {
                                    var newReferenceId = Guid.NewGuid();
                                    referenceIdMap[templateRef.Id] = newReferenceId;
                                    newReferences.Add(new CalculationPropertyReference
                                    {
                                        Id = newReferenceId,
                                        ReferencedPropertyId = referencedProperty.Id,
                                        Direction = templateRef.Direction,
                                        OrderIndex = templateRef.OrderIndex,
                                    });
                                }
                            }

                            // Rewrites each mapped placeholder. Example: template expression "{A}
                            // * {B}" with both references resolved becomes "{A2} * {B2}", where A2
                            // and B2 are the new reference Ids.
                            foreach (var mapping in referenceIdMap)
                            {
                                expression = expression.Replace($"{{{mapping.Key}}}", $"{{{mapping.Value}}}");
                            }

                            // Name and priority come from the template calculation. IsEnabled is
                            // set to true because only enabled template calculations were
                            // selected.
                            var calculation = new PropertyCalculation
                            {
                                ItemPropertyId = itemProperty.Id,
                                Name = templateCalculation.Name,
                                Expression = expression,
                                Priority = templateCalculation.Priority,
                                IsEnabled = true,
                                CreatedAt = DateTime.UtcNow,
                            };
                            _context.PropertyCalculations.Add(calculation);
                            // The calculation is saved first so its Id can be stamped on the new
                            // references before they are added.
                            await _context.SaveChangesAsync();

                            foreach (var reference in newReferences)
                            {
                                reference.PropertyCalculationId = calculation.Id;
                                _context.CalculationPropertyReferences.Add(reference);
                            }
                            await _context.SaveChangesAsync();
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(viewModelProperty.CalculationExpression))
                    {
                        // Custom expressions use plain property names. The loop below swaps each
                        // name for a {referenceId} placeholder and records a Self-direction
                        // reference to this item's own property.
                        var expression = viewModelProperty.CalculationExpression;
                        var newReferences = new List<CalculationPropertyReference>();
                        // A property whose name equals one of these words, ignoring case, is never
                        // turned into a reference, so operators and functions in the expression
                        // stay intact.
                        var reservedWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        {
                            "AND", "OR", "NOT", "IF", "THEN", "ELSE", "SUM", "AVG", "MIN", "MAX", "COUNT", "ABS", "ROUND", "FLOOR", "CEILING", "TRUE", "FALSE",
                        };
                        var orderIndex = 0;
                        // Case-insensitive, so two map keys that differ only in case are handled
                        // once; the first one reached claims the name.
                        var replacedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        // Longest names go first so a name containing a shorter one is replaced
                        // before the shorter one can match inside it. Example with "Unit Price",
                        // "Price" and "Qty": "Unit Price * Qty" becomes "{g1} * Qty". "Price" no
                        // longer occurs and is skipped. "Qty" then gives "{g1} * {g2}", with
                        // OrderIndex 0 and 1.
                        foreach (var entry in createdProperties.OrderByDescending(e => e.Key.Length))
                        {
                            var propertyName = entry.Key;
                            var createdProperty = entry.Value;
                            // A property never references itself. The IndexOf check keeps the
                            // regex from running for names that do not appear at all.
                            if (!propertyName.Equals(viewModelProperty.PropertyName, StringComparison.OrdinalIgnoreCase)
                                && !reservedWords.Contains(propertyName)
                                && expression.IndexOf(propertyName, StringComparison.OrdinalIgnoreCase) >= 0
                                && !replacedNames.Contains(propertyName))
                            {
                                var referenceId = Guid.NewGuid();
                                var replaced = false;
                                // The first branch of the pattern matches an existing braced
                                // 36-character placeholder, so it is consumed whole and a shorter
                                // name cannot rewrite part of it. The second branch matches the
                                // name anywhere, ignoring case, unless a '$' comes right before
                                // it. Matching is by substring, so the name inside a longer word
                                // is also replaced.
                                expression = Regex.Replace(expression, "\\{[0-9a-fA-F-]{36}\\}|(?<!\\$)" + Regex.Escape(propertyName), m =>
                                {
                                    // A braced match that parses as a Guid is returned unchanged.
                                    // Every name match in this call is replaced with the same
                                    // referenceId.
                                    if (m.Value.StartsWith("{") && Guid.TryParse(m.Value.Trim('{', '}'), out _))
                                    {
                                        return m.Value;
                                    }
                                    replaced = true;
                                    return $"{{{referenceId}}}";
                                }, RegexOptions.IgnoreCase);
                                // If every occurrence followed a '$', nothing was replaced and no
                                // reference is added, but the name is still marked as handled
                                // below.
                                if (replaced)
                                {
                                    // OrderIndex advances only when a reference is actually
                                    // created, so the indexes run 0, 1, 2 in the order the names
                                    // were replaced.
                                    newReferences.Add(new CalculationPropertyReference
                                    {
                                        Id = referenceId,
                                        ReferencedPropertyId = createdProperty.Id,
                                        Direction = PropertyReferenceDirection.Self,
                                        OrderIndex = orderIndex++,
                                    });
                                }
                                replacedNames.Add(propertyName);
                            }
                        }

                        // Custom calculations have no template row to copy, so the name is built
                        // from the property name and the priority is fixed at 0.
                        var calculation = new PropertyCalculation
                        {
                            ItemPropertyId = itemProperty.Id,
                            Name = "Custom: " + viewModelProperty.PropertyName,
                            Expression = expression,
                            Priority = 0,
                            IsEnabled = true,
                            CreatedAt = DateTime.UtcNow,
                        };
                        _context.PropertyCalculations.Add(calculation);
                        await _context.SaveChangesAsync();

                        foreach (var reference in newReferences)
                        {
                            reference.PropertyCalculationId = calculation.Id;
                            _context.CalculationPropertyReferences.Add(reference);
                        }
                        await _context.SaveChangesAsync();
                    }
                }

                // Replaces the categories collection with a copy of the template's list. When the
                // template has none, its single CategoryId is used if that category is in the same
                // organization; otherwise the categories are left unchanged.
                if (itemTemplate.Categories != null && itemTemplate.Categories.Any())
                {
                    item.Categories = new List<ItemCategory>(itemTemplate.Categories);
                }
                else if (itemTemplate.CategoryId.HasValue)
                {
                    var category = await _context.ItemCategories
                        .FirstOrDefaultAsync(c => c.Id == itemTemplate.CategoryId.Value && c.OrganizationId == user.OrganizationId);
                    if (category != null)
                    {
                        item.Categories = new List<ItemCategory> { category };
                    }
                }

                // Barcode values are copied verbatim, so every item created from this template
                // carries the same barcode values.
                if (itemTemplate.Barcodes != null && itemTemplate.Barcodes.Any())
                {
                    foreach (var templateBarcode in itemTemplate.Barcodes)
                    {
                        var barcode = new ItemBarcode
                        {
                            ItemId = item.Id,
                            OrganizationId = user.OrganizationId,
                            Type = templateBarcode.Type,
                            BarcodeValue = templateBarcode.BarcodeValue,
                            IsPrimary = templateBarcode.IsPrimary,
                            CreatedAt = DateTime.UtcNow,
                        };
                        _context.ItemBarcodes.Add(barcode);
                    }
                }

                // Saves category and barcode changes before the evaluation pass reads calculations
                // back from the database.
                await _context.SaveChangesAsync();

                // Evaluation pass: each calculated property's enabled calculation is loaded with
                // its references and owning item, and the result overwrites the "0" placeholder.
                var calculatedProperties = activeProperties.Where(p => p.IsCalculated).ToList();
                if (calculatedProperties.Any())
                {
                    foreach (var viewModelProperty in calculatedProperties)
                    {
                        if (!createdProperties.TryGetValue(viewModelProperty.PropertyName, out var itemProperty))
                        {
                            continue;
                        }

                        try
                        {
                            // Only the first enabled calculation for the property is evaluated,
                            // even when the template supplied several.
                            var calculation = await _context.PropertyCalculations
                                .Include(c => c.PropertyReferences)
                                .Include(c => c.Property)
                                    .ThenInclude(p => p.Item)
                                .FirstOrDefaultAsync(c => c.ItemPropertyId == itemProperty.Id && c.IsEnabled);

                            if (calculation != null)
                            {
                                // The open transaction is passed along with the context, so
                                // evaluation runs against the uncommitted rows written above.
                                var value = await _calculationService.EvaluateCalculationAsync(calculation, _context, transaction);
                                itemProperty.PropertyValue = value.ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed evaluation is only logged; the property keeps "0" and item
                            // creation continues.
                            _logger.LogWarning(ex, "Failed to evaluate calculation for property {PropertyName} on item {ItemId}", viewModelProperty.PropertyName, item.Id);
                        }
                    }

                    await _context.SaveChangesAsync();
                }

                // Change-log entries are written for each item, after that item is fully built and
                // before the next one starts.
                await _changeLogService.LogItemCreatedAsync(item, user.Id);

                if (item.LocationId.HasValue)
                {
                    // Records the initial placement as a location change with no previous
                    // location.
                    await _changeLogService.LogItemChangeAsync(item, ChangeType.LocationChanged, user.Id, null, null, null, item.LocationId, null, null);
                }
            }

            // The commit comes only after every item in the quantity is built. An exception
            // anywhere above skips it, so the whole batch is rolled back when the transaction is
            // disposed.
            await transaction.CommitAsync();

            // CreatedItemName comes from the first item; every item used viewModel.Name, so it
            // stands for the batch. SingleItem is true only for exactly one created item.
            return new CreateItemsFromTemplateResult
            {
                Success = true,
                CreatedItemIds = createdItems.Select(ci => ci.Id).ToList(),
                CreatedItemName = createdItems.Count > 0 ? createdItems[0].Name : null,
                LocationId = locationId,
                SingleItem = createdItems.Count == 1,
            };
        }
        catch (Exception ex)
        {
            // Exceptions from any step land here, and the raw exception message is returned in
            // ErrorMessage.
            _logger.LogError(ex, "Error creating item from template");
            return new CreateItemsFromTemplateResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Runs three optional parts in order: save cost and unit price onto the template, push them to
    /// existing items, then create Quantity plain copies. Each part saves on its own, with no
    /// surrounding transaction.
    /// </summary>
    public async Task<CreateInventoryItemsResult> CreateInventoryItemsAsync(CreateInventoryItemsRequest request, ApplicationUser user, CancellationToken ct = default)
    {
        // This query and the guards below sit outside the try block, so an exception from the
        // query reaches the caller instead of becoming a BadRequest.
        var itemTemplate = await _context.ItemTemplates
            .Include(it => it.Properties)
            .Include(it => it.Categories)
            .Include(it => it.Barcodes)
            .FirstOrDefaultAsync(it => it.Id == request.ItemTemplateId && it.OrganizationId == user.OrganizationId);

        if (itemTemplate == null)
        {
            return CreateInventoryItemsResult.NotFound(new CreateInventoryItemsResponse
            {
                Success = false,
                Errors = new List<string> { "Item template not found" },
            });
        }

        // Misc, parent and sub-unit templates are rejected before anything is written, so none of
        // the pricing options apply to them either.
        if (itemTemplate.IsMiscItem || itemTemplate.IsParentTemplate)
        {
            return CreateInventoryItemsResult.BadRequest(new CreateInventoryItemsResponse
            {
                Success = false,
                Errors = new List<string>
                {
                    itemTemplate.IsMiscItem
                        ? "Misc items don't track inventory — add them directly to a job instead."
                        : "Parent items are grouping shells and can't have inventory. Add inventory to one of its items instead.",
                },
            });
        }

        if (itemTemplate.SubUnitParentTemplateSyncId.HasValue)
        {
            return CreateInventoryItemsResult.BadRequest(new CreateInventoryItemsResponse
            {
                Success = false,
                Errors = new List<string> { "Sub-unit items never hold stock — add stock to the parent item instead." },
            });
        }

        var messages = new List<string>();
        var createdItems = new List<Item>();
        var warnings = new List<string>();

        try
        {
            // Cost and unit price are stored as two-decimal strings, e.g. 12.5 becomes "12.50".
            // The string comparisons below therefore compare formatted values.
            if (request.SaveToTemplate)
            {
                var templateChanged = false;

                // Exact, case-sensitive name match. When duplicates exist, only the first is
                // updated and a warning records how many were found.
                var costProperties = itemTemplate.Properties.Where(p => p.PropertyName == "Cost").ToList();
                if (costProperties.Count > 1)
                {
                    _logger.LogWarning("DUPLICATE DETECTED at SaveToTemplate: Template {TemplateId} already has {Count} Cost properties before adding!", itemTemplate.Id, costProperties.Count);
                }

                var costProp = costProperties.FirstOrDefault();
                if (request.Cost.HasValue)
                {
                    var newCostValue = request.Cost.Value.ToString("F2");
                    // If memory has no Cost row but the database does, the collection is reloaded
                    // so the existing row is updated instead of a second one being added.
                    if (costProp == null
                        && await _context.ItemTemplateProperties.AnyAsync(p => p.ItemTemplateId == itemTemplate.Id && p.PropertyName == "Cost"))
                    {
                        _logger.LogWarning("RACE CONDITION: Cost property exists in DB but not in memory for template {TemplateId}. Reloading...", itemTemplate.Id);
                        await _context.Entry(itemTemplate).Collection(t => t.Properties).LoadAsync();
                        costProp = itemTemplate.Properties.FirstOrDefault(p => p.PropertyName == "Cost");
                    }

                    // A newly added template pricing property is marked overwritten and not local.
                    if (costProp == null)
                    {
                        itemTemplate.Properties.Add(new ItemTemplateProperty
                        {
                            ItemTemplateId = itemTemplate.Id,
                            PropertyName = "Cost",
                            PropertyValue = newCostValue,
                            DataType = PropertyDataType.Number,
                            IsOverwritten = true,
                            IsLocalProperty = false,
                        });
                        templateChanged = true;
                        _logger.LogInformation("Added new Cost property to template {TemplateId}", itemTemplate.Id);
                    }
                    else if (costProp.PropertyValue != newCostValue)
                    {
                        // Only a differing value counts as a change and marks the property
                        // overwritten; an equal value leaves IsOverwritten as it was.
                        costProp.PropertyValue = newCostValue;
                        costProp.IsOverwritten = true;
                        templateChanged = true;
                    }
                }

                // The same steps as for Cost, applied to the property named "Unit Price".
                var priceProperties = itemTemplate.Properties.Where(p => p.PropertyName == "Unit Price").ToList();
                if (priceProperties.Count > 1)
                {
                    _logger.LogWarning("DUPLICATE DETECTED at SaveToTemplate: Template {TemplateId} already has {Count} Unit Price properties before adding!", itemTemplate.Id, priceProperties.Count);
                }

                var priceProp = priceProperties.FirstOrDefault();
                if (request.Price.HasValue)
                {
                    var newPriceValue = request.Price.Value.ToString("F2");
                    if (priceProp == null
                        && await _context.ItemTemplateProperties.AnyAsync(p => p.ItemTemplateId == itemTemplate.Id && p.PropertyName == "Unit Price"))
                    {
                        _logger.LogWarning("RACE CONDITION: Unit Price property exists in DB but not in memory for template {TemplateId}. Reloading...", itemTemplate.Id);
                        await _context.Entry(itemTemplate).Collection(t => t.Properties).LoadAsync();
                        priceProp = itemTemplate.Properties.FirstOrDefault(p => p.PropertyName == "Unit Price");
                    }

                    if (priceProp == null)
                    {
                        itemTemplate.Properties.Add(new ItemTemplateProperty
                        {
                            ItemTemplateId = itemTemplate.Id,
                            PropertyName = "Unit Price",
                            PropertyValue = newPriceValue,
                            DataType = PropertyDataType.Number,
                            IsOverwritten = true,
                            IsLocalProperty = false,
                        });
                        templateChanged = true;
                        _logger.LogInformation("Added new Unit Price property to template {TemplateId}", itemTemplate.Id);
                    }
                    else if (priceProp.PropertyValue != newPriceValue)
                    {
                        priceProp.PropertyValue = newPriceValue;
                        priceProp.IsOverwritten = true;
                        templateChanged = true;
                    }
                }

                // One save covers both properties. Nothing is written and no message is added when
                // neither value changed.
                if (templateChanged)
                {
                    await _context.SaveChangesAsync();
                    messages.Add("Saved cost/price to template");
                    _logger.LogInformation("Updated cost/price on template {TemplateId}", itemTemplate.Id);
                }
            }

            // Targets non-deleted items of this template except those at a job-site location.
            // Items with no location, or whose location has no type, are included.
            if (request.PropagateToExisting)
            {
                var existingItems = await _context.Items
                    .Include(i => i.Properties)
                    .Include(i => i.Location)
                        .ThenInclude(l => l.LocationType)
                    .Where(i => i.TemplateId == itemTemplate.Id && !i.IsDeleted)
                    .Where(i => i.Location == null || i.Location.LocationType == null || !i.Location.LocationType.IsJobSite)
                    .ToListAsync();

                var updatedCount = 0;
                var skippedCount = 0;

                foreach (var existingItem in existingItems)
                {
                    var itemChanged = false;

                    if (request.Cost.HasValue)
                    {
                        var costProperty = existingItem.Properties.FirstOrDefault(p => p.PropertyName == "Cost");
                        // An item property marked overwritten counts as custom pricing and is left
                        // alone unless OverwriteCustomPricing is set. A missing property is
                        // created rather than skipped.
                        if (costProperty != null && costProperty.IsOverwritten && !request.OverwriteCustomPricing)
                        {
                            // Counted per property, so an item skipped for both cost and price
                            // adds 2.
                            skippedCount++;
                        }
                        else
                        {
                            var costValue = request.Cost.Value.ToString("F2");
                            if (costProperty == null)
                            {
                                existingItem.Properties.Add(new ItemProperty
                                {
                                    ItemId = existingItem.Id,
                                    PropertyName = "Cost",
                                    PropertyValue = costValue,
                                    DataType = PropertyDataType.Number,
                                });
                                itemChanged = true;
                            }
                            else if (costProperty.PropertyValue != costValue)
                            {
                                costProperty.PropertyValue = costValue;
                                itemChanged = true;
                            }
                        }
                    }

                    if (request.Price.HasValue)
                    {
                        var priceProperty = existingItem.Properties.FirstOrDefault(p => p.PropertyName == "Unit Price");
                        if (priceProperty != null && priceProperty.IsOverwritten && !request.OverwriteCustomPricing)
                        {
                            skippedCount++;
                        }
                        else
                        {
                            var priceValue = request.Price.Value.ToString("F2");
                            if (priceProperty == null)
                            {
                                existingItem.Properties.Add(new ItemProperty
                                {
                                    ItemId = existingItem.Id,
                                    PropertyName = "Unit Price",
                                    PropertyValue = priceValue,
                                    DataType = PropertyDataType.Number,
                                });
                                itemChanged = true;
                            }
                            else if (priceProperty.PropertyValue != priceValue)
                            {
                                priceProperty.PropertyValue = priceValue;
                                itemChanged = true;
                            }
                        }
                    }

                    // An item counts as updated when either property changed, so the same item can
                    // appear in both the updated and the skipped count.
                    if (itemChanged)
                    {
                        updatedCount++;
                    }
                }

                // Saves only if at least one item changed. Example: 4 items, cost and price given
                // with new values, one item with a custom cost. That item's cost is skipped but
                // its price still updates, giving "Updated 4 existing inventory item(s)" and
                // "skipped 1 item(s) with custom pricing".
                if (updatedCount > 0)
                {
                    await _context.SaveChangesAsync();
                    messages.Add($"Updated {updatedCount} existing inventory item(s)");
                    if (skippedCount > 0)
                    {
                        messages.Add($"skipped {skippedCount} item(s) with custom pricing");
                    }
                    _logger.LogInformation("Propagated cost/price to {Count} existing items for template {TemplateId} (skipped {Skipped} with custom pricing)", updatedCount, itemTemplate.Id, skippedCount);
                }
                else if (skippedCount > 0)
                {
                    messages.Add($"Skipped {skippedCount} item(s) with custom pricing (no items updated)");
                }
            }

            // A quantity of 0 or less means pricing only: no location is checked and no items are
            // created.
            if (request.Quantity > 0)
            {
                int locationId;
                // Any template save or propagation above is already written, so an error returned
                // in this block does not undo it.
                if (request.LocationId.HasValue)
                {
                    var selectedLocation = await _context.Locations
                        .Include(l => l.LocationType)
                        .FirstOrDefaultAsync(l => l.Id == request.LocationId.Value && l.OrganizationId == user.OrganizationId);

                    if (selectedLocation == null)
                    {
                        return CreateInventoryItemsResult.BadRequest(new CreateInventoryItemsResponse
                        {
                            Success = false,
                            Errors = new List<string> { "Selected location not found" },
                        });
                    }

                    // A location whose type is a job site is refused; a location with no type is
                    // allowed.
                    if (selectedLocation.LocationType?.IsJobSite ?? false)
                    {
                        return CreateInventoryItemsResult.BadRequest(new CreateInventoryItemsResponse
                        {
                            Success = false,
                            Errors = new List<string> { "Stock can't be created directly at a job site — deliver it there via a job/transfer." },
                        });
                    }

                    locationId = selectedLocation.Id;
                }
                else
                {
                    var noLocation = await _defaultLocationService.GetOrCreateNoLocationAsync(user.OrganizationId);
                    locationId = noLocation.Id;
                }

                // Reloads the properties from the database so the duplicate check below covers
                // every stored row for this template, not only those loaded at the start.
                await _context.Entry(itemTemplate).Collection(t => t.Properties).LoadAsync();

                // Groups by exact property name. Any name with two or more rows is reported as a
                // warning and then reduced to one row.
                var duplicateGroups = itemTemplate.Properties
                    .GroupBy(p => p.PropertyName)
                    .Where(g => g.Count() > 1)
                    .ToList();

                if (duplicateGroups.Any())
                {
                    foreach (var group in duplicateGroups)
                    {
                        var propertyName = group.Key;
                        var details = group.Select(p => new { p.Id, p.PropertyValue, p.IsOverwritten }).ToList();
                        var warning = "Duplicate '" + propertyName + "' properties found: "
                            + string.Join(", ", details.Select(v => $"[ID:{v.Id}, Value:'{v.PropertyValue}', Overwritten:{v.IsOverwritten}]"));
                        warnings.Add(warning);
                        _logger.LogWarning(warning);
                    }

                    foreach (var group in duplicateGroups)
                    {
                        var groupProperties = group.ToList();
                        // Keep order: the first overwritten row, else the first with a non-empty
                        // value, else the first row. Example: Id 5 (empty), Id 7 ("9.99"), Id 9
                        // ("8.00", overwritten) keeps Id 9 and deletes 5 and 7.
                        var toKeep = groupProperties.FirstOrDefault(p => p.IsOverwritten)
                            ?? groupProperties.FirstOrDefault(p => !string.IsNullOrEmpty(p.PropertyValue))
                            ?? groupProperties.First();

                        foreach (var duplicate in groupProperties.Where(p => p.Id != toKeep.Id).ToList())
                        {
                            // Removed from both the context and the loaded collection, so the
                            // grouping below no longer sees the deleted rows.
                            _context.ItemTemplateProperties.Remove(duplicate);
                            itemTemplate.Properties.Remove(duplicate);
                            _logger.LogInformation("Removed duplicate property '{PropName}' (ID: {Id}, Value: '{Value}')", duplicate.PropertyName, duplicate.Id, duplicate.PropertyValue);
                        }

                        _logger.LogInformation("Kept property '{PropName}' (ID: {Id}, Value: '{Value}', IsOverwritten: {IsOverwritten})", toKeep.PropertyName, toKeep.Id, toKeep.PropertyValue, toKeep.IsOverwritten);
                    }

                    await _context.SaveChangesAsync();
                    // Counts removed rows: a group of 3 gives 2, so groups of 3 and 2 report 3
                    // cleaned up.
                    warnings.Add($"Cleaned up {duplicateGroups.Sum(g => g.Count() - 1)} duplicate property/properties from template");
                }

                // Taking the first row per name ensures each new item gets one property per name,
                // whatever the cleanup left.
                var uniqueTemplateProps = itemTemplate.Properties
                    .GroupBy(p => p.PropertyName)
                    .Select(g => g.First())
                    .ToList();

                // Each item is saved on its own so its barcodes can take its Id.
                for (var index = 0; index < request.Quantity; index++)
                {
                    var item = new Item
                    {
                        Name = itemTemplate.Name,
                        Description = itemTemplate.Description,
                        TemplateId = itemTemplate.Id,
                        LocationId = locationId,
                        OrganizationId = user.OrganizationId,
                        AutoGeneratedName = itemTemplate.Name,
                        IsNameOverwritten = false,
                        CreatedAt = DateTime.UtcNow,
                        Properties = new List<ItemProperty>(),
                    };

                    foreach (var templateProperty in uniqueTemplateProps)
                    {
                        var propertyValue = templateProperty.PropertyValue;
                        // The request's cost or price overrides the template value on new items
                        // even when SaveToTemplate was false. Other values are copied as stored.
                        if (templateProperty.PropertyName == "Cost" && request.Cost.HasValue)
                        {
                            propertyValue = request.Cost.Value.ToString("F2");
                        }
                        else if (templateProperty.PropertyName == "Unit Price" && request.Price.HasValue)
                        {
                            propertyValue = request.Price.Value.ToString("F2");
                        }

                        // Copied properties start not overwritten. A property is local on the item
                        // only if it is local on the template and TemplatePropertyRules.IsPricing
                        // rejects its name.
                        item.Properties.Add(new ItemProperty
                        {
                            PropertyName = templateProperty.PropertyName,
                            PropertyValue = propertyValue,
                            DataType = templateProperty.DataType,
                            Options = templateProperty.Options,
                            IsOverwritten = false,
                            IsLocalProperty = templateProperty.IsLocalProperty && !TemplatePropertyRules.IsPricing(templateProperty.PropertyName),
                        });
                    }

                    if (itemTemplate.Categories?.Any() == true)
                    {
                        foreach (var category in itemTemplate.Categories)
                        {
                            item.Categories.Add(category);
                        }
                    }

                    _context.Items.Add(item);
                    // This save gives item.Id for the barcode rows below, and also writes the
                    // category links.
                    await _context.SaveChangesAsync();

                    if (itemTemplate.Barcodes?.Any() == true)
                    {
                        foreach (var templateBarcode in itemTemplate.Barcodes)
                        {
                            var barcode = new ItemBarcode
                            {
                                ItemId = item.Id,
                                OrganizationId = user.OrganizationId,
                                BarcodeValue = templateBarcode.BarcodeValue,
                                Type = templateBarcode.Type,
                                IsPrimary = templateBarcode.IsPrimary,
                                CreatedAt = DateTime.UtcNow,
                            };
                            _context.ItemBarcodes.Add(barcode);
                        }
                        await _context.SaveChangesAsync();
                    }

                    createdItems.Add(item);
                }

                // Example: with nothing else reported, the response message reads "Created 5
                // inventory item(s)".
                messages.Add($"Created {createdItems.Count} inventory item(s)");
                _logger.LogInformation("Created {Count} inventory items from template {TemplateId} ({TemplateName})", createdItems.Count, itemTemplate.Id, itemTemplate.Name);
            }

            // Reached when the pricing options changed nothing and no items were created, so the
            // response still carries a message.
            if (messages.Count == 0)
            {
                messages.Add("No changes to save");
            }

            // Parts are joined with ". ", e.g. "Saved cost/price to template. Created 2 inventory
            // item(s)". Warnings is null rather than an empty list when nothing was reported.
            return CreateInventoryItemsResult.Ok(new CreateInventoryItemsResponse
            {
                Success = true,
                Message = string.Join(". ", messages),
                CreatedCount = createdItems.Count,
                CreatedItemIds = createdItems.Select(i => i.Id).ToList(),
                Warnings = warnings.Any() ? warnings : null,
            });
        }
        catch (Exception ex)
        {
            // Template changes and items saved before the exception stay saved. The response lists
            // the exception message and, when present, the inner exception's message.
            _logger.LogError(ex, "Error creating inventory items from template {TemplateId}", request.ItemTemplateId);
            var errors = new List<string> { "Error: " + ex.Message };
            if (ex.InnerException != null)
            {
                errors.Add("Inner: " + ex.InnerException.Message);
            }
            return CreateInventoryItemsResult.BadRequest(new CreateInventoryItemsResponse { Success = false, Errors = errors });
        }
    }

    /// <summary>
    /// Creates Quantity plain copies of each selected template at one location. It applies no
    /// request pricing, builds no calculations and does no duplicate cleanup.
    /// </summary>
    public async Task<BulkCreateInventoryResult> BulkCreateInventoryAsync(BulkCreateInventoryRequest request, ApplicationUser user, CancellationToken ct = default)
    {
        // Input checks run before the lock is taken, so an invalid request never waits on it.
        if (request.ItemTemplateIds == null || !request.ItemTemplateIds.Any())
        {
            return BulkCreateInventoryResult.BadRequest(new BulkCreateInventoryResponse
            {
                Success = false,
                Errors = new List<string> { "No item templates selected" },
            });
        }

        if (request.Quantity <= 0)
        {
            return BulkCreateInventoryResult.BadRequest(new BulkCreateInventoryResponse
            {
                Success = false,
                Errors = new List<string> { "Quantity must be greater than zero" },
            });
        }

        try
        {
            // Holds the organization's sync lock, waiting up to five minutes to get it, for the
            // whole creation. Disposal at the end of the using block releases it, including on
            // early returns and exceptions.
            using (await _syncService.AcquireOrgSyncLockAsync(user.OrganizationId, TimeSpan.FromMinutes(5), ct))
            {
                int locationId;
                if (request.LocationId.HasValue)
                {
                    var selectedLocation = await _context.Locations
                        .Include(l => l.LocationType)
                        .FirstOrDefaultAsync(l => l.Id == request.LocationId.Value && l.OrganizationId == user.OrganizationId);

                    if (selectedLocation == null)
                    {
                        return BulkCreateInventoryResult.BadRequest(new BulkCreateInventoryResponse
                        {
                            Success = false,
                            Errors = new List<string> { "Selected location not found" },
                        });
                    }

                    if (selectedLocation.LocationType?.IsJobSite ?? false)
                    {
                        return BulkCreateInventoryResult.BadRequest(new BulkCreateInventoryResponse
                        {
                            Success = false,
                            Errors = new List<string> { "Stock can't be created directly at a job site — deliver it there via a job/transfer." },
                        });
                    }

                    locationId = selectedLocation.Id;
                }
                else
                {
                    var noLocation = await _defaultLocationService.GetOrCreateNoLocationAsync(user.OrganizationId);
                    locationId = noLocation.Id;
                }

                // Ids that are not found or belong to another organization are dropped silently,
                // and creation goes ahead for the templates that matched.
                var templates = await _context.ItemTemplates
                    .Include(it => it.Properties)
                    .Include(it => it.Categories)
                    .Include(it => it.Barcodes)
                    .Where(it => request.ItemTemplateIds.Contains(it.Id) && it.OrganizationId == user.OrganizationId)
                    .ToListAsync();

                if (!templates.Any())
                {
                    return BulkCreateInventoryResult.BadRequest(new BulkCreateInventoryResponse
                    {
                        Success = false,
                        Errors = new List<string> { "No matching item templates found" },
                    });
                }

                // Every template is checked before the first write, so one misc, parent or
                // sub-unit template rejects the whole request.
                if (templates.Any(t => t.IsMiscItem || t.IsParentTemplate))
                {
                    return BulkCreateInventoryResult.BadRequest(new BulkCreateInventoryResponse
                    {
                        Success = false,
                        Errors = new List<string> { "Misc items and parent items can't have inventory — add inventory to one of its items instead." },
                    });
                }

                if (templates.Any(t => t.SubUnitParentTemplateSyncId.HasValue))
                {
                    return BulkCreateInventoryResult.BadRequest(new BulkCreateInventoryResponse
                    {
                        Success = false,
                        Errors = new List<string> { "Sub-unit items never hold stock — add stock to the parent item instead." },
                    });
                }

                var totalCreated = 0;

                foreach (var template in templates)
                {
                    // One property per name, the first of each group; duplicates stay on the
                    // template in this path.
                    var uniqueTemplateProps = template.Properties
                        .GroupBy(p => p.PropertyName)
                        .Select(g => g.First())
                        .ToList();

                    // The items for one template are built in memory and saved together.
                    var batch = new List<Item>(request.Quantity);
                    for (var index = 0; index < request.Quantity; index++)
                    {
                        var item = new Item
                        {
                            Name = template.Name,
                            Description = template.Description,
                            TemplateId = template.Id,
                            LocationId = locationId,
                            OrganizationId = user.OrganizationId,
                            AutoGeneratedName = template.Name,
                            IsNameOverwritten = false,
                            CreatedAt = DateTime.UtcNow,
                        };

                        // Values are copied straight from the template; this path takes no cost or
                        // price override.
                        foreach (var templateProperty in uniqueTemplateProps)
                        {
                            item.Properties.Add(new ItemProperty
                            {
                                PropertyName = templateProperty.PropertyName,
                                PropertyValue = templateProperty.PropertyValue,
                                DataType = templateProperty.DataType,
                                Options = templateProperty.Options,
                                IsOverwritten = false,
                                IsLocalProperty = templateProperty.IsLocalProperty && !TemplatePropertyRules.IsPricing(templateProperty.PropertyName),
                            });
                        }

                        if (template.Categories?.Any() == true)
                        {
                            foreach (var category in template.Categories)
                            {
                                item.Categories.Add(category);
                            }
                        }

                        if (template.Barcodes?.Any() == true)
                        {
                            foreach (var templateBarcode in template.Barcodes)
                            {
                                // Barcodes are attached through the item's navigation collection,
                                // so EF Core sets their ItemId when the item is inserted, with no
                                // separate save.
                                item.Barcodes.Add(new ItemBarcode
                                {
                                    OrganizationId = user.OrganizationId,
                                    BarcodeValue = templateBarcode.BarcodeValue,
                                    Type = templateBarcode.Type,
                                    IsPrimary = templateBarcode.IsPrimary,
                                    CreatedAt = DateTime.UtcNow,
                                });
                            }
                        }

                        batch.Add(item);
                    }

                    // One save per template, with no transaction. If a later template fails, items
                    // already saved for earlier templates remain.
                    _context.Items.AddRange(batch);
                    await _context.SaveChangesAsync();
                    // Example: 3 templates with Quantity 4 give totalCreated 12 and TemplateCount
                    // 3.
                    totalCreated += batch.Count;
                }

                _logger.LogInformation("Bulk created {Count} inventory item(s) across {TemplateCount} template(s) at location {LocationId}", totalCreated, templates.Count, locationId);

                return BulkCreateInventoryResult.Ok(new BulkCreateInventoryResponse
                {
                    Success = true,
                    Message = $"Created {totalCreated} inventory item(s) across {templates.Count} template(s)",
                    CreatedCount = totalCreated,
                    TemplateCount = templates.Count,
                });
            }
        }
        catch (Exception ex)
        {
            // ItemTemplateIds is non-null here because the empty check at the top would have
            // returned otherwise. Only the outer exception message is returned.
            _logger.LogError(ex, "Error in bulk create inventory for {Count} templates", request.ItemTemplateIds.Count);
            return BulkCreateInventoryResult.BadRequest(new BulkCreateInventoryResponse
            {
                Success = false,
                Errors = new List<string> { "Error: " + ex.Message },
            });
        }
    }
}
