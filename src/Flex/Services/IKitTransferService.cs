/*
 * Finds the items matching a kit at a source location, and records a kit transfer as a location
 * transfer log for a user.
 */
using Flex.Areas.Identity.Data;
using Flex.Constants;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;

namespace Flex.Services;

public interface IKitTransferService
{
    Task<KitTransferViewModel> FindMatchingItemsAsync(int kitId, int sourceLocationId);

    Task<LocationTransferLog> CreateKitTransferAsync(KitTransferViewModel model, string userId);
}
