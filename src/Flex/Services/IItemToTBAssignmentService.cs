using Flex.ViewModels.Items;

namespace Flex.Services
{
    /// <summary>
    /// Assigns an existing actions-menu item to the user's active Template Builder
    /// container (set B opener flows). Single source of truth
    /// reached by BOTH POST /items/AssignToTemplateBuilder (the actions-menu peer)
    /// and POST /ItemList/AssignToTemplateItem (the Create-New-Inventory-Item
    /// opener). Extraction of ItemController.DoAssignToTemplateBuilder (which
    /// consolidated the body both legacy actions ran inline).
    ///
    /// Throws UnauthorizedAccessException when the user has no TemplateBuilder
    /// access (none of OrgAdmin.IsAdmin, UserRole.SysAdmin, or
    /// UserPermission_TemplateBuilder.CanUseTemplateBuilder) — the controller
    /// maps that to 401. Soft-failure paths (SourceItemNotFound,
    /// NoTemplateBuilderContainerAvailable) return a result with Outcome.Error.
    /// </summary>
    public interface IItemToTBAssignmentService
    {
        /// <summary>
        /// Assign the resolved item to the actor's container. See class doc
        /// for the body's six steps.
        /// </summary>
        Task<AssignToTemplateBuilderResponse> AssignItemToTemplateBuilderAsync(
            AssignToTemplateBuilderRequest request, int organizationId);
    }
}
