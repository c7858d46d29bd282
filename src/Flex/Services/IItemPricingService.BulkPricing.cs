/*
 * Declares a single bulk pricing update that takes the acting user and an optional cancellation
 * token.
 */
using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services
{
    public interface IItemPricingService
    {
        Task<BulkUpdatePricingResponse> BulkUpdatePricingAsync(BulkUpdatePricingRequest request, ApplicationUser actor, CancellationToken ct = default);
    }
}
