namespace Flex.Services
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Flex.Models;

    public interface IBarcodeService
    {
        /// <summary>
        /// An optional type narrows the lookup when the same value exists under different barcode
        /// types; results are scoped to the organization.
        /// </summary>
        Task<ItemBarcode> FindItemByBarcodeAsync(string barcodeValue, int organizationId, string? type = null);
        Task<Item> FindItemByBarcodeValueAsync(string barcodeValue, int organizationId);
        /// <summary>
        /// excludeItemId lets an item being edited keep its own barcode without counting it as a
        /// clash.
        /// </summary>
        Task<bool> IsBarcodeUniqueAsync(string barcodeValue, string? type, int organizationId, int? excludeItemId = null);
        /// <summary>
        /// Returns null when there is no conflict, otherwise details of the item that already holds
        /// the value.
        /// </summary>
        Task<ItemBarcodeConflictInfo?> CheckBarcodeConflictAsync(string barcodeValue, string? type, int organizationId, int? excludeItemId = null);
        /// <summary>
        /// Setting isPrimary affects which barcode the item treats as its main one; the
        /// organization id scopes the write.
        /// </summary>
        Task<ItemBarcode> AddBarcodeAsync(int itemId, string barcodeValue, string?type, bool isPrimary, int organizationId);
        Task<bool> RemoveBarcodeAsync(int barcodeId, int organizationId);
        /// <summary>
        /// Both barcode and item ids are taken so a barcode cannot be made primary on an item it
        /// does not belong to.
        /// </summary>
        Task<bool> SetPrimaryBarcodeAsync(int barcodeId, int itemId, int organizationId);
        /// <summary>
        /// Not scoped by organization, unlike the other lookups; the item id alone selects the
        /// rows.
        /// </summary>
        Task<List<ItemBarcode>> GetItemBarcodesAsync(int itemId);
        /// <summary>
        /// Distinct type names in use within the organization, for filters and pickers.
        /// </summary>
        Task<List<string>> GetDistinctBarcodeTypesAsync(int organizationId);

        /// <summary>
        /// Generates the next available internal sequential barcode for the organization.
        /// Looks up the highest existing barcode with type "Internal" and increments it by 1.
        /// The format is INT-{year}-{6-digit zero-padded sequence} (e.g., INT-2026-000001).
        /// If no internal barcodes exist, returns the first in sequence (INT-2026-000001).
        /// </summary>
        /// <param name="organizationId">Organization to generate barcode for.</param>
        /// <param name="prefix">Optional prefix override (default "INT").</param>
        /// <returns>The next available internal barcode value.</returns>
        Task<string> GenerateNextInternalBarcodeAsync(int organizationId, string prefix = "INT");
    }
}
