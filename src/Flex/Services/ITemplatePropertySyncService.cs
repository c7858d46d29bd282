using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Syncs properties from a template down to items that were generated from that template.
    /// Handles conditional properties, value overflow, and user customizations.
    /// </summary>
    public interface ITemplatePropertySyncService
    {
        /// <summary>
        /// Syncs properties from template to items generated from that template.
        /// Only syncs non-customized properties (HasPropertyOverwrite = false).
        /// Handles conditional properties (e.g., "If QUARTER is selected, send...").
        /// </summary>
        /// <param name="templateId">The ItemTemplate ID to sync properties from</param>
        /// <param name="organizationId">Organization ID for filtering</param>
        /// <param name="previousTemplateState">Snapshot of template properties before changes (for detecting added/removed)</param>
        Task<int> SyncPropertiesToItemsAsync(int templateId, int organizationId, TemplatePropertySnapshot? previousTemplateState = null);
        
        /// <summary>
        /// Creates a snapshot of current template state before making changes.
        /// Used to detect what properties were added/removed/changed.
        /// </summary>
        Task<TemplatePropertySnapshot> CreateTemplateSnapshotAsync(int templateId);
    }
}
