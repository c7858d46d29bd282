using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    public class BundleTransferService : IBundleTransferService
    {
        private readonly ApplicationDbContext _context;
        private readonly ITransferValidationService _validationService;
        private readonly ITransferApprovalService _approvalService;
        private readonly ILogger<BundleTransferService> _logger;

        public BundleTransferService(
            ApplicationDbContext context,
            ITransferValidationService validationService,
            ITransferApprovalService approvalService,
            ILogger<BundleTransferService> logger)
        {
            _context = context;
            _validationService = validationService;
            _approvalService = approvalService;
            _logger = logger;
        }
        
        public async Task<BundleTransferViewModel> FindMatchingItemsAsync(int bundleTemplateId, int sourceLocationId)
        {
            var model = new BundleTransferViewModel
            {
                BundleTemplateId = bundleTemplateId,
                SourceLocationId = sourceLocationId
            };
            
            _logger.LogInformation($"Finding matching items for bundle template {bundleTemplateId} at location {sourceLocationId}");
            
            // Get the bundle template with its items
            var bundleTemplate = await _context.BundleTemplates
                .Include(b => b.Items)
                    .ThenInclude(i => i.Properties)
                .Include(b => b.Items)
                    .ThenInclude(i => i.ParentTemplateItem)
                .FirstOrDefaultAsync(b => b.Id == bundleTemplateId);

            if (bundleTemplate == null)
            {
                _logger.LogWarning($"Bundle template with ID {bundleTemplateId} not found");
                throw new ArgumentException($"Bundle template with ID {bundleTemplateId} not found");
            }
            
            // Ensure OrganizationId is set
            if (bundleTemplate.OrganizationId == 0)
            {
                // Try to get organization from source location
                var sourceLocationWithOrg = await _context.Locations.FindAsync(sourceLocationId);
                if (sourceLocationWithOrg != null)
                {
                    _logger.LogWarning($"Bundle template {bundleTemplateId} has no organization. Assigning from source location: {sourceLocationWithOrg.OrganizationId}");
                    bundleTemplate.OrganizationId = sourceLocationWithOrg.OrganizationId;
                    await _context.SaveChangesAsync();
                }
            }
            
            model.BundleTemplateName = bundleTemplate.Name;
            
            // Get the source location with all children
            var sourceLocation = await _context.Locations
                .Include(l => l.ChildLocations)
                .FirstOrDefaultAsync(l => l.Id == sourceLocationId);
            
            if (sourceLocation == null)
            {
                _logger.LogWarning($"Source location with ID {sourceLocationId} not found");
                throw new ArgumentException($"Source location with ID {sourceLocationId} not found");
            }
            
            // Build a list of all location IDs to search (source + all active descendants)
            var locationIds = new HashSet<int> { sourceLocationId };
            await GatherChildLocationIds(sourceLocation, locationIds);

            _logger.LogInformation($"Searching for items in source location {sourceLocationId} and {locationIds.Count - 1} child locations");

            // Get all available items at the source location and its children
            var sourceItems = await _context.Items
                .Include(i => i.Properties)
                .Include(i => i.ParentItem)
                .Include(i => i.Components)
                .Include(i => i.Location)
                .Where(i => locationIds.Contains(i.LocationId.Value) && !i.IsDeleted)
                .ToListAsync();
            
            if (sourceItems.Count == 0)
            {
                _logger.LogInformation($"No items found at source location {sourceLocationId} or its child locations");
                return model; // Return empty model
            }
            
            // Check if any items are already in active transfers
            var itemsInActiveTransfers = await _context.LocationTransferItems
                .Include(lti => lti.Transfer)
                .Where(lti => lti.Transfer.Status == TransferStatus.Pending || 
                             lti.Transfer.Status == TransferStatus.InTransit)
                .Select(lti => lti.ItemId)
                .ToListAsync();
                
            if (itemsInActiveTransfers.Any())
            {
                _logger.LogInformation($"Found {itemsInActiveTransfers.Count} items in active transfers - will exclude these from matches");
                
                // Remove items already in active transfers
                sourceItems = sourceItems.Where(i => !itemsInActiveTransfers.Contains(i.Id)).ToList();
                
                if (sourceItems.Count == 0)
                {
                    _logger.LogWarning("All items at source location are in active transfers");
                    return model; // Return empty model
                }
            }
            
            _logger.LogInformation($"Found {sourceItems.Count} available items at source location {sourceLocationId}");
            
            // Create a dictionary of items for quick lookup
            var itemDictionary = sourceItems.ToDictionary(i => i.Id);
            
            // Build item signatures for better comparison (includes name and properties)
            var itemSignatures = new Dictionary<int, ItemSignature>();
            foreach (var item in sourceItems)
            {
                itemSignatures[item.Id] = BuildItemSignature(item);
            }
            
            // For each template item, find matching inventory items
            foreach (var templateItem in bundleTemplate.Items)
            {
                // The same inventory item can appear and be preselected under several template
                // items, because candidates are not removed once chosen. The create step skips
                // an item already in a saved active transfer or already added to the same transfer.
                var bundleItem = new BundleTransferItemViewModel
                {
                    BundleTemplateItemId = templateItem.Id,
                    TemplateName = templateItem.Name,
                    TemplateDescription = templateItem.Description,
                    Quantity = templateItem.Quantity,
                    ParentTemplateItemId = templateItem.ParentTemplateItemId,
                    HasParentInBundle = templateItem.ParentTemplateItemId.HasValue
                };

                _logger.LogDebug($"Finding matches for template item {templateItem.Name} (ID: {templateItem.Id})");
                
                // Find matches using enhanced comparison logic
                var potentialMatches = new List<(Item Item, decimal Score, string MatchReason)>();
                
                foreach (var item in sourceItems)
                {
                    // Scores are built from weighted parts: exact name 0.5 or up to 0.4 for a near
                    // name, description up to 0.1, properties up to 0.3, and parent shape 0.1. An
                    // item must score above 0.3 to be listed, so a name match alone (0.5) always
                    // qualifies, while matching properties alone (at most 0.3) never does.
                    var (score, reason) = CalculateMatchScore(templateItem, item, itemSignatures);
                    
                    // Only consider moderately good or better matches
                    if (score > 0.3m)
                    {
                        potentialMatches.Add((item, score, reason));
                        _logger.LogDebug($"Match found: Item {item.Name} (ID: {item.Id}) with score {score}");
                    }
                }
                
                // Sort by score descending, then prefer items with complete relationship chains
                potentialMatches = potentialMatches
                    .OrderByDescending(m => m.Score)
                    .ThenByDescending(m => 
                        HasCompleteRelationshipsInBundle(m.Item, bundleTemplate.Items, sourceItems))
                    .ThenBy(m => 
                        // Prefer items without external parent dependencies
                        HasExternalRelationships(m.Item, bundleTemplate.Items, sourceItems))
                    .ToList();
                
                // Add all matches to the view model
                foreach (var match in potentialMatches)
                {
                    // Check if this item has dependencies within our matched set
                    var hasParentInMatches = false;
                    var hasChildrenInMatches = false;
                    
                    if (match.Item.ParentItemId.HasValue && 
                        itemDictionary.ContainsKey(match.Item.ParentItemId.Value))
                    {
                        // Check if parent is also in our matched set
                        hasParentInMatches = potentialMatches.Any(pm => pm.Item.Id == match.Item.ParentItemId.Value);
                    }
                    
                    if (match.Item.Components != null && match.Item.Components.Any())
                    {
                        // Check if any children are in our matched set
                        hasChildrenInMatches = match.Item.Components.Any(c => 
                            potentialMatches.Any(pm => pm.Item.Id == c.Id));
                    }
                    
                    // Calculate property matches for display
                    var propertyMatches = new List<PropertyMatchViewModel>();
                    if (templateItem.Properties != null && templateItem.Properties.Any() && 
                        match.Item.Properties != null && match.Item.Properties.Any())
                    {
                        foreach (var templateProp in templateItem.Properties)
                        {
                            var itemProp = match.Item.Properties.FirstOrDefault(p => 
                                String.Equals(p.PropertyName, templateProp.PropertyName, StringComparison.OrdinalIgnoreCase));
                            
                            propertyMatches.Add(new PropertyMatchViewModel
                            {
                                PropertyName = templateProp.PropertyName,
                                TemplateValue = templateProp.PropertyValue,
                                ItemValue = itemProp?.PropertyValue ?? "Not set",
                                IsMatch = itemProp != null && String.Equals(itemProp.PropertyValue, templateProp.PropertyValue, StringComparison.OrdinalIgnoreCase)
                            });
                        }
                    }
                    
                    bundleItem.MatchedItems.Add(new MatchedItemViewModel
                    {
                        ItemId = match.Item.Id,
                        Name = match.Item.Name,
                        Description = match.Item.Description,
                        LocationId = match.Item.LocationId ?? 0,
                        LocationName = match.Item.Location?.Name ?? "Unknown",
                        MatchScore = match.Score,
                        MatchReason = match.MatchReason,
                        HasExternalRelationships = HasExternalRelationships(match.Item, bundleTemplate.Items, sourceItems),
                        HasParentInBundle = hasParentInMatches,
                        HasChildrenInBundle = hasChildrenInMatches,
                        PropertyMatches = propertyMatches
                    });
                }
                
                // By default, select up to the quantity needed
                for (int i = 0; i < Math.Min(bundleItem.Quantity, bundleItem.MatchedItems.Count); i++)
                {
                    bundleItem.MatchedItems[i].IsSelected = true;
                    bundleItem.SelectedItemIds.Add(bundleItem.MatchedItems[i].ItemId);
                }
                
                bundleItem.MatchedQuantity = bundleItem.SelectedItemIds.Count;
                model.Items.Add(bundleItem);
            }
            
            _logger.LogInformation($"Found {model.Items.Sum(i => i.MatchedQuantity)} matching items for {model.Items.Count} template items");
            return model;
        }

        public async Task<LocationTransferLog> CreateBundleTransferAsync(BundleTransferViewModel model, string userId)
        {
            _logger.LogInformation($"Creating bundle transfer from bundle template {model.BundleTemplateId} with {model.Items.Sum(i => i.SelectedItemIds.Count)} total selected items");
            
            // Get organization ID from the bundle template or source location
            var bundleTemplate = await _context.BundleTemplates
                .FindAsync(model.BundleTemplateId);
                
            // Ensure OrganizationId is set
            if (bundleTemplate != null && bundleTemplate.OrganizationId == 0)
            {
                // Try to get organization from user
                var userWithOrg = await _context.Users
                    .FirstOrDefaultAsync(u => u.Id == userId);
                
                if (userWithOrg != null)
                {
                    _logger.LogWarning($"Bundle template {model.BundleTemplateId} has no organization. Assigning from user: {userWithOrg.OrganizationId}");
                    bundleTemplate.OrganizationId = userWithOrg.OrganizationId;
                    await _context.SaveChangesAsync();
                }
            }
                
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == userId);
            // The transfer's organization comes from the user, not the template. An unknown user
            // falls back to organization 1.
            int organizationId = user?.OrganizationId ?? 1;
            
            _logger.LogInformation($"Using organization ID {organizationId} for transfer");
            
            // Create the transfer
            var transfer = new LocationTransferLog
            {
                SourceLocationId = model.SourceLocationId,
                DestinationLocationId = model.DestinationLocationId,
                TransferDate = DateTime.UtcNow,
                Status = default(TransferStatus),
                InitiatedById = userId,
                OrganizationId = organizationId,
                Notes = $"Bundle transfer: {model.BundleTemplateName}" + (!string.IsNullOrEmpty(model.Notes) ? $"\n\n{model.Notes}" : ""),
                TransferItems = new List<LocationTransferItem>()
            };
            
            // Process all selected items
            int addedItems = 0;
            foreach (var item in model.Items)
            {
                _logger.LogInformation($"Processing {item.SelectedItemIds.Count} selected items for template item {item.TemplateName}");
                
                // Add each selected item
                foreach (var itemId in item.SelectedItemIds)
                {
                    // Make sure the item exists and is currently at the source location or one of its child locations
                    var inventoryItem = await _context.Items
                        .Include(i => i.Location)
                        .FirstOrDefaultAsync(i => i.Id == itemId && !i.IsDeleted);

                    // Check if item is at the source location or any of its children
                    // Use the item's location including any deleted parents
                    bool isAtSourceOrChild = false;
                    // The walk goes up parent links one query at a time and does not filter by
                    // status. This is why an item under an inactive or deleted sub-location still
                    // passes here, even though FindMatchingItemsAsync would not have offered it.
                    if (inventoryItem != null && inventoryItem.LocationId.HasValue)
                    {
                        if (inventoryItem.LocationId == model.SourceLocationId)
                        {
                            // Item is directly at source location
                            isAtSourceOrChild = true;
                        }
                        else
                        {
                            // Check if item is at any child location of the source
                            var itemLocation = inventoryItem.Location;
                            // A loop in the parent links that never reaches the source would keep
                            // this walk querying without end.
                            while (itemLocation != null && itemLocation.ParentLocationId.HasValue)
                            {
                                if (itemLocation.ParentLocationId == model.SourceLocationId)
                                {
                                    isAtSourceOrChild = true;
                                    break;
                                }
                                // Get parent location even if deleted
                                itemLocation = await _context.Locations
                                    .FirstOrDefaultAsync(l => l.Id == itemLocation.ParentLocationId);
                            }
                        }
                    }
                    
                    if (!isAtSourceOrChild)
                    {
                        _logger.LogWarning($"Item {itemId} not found at source location or any of its child locations");
                        continue;
                    }
                    
                    // A null item already fails the isAtSourceOrChild check above, so every null
                    // item is logged by that message and never reaches this one.
                    if (inventoryItem == null)
                    {
                        _logger.LogWarning($"Item {itemId} not found, not at source location, or is deleted");
                        continue;
                    }
                    
                    // Make sure the item isn't already in a transfer
                    bool itemInOtherTransfer = transfer.TransferItems.Any(ti => ti.ItemId == itemId) || await _context.LocationTransferItems
                        .Include(lti => lti.Transfer)
                        .AnyAsync(lti => lti.ItemId == itemId && 
                               (lti.Transfer.Status == TransferStatus.Pending || 
                                lti.Transfer.Status == TransferStatus.InTransit));
                    
                    if (itemInOtherTransfer)
                    {
                        _logger.LogWarning($"Item {itemId} is already in another active transfer");
                        continue;
                    }
                    
                    _logger.LogInformation($"Adding item {itemId} ({inventoryItem.Name}) to transfer");
                    
                    // Add to transfer
                    transfer.TransferItems.Add(new LocationTransferItem
                    {
                        ItemId = itemId,
                        ItemTemplateId = inventoryItem.TemplateId,
                        ItemTemplateSyncId = inventoryItem.TemplateId.HasValue ? 
                            (await _context.ItemTemplates
                                .Where(t => t.Id == inventoryItem.TemplateId.Value)
                                .Select(t => t.SyncId)
                                .FirstOrDefaultAsync()) : null,
                        Notes = $"From bundle: {model.BundleTemplateName} - Item: {item.TemplateName}"
                    });
                    
                    addedItems++;
                }
            }
            
            if (addedItems == 0)
            {
                _logger.LogError("No valid items were found to transfer - aborting");
                throw new InvalidOperationException("No valid items were found to transfer. The selected items may no longer be available at the source location or are already part of an active transfer.");
            }
            
            _logger.LogInformation($"Added {addedItems} items to the transfer from {model.Items.Count} bundle template items");
            
            // Make sure we have all selected items in the transfer
            var selectedItemIds = transfer.TransferItems
                .Where(i => i.ItemId.HasValue)
                .Select(i => i.ItemId.Value)
                .ToList();
                
            // Final validation - make sure all item IDs are valid
            var modelState = new ModelStateDictionary();
            bool isValid = await _validationService.ValidateTransfer(
                transfer.SourceLocationId.GetValueOrDefault(), 
                transfer.DestinationLocationId.GetValueOrDefault(), 
                selectedItemIds, 
                transfer.OrganizationId, 
                modelState);
                
            if (!isValid)
            {
                _logger.LogWarning($"Transfer validation failed");
                throw new InvalidOperationException("Transfer validation failed. Please ensure all selected items are at the source location and not part of another active transfer.");
            }
            
            _logger.LogInformation($"Creating transfer with {transfer.TransferItems.Count} items from location {transfer.SourceLocationId} to {transfer.DestinationLocationId}");
            
            try
            {
                // Save the transfer
                _context.LocationTransferLogs.Add(transfer);
                // The transfer and its items are committed here, before the transaction below. A
                // failure in the approval step rolls back only the status change, and the transfer
                // remains saved with its default status.
                await _context.SaveChangesAsync();
                
                _logger.LogInformation($"Created initial transfer with ID {transfer.Id}");
                
                // Check if approval is required
                using (var transaction = await _context.Database.BeginTransactionAsync())
                {
                    try
                    {
                        // Determine if this transfer requires approval
                        transfer.RequiresApproval = await _approvalService.RequiresApproval(transfer);
                        
                        // Ensure initial status is set correctly - should be Pending for approval flows
                        if (transfer.RequiresApproval)
                        {
                            // This transfer requires approval - set to Pending status
                            transfer.Status = TransferStatus.Pending;
                            
                            // Notify required approvers
                            await _approvalService.RequestApproval(transfer, userId);
                            _logger.LogInformation($"Transfer {transfer.Id} requires approval and is now in Pending status");
                        }
                        else
                        {
                            // No approval needed - directly mark as in transit
                            transfer.Status = TransferStatus.InTransit;
                            _logger.LogInformation($"Transfer {transfer.Id} does not require approval and is now in InTransit status");
                        }
                        
                        // This saves RequiresApproval and Status. Anything RequestApproval writes
                        // through the same context is saved or rolled back together with them.
                        await _context.SaveChangesAsync();
                        await transaction.CommitAsync();
                        
                        _logger.LogInformation($"SUCCESSFULLY created transfer {transfer.Id} with {transfer.TransferItems.Count} items");
                    }
                    catch (Exception ex)
                    {
                        // The error is swallowed on purpose, so the caller receives the transfer
                        // even when its status change failed.
                        await transaction.RollbackAsync();
                        _logger.LogError(ex, $"Error updating transfer status - transaction rolled back. Transfer ID: {transfer.Id}");
                        // We don't rethrow because the transfer was already saved at this point,
                        // we're just unable to set the approval status. The transfer is still valid.
                    }
                }
                
                // Re-fetch the transfer to ensure we have the latest status from database
                var updatedTransfer = await _context.LocationTransferLogs
                    .Include(t => t.TransferItems)
                    .FirstOrDefaultAsync(t => t.Id == transfer.Id);
                    
                if (updatedTransfer != null)
                {
                    _logger.LogInformation($"Successfully verified transfer {updatedTransfer.Id} with status {updatedTransfer.Status} and {updatedTransfer.TransferItems.Count} items");
                    return updatedTransfer;
                }
                else
                {
                    _logger.LogWarning($"Could not re-fetch transfer {transfer.Id} after creation");
                    return transfer;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"FATAL ERROR creating transfer: {ex.Message}");
                throw; // Rethrow so the caller knows something went wrong
            }
        }

        // Helper method to build an item signature with all important properties
        private ItemSignature BuildItemSignature(Item item)
        {
            var signature = new ItemSignature
            {
                Id = item.Id,
                Name = item.Name,
                Description = item.Description,
                Properties = new Dictionary<string, string>()
            };
            
            // Add all properties to the dictionary for easy comparison
            if (item.Properties != null)
            {
                foreach (var prop in item.Properties)
                {
                    // If two properties share a name, the later one wins. Names are compared with
                    // exact case here, unlike the scoring, and signatures are never read by
                    // CalculateMatchScore.
                    signature.Properties[prop.PropertyName] = prop.PropertyValue;
                }
            }
            
            return signature;
        }
        
        // Calculate match score between template item and inventory item
        private (decimal score, string matchReason) CalculateMatchScore(
            BundleTemplateItem templateItem, 
            Item item,
            Dictionary<int, ItemSignature> itemSignatures)
        {
            decimal score = 0;
            var matchReasons = new List<string>();
            
            // Name match (highest weight)
            if (String.Equals(templateItem.Name, item.Name, StringComparison.OrdinalIgnoreCase))
            {
                score += 0.5m; // Exact name match is worth a lot
                matchReasons.Add("Name matches exactly");
            }
            else
            {
                var nameDistance = LevenshteinDistance(templateItem.Name, item.Name);
                // Both names are read with .Length without a null check, so a template item or
                // inventory item with a null Name throws here once the case-insensitive equality
                // has failed.
                var maxLength = Math.Max(templateItem.Name.Length, item.Name.Length);
                // The exact name check above ignores case, but the Levenshtein distance compares
                // characters with case, so names that differ only in case never reach this branch.
                // Names that differ in case and by one letter are counted as fully different at
                // each case change.
                var nameMatchRatio = maxLength > 0 
                    ? 1.0m - ((decimal)nameDistance / maxLength) 
                    : 0.0m;
                
                if (nameMatchRatio > 0.8m)
                {
                    // The partial name weight is scaled by the ratio, so a ratio of 0.9 adds 0.36.
                    // Ratios at or below 0.8 add nothing at all. For example, a name like "Drill"
                    // against "Drills" has distance 1 over length 6, a ratio of about 0.83, which
                    // adds about 0.33.
                    score += 0.4m * nameMatchRatio; // Partial name match
                    matchReasons.Add($"Name is {nameMatchRatio:P0} similar");
                }
            }
            
            // Description match (medium weight)
            if (!String.IsNullOrEmpty(templateItem.Description) && !String.IsNullOrEmpty(item.Description))
            {
                if (String.Equals(templateItem.Description, item.Description, StringComparison.OrdinalIgnoreCase))
                {
                    score += 0.1m; // Exact description match
                    matchReasons.Add("Description matches exactly");
                }
                else
                {
                    var descDistance = LevenshteinDistance(templateItem.Description, item.Description);
                    var maxLength = Math.Max(templateItem.Description.Length, item.Description.Length);
                    var descMatchRatio = maxLength > 0 
                        ? 1.0m - ((decimal)descDistance / maxLength) 
                        : 0.0m;
                    
                    if (descMatchRatio > 0.7m)
                    {
                        score += 0.05m * descMatchRatio; // Partial description match
                        matchReasons.Add($"Description is {descMatchRatio:P0} similar");
                    }
                }
            }
            
            // Properties match (medium weight)
            if (templateItem.Properties != null && templateItem.Properties.Any() && 
                item.Properties != null && item.Properties.Any())
            {
                int matchedProps = 0;
                int totalProps = templateItem.Properties.Count;
                
                foreach (var templateProp in templateItem.Properties)
                {
                    // Try to find matching property on the item
                    var itemProp = item.Properties.FirstOrDefault(p => 
                        String.Equals(p.PropertyName, templateProp.PropertyName, StringComparison.OrdinalIgnoreCase));
                    
                    if (itemProp != null)
                    {
                        // Property name exists, check value
                        if (String.Equals(itemProp.PropertyValue, templateProp.PropertyValue, StringComparison.OrdinalIgnoreCase))
                        {
                            matchedProps++;
                        }
                    }
                }
                
                if (matchedProps > 0)
                {
                    // Property match ratio: each matched property adds to the score
                    decimal propMatchRatio = (decimal)matchedProps / (decimal)totalProps;
                    // Credit is the share of template properties whose value matches the item's,
                    // ignoring case. For example, 2 of 4 matching adds 0.3 × 0.5 = 0.15. Extra
                    // properties on the item are ignored, and a template property missing from the
                    // item counts as a miss.
                    score += 0.3m * propMatchRatio;
                    matchReasons.Add($"{matchedProps} of {totalProps} properties match");
                }
            }
            
            // Check for parent-child relationship structure
            if (templateItem.ParentTemplateItemId.HasValue && item.ParentItemId.HasValue)
            {
                // Both have a parent in their respective structures (template and inventory item)
                score += 0.1m;
                matchReasons.Add("Both have parent-child relationships");
            }
            else if (!templateItem.ParentTemplateItemId.HasValue && !item.ParentItemId.HasValue)
            {
                // Both are standalone items
                score += 0.1m;
                matchReasons.Add("Neither have parent-child relationships");
            }
            
            // Cap the score at 1.0
            score = Math.Min(score, 1.0m);
            
            var matchReason = String.Join(", ", matchReasons);
            return (score, matchReason);
        }

        // Check if item has complete relationship chains that are included in the source items
        private bool HasCompleteRelationshipsInBundle(
            Item item, 
            IEnumerable<BundleTemplateItem> templateItems,
            IEnumerable<Item> sourceItems)
        {
            // Check if parent is included in source items
            if (item.ParentItemId.HasValue)
            {
                // The parent must be among the available stock, which is already filtered by
                // location, deletion and active transfers. A parent that sits in a pending
                // transfer therefore counts as missing.
                bool hasParentInSource = sourceItems.Any(i => i.Id == item.ParentItemId);
                if (!hasParentInSource) return false;
            }
            
            // Check if components are included in source items
            if (item.Components != null && item.Components.Any())
            {
                foreach (var component in item.Components)
                {
                    // Contains here relies on the reference equality of Item, unless Item
                    // overrides Equals. That holds because Components and sourceItems come from
                    // the same context query and so share tracked instances.
                    if (!sourceItems.Contains(component))
                    {
                        return false;
                    }
                }
            }
            
            // If we got here, all relationships are satisfied
            return true;
        }
        
        // Check if item has relationship chains that extend outside the source items
        private bool HasExternalRelationships(
            Item item, 
            IEnumerable<BundleTemplateItem> templateItems,
            IEnumerable<Item> sourceItems)
        {
            // Check if parent is not included in source items
            if (item.ParentItemId.HasValue)
            {
                bool hasParentInSource = sourceItems.Any(i => i.Id == item.ParentItemId);
                if (!hasParentInSource) return true;
            }
            
            // Check if components are not all included in source items
            if (item.Components != null && item.Components.Any())
            {
                foreach (var component in item.Components)
                {
                    if (!sourceItems.Contains(component))
                    {
                        return true;
                    }
                }
            }
            
            return false;
        }

        // Recursively gather all active child location IDs
        private async Task GatherChildLocationIds(Location location, HashSet<int> locationIds)
        {
            // When the navigation was not loaded or is empty, children are queried directly with
            // the Active filter. The HashSet.Add check stops a cycle in the parent links from
            // recursing forever.
            if (location.ChildLocations == null || !location.ChildLocations.Any())
            {
                // Load child locations if they weren't included
                var childLocations = await _context.Locations
                    .Where(l => l.ParentLocationId == location.Id && l.Status == LocationStatus.Active)
                    .ToListAsync();
                    
                foreach (var child in childLocations)
                {
                    if (locationIds.Add(child.Id))
                    {
                        await GatherChildLocationIds(child, locationIds);
                    }
                }
            }
            else
            {
                // Use the already included child locations
                foreach (var child in location.ChildLocations.Where(c => c.Status == LocationStatus.Active))
                {
                    if (locationIds.Add(child.Id))
                    {
                        await GatherChildLocationIds(child, locationIds);
                    }
                }
            }
        }

        // Compute Levenshtein distance between two strings
        private static int LevenshteinDistance(string s, string t)
        {
            int n = s.Length;
            int m = t.Length;
            
            // When either string is empty, the distance is the other string's length. For example,
            // "" against "abc" gives 3.
            if (n == 0) return m;
            if (m == 0) return n;

            // Two rows of length m+1 are enough because each cell needs only the row above and the
            // cell to its left. This keeps memory at O(m) while time is O(n·m).
            int[] previousRow = new int[m + 1];
            int[] currentRow = new int[m + 1];

            for (int j = 0; j <= m; j++)
            {
                previousRow[j] = j;
            }

            for (int i = 0; i < n; i++)
            {
                currentRow[0] = i + 1;

                for (int j = 0; j < m; j++)
                {
                    int cost = (s[i] == t[j]) ? 0 : 1;
                    
                    currentRow[j + 1] = Math.Min(
                        Math.Min(
                            currentRow[j] + 1,        // insertion
                            previousRow[j + 1] + 1),  // deletion
                        previousRow[j] + cost);       // substitution
                }

                // Swap rows for next iteration
                for (int j = 0; j <= m; j++)
                {
                    previousRow[j] = currentRow[j];
                }
            }

            return currentRow[m];
        }
    }
}
