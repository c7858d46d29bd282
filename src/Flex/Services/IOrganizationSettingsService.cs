using Flex.Models;
using Flex.ViewModels.Settings;

namespace Flex.Services;

/// <summary>
/// Organization-settings read and write. A missing
/// `OrganizationSettings` row is lazily created by the ensure/update paths; these calls
/// never fail because a row is absent.
/// </summary>
public interface IOrganizationSettingsService
{
    /// <summary>Read the settings row, lazily creating it (with its defaults) if absent.</summary>
    Task<OrganizationSettings> GetAsync(int organizationId, CancellationToken ct = default);

    /// <summary>
    /// Update the general settings — the company profile (`CompanyName`, logo, industry).
    /// </summary>
    Task<SettingsWriteResult> UpdateGeneralAsync(int organizationId, ApplicationUser actor, UpdateGeneralSettingsRequest request, CancellationToken ct = default);

    /// <summary>
    /// Set the shared default scheduling window and time-slot presets.
    /// </summary>
    /// <remarks>
    /// The settings row is created from defaults if it does not exist, rather than refusing —
    /// this is an org-wide scheduling default, so an absent row is an unconfigured
    /// organization, not an error. <c>0</c> is stored as-is and means "use each group's own
    /// window" (see <see cref="OrganizationSettings.DefaultScheduleWindowMinutes"/>); the
    /// lower specificity tiers are deliberately left alone so that <c>0</c> can reach them.
    /// </remarks>
    Task<SettingsWriteResult> UpdateScheduleDefaultsAsync(int organizationId, ApplicationUser actor, int? defaultWindowMinutes, string? timeSlots, OrganizationSettings? createIfMissing = null, CancellationToken ct = default);

    /// <summary>
    /// Set the invoice payment-link behavior — whether a link is rendered at all and what is
    /// substituted into It.
    /// </summary>
    /// <remarks>
    /// Same upsert rule as the other panels: a missing row is created from defaults so an
    /// unconfigured organization can turn the feature ON rather than going through two steps.
    ///
    /// **Nothing gates on <c>Location.SquareConfiguration</c>.** `PaymentService.CreatePaymentLinkAsync`
    /// handles an absent or blank config with a redirect URL and a manual merchant checkout —
    /// the feature degrades rather than asks the user to configure a second thing first.
    /// </remarks>
    Task<SettingsWriteResult> UpdatePaymentLinkAsync(int organizationId, ApplicationUser actor, bool enabled, string template, OrganizationSettings? createIfMissing = null, CancellationToken ct = default);
}
