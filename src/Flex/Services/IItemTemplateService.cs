using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services
{
    /// <summary>
    /// Template-side lifecycle: create, draft, clone, convert, edit, delete, plus template-level
    /// property definitions and options. Several methods have item-level namesakes on
    /// IItemEditService (UpsertPropertyNameAsync, ChangePropertyDataTypeAsync,
    /// UpdatePropertyOptionsAsync, DeletePropertyAsync); call the one matching the level being
    /// edited. Failure styles differ per method and callers depend on them: UpsertPropertyNameAsync
    /// throws UnauthorizedAccessException for a template outside the actor's organization, while
    /// DeletePropertyAsync reports protection through a non-null BlockReason and changes nothing.
    /// BulkDeleteAsync gives each id its own transaction, so a failure part-way leaves earlier
    /// deletions committed. CreateOrGetDraftAsync is idempotent only when TemplateId is supplied;
    /// without it every call creates a new draft. A Text↔Date data-type switch deletes that
    /// definition's ItemValue rows, and a repointed DefaultValue reaches new items only.
    /// </summary>
    public interface IItemTemplateService
    {
        /// <summary>
        /// Creates a new, root-level item template with a draft item hierarchy and draft item.
        /// An optional name may be provided to create an "active" template immediately.
        /// </summary>
        Task<CreateItemTemplateResult> CreateTemplateAsync(CreateItemTemplateRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// Creates a concrete, materialized <see cref="Item"/> from an existing ItemTemplate
        /// and attaches it to the template's item hierarchy. Two modes per the catalog UI
        /// contract: a normal/inventory template gets ONE item whose name = Name ??
        /// Description; a root template WITHOUT data options gets exactly two — [0] the
        /// parent item named Name, [1] the non-inventory child carrying Description, nested
        /// under [0]. The returned item is the parent in both modes.
        /// </summary>
        Task<CreateItemResult> CreateAsync(CreateItemRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// Clones template id under newName. It takes only the id and name, unlike the
        /// request-based CopyAsync on IItemBulkActionService. The outcome comes back in a
        /// CloneTemplateResult envelope.
        /// </summary>
        Task<CloneTemplateResult> CloneAsync(int id, string newName, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// Toggles a template's inventory / miscellaneous type and its whole item-hierarchy
        /// subtree, renaming the single-letter locations tokens to match:
        /// • Inv → Misc: `[I/` → `[M/` (SourceLocation/DestinationLocation properties only)
        /// • Misc → Inv: `[M/` → `[I/`
        /// The parent's post-toggle type is CONFERRED top-down
        /// to every descendant template + item (was: toggled each with its own
        /// subtree, yielding parent/child mismatches); Updated counts converted
        /// rows only. Must not be in a job, invoice, or purchase order.
        /// </summary>
        Task<ConvertTemplateResult> ConvertAsync(int id, bool toMisc, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// Save from the Create/Edit Item Template flow: name, type,
        /// material-supply, qc-profile, note; cascade to every template in the structure.
        /// </summary>
        Task<EditItemTemplateResult> EditTemplateAsync(EditItemTemplateRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// Loads a template of the signed-in user's organization into the Edit form's model (name,
        /// description, category, row version and properties).
        /// </summary>
        Task<TemplateForEditResult> GetTemplateForEditAsync(int id, CancellationToken ct = default);

        /// <summary>
        /// The organization's active Template Builders, narrowed to those using one of the
        /// categories and to those with stock at one of the locations; a null list filters nothing.
        /// </summary>
        Task<List<TemplateBuilderOption>> GetTemplateBuilderOptionsAsync(int organizationId, List<int>? categoryIds, List<int>? locationIds, CancellationToken ct = default);

        /// <summary>
        /// Removes the template; with cascade also removes its item-hierarchy subtree (parent + children>grandchildren).
        /// </summary>
        Task<DeleteItemTemplateResult> DeleteAsync(int id, bool cascade, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// Bulk-removes templates; each gets its own transaction so a single-item failure does not abort the batch.
        /// </summary>
        Task<BulkDeleteItemTemplatesResult> BulkDeleteAsync(List<int> ids, bool cascade, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// Creates a new DRAFT template (ItemName = "__DRAFT__") or returns an existing one if TemplateId is provided.
        /// Also creates a draft Item + ItemHierarchy node so the cascade reaches them at view time. Idempotent for TemplateId != null.
        /// </summary>
        Task<CreateOrGetDraftResult> CreateOrGetDraftAsync(CreateDraftTemplateRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// atomic batch update/delete of PropertyOptions for a
        /// TemplateName-level property (extraction of
        /// ItemController.UpdateTemplatePropertyOptions).
        ///
        /// Closes the Edit-modal "duplicate" bug: the legacy version
        /// re-created options with Guid.NewGuid()-shifted ids and SaveChangesAsync
        /// INSIDE the delete pass, so the Add/Delete/Delete-many/Rename modes each
        /// rewrote the option tree from scratch. This implementation goes through
        /// PropertyOptionManager.SaveOptionsAsync (one transaction across all modes)
        /// and never shifts option ids, so the stable IDs the multi-property modal
        /// holds stay valid across saves. Rename-many is now all-or-nothing
        /// (validate-then-save), matching single-column Rename.
        ///
        /// Defaults drop when an option was deleted or renamed; repointing is
        /// suppressed in auto-numbering mode (the option-tree builder owns the
        /// default pointer there). The tier-catalog protection is an EXPLICIT
        /// ItemPropertyTypeIds filter, not the legacy Name/StartsWith heuristic.
        /// </summary>
        Task<UpdateTemplatePropertyOptionsResult> UpdatePropertyOptionsAsync(
            UpdateTemplatePropertyOptionsRequest request,
            ApplicationUser actor,
            bool actorIsSystemAdmin,
            CancellationToken ct = default);

        /// <summary>
        /// Deletes a template property + (when deleting a header) its subtree, plus
        /// any ItemValue/TemplatePropertyValue rows pointed at the deleted property.
        /// Status: 200 (success) | 404 (not found, or not in the caller's org) |
        /// 500 (service throw). Non-null BlockReason = protected (mmSize1 or
        /// IsItemPropertyType with no SysAdmin / IsAdmin role) — no throw, no change.
        /// </summary>
        Task<DeleteTemplatePropertyResult> DeletePropertyAsync(int propertyId, int templateId,
            ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);

        /// <summary>
        /// Assigns an existing actions-menu item to the current Template Builder container:
        /// a Templates descendant while one is open, else the user's
        /// TemplateId-null global draft, else the newly created global container. Mirrors
        /// only the NAME when the item does not yet carry a TemplateId.
        /// </summary>
        Task<AssignToTemplateBuilderResponse> AssignToTemplateBuilderAsync(
            AssignToTemplateBuilderRequest request, ApplicationUser actor,
            CancellationToken ct = default);

        // ---------- Extracted legacy actions (was inline ItemController logic) ----------

        /// <summary>
        /// Renames a Template-level PropertyDefinition, or (EditItemIdForTemplateProperty set)
        /// mirrors the rename across every item in the template. Source: ItemController.UpsertPropertyName.
        /// The service throws UnauthorizedAccessException when the template is not in
        /// <paramref name="actor"/>'s organization (hides its existence); the controller
        /// maps that to 401 and other exceptions to 500. Controller-side null/blank/length
        /// validation still happens before this is called.
        /// </summary>
        Task<TemplatePropertyEditResult> UpsertPropertyNameAsync(int templateId, int propertyId, string newName,
            ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);

        /// <summary>
        /// Changes the data type of a TEMPLATE-level PropertyDefinition
        /// (extraction of ItemController.ChangePropertyDataType; sibling of
        /// ItemEditService.ChangePropertyDataTypeAsync). On a Text↔Date switch every ItemValue
        /// for that definition is DELETED (legacy behavior, documented loud). Controller throws
        /// 401 / calls this service.
        /// </summary>
        Task<TemplatePropertyEditResult> ChangePropertyDataTypeAsync(int propertyId, PropertyDataType newDataType,
            ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);

        /// <summary>
        /// Definition editor peer (extraction of
        /// ItemController.UpdatePropertyDefinition). Can repoint
        /// DefaultValue, which flows to NEW items only (no backfill).
        /// </summary>
        Task<TemplatePropertyWriteResult> UpdatePropertyDefinitionAsync(UpdateTemplatePropertyDefinitionRequest request,
            ApplicationUser actor, CancellationToken ct = default);
    }
}
