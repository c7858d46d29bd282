using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Service for managing barcodes on ItemTemplate.
    /// Handles barcode resolution, uniqueness validation, and CRUD operations.
    /// </summary>
    public interface ITemplateBarcodeService
    {
        /// <summary>
        /// Find a template barcode by its value within an organization.
        /// </summary>
        Task<ItemTemplateBarcode?> FindTemplateBarcodeAsync(string barcodeValue, int organizationId, string? type = null);

        /// <summary>
        /// Find an ItemTemplate that has the given barcode value.
        /// </summary>
        Task<ItemTemplate?> FindTemplateByBarcodeValueAsync(string barcodeValue, int organizationId);

        /// <summary>
        /// Check if a barcode value is unique within an organization.
        /// For "irl" barcodes, checks are skipped (duplicates allowed).
        /// </summary>
        Task<bool> IsBarcodeUniqueAsync(string barcodeValue, string type, int organizationId, int? excludeTemplateId = null);

        /// <summary>
        /// Check for barcode conflicts and return details about where the conflict exists.
        /// </summary>
        Task<BarcodeConflictInfo?> CheckBarcodeConflictAsync(string barcodeValue, string type, int organizationId, int? excludeTemplateId = null);

        /// <summary>
        /// Add a barcode to an ItemTemplate.
        /// </summary>
        Task<ItemTemplateBarcode?> AddBarcodeAsync(int templateId, string barcodeValue, string type, bool isPrimary, int organizationId);

        /// <summary>
        /// Remove a barcode by ID.
        /// </summary>
        Task<bool> RemoveBarcodeAsync(int barcodeId, int organizationId);

        /// <summary>
        /// Set a barcode as the primary for its ItemTemplate.
        /// </summary>
        Task<bool> SetPrimaryBarcodeAsync(int barcodeId, int templateId, int organizationId);

        /// <summary>
        /// Get all barcodes for an ItemTemplate.
        /// </summary>
        Task<List<ItemTemplateBarcode>> GetTemplateBarcodeAsync(int templateId);

        /// <summary>
        /// Get distinct barcode types used in the organization.
        /// </summary>
        Task<List<string>> GetDistinctBarcodeTypesAsync(int organizationId);

        /// <summary>
        /// Generate the next available internal barcode value for an organization.
        /// Format: {prefix}{number} e.g. INT0001
        /// </summary>
        Task<string> GenerateNextInternalBarcodeAsync(int organizationId, string prefix = "INT");

        /// <summary>
        /// The template's barcode label as a PDF: its name and its barcodes, the primary one first.
        /// Null when the template is missing or not in the signed-in user's organization.
        /// </summary>
        Task<byte[]?> GenerateBarcodeAsync(int templateId, CancellationToken ct = default);
        
        /// <summary>
        /// Syncs barcodes from all ItemTemplate barcodes to all generated Items.
        /// This ensures Items always have the same barcodes as their ItemTemplate.
        /// Called whenever barcodes change in ItemTemplate.
        /// </summary>
        /// <param name="templateId">The ItemTemplate ID</param>
        /// <param name="organizationId">The organization ID</param>
        Task SyncBarcodesToItemsAsync(int templateId, int organizationId);
    }
}
