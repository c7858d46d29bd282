using Flex.Models;
using Flex.ViewModels.Settings;

namespace Flex.Services;

/// <summary>
/// Reads and writes settings scoped to one organization.
/// </summary>
public interface IOrganizationSettingsService
{
    /// <summary>Org-scoped read. Returns null when the org has no settings row (caller → 404).</summary>
    Task<OrganizationSettings?> GetAsync(int organizationId, CancellationToken ct = default);

    /// <summary>Org-scoped write of the General panel (name / timezone / favicon flag / org_settings + the 5
    /// STATIC_CONFIG soft-cache keys) plus the sale mode (Flex.modes.sale_mode) and the Custom Sales Modes
    /// WELCOME toggle (Flex.modes.custom_picker). A sale-mode change LANDS ATOMICALLY: provision-then-commit
    /// (Square product, never under the checklist lock) → ONE transaction co-writing the mode + the add-time
    /// row activation/deactivation (pending/committed work + the add-time/location activation consent) + the checklist
    /// evidence change + (counter landing) the completion reset. The welcome toggle rides the same transaction. The
    /// client never sets ids; Success=false only on a validation error or an incomplete user setup.</summary>
    Task<SettingsWriteResult> UpdateGeneralAsync(int organizationId, ApplicationUser actor,
        UpdateGeneralSettingsRequest request, CancellationToken ct = default);
}
