/*
 * Finds the items matching a bundle template at a source location, and creates a location transfer
 * log for a user.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public interface IBundleTransferService
{
    Task<BundleTransferViewModel> FindMatchingItemsAsync(int bundleTemplateId, int sourceLocationId);

    Task<LocationTransferLog> CreateBundleTransferAsync(BundleTransferViewModel model, string userId);
}
