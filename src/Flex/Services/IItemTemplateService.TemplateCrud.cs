/*
 * Declares template create, clone, convert, edit and delete, plus draft handling and template
 * property edits. Each takes the acting user and an optional cancellation token.
 */
using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services
{
    public interface IItemTemplateService
    {
        Task<CreateItemTemplateResult> CreateTemplateAsync(CreateItemTemplateRequest request, ApplicationUser actor, CancellationToken ct = default);
        Task<CreateItemResult> CreateAsync(CreateItemRequest request, ApplicationUser actor, CancellationToken ct = default);
        Task<CloneTemplateResult> CloneAsync(int id, string? newName, ApplicationUser actor, CancellationToken ct = default);
        Task<ConvertTemplateResult> ConvertAsync(int id, bool toMisc, ApplicationUser actor, CancellationToken ct = default);
        Task<EditItemTemplateResult> EditTemplateAsync(EditItemTemplateRequest request, ApplicationUser actor, CancellationToken ct = default);
        /// <summary>
        /// Bulk delete takes a List of ids and the same cascade flag.
        /// </summary>
        Task<DeleteItemTemplateResult> DeleteAsync(int id, bool cascade, ApplicationUser actor, CancellationToken ct = default);
        Task<BulkDeleteItemTemplatesResult> BulkDeleteAsync(List<int> ids, bool cascade, ApplicationUser actor, CancellationToken ct = default);

        Task<CreateOrGetDraftResult> CreateOrGetDraftAsync(CreateDraftTemplateRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// Only these two property calls take the system-admin flag. The template-side property
        /// delete needs both the property id and the template id.
        /// </summary>
        Task<UpdateTemplatePropertyOptionsResult> UpdatePropertyOptionsAsync(UpdateTemplatePropertyOptionsRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
        Task<DeleteTemplatePropertyResult> DeletePropertyAsync(int propertyId, int templateId, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
        /// <summary>
        /// Uses the same request and response types as IItemToTBAssignmentService, which takes an
        /// organization id instead of an actor.
        /// </summary>
        Task<AssignToTemplateBuilderResponse> AssignToTemplateBuilderAsync(AssignToTemplateBuilderRequest request, ApplicationUser actor, CancellationToken ct = default);
    }
}
