using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Flex.Services;

/// <summary>
/// Validation methods add their errors to the passed ModelStateDictionary and return false on
/// failure, so callers should check the result and the model state together.
/// </summary>
public interface ITransferValidationService
{
    /// <summary>
    /// Validates source and destination locations
    /// </summary>
    Task<bool> ValidateLocations(int sourceLocationId, int destinationLocationId, int organizationId, ModelStateDictionary modelState);

    /// <summary>
    /// Validates that all items are available for transfer
    /// </summary>
    Task<bool> ValidateItemsAvailableForTransfer(int sourceLocationId, List<int> itemIds, ModelStateDictionary modelState);

    /// <summary>
    /// Validates that all items are available for transfer, including related parent/child items
    /// (for adding items to existing transfers)
    /// </summary>
    Task<bool> ValidateItemsAvailableForTransferIncludingChildren(int sourceLocationId, List<int> itemIds, ModelStateDictionary modelState);

    /// <summary>
    /// Validates that items are not already in another transfer with the same status
    /// </summary>
    Task<bool> ValidateItemsNotInOtherTransfers(List<int> itemIds, ModelStateDictionary modelState);

    /// <summary>
    /// Gets all items including related parent/child items to prevent orphaned relationships
    /// </summary>
    Task<List<Item>> GetItemsWithRelated(List<int> itemIds, bool includeParent, bool includeChildren);
    
    /// <summary>
    /// Gets the inventory ID of an item, returns null if item has no inventory assigned
    /// </summary>
    Task<int?> GetItemSourceLocation(int itemId);
    
    /// <summary>
    /// Validates all aspects of transfer creation
    /// </summary>
    Task<bool> ValidateTransfer(int sourceLocationId, int destinationLocationId, List<int> itemIds, int organizationId, ModelStateDictionary modelState);
    
    /// <summary>
    /// Validates all aspects of transfer creation for item kits
    /// </summary>
    Task<bool> ValidateKitTransfer(int sourceLocationId, int destinationLocationId, List<int> itemIds, int organizationId, ModelStateDictionary modelState);

    /// <summary>
    /// Validates order status transitions
    /// </summary>
    bool ValidateStatusTransition(TransferStatus currentStatus, TransferStatus newStatus, ModelStateDictionary modelState);
}
