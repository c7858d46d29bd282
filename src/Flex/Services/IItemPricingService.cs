using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services
{
    /// <summary>
    /// Item charge-template (pricing) management. Result
    /// envelopes; thin peers execute the same steps the legacy bodies ran.
    /// </summary>
    public interface IItemPricingService
    {
        /// <summary>
        /// Bulk update charge-template ParameterValue rows by IDs or criteria.
        /// Relocation of ItemController.BulkUpdateChargeTemplateParameters.
        /// Deliberate changes vs the
        /// legacy action:
        /// (1) Org filter ADDED; criteria
        /// updates are now org-fenced via ChargeTemplateName.OrganizationId.
        /// Criteria-mode callers that intentionally operated across orgs (only
        /// sysadmin tooling, currently none) need to migrate.
        /// (2) Envelope return — controller owns the 401/403/200 JSON envelope.
        /// Peer enum is BulkUpdatePricingRequest.Criteria ("ids"/"byRates"/etc.)
        /// on the JSON wire and a PascalCase model value ("Ids"/"ByRates") at
        /// the service boundary.
        /// </summary>
        Task<BulkUpdatePricingResponse> BulkUpdatePricingAsync(BulkUpdatePricingRequest request, ApplicationUser actor, CancellationToken ct = default);
    }
}
