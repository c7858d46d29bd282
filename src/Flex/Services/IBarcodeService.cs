/*
 * Declares barcode operations for items: lookup by value, uniqueness and conflict checks, adding,
 * removing and marking a primary barcode, listing types, and generating internal barcodes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Flex.Models;

namespace Flex.Services;

public interface IBarcodeService
{
    Task<ItemBarcode?> FindItemByBarcodeAsync(string barcodeValue, int organizationId, string? type = null);
    Task<Item?> FindItemByBarcodeValueAsync(string barcodeValue, int organizationId);
    Task<bool> IsBarcodeUniqueAsync(string barcodeValue, string type, int organizationId, int? excludeItemId = null);
    /// <summary>
    /// The conflict check returns a nullable detail object, where the uniqueness check returns only
    /// a bool.
    /// </summary>
    Task<ItemBarcodeConflictInfo?> CheckBarcodeConflictAsync(string barcodeValue, string type, int organizationId, int? excludeItemId = null);
    Task<ItemBarcode> AddBarcodeAsync(int itemId, string barcodeValue, string type, bool isPrimary, int organizationId);
    Task<bool> RemoveBarcodeAsync(int barcodeId, int organizationId);
    Task<bool> SetPrimaryBarcodeAsync(int barcodeId, int itemId, int organizationId);
    Task<List<ItemBarcode>> GetItemBarcodesAsync(int itemId);
    Task<List<string>> GetDistinctBarcodeTypesAsync(int organizationId);
    /// <summary>
    /// The prefix defaults to INT when omitted.
    /// </summary>
    Task<string> GenerateNextInternalBarcodeAsync(int organizationId, string prefix = "INT");
}
