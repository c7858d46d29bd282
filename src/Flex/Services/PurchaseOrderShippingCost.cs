/*
 * Splits a shipment's shipping cost across purchase-order lines and writes each share onto stock
 * items. CalculatePerItem picks a per-unit share by the shipment's allocation method, either
 * weighting by unit price or dividing evenly by ordered quantity. AddProperties then records that
 * share and a total cost as number properties on an item. Amounts are rounded to two decimals, and
 * a missing or non-positive shipping cost yields zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flex.Models;

namespace Flex.Services;

public static class PurchaseOrderShippingCost
{
    public static decimal CalculatePerItem(
        PurchaseOrderShipment? shipment,
        PurchaseOrderItem poItem,
        ICollection<PurchaseOrderItem> shipmentItems)
    {
        // A missing shipment, a missing cost or a cost of zero or less yields a zero share.
        if (shipment?.ShippingCost is null || shipment.ShippingCost <= 0)
        {
            return 0m;
        }

        var totalShippingCost = shipment.ShippingCost.Value;

        switch (shipment.ShippingCostAllocationMethod)
        {
            case ShippingCostAllocationMethod.ByItemCost:
            case ShippingCostAllocationMethod.ByWeight: // These can fall back to cost until weight/size is added
            case ShippingCostAllocationMethod.BySize:
                // Despite its name, totalWeight is the ordered value of the shipment's lines: unit
                // price times ordered quantity, with a missing price counted as zero.
                var totalWeight = shipmentItems.Sum(i => (i.UnitPrice ?? 0m) * i.QuantityOrdered);
                if (totalWeight <= 0)
                {
                    // With no priced line, the cost is split evenly by quantity instead.
                    return AllocateByItemCount(shipmentItems, totalShippingCost);
                }

                // Example: cost 30.00 over lines priced 10 × 2 and 5 × 2 gives a total of 30; the
                // first line gets 10 / 30 × 30 = 10.00 per unit and the second 5.00, so the units
                // sum back to 30.00.
                var itemValue = poItem.UnitPrice ?? 0m;
                return totalWeight > 0
                    ? Math.Round(itemValue / totalWeight * totalShippingCost, 2)
                    : 0m;

            case ShippingCostAllocationMethod.ByItemCount:
                return AllocateByItemCount(shipmentItems, totalShippingCost);

            // Any other allocation method assigns no shipping cost.
            default:
                return 0m;
        }
    }

    private static decimal AllocateByItemCount(
        ICollection<PurchaseOrderItem> shipmentItems,
        decimal totalShippingCost)
    {
        // Example: 30.00 over ordered quantities 2 and 2 gives 7.50 per unit, whatever each line
        // costs.
        var totalQuantity = shipmentItems.Sum(i => i.QuantityOrdered);
        return totalQuantity > 0
            ? Math.Round(totalShippingCost / totalQuantity, 2)
            : 0m;
    }

    public static void AddProperties(
        Item item,
        decimal shippingCostPerItem,
        decimal? itemCost,
        int? shipmentId)
    {
        // Links the item to its shipment even when the share is zero.
        item.SourceShipmentId = shipmentId;

        if (item.Properties == null)
            item.Properties = [];

        // An existing Shipping Cost or Total Cost entry, matched case-sensitively, is replaced
        // rather than duplicated; only the first match of each name is removed.
        var shippingCostProp = item.Properties.FirstOrDefault(p => p.PropertyName == "Shipping Cost");
        if (shippingCostProp != null)
            item.Properties.Remove(shippingCostProp);

        var totalCostProp = item.Properties.FirstOrDefault(p => p.PropertyName == "Total Cost");
        if (totalCostProp != null)
            item.Properties.Remove(totalCostProp);

        item.Properties.Add(new ItemProperty
        {
            PropertyName = "Shipping Cost",
            PropertyValue = shippingCostPerItem.ToString("F2"),
            DataType = PropertyDataType.Number
        });

        // Example: itemCost 10.00 and share 2.50 give Total Cost 12.50; a null itemCost makes
        // Total Cost equal to the share.
        var totalCost = (itemCost ?? 0m) + shippingCostPerItem;
        item.Properties.Add(new ItemProperty
        {
            PropertyName = "Total Cost",
            PropertyValue = totalCost.ToString("F2"),
            DataType = PropertyDataType.Number
        });
    }
}
