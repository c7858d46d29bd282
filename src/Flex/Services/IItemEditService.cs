using Flex.Models;
using Flex.ViewModels.Items;
using Flex.ViewModels.Requests;

namespace Flex.Services
{
    /// <summary>
    /// Service for handling direct edit operations on items.
    /// These methods focus on targeted changes that cascade appropriately.
    /// </summary>
    public interface IItemEditService
    {
        /// <summary>
        /// Changes an item's name. Only available at item level (row menu).
        /// - If the item is the ONLY item in its template: changes the template name too
        /// - If the item is the ONLY item in its item hierarchy: changes the hierarchy node name too
        /// - Otherwise: only changes this item's name
        /// </summary>
        Task<ItemEditResult> ChangeNameAsync(ChangeItemNameRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);

        /// <summary>
        /// Changes an item's description.
        /// Cascades to all items that share the same template (in any item hierarchy).
        /// NOTE: Legacy behavior treats empty/whitespace as NO CHANGE (not a clear).
        /// </summary>
        Task<ItemEditResult> ChangeDescriptionAsync(ChangeItemDescriptionRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);

        /// <summary>
        /// Changes an item's parent in the item hierarchy.
        /// Cascades to all items that share the same template.
        /// NOTE: Does not cascade to OTHER items with the same template name - each stays in its current parent.
        /// </summary>
        Task<ItemEditResult> ChangeParentAsync(ChangeItemParentRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);

        /// <summary>
        /// Updates all categories for an item AND all other items with the same ItemTemplate.
        /// Used by CategoriesModal (Edit Template Level).
        /// </summary>
        Task<ItemEditResult> ApplyCategoryAsync(ApplyCategoryToItemRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);

        /// <summary>
        /// Updates PropertyDefinition categories for an item AND items sharing its ItemTemplate.
        /// Used by ItemLevelCategoriesModal (Edit Item Level).
        /// </summary>
        Task<SaveItemLevelCategoriesResult> SaveItemLevelCategoriesAsync(SaveItemLevelCategoriesRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// The template-levels
        /// builder's real primitive. Given an ItemTemplate, update its Name. Item
        /// name and templates.Name stay mirrored ONLY for root template-flat
        /// items (one item per named template; the old blind item write is
        /// gone — it renamed the arbitrary First() item and
        /// dirtied a child's inherited read-mirror bool).
        /// </summary>
        Task<UpdateTemplateNameResult> UpdateTemplateNameAsync(UpdateItemNameRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>Changes a PropertyDefinition's data type (switch-only; Date->Text clears ItemValue rows).</summary>
        Task<ChangePropertyDataTypeResult> ChangePropertyDataTypeAsync(UpdatePropertyDataTypeRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);

        /// <summary>Create-or-update a PropertyDefinition by existing id or a case-insensitive name match in the template.</summary>
        Task<UpsertPropertyNameResult> UpsertPropertyNameAsync(UpdatePropertyNameRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);

        /// <summary>Atomic property-options batch (add-many/delete-many/rename-many) in one user/org transaction.</summary>
        Task<UpdatePropertyOptionsResult> UpdatePropertyOptionsAsync(UpdatePropertyOptionsRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);

        /// <summary>Hard-deletes a property definition plus its dependent TemplatePropertyValues/PropertyValues/PropertyOptions.</summary>
        Task<DeletePropertyResult> DeletePropertyAsync(int propertyId, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);

        /// <summary>
        /// Deletes an item-level property and its per-row ItemValues. Content-negotiating peer of
        /// ItemLevelPropertiesController.Delete.
        /// </summary>
        Task<DeleteItemLevelPropertyResult> DeleteItemLevelPropertyAsync(int propertyId, ApplicationUser actor, CancellationToken ct = default);

        // ---------- Template level-3 properties (extraction of ItemController) ----------

        Task<TemplatePropertyWriteResult> DeleteItemLevelPropertyAsync(DeleteItemLevelPropertyRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>Add-or-rename a level-3 property: null PropertyId CREATES (name required, NEW-only dedup); non-null renames by id.</summary>
        Task<TemplatePropertyWriteResult> SetTemplatePropertyValueAsync(SetTemplatePropertyValueRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>Template-level edit of one property's options: AddOption / DeleteOption / DeleteManyOptions / RenameOption with catalog/system-template protection.</summary>
        Task<TemplatePropertyWriteResult> SetTemplatePropertyValuesAsync(SetTemplatePropertyValuesRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>Clears each flat item's TemplatePropertyValue = NULL and rewrites name + mirrored ItemTemplate property value. Flat-items-only.</summary>
        Task<TemplatePropertyWriteResult> RevertTemplatePropertyAsync(RevertTemplatePropertyRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>Changes the value of a template-level property by id.</summary>
        Task<TemplatePropertyWriteResult> ChangeTemplatePropertyValueAsync(int propertyId, string newValue, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);

        /// <summary>Adds an item-level property.</summary>
        Task<TemplatePropertyWriteResult> AddItemLevelPropertyAsync(AddItemLevelPropertyRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>Saves a batch of properties.</summary>
        Task<SavePropertiesResult> SavePropertiesAsync(SavePropertiesRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>Saves a single property.</summary>
        Task<SavePropertyResult> SavePropertyAsync(Flex.ViewModels.SavePropertyRequest request, ApplicationUser actor, CancellationToken ct = default);

        // ---------- Row-targeted PropertyValue slice (extraction of ItemController.ChangePropertyValue) ----------

        /// <summary>
        /// Changes the value of a specific PropertyValue by id. Envelope return.
        /// Parent-cascade failure surfaces as CascadeFailure=true (Outcome stays Ok).
        /// </summary>
        Task<ChangePropertyValueResult> ChangePropertyValueAsync(ChangePropertyValueRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);

        // ---------- Template-calculations slice (extraction of ItemController.UpdateCalculationsTemplateLevel) ----------

        /// <summary>
        /// Replaces each item's ItemConversionValue rows with the batch. Response-only
        /// 200, bare updatedCount.
        /// </summary>
        Task<UpdateCalculationsResult> UpdateCalculationsAsync(UpdateCalculationsRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>Manual-only update of the named Unit-property value (Size1/2/3/Weight1/2/3). EditItemAjax contract, envelope return.</summary>
        Task<TemplatePropertyWriteResult> SetUnitPropertyValueAsync(SetUnitPropertyValueRequest request, ApplicationUser actor, CancellationToken ct = default);
    }
}
