using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services
{
    /// <summary>
    /// Catalog-level (template) mutations: create and simple edit. Extraction of
    /// ItemController.CreateItem/EditItem. Result
    /// envelopes (not controller Unauthorized/Conflict responses); the thin peers
    /// execute the same four steps the legacy bodies ran — verify membership,
    /// create/mutate, save, attach.
    /// DEVIATION: the QuickbooksClassName Exists+Any query that shared a round
    /// trip in the legacy body now runs only for actors who supply the field.
    /// Zero behavioral change (save-time errors unchanged).
    /// </summary>
    public interface IItemCatalogService
    {
        /// <summary>
        /// Runs the same membership check, create, save and attach steps as UpdateAsync. Failures
        /// come back in the CatalogItemWriteResult envelope, not as controller responses.
        /// </summary>
        Task<CatalogItemWriteResult> CreateAsync(
            CreateCatalogItemRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// Edits a template's identity fields. NO stock-change logging in either
        /// legacy body (asymmetric with item edits — preserved as-is).
        /// </summary>
        Task<CatalogItemWriteResult> UpdateAsync(
            int templateId, UpdateCatalogItemRequest request, ApplicationUser actor,
            CancellationToken ct = default);
    }
}
