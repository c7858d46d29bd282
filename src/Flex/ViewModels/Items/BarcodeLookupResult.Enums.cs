/*
 * Enums for barcode lookup: the preferred barcode level and the kind of match.
 */
using Flex.Models;

namespace Flex.ViewModels.Items;

public enum BarcodePreference
{
    Unit = 0,
    Product = 1
}

public enum BarcodeMatchKind
{
    None = 0,
    Item = 1,
    ItemTemplate = 2,
    Ambiguous = 3
}
