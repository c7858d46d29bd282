using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;

namespace Flex.Services;

/// <summary>
/// Finds inventory that can fill a kit's items and turns a chosen selection into a location
/// transfer.
/// </summary>
public interface IKitTransferService
{
    /// <summary>
    /// Throws ArgumentException when the kit or the source location does not exist.
    /// </summary>
    Task<KitTransferViewModel> FindMatchingItemsAsync(int kitId, int sourceLocationId);
    /// <summary>
    /// Throws InvalidOperationException when no selection survives the checks or validation fails.
    /// </summary>
    Task<LocationTransferLog> CreateKitTransferAsync(KitTransferViewModel model, string userId);
}

public class KitTransferService : IKitTransferService
{
    private readonly ApplicationDbContext _context;
    private readonly ITransferValidationService _validationService;
    private readonly ITransferApprovalService _approvalService;
    private readonly ILogger<KitTransferService> _logger;
    
    public KitTransferService(
        ApplicationDbContext context,
        ITransferValidationService validationService,
        ITransferApprovalService approvalService,
        ILogger<KitTransferService> logger)
    {
        _context = context;
        _validationService = validationService;
        _approvalService = approvalService;
        _logger = logger;
    }
    
    /// <summary>
    /// Find matching items from a source location for a kit bundle
    /// </summary>
    public async Task<KitTransferViewModel> FindMatchingItemsAsync(int kitId, int sourceLocationId)
    {
        _logger.LogInformation("Finding matching items for kit {KitId} at location {LocationId}", kitId, sourceLocationId);
        
        // Create view model
        var viewModel = new KitTransferViewModel
        {
            KitId = kitId,
            SourceLocationId = sourceLocationId
        };
        
        // Get the kit with all its items and categories
        var kit = await _context.Kits
            .Include(k => k.Items)
            .ThenInclude(i => i.Properties)
            .Include(k => k.Items)
            .ThenInclude(i => i.ParentKitItem)
            .Include(k => k.Items)
            .ThenInclude(i => i.ItemTemplate)
            .FirstOrDefaultAsync(k => k.Id == kitId);
            
        if (kit == null)
        {
            _logger.LogWarning("Kit with ID {KitId} not found", kitId);
            // Thrown before any location lookup, so a missing kit is reported even when the
            // location is also missing.
            throw new ArgumentException($"Kit with ID {kitId} not found");
        }
        
        // Check if Kit has an organization ID, if not, get it from the location
        if (kit.OrganizationId == 0)
        {
            var location = await _context.Locations.FindAsync(sourceLocationId);
            if (location != null)
            {
                _logger.LogWarning("Kit {KitId} has no organization. Assigning from source location: {OrgId}", 
                    kitId, location.OrganizationId);
                kit.OrganizationId = location.OrganizationId;
                // This lookup method writes to the database. A kit stored with OrganizationId 0 is
                // given the source location's organization, and that value is saved before the
                // source location is checked. If the location does not exist, nothing is assigned
                // here, and the check further down throws.
                await _context.SaveChangesAsync();
            }
        }
            
        viewModel.KitName = kit.Name;
        
        // Check if source location exists
        var sourceLocation = await _context.Locations
            .Include(l => l.ChildLocations)
            .FirstOrDefaultAsync(l => l.Id == sourceLocationId);
            
        if (sourceLocation == null)
        {
            _logger.LogWarning("Source location with ID {LocationId} not found", sourceLocationId);
            throw new ArgumentException($"Source location with ID {sourceLocationId} not found");
        }
        
        // Get all child locations recursively
        var locationIds = new HashSet<int> { sourceLocationId };
        // The source location itself stays in the set regardless of its status.
        await GatherChildLocationIds(sourceLocation, locationIds);
        
        _logger.LogInformation("Searching for items in source location {SourceId} and {ChildCount} child locations", 
            sourceLocationId, locationIds.Count - 1);
        
        // Find all items at the source location and its child locations
        // Including items from all locations that are part of the same bundle
        var sourceItems = await _context.Items
            .Include(i => i.Properties)
            .Include(i => i.Components)
            .Include(i => i.ParentItem)
            .Include(i => i.Location)
            .Include(i => i.Categories)
            .Where(i => i.LocationId != null && locationIds.Contains(i.LocationId.Value) && !i.IsDeleted)
            .ToListAsync();
            
        if (sourceItems.Count == 0)
        {
            _logger.LogInformation("No items found at source location {LocationId} or its child locations", sourceLocationId);
            // Returns the view model with an empty Items list.
            return viewModel;
        }
        
        // Get all items in active transfers to exclude them
        var itemsInActiveTransfers = await _context.LocationTransferItems
            .Include(lti => lti.Transfer)
            .Where(lti => lti.Transfer.Status == TransferStatus.Pending || 
                          lti.Transfer.Status == TransferStatus.InTransit)
            .Select(lti => lti.ItemId)
            .ToListAsync();
            
        if (itemsInActiveTransfers.Any())
        {
            _logger.LogInformation("Found {Count} items in active transfers - will exclude these from matches", 
                itemsInActiveTransfers.Count);
            
            // From here on sourceItems excludes items in active transfers. The parent lookups and
            // relationship checks below see only available items.
            sourceItems = sourceItems
                .Where(i => !itemsInActiveTransfers.Contains(i.Id))
                .ToList();
                
            if (sourceItems.Count == 0)
            {
                _logger.LogWarning("All items at source location are in active transfers");
                return viewModel;
            }
        }
            
        _logger.LogInformation("Found {Count} available items at source location {LocationId}", 
            sourceItems.Count, sourceLocationId);
            
        // Dictionary of source items by ID for faster lookups
        var sourceItemsById = sourceItems.ToDictionary(i => i.Id);
        
        // For each kit item, find all matching items in source location
        foreach (var kitItem in kit.Items)
        {
            var itemVm = new KitTransferItemViewModel
            {
                KitItemId = kitItem.Id,
                TemplateName = kitItem.Name,
                TemplateDescription = kitItem.Description,
                Quantity = kitItem.Quantity,
                ParentKitItemId = kitItem.ParentKitItemId,
                HasParentInKit = kitItem.ParentKitItemId != null,
                CategoryId = kitItem.CategoryId,
                CategoryName = kitItem.Category?.Name
            };
            
            _logger.LogDebug("Finding matches for kit item {ItemName} (ID: {ItemId})", kitItem.Name, kitItem.Id);
            
            // Find potential matches among source items using category first, then name as fallback
            var matchingItems = new List<Item>();
            
            // If kit item has a category, prioritize matching by category
            if (kitItem.CategoryId != null)
            {
                var categoryId = kitItem.CategoryId.Value;
                var categoryMatches = sourceItems
                    .Where(i => i.Categories != null && 
                           i.Categories.Any(c => c.Id == categoryId))
                    .ToList();
                    
                _logger.LogInformation("Found {MatchCount} items matching category {CategoryId} for kit item {KitItemName}", 
                    categoryMatches.Count, categoryId, kitItem.Name);
                    
                matchingItems.AddRange(categoryMatches);
            }
            
            // If we don't have enough category matches, look for name matches as a fallback
            if (matchingItems.Count < kitItem.Quantity)
            {
                // Contains matches in either direction, case-insensitively. "Drill" matches
                // "Cordless Drill" and the reverse. An empty kit item name matches every item,
                // since every string contains the empty string.
                var nameMatches = sourceItems
                    .Where(i => !matchingItems.Contains(i) && // Don't duplicate category matches
                           (string.Equals(i.Name, kitItem.Name, StringComparison.OrdinalIgnoreCase) ||
                            i.Name.Contains(kitItem.Name, StringComparison.OrdinalIgnoreCase) ||
                            kitItem.Name.Contains(i.Name, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                    
                _logger.LogInformation("Found {MatchCount} additional items matching name {ItemName} for kit item {KitItemName}", 
                    nameMatches.Count, kitItem.Name, kitItem.Name);
                    
                matchingItems.AddRange(nameMatches);
            }
            
            // If we still don't have enough, try matching by ItemTemplateId if available
            if (matchingItems.Count < kitItem.Quantity && kitItem.ItemTemplateId != null)
            {
                var itemTemplateId = kitItem.ItemTemplateId.Value;
                var templateMatches = sourceItems
                    .Where(i => !matchingItems.Contains(i) && // Don't duplicate previous matches
                           i.TemplateId.HasValue && 
                           i.TemplateId.Value == itemTemplateId)
                    .ToList();
                    
                _logger.LogInformation("Found {MatchCount} fallback items using ItemTemplateId {ItemTemplateId} for kit item {KitItemName}", 
                    templateMatches.Count, itemTemplateId, kitItem.Name);
                    
                matchingItems.AddRange(templateMatches);
            }
            
            // The scored fallback below runs only when category, name and template matching all
            // found nothing for this kit item.
            if (matchingItems.Any())
            {
                // Assign score based on match type
                foreach (var item in matchingItems)
                {
                    // Scores are recomputed here, not taken from the stage that matched. Category
                    // adds 0.5, exact name adds 0.5, and partial name adds 0.3. So category plus
                    // exact is 1.0, category plus partial is 0.8, category alone is 0.5, exact
                    // name alone is 0.5, and partial alone is 0.3.
                    var matchScore = 0m;
                    var matchReason = "No specific match";
                    
                    // Category match gets highest priority
                    if (kitItem.CategoryId != null && item.Categories != null)
                    {
                        if (item.Categories.Any(c => c.Id == kitItem.CategoryId.Value))
                        {
                            matchScore += 0.5m;
                            matchReason = "Category match";
                        }
                    }
                    
                    // Exact match gets highest score
                    if (string.Equals(item.Name, kitItem.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        // Higher score if both category and name match
                        matchScore += 0.5m;
                        // A score above 0.5 at this point means the category step already added
                        // 0.5.
                        matchReason = matchScore > 0.5m ? "Category and exact name match" : "Exact name match";
                    }
                    // Or if contains the name
                    else if (item.Name.Contains(kitItem.Name, StringComparison.OrdinalIgnoreCase) ||
                            kitItem.Name.Contains(item.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        matchScore += 0.3m;
                        // A score above 0.3 at this point means the category step already added
                        // 0.5.
                        matchReason = matchScore > 0.3m ? "Category and partial name match" : "Partial name match";
                    }
                    
                    // Check direct item reference
                    if (kitItem.ItemTemplateId != null && item.TemplateId == kitItem.ItemTemplateId)
                    {
                        // A template match replaces any category or name score with 1.0.
                        matchScore = 1.0m;
                        matchReason = "Direct item reference match";
                    }
                    
                    // Create the view model with additional metadata
                    var parentRelations = false;
                    var hasChildren = false;
                    
                    // Check parent-child relationships
                    if (item.ParentItemId.HasValue && 
                        sourceItemsById.ContainsKey(item.ParentItemId.Value) && 
                        kitItem.ParentKitItemId != null)
                    {
                        parentRelations = true;
                    }
                    
                    if (item.Components != null && item.Components.Any())
                    {
                        hasChildren = true;
                    }
                    
                    // Calculate property matches
                    var propertyMatches = new List<PropertyMatchViewModel>();
                    if (kitItem.Properties != null && kitItem.Properties.Any() && 
                        item.Properties != null && item.Properties.Any())
                    {
                        foreach (var templateProp in kitItem.Properties)
                        {
                            var itemProp = item.Properties.FirstOrDefault(p => 
                                string.Equals(p.PropertyName, templateProp.PropertyName, StringComparison.OrdinalIgnoreCase));
                                
                            propertyMatches.Add(new PropertyMatchViewModel
                            {
                                PropertyName = templateProp.PropertyName,
                                TemplateValue = templateProp.PropertyValue,
                                ItemValue = itemProp?.PropertyValue ?? "Not set",
                                IsMatch = itemProp != null && 
                                    string.Equals(itemProp.PropertyValue, templateProp.PropertyValue, 
                                        StringComparison.OrdinalIgnoreCase)
                            });
                        }
                    }
                    
                    itemVm.MatchedItems.Add(new MatchedItemViewModel
                    {
                        ItemId = item.Id,
                        Name = item.Name,
                        Description = item.Description,
                        LocationId = item.LocationId ?? 0,
                        LocationName = item.Location?.Name ?? "Unknown",
                        CategoryId = item.Categories?.FirstOrDefault()?.Id,
                        CategoryName = item.Categories?.FirstOrDefault()?.Name,
                        MatchScore = matchScore,
                        MatchReason = matchReason,
                        HasExternalRelationships = HasExternalRelationships(item, kit.Items, sourceItems),
                        HasParentInBundle = parentRelations,
                        HasChildrenInBundle = hasChildren,
                        PropertyMatches = propertyMatches
                    });
                }
            }
            else
            {
                // Otherwise calculate match scores for each source item
                var itemSignatures = new Dictionary<int, ItemSignature>();
                foreach (var item in sourceItems)
                {
                    itemSignatures[item.Id] = BuildItemSignature(item);
                }
                
                // Create list of comparison results
                var potentialMatches = new List<(Item Item, decimal Score, string Reasons)>();
                
                // Compare each source item against each kit item
                foreach (var sourceItem in sourceItems)
                {
                    var (matchScore, matchReasons) = CalculateMatchScore(kitItem, sourceItem, itemSignatures);
                    
                    // The threshold is strict. Exact name (0.5) plus the parent bonus (0.1) gives
                    // 0.6 and passes. Parent bonus and a description bonus alone stay well under
                    // 0.3.
                    if (matchScore > 0.3m) // Minimum threshold to consider
                    {
                        potentialMatches.Add((sourceItem, matchScore, matchReasons));
                        _logger.LogDebug("Match found: Item {ItemName} (ID: {ItemId}) with score {Score}", 
                            sourceItem.Name, sourceItem.Id, matchScore);
                    }
                }
                
                // Prioritize items with complete relationships within the kit
                potentialMatches = potentialMatches
                    .OrderByDescending(m => m.Score)
                    .ThenByDescending(m => HasCompleteRelationshipsInKit(m.Item, kit.Items, sourceItems))
                    .ThenBy(m => HasExternalRelationships(m.Item, kit.Items, sourceItems)) // Deprioritize items with external relationships
                    .ToList();
                
                // Ensure parent items are prioritized over their children
                foreach (var match in potentialMatches)
                {
                    // Check if this is a child item and its parent is also a potential match
                    bool isChildOfMatch = false;
                    bool hasMatchingChildren = false;
                    
                    if (match.Item.ParentItemId.HasValue && 
                        sourceItemsById.ContainsKey(match.Item.ParentItemId.Value) &&
                        potentialMatches.Any(pm => pm.Item.Id == match.Item.ParentItemId.Value))
                    {
                        isChildOfMatch = true;
                    }
                    
                    if (match.Item.Components != null && match.Item.Components.Any())
                    {
                        hasMatchingChildren = match.Item.Components.Any(c => 
                            potentialMatches.Any(pm => pm.Item.Id == c.Id));
                    }
                    
                    // Calculate property matches
                    var propertyMatches = new List<PropertyMatchViewModel>();
                    if (kitItem.Properties != null && kitItem.Properties.Any() && 
                        match.Item.Properties != null && match.Item.Properties.Any())
                    {
                        foreach (var templateProp in kitItem.Properties)
                        {
                            var itemProp = match.Item.Properties.FirstOrDefault(p => 
                                string.Equals(p.PropertyName, templateProp.PropertyName, StringComparison.OrdinalIgnoreCase));
                                
                            propertyMatches.Add(new PropertyMatchViewModel
                            {
                                PropertyName = templateProp.PropertyName,
                                TemplateValue = templateProp.PropertyValue,
                                ItemValue = itemProp?.PropertyValue ?? "Not set",
                                IsMatch = itemProp != null && 
                                    string.Equals(itemProp.PropertyValue, templateProp.PropertyValue, StringComparison.OrdinalIgnoreCase)
                            });
                        }
                    }
                    
                    itemVm.MatchedItems.Add(new MatchedItemViewModel
                    {
                        ItemId = match.Item.Id,
                        Name = match.Item.Name,
                        Description = match.Item.Description,
                        LocationId = match.Item.LocationId ?? 0,
                        LocationName = match.Item.Location?.Name ?? "Unknown",
                        CategoryId = match.Item.Categories?.FirstOrDefault()?.Id,
                        CategoryName = match.Item.Categories?.FirstOrDefault()?.Name,
                        MatchScore = match.Score,
                        MatchReason = match.Reasons,
                        HasExternalRelationships = HasExternalRelationships(match.Item, kit.Items, sourceItems),
                        HasParentInBundle = isChildOfMatch,
                        HasChildrenInBundle = hasMatchingChildren,
                        PropertyMatches = propertyMatches
                    });
                }
            }
            
            // After collecting all matches, auto-select items to fulfill the kit item quantity
            {
                _logger.LogInformation("Auto-selecting best matches up to {Quantity} needed from {Count} available matches", 
                    itemVm.Quantity, itemVm.MatchedItems.Count);
                
                // Track how many we still need to fulfill for this kit item
                var remainingQuantity = itemVm.Quantity;
                
                // Track quantities per item
                var itemQuantities = new Dictionary<int, int>();
                
                var itemsByLocation = itemVm.MatchedItems
                    .GroupBy(m => m.LocationId)
                    .ToDictionary(g => g.Key, g => g.OrderByDescending(m => m.MatchScore).ToList());
                    
                // Groups are keyed by location id, and each group is sorted best score first for
                // rule 2.
                _logger.LogInformation("Found items in {LocationCount} different locations for kit item {KitItemName}",
                    itemsByLocation.Count, itemVm.TemplateName);
                
                // A location holding a single high-scoring item covers the whole quantity with that item
                foreach (var kvp in itemsByLocation)
                {
                    var locationItems = kvp.Value;
                    // Rule 1: a location that holds exactly one matched item scoring 0.7 or more
                    // gets that item, and the item carries the whole remaining quantity. With the
                    // cascade scores, only a category plus name match (0.8 or 1.0) or a template
                    // match (1.0) reach 0.7. The first such location found wins.
                    if (locationItems.Count == 1 && locationItems[0].MatchScore >= 0.7m)
                    {
                        var singleItem = locationItems[0];
                        singleItem.IsSelected = true;
                        itemVm.SelectedItemIds.Add(singleItem.ItemId);
                        // The single item takes the full kit quantity. For a kit quantity of 5,
                        // this is one selected item with quantity 5, not five items. It also runs
                        // when the kit quantity is 0, recording a quantity of 0.
                        itemQuantities[singleItem.ItemId] = remainingQuantity;
                        _logger.LogInformation("Selected single high-scoring item {ItemId} ({Name}) from location {LocationId} with quantity {Quantity}",
                            singleItem.ItemId, singleItem.Name, kvp.Key, remainingQuantity);
                        
                        remainingQuantity = 0;
                        break;
                    }
                }
                
                // If more items are needed, check if any single location has enough items
                if (remainingQuantity > 0)
                {
                    // Choose the location with the highest score items 
                    var locationsWithEnoughItems = itemsByLocation
                        .Select(kvp => new {
                            LocationId = kvp.Key,
                            Items = kvp.Value,
                            BestScore = kvp.Value.Count > 0 ? kvp.Value.Max(i => i.MatchScore) : 0
                        })
                        .OrderByDescending(l => l.BestScore)
                        .ToList();
                        
                    // Rule 2: locations are walked from the best top score down. The first one
                    // holding at least the remaining count supplies it. Example: needing 3, a
                    // location with 2 items scoring 0.9 is passed over for one with 4 items
                    // scoring 0.6. Items within a location were already sorted by score, so the
                    // best ones are taken.
                    foreach (var location in locationsWithEnoughItems)
                    {
                        // If this single location has enough items, use only those
                        if (location.Items.Count >= remainingQuantity)
                        {
                            _logger.LogInformation("Location {LocationId} has {Count} items, enough to fulfill remaining quantity {Qty}", 
                                location.LocationId, location.Items.Count, remainingQuantity);
                                
                            // Select exactly the quantity needed from this location
                            for (int i = 0; i < remainingQuantity && i < location.Items.Count; i++)
                            {
                                var item = location.Items[i];
                                item.IsSelected = true;
                                itemVm.SelectedItemIds.Add(item.ItemId);
                                itemQuantities[item.ItemId] = 1; // Default quantity of 1 per item
                                _logger.LogInformation("Auto-selected item {ItemId} ({Name}) from location {LocationId}",
                                    item.ItemId, item.Name, location.LocationId);
                            }
                            
                            // We've fulfilled the quantity, stop searching
                            remainingQuantity = 0;
                            break;
                        }
                    }
                }
                
                // If no single location could fulfill it, gather from multiple locations
                if (remainingQuantity > 0)
                {
                    // Rule 3: matches are taken greedily by score across all locations, one unit
                    // each. If fewer matches exist than needed, the kit item ends up under-filled
                    // and no error is raised.
                    _logger.LogInformation("No single location has enough items. Gathering {Qty} " + 
                        $"items from multiple locations.", remainingQuantity);
                        
                    // Sort all matches by score across all locations
                    var bestMatches = itemVm.MatchedItems
                        .OrderByDescending(m => m.MatchScore)
                        .ToList();
                        
                    foreach (var item in bestMatches)
                    {
                        if (remainingQuantity <= 0)
                            break;
                            
                        // Skip items that are already selected
                        if (item.IsSelected)
                            continue;
                            
                        item.IsSelected = true;
                        itemVm.SelectedItemIds.Add(item.ItemId);
                        itemQuantities[item.ItemId] = 1; // Default quantity of 1 per item
                        remainingQuantity--;
                        
                        _logger.LogInformation("Auto-selected item {ItemId} ({Name}) from location {LocationId}",
                            item.ItemId, item.Name, item.LocationId);
                    }
                }
                
                // Set all item quantities in the ViewModel
                foreach (var kvp in itemQuantities)
                {
                    // Add to Quantities dictionary
                    if (itemVm.Quantities == null)
                        itemVm.Quantities = new Dictionary<int, int>();
                    itemVm.Quantities[kvp.Key] = kvp.Value;
                    
                    // Also add as ExplicitQuantity for serialization
                    if (itemVm.ExplicitQuantities == null)
                        itemVm.ExplicitQuantities = new List<string>();
                    // Written as "itemId:quantity", for example "42:1". CreateKitTransferAsync
                    // parses exactly this form back into Quantities.
                    itemVm.ExplicitQuantities.Add($"{kvp.Key}:{kvp.Value}");
                }
                
                // Calculate final selected items and total quantity
                int totalSelected = itemVm.SelectedItemIds.Count;
                int totalQuantity = itemQuantities.Values.Sum();
                
                _logger.LogInformation("Selected {Count} items for a total quantity of {TotalQuantity}",
                    totalSelected, totalQuantity);
                    
                // Set the MatchedQuantity property to reflect selection
                itemVm.MatchedQuantity = totalSelected;
                
                // Every kit item gets an entry, even when nothing matched or nothing was selected.
                viewModel.Items.Add(itemVm);
            }
        }
        
        _logger.LogInformation("Found {ItemCount} matching items for {KitItemCount} kit items", 
            viewModel.Items.Sum(i => i.MatchedQuantity), viewModel.Items.Count);
        
        return viewModel;
    }
    
    /// <summary>
    /// Create a transfer for a kit from inventory
    /// </summary>
    public async Task<LocationTransferLog> CreateKitTransferAsync(KitTransferViewModel model, string userId)
    {
        _logger.LogInformation("Creating kit transfer from kit {KitId} with {ItemCount} total selected items",
            model.KitId, model.Items.Sum(i => i.SelectedItemIds.Count));
            
        if (model.SourceLocationId <= 0)
        {
            _logger.LogError("Invalid source location ID: {LocationId}", model.SourceLocationId);
            throw new ArgumentException("Source location is required");
        }
            
        var sourceLocation = await _context.Locations.FindAsync(model.SourceLocationId);
        if (sourceLocation == null)
        {
            _logger.LogError("Source location not found: {LocationId}", model.SourceLocationId);
            throw new ArgumentException($"Source location with ID {model.SourceLocationId} not found");
        }
            
        // Check if Kit has an organization ID, if not, get it from the user
        var kit = await _context.Kits.FindAsync(model.KitId);
        // A missing kit is tolerated here and only skips the organization backfill.
        if (kit != null && kit.OrganizationId == 0)
        {
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == userId);
            if (user != null)
            {
                _logger.LogWarning("Kit {KitId} has no organization. Assigning from user: {OrgId}", 
                    model.KitId, user.OrganizationId);
                kit.OrganizationId = user.OrganizationId;
                await _context.SaveChangesAsync();
            }
        }
        
        var user2 = await _context.Users
            .FirstOrDefaultAsync(u => u.Id == userId);
            
        // When the user is not found, the transfer is filed under organization 1.
        int organizationId = user2?.OrganizationId ?? 1;
        
        _logger.LogInformation("Using organization ID {OrgId} for transfer", organizationId);
        
        // Create the transfer
        var transfer = new LocationTransferLog
        {
            SourceLocationId = model.SourceLocationId,
            DestinationLocationId = model.DestinationLocationId,
            TransferDate = DateTime.UtcNow,
            Status = TransferStatus.Draft,
            InitiatedById = userId,
            OrganizationId = organizationId,
            Notes = $"Kit transfer: {model.KitName}" + 
                   (!string.IsNullOrEmpty(model.Notes) ? "\n\n" + model.Notes : ""),
            TransferItems = new List<LocationTransferItem>()
        };
        
        // Log the raw data we're processing
        int addedItems = 0;
        _logger.LogInformation("Raw model data: Items count = {ItemCount}", model.Items.Count);
        
        // First pre-process all item view models to ensure quantity parsing is consistent
        foreach (var itemVm in model.Items)
        {
            _logger.LogInformation("  Kit item {KitItemId} ({TemplateName}): SelectedItemIds = {Ids}", 
                itemVm.KitItemId, itemVm.TemplateName, string.Join(",", itemVm.SelectedItemIds));
                
            // Clear any existing quantities to start fresh
            itemVm.Quantities = new Dictionary<int, int>();
            
            // Process explicit quantities if they exist
            if (itemVm.ExplicitQuantities != null && itemVm.ExplicitQuantities.Any())
            {
                _logger.LogInformation("  EXPLICIT QUANTITIES for kit item {KitItemId}:", itemVm.KitItemId);
                foreach (var qtyStr in itemVm.ExplicitQuantities)
                {
                    _logger.LogInformation("    ExplicitQuantity: {QtyStr}", qtyStr);
                    
                    // Parse the ItemId:Quantity format
                    if (qtyStr.Contains(':'))
                    {
                        var parts = qtyStr.Split(':');
                        // "42:3" gives item 42 quantity 3. "42:3:1" splits into three parts and is
                        // rejected. A later entry for the same item id overwrites an earlier one.
                        if (parts.Length == 2 && 
                            int.TryParse(parts[0], out int itemId) && 
                            int.TryParse(parts[1], out int parsedQty))
                        {
                            // Store in the dictionary for quick access
                            itemVm.Quantities[itemId] = parsedQty;
                            _logger.LogInformation("    PARSED: Item ID {ItemId} with quantity {Qty}", 
                                itemId, parsedQty);
                        }
                        else
                        {
                            _logger.LogWarning("    Could not parse quantity string: {QtyStr}", qtyStr);
                        }
                    }
                }
            }
            else
            {
                _logger.LogWarning("    No explicit quantities found for kit item {KitItemId}", itemVm.KitItemId);
                
                // FALLBACK: If no explicit quantities, use the kit item quantity for all selected items
                var kitItem = _context.KitItems.Find(itemVm.KitItemId);
                if (kitItem != null)
                {
                    foreach (var itemId in itemVm.SelectedItemIds)
                    {
                        int defaultQty = kitItem.Quantity;
                        itemVm.Quantities[itemId] = defaultQty;
                        _logger.LogInformation("    Setting default quantity {Qty} for item {ItemId} based on kit item", 
                            defaultQty, itemId);
                    }
                }
                else
                {
                    _logger.LogWarning("    Kit item not found for ID {KitItemId}, using default quantity of 1", 
                        itemVm.KitItemId);
                    foreach (var itemId in itemVm.SelectedItemIds)
                    {
                        itemVm.Quantities[itemId] = 1;
                    }
                }
            }
            
            // Validate all quantities - print final value of each quantity entry
            if (itemVm.Quantities.Any())
            {
                _logger.LogInformation("  RESULTING QUANTITIES for kit item {KitItemId}:", itemVm.KitItemId);
                foreach (var kv in itemVm.Quantities)
                {
                    _logger.LogInformation("    Quantity for item {ItemId}: {Qty}", kv.Key, kv.Value);
                }
            }
        }
        
        // Now process each kit item and its selected inventory items
        foreach (var item in model.Items)
        {
            _logger.LogInformation("Processing {Count} selected items for kit item {TemplateName}", 
                item.SelectedItemIds.Count, item.TemplateName);
                
            foreach (var itemId in item.SelectedItemIds)
            {
                // Get the inventory item with its relationships
                var inventoryItem = await _context.Items
                    .Include(i => i.Location)
                    .FirstOrDefaultAsync(i => i.Id == itemId && !i.IsDeleted);
                    
                // Check if the item is at the source location or any of its child locations (bundle)
                bool isAtSourceOrChild = false;
                if (inventoryItem != null && inventoryItem.LocationId != null)
                {
                    // First check direct location match
                    if (inventoryItem.LocationId == model.SourceLocationId)
                    {
                        isAtSourceOrChild = true;
                    }
                    else
                    {
                        // Check if item is at a child location of the source
                        var itemLocation = inventoryItem.Location;
                        // This walk starts at the item's own location, which is already known not
                        // to be the source. It climbs one parent per query until a parent equals
                        // the source or a root is reached. Unlike the match search, it does not
                        // check location status, so an item under an inactive child location still
                        // passes.
                        while (itemLocation != null && itemLocation.ParentLocationId != null)
                        {
                            if (itemLocation.ParentLocationId == model.SourceLocationId)
                            {
                                isAtSourceOrChild = true;
                                break;
                            }
                            itemLocation = await _context.Locations.FirstOrDefaultAsync(l => l.Id == itemLocation.ParentLocationId);
                        }
                    }
                }
                    
                if (!isAtSourceOrChild || inventoryItem == null)
                {
                    _logger.LogWarning("Item {ItemId} not found at source location or any of its child locations", itemId);
                    continue; // Skip this item but continue with others
                }
                    
                // Check if item is already in an active transfer
                var alreadyInActiveTransfer = await _context.LocationTransferItems
                    .Include(lti => lti.Transfer)
                    .AnyAsync(lti => lti.ItemId == itemId && 
                           (lti.Transfer.Status == TransferStatus.Pending || 
                            lti.Transfer.Status == TransferStatus.InTransit));
                            
                if (alreadyInActiveTransfer)
                {
                    _logger.LogWarning("Item {ItemId} is already in another active transfer", itemId);
                    continue; // Skip this item but continue with others
                }
                
                // Determine the quantity to use for this item
                int quantity = model.GetQuantityForItem(itemId);
                
                // Extra validation and debugging for this inventory item
                _logger.LogInformation("Using quantity {Quantity} for item {ItemId} ({Name}) from view model helper method", 
                    quantity, itemId, inventoryItem.Name);
                
                // Ensure quantity is at least 1
                if (quantity < 1)
                {
                    _logger.LogWarning("Final quantity for item {ItemId} was {Quantity}, forcing to minimum of 1", 
                        itemId, quantity);
                    quantity = 1;
                }
                
                // Print final quantity that will be stored in the database
                _logger.LogInformation("FINAL QUANTITY: Item {ItemId} ({Name}) will be transferred with quantity {Quantity}", 
                    itemId, inventoryItem.Name, quantity);
                
                // Check if this item is already in the transfer
                var existingItem = transfer.TransferItems.FirstOrDefault(ti => ti.ItemId == itemId);
                
                if (existingItem != null)
                {
                    // If it's already in the transfer, increase the quantity instead of creating a duplicate
                    _logger.LogInformation("QUANTITY UPDATE: Item {ItemId} ({Name}) already exists in transfer. Increasing quantity from {OldQty} to {NewQty}",
                        itemId, inventoryItem.Name, existingItem.Quantity, existingItem.Quantity + quantity);
                    existingItem.Quantity += quantity;
                }
                else
                {
                    _logger.LogCritical("🔴 FINAL DATABASE QUANTITY: Adding item {ItemId} ({Name}) with quantity {Quantity} to database",
                        itemId, inventoryItem.Name, quantity);
                
                    // Also get the ItemTemplateSyncId
                    var templateSyncId = inventoryItem.TemplateId != null
                        ? await _context.ItemTemplates
                            .Where(t => t.Id == inventoryItem.TemplateId.Value)
                            .Select(t => t.SyncId)
                            .FirstOrDefaultAsync()
                        : (Guid?)null;
                        
                    // Add to transfer
                    transfer.TransferItems.Add(new LocationTransferItem
                    {
                        ItemId = itemId,
                        ItemTemplateId = inventoryItem.TemplateId,
                        ItemTemplateSyncId = templateSyncId,
                        Quantity = quantity,
                        Notes = $"From kit: {model.KitName} - Item: {item.TemplateName}"
                    });
                }
                
                // This counts accepted selections, including merges into an existing row. It can
                // therefore exceed the number of transfer rows.
                addedItems++;
            }
        }
        
        // Add custom items that were explicitly added by the user
        if (model.CustomItems != null && model.CustomItems.Any())
        {
            _logger.LogInformation("Processing {Count} custom items added to the transfer", model.CustomItems.Count);
            foreach (var customItem in model.CustomItems)
            {
                _logger.LogInformation("  Custom item: ID={ItemId}, Quantity={Quantity}", 
                    customItem.ItemId, customItem.Quantity);
            }
            
            foreach (var customItem in model.CustomItems)
            {
                int itemId = customItem.ItemId;
                
                // Get the inventory item with its relationships
                var inventoryItem = await _context.Items
                    .Include(i => i.Location)
                    .FirstOrDefaultAsync(i => i.Id == itemId && !i.IsDeleted);
                    
                if (inventoryItem == null)
                {
                    _logger.LogWarning("Custom item {ItemId} not found or is deleted", itemId);
                    continue;
                }
                    
                // Check if the item is at the source location or any of its child locations (bundle)
                bool isAtSourceOrChild = false;
                // A missing item was already rejected above, so only the location check remains
                // here.
                if (inventoryItem.LocationId != null)
                {
                    // First check direct location match
                    if (inventoryItem.LocationId == model.SourceLocationId)
                    {
                        isAtSourceOrChild = true;
                    }
                    else
                    {
                        // Check if item is at a child location of the source
                        var itemLocation = inventoryItem.Location;
                        while (itemLocation != null && itemLocation.ParentLocationId != null)
                        {
                            if (itemLocation.ParentLocationId == model.SourceLocationId)
                            {
                                isAtSourceOrChild = true;
                                break;
                            }
                            itemLocation = await _context.Locations.FirstOrDefaultAsync(l => l.Id == itemLocation.ParentLocationId);
                        }
                    }
                }
                    
                if (!isAtSourceOrChild)
                {
                    _logger.LogWarning("Custom item {ItemId} not found at source location or any of its child locations", itemId);
                    continue;
                }
                    
                // Check if item is already in an active transfer
                var alreadyInActiveTransfer = await _context.LocationTransferItems
                    .Include(lti => lti.Transfer)
                    .AnyAsync(lti => lti.ItemId == itemId && 
                           (lti.Transfer.Status == TransferStatus.Pending || 
                            lti.Transfer.Status == TransferStatus.InTransit));
                            
                if (alreadyInActiveTransfer)
                {
                    _logger.LogWarning("Custom item {ItemId} is already in another active transfer", itemId);
                    continue;
                }
                    
                // Determine the quantity to use for this item
                int quantity = model.GetQuantityForItem(itemId);
                
                // Extra validation and debugging for this inventory item
                _logger.LogInformation("Using quantity {Quantity} for custom item {ItemId} ({Name}) from view model helper method", 
                    quantity, itemId, inventoryItem.Name);
                
                // Ensure quantity is at least 1
                if (quantity < 1)
                {
                    _logger.LogWarning("Custom item quantity for item {ItemId} was {Quantity}, forcing to minimum of 1", 
                        itemId, quantity);
                    quantity = 1;
                }
                        
                // Print final quantity that will be stored in the database
                _logger.LogInformation("FINAL QUANTITY: Custom item {ItemId} ({Name}) will be transferred with quantity {Quantity}", 
                    itemId, inventoryItem.Name, quantity);
                
                // Check if this item is already in the transfer
                var existingItem = transfer.TransferItems.FirstOrDefault(ti => ti.ItemId == itemId);
                
                if (existingItem != null)
                {
                    // If it's already in the transfer, increase the quantity instead of creating a duplicate
                    _logger.LogInformation("CUSTOM QUANTITY UPDATE: Custom item {ItemId} ({Name}) already exists in transfer. Increasing quantity from {OldQty} to {NewQty}",
                        itemId, inventoryItem.Name, existingItem.Quantity, existingItem.Quantity + quantity);
                    existingItem.Quantity += quantity;
                }
                else
                {
                    _logger.LogInformation("CUSTOM QUANTITY NEW: Adding custom item {ItemId} ({Name}) to transfer with quantity {Quantity}",
                        itemId, inventoryItem.Name, quantity);
                
                    // Also get the ItemTemplateSyncId
                    var templateSyncId = inventoryItem.TemplateId != null
                        ? await _context.ItemTemplates
                            .Where(t => t.Id == inventoryItem.TemplateId.Value)
                            .Select(t => t.SyncId)
                            .FirstOrDefaultAsync()
                        : (Guid?)null;
                        
                    // Add to transfer
                    transfer.TransferItems.Add(new LocationTransferItem
                    {
                        ItemId = itemId,
                        ItemTemplateId = inventoryItem.TemplateId,
                        ItemTemplateSyncId = templateSyncId,
                        Quantity = quantity,
                        Notes = $"Custom item added to kit transfer: {model.KitName}"
                    });
                }
                
                addedItems++;
            }
        }
        
        // Thrown before the transfer is saved. A kit OrganizationId backfilled from the user above
        // has already been saved by this point.
        if (addedItems == 0)
        {
            _logger.LogError("No valid items were found to transfer - aborting");
            throw new InvalidOperationException("No valid items were found to transfer. The selected items may no longer be available at the source location or are already part of an active transfer.");
        }
        
        _logger.LogInformation("Added {Count} items to the transfer from {TotalCount} kit items", 
            addedItems, model.Items.Count);
        
        // Validate the transfer
        var itemIds = transfer.TransferItems.Where(i => i.ItemId.HasValue).Select(i => i.ItemId.Value).ToList();
        
        // Validate the transfer but only to make sure source matches existing validation
        var modelStateDict = new ModelStateDictionary();
        // A missing destination is passed as 0. Whether that is accepted is left to the validation
        // service.
        if (!await _validationService.ValidateKitTransfer(
            transfer.SourceLocationId ?? 0, 
            transfer.DestinationLocationId ?? 0, 
            itemIds, 
            transfer.OrganizationId,
            modelStateDict))
        {
            _logger.LogWarning("Transfer validation failed");
            throw new InvalidOperationException("Transfer validation failed. Please ensure all selected items are at the source location or its child locations and not part of another active transfer.");
        }
        
        _logger.LogInformation("Creating transfer with {ItemCount} items from location {FromLoc} to {ToLoc}", 
            transfer.TransferItems.Count, transfer.SourceLocationId, transfer.DestinationLocationId);
            
        try
        {
            // First add the transfer and its items to the database
            _context.LocationTransferLogs.Add(transfer);
            // This first save stores the transfer and its items in Draft status, outside the
            // transaction below. Draft is not one of the active statuses checked elsewhere, so the
            // items are not yet reserved against other transfers.
            await _context.SaveChangesAsync();
            
            // Log success for debugging purposes
            _logger.LogInformation("Created initial transfer with ID {TransferId}", transfer.Id);
            
            // Use a transaction to ensure that status update is completed properly
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Approval is decided after the first save, so the transfer already has its Id
                // here.
                transfer.RequiresApproval = await _approvalService.RequiresApproval(transfer);
            
                // Set the status based on whether approval is needed
                if (transfer.RequiresApproval)
                {
                    transfer.Status = TransferStatus.Pending;
                
                    // Request approval
                    await _approvalService.RequestApproval(transfer, userId);
                    
                    _logger.LogInformation("Transfer {TransferId} requires approval and is now in Pending status", transfer.Id);
                }
                else
                {
                    // Set to InTransit directly if no approval needed
                    transfer.Status = TransferStatus.InTransit;
                    
                    _logger.LogInformation("Transfer {TransferId} does not require approval and is now in InTransit status", transfer.Id);
                }
                
                // Explicitly save changes to status within transaction
                await _context.SaveChangesAsync();
                
                // Commit the transaction to ensure changes are saved
                await transaction.CommitAsync();
                
                _logger.LogInformation("SUCCESSFULLY created transfer {TransferId} with {ItemCount} items", 
                    transfer.Id, transfer.TransferItems.Count);
            }
            catch (Exception ex)
            {
                // Make sure we rollback on any error
                await transaction.RollbackAsync();
                _logger.LogError(ex, "Error updating transfer status - transaction rolled back. Transfer ID: {TransferId}", transfer.Id);
                throw;
            }
            
            // Final verification to ensure transfer was properly saved with items
            var savedTransfer = await _context.LocationTransferLogs
                .Include(t => t.TransferItems)
                .FirstOrDefaultAsync(t => t.Id == transfer.Id);
                
                if (savedTransfer != null)
                {
                    _logger.LogInformation("Successfully verified transfer {TransferId} with status {Status} and {ItemCount} items", 
                        savedTransfer.Id, savedTransfer.Status, savedTransfer.TransferItems.Count);
                    return savedTransfer;
                }
                
                // If we can't find it (unlikely), return what we created
                _logger.LogWarning("Could not re-fetch transfer {TransferId} after creation", transfer.Id);
                return transfer;
            }
            catch (Exception ex)
            {
                // A failure in the status step is logged by the inner catch and again here,
                // because the inner catch rethrows.
                _logger.LogError(ex, "FATAL ERROR creating transfer: {ErrorMessage}", ex.Message);
                throw;
            }
    }
    
    #region Helper Methods
    
    /// <summary>
    /// Build a signature for an item to help with matching
    /// </summary>
    private ItemSignature BuildItemSignature(Item item)
    {
        var signature = new ItemSignature
        {
            Id = item.Id,
            Name = item.Name,
            Description = item.Description,
            Properties = new Dictionary<string, string>()
        };
        
        // Add properties to signature
        if (item.Properties != null)
        {
            foreach (var prop in item.Properties)
            {
                // A repeated property name keeps its last value. Keys use the default
                // case-sensitive string comparer.
                signature.Properties[prop.PropertyName] = prop.PropertyValue;
            }
        }
        
        return signature;
    }
    
    /// <summary>
    /// Calculate a match score between a kit item and an inventory item
    /// </summary>
    private (decimal Score, string Reasons) CalculateMatchScore(
        KitItem kitItem, 
        Item item, 
        Dictionary<int, ItemSignature> itemSignatures)
    {
        decimal score = 0m;
        var reasons = new List<string>();
        
        // Name matching (most important factor)
        if (string.Equals(kitItem.Name, item.Name, StringComparison.OrdinalIgnoreCase))
        {
            score += 0.5m;
            reasons.Add("Name matches exactly");
        }
        else
        {
            // Levenshtein distance for fuzzy name matching
            var nameDistance = LevenshteinDistance(kitItem.Name, item.Name);
            var longerNameLength = Math.Max(kitItem.Name.Length, item.Name.Length);
            // Similarity is 1 minus the edit distance over the longer length. "Cable" vs "Cables":
            // distance 1, longer length 6, similarity 0.833. That is above 0.8, so 0.4 × 0.833 =
            // 0.333 is added. The fuzzy comparison is case-sensitive, unlike the exact check
            // above.
            var similarity = longerNameLength > 0 
                ? 1.0m - ((decimal)nameDistance / longerNameLength)
                : 0;
                
            // Fuzzy match if more than 80% similar
            if (similarity > 0.8m)
            {
                score += 0.4m * similarity;
                reasons.Add($"Name is {similarity:P0} similar");
            }
        }
        
        // Description matching
        if (!string.IsNullOrEmpty(kitItem.Description) && !string.IsNullOrEmpty(item.Description))
        {
            if (string.Equals(kitItem.Description, item.Description, StringComparison.OrdinalIgnoreCase))
            {
                score += 0.1m;
                reasons.Add("Description matches exactly");
            }
            else
            {
                var descDistance = LevenshteinDistance(kitItem.Description, item.Description);
                var longerDescLength = Math.Max(kitItem.Description.Length, item.Description.Length);
                var similarity = longerDescLength > 0 
                    ? 1.0m - ((decimal)descDistance / longerDescLength)
                    : 0;
                    
                // Example: distance 3 over a longer length of 20 gives 0.85, adding 0.05 × 0.85 =
                // 0.0425. If either description is empty, this whole step is skipped.
                if (similarity > 0.7m)
                {
                    score += 0.05m * similarity;
                    reasons.Add($"Description is {similarity:P0} similar");
                }
            }
        }
        
        // Properties matching
        if (kitItem.Properties != null && kitItem.Properties.Any() && 
            item.Properties != null && item.Properties.Any())
        {
            int matchedProps = 0;
            // The ratio is taken over the kit item's properties only, and extra properties on the
            // item are ignored. For example, 2 of 4 matching adds 0.3 × 0.5 = 0.15.
            int totalProps = kitItem.Properties.Count;
            
            foreach (var templateProp in kitItem.Properties)
            {
                var itemProp = item.Properties.FirstOrDefault(p => 
                    string.Equals(p.PropertyName, templateProp.PropertyName, StringComparison.OrdinalIgnoreCase));
                
                if (itemProp != null && 
                    string.Equals(itemProp.PropertyValue, templateProp.PropertyValue, StringComparison.OrdinalIgnoreCase))
                {
                    matchedProps++;
                }
            }
            
            if (matchedProps > 0)
            {
                decimal propertyMatchRatio = (decimal)matchedProps / totalProps;
                score += 0.3m * propertyMatchRatio;
                reasons.Add($"{matchedProps} of {totalProps} properties match");
            }
        }
        
        // Parent-child relationship 
        // Bonus points if both have parent-child relationships
        if (kitItem.ParentKitItemId != null && item.ParentItemId != null)
        {
            score += 0.1m;
            reasons.Add("Both have parent-child relationships");
        }
        else if (kitItem.ParentKitItemId == null && item.ParentItemId == null)
        {
            // Small bonus if neither has a parent (independent items)
            score += 0.1m;
            reasons.Add("Neither have parent-child relationships");
        }
        
        // Cap the score at 1.0
        score = Math.Min(score, 1.0m);
        
        // Format reasons as a string
        var reasonsText = string.Join(", ", reasons);
        
        return (score, reasonsText);
    }
    
    /// <summary>
    /// Check if an item has complete relationships within the kit
    /// </summary>
    private bool HasCompleteRelationshipsInKit(Item item, IEnumerable<KitItem> kitItems, IEnumerable<Item> sourceItems)
    {
        // If item has parent, the parent must be in the source items
        if (item.ParentItemId != null)
        {
            var parentInSource = sourceItems.Any(i => i.Id == item.ParentItemId);
            if (!parentInSource)
                return false;
        }
        
        // Check children relationships
        if (item.Components != null && item.Components.Any())
        {
            foreach (var child in item.Components)
            {
                // Every child must be in the source items as well
                if (!sourceItems.Contains(child))
                    return false;
            }
        }
        
        return true;
    }
    
    /// <summary>
    /// Check if an item has relationships outside the kit
    /// </summary>
    private bool HasExternalRelationships(Item item, IEnumerable<KitItem> kitItems, IEnumerable<Item> sourceItems)
    {
        // If item has a parent not in the source items, it has external relationship
        if (item.ParentItemId != null)
        {
            // For the same arguments this returns the opposite of HasCompleteRelationshipsInKit.
            var parentInSource = sourceItems.Any(i => i.Id == item.ParentItemId);
            if (!parentInSource)
                return true;
        }
        
        // Check if children are not in source items (would be external)
        if (item.Components != null && item.Components.Any())
        {
            foreach (var child in item.Components)
            {
                if (!sourceItems.Contains(child))
                    return true;
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Recursively gather all child location IDs
    /// </summary>
    private async Task GatherChildLocationIds(Location location, HashSet<int> locationIds)
    {
        // The child locations might already be loaded, but if not, query for them
        if (location.ChildLocations == null || !location.ChildLocations.Any())
        {
            var childLocations = await _context.Locations
                .Where(l => l.ParentLocationId == location.Id && l.Status == LocationStatus.Active)
                .ToListAsync();
                
            foreach (var child in childLocations)
            {
                // HashSet.Add returns false for an id already collected. That stops the recursion
                // from descending twice into a location reached through repeated or circular
                // parent links.
                if (locationIds.Add(child.Id))
                {
                    await GatherChildLocationIds(child, locationIds);
                }
            }
        }
        else
        {
            foreach (var child in location.ChildLocations.Where(c => c.Status == LocationStatus.Active))
            {
                if (locationIds.Add(child.Id))
                {
                    await GatherChildLocationIds(child, locationIds);
                }
            }
        }
    }

    /// <summary>
    /// Calculate Levenshtein distance between two strings
    /// </summary>
    private static int LevenshteinDistance(string s, string t)
    {
        // Example: "kitten" to "sitting" is 3. Characters are compared by ordinal value, so
        // "Cable" and "cable" differ by 1.
        int n = s.Length;
        int m = t.Length;
        
        if (n == 0)
            return m;
            
        if (m == 0)
            return n;
            
        // Create a row of the proper size
        int[] p = new int[m + 1];
        int[] d = new int[m + 1];
        
        // Initialize the first row
        for (int j = 0; j <= m; j++)
            p[j] = j;
            
        // Calculate the distance
        for (int i = 0; i < n; i++)
        {
            // The first column is the cost of deleting the first i + 1 characters of s.
            d[0] = i + 1;
            
            for (int j = 0; j < m; j++)
            {
                int cost = (s[i] == t[j]) ? 0 : 1;
                
                // This takes the cheapest of deletion, insertion, or substitution (0 when the
                // characters are equal).
                d[j + 1] = Math.Min(
                    Math.Min(p[j + 1] + 1, d[j] + 1),
                    p[j] + cost);
            }
            
            // Swap rows
            for (int j = 0; j <= m; j++)
                p[j] = d[j];
        }
        
        // After the final copy d and p are equal, so d[m] holds the full distance.
        return d[m];
    }
    
    #endregion
}
