/*
 * Declares per-field edits to items, templates and their properties. Every method takes the acting
 * user and an optional cancellation token. Only some also take a caller-supplied system-admin
 * flag, so callers must determine that status themselves.
 */
using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services
{
    public interface IItemEditService
    {
        /// <summary>
        /// Request types are written partly qualified from ViewModels because Flex.ViewModels.Items
        /// is the only ViewModels namespace imported by a using directive.
        /// </summary>
        Task<ItemEditResult> ChangeNameAsync(ViewModels.Requests.ChangeItemNameRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
        Task<ItemEditResult> ChangeDescriptionAsync(ViewModels.Requests.ChangeItemDescriptionRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
        Task<ItemEditResult> ChangeParentAsync(ViewModels.Requests.ChangeItemParentRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
        Task<ItemEditResult> ApplyCategoryAsync(ViewModels.Requests.ApplyCategoryToItemRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
        /// <summary>
        /// Unlike the four calls above, this save takes no system-admin flag.
        /// </summary>
        Task<SaveItemLevelCategoriesResult> SaveItemLevelCategoriesAsync(SaveItemLevelCategoriesRequest request, ApplicationUser actor, CancellationToken ct = default);

        Task<UpdateTemplateNameResult> UpdateTemplateNameAsync(UpdateItemNameRequest request, ApplicationUser actor, CancellationToken ct = default);
        Task<ChangePropertyDataTypeResult> ChangePropertyDataTypeAsync(ViewModels.Requests.UpdatePropertyDataTypeRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
        Task<UpsertPropertyNameResult> UpsertPropertyNameAsync(ViewModels.Requests.UpdatePropertyNameRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
        Task<UpdatePropertyOptionsResult> UpdatePropertyOptionsAsync(ViewModels.Requests.UpdatePropertyOptionsRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
        /// <summary>
        /// Takes only a property id. The item-level variant below drops the system-admin flag, and
        /// the template-side delete in IItemTemplateService also needs the template id.
        /// </summary>
        Task<DeletePropertyResult> DeletePropertyAsync(int propertyId, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
        Task<DeleteItemLevelPropertyResult> DeleteItemLevelPropertyAsync(int propertyId, ApplicationUser actor, CancellationToken ct = default);
        Task<SavePropertiesResult> SavePropertiesAsync(SavePropertiesRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// SavePropertyRequest comes from Flex.ViewModels, not from the Items or Requests
        /// namespaces used elsewhere in this interface.
        /// </summary>
        Task<SavePropertyResult> SavePropertyAsync(ViewModels.SavePropertyRequest request, ApplicationUser actor, CancellationToken ct = default);
        Task<ChangePropertyValueResult> ChangePropertyValueAsync(ViewModels.Requests.ChangePropertyValueRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
        /// <summary>
        /// Neither this nor SavePropertyAsync receives the system-admin flag.
        /// </summary>
        Task<UpdateCalculationsResult> UpdateCalculationsAsync(UpdateCalculationsRequest request, ApplicationUser actor, CancellationToken ct = default);
    }
}
