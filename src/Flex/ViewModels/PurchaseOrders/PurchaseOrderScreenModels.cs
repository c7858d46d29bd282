using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.ViewModels;

/// <summary>The purchase-order header form (PurchaseOrders/Create).</summary>
public class CreatePurchaseOrderViewModel
{
    [Required]
    [StringLength(50)]
    public string OrderNumber { get; set; } = string.Empty;

    [StringLength(50)]
    public string? ExternalOrderNumber { get; set; }

    public int? VendorId { get; set; }

    [StringLength(200)]
    public string? VendorName { get; set; }

    [StringLength(100)]
    [EmailAddress]
    public string? VendorContactEmail { get; set; }

    [StringLength(20)]
    public string? VendorContactPhone { get; set; }

    [DataType(DataType.Date)]
    public DateTime OrderDate { get; set; } = DateTime.Today;

    [DataType(DataType.Date)]
    public DateTime? ExpectedDeliveryDate { get; set; }

    public decimal? TotalCost { get; set; }

    [StringLength(3)]
    public string? Currency { get; set; } = "USD";

    [Range(1, int.MaxValue, ErrorMessage = "Choose a receiving location.")]
    public int ReceivingLocationId { get; set; }

    public string? Notes { get; set; }
}

/// <summary>The purchase-order edit form with its lines and shipments (PurchaseOrders/Edit).</summary>
public class EditPurchaseOrderViewModel : CreatePurchaseOrderViewModel
{
    public int Id { get; set; }

    public PurchaseOrderStatus Status { get; set; }

    public List<PurchaseOrderItem> Items { get; set; } = new();

    public List<PurchaseOrderShipment> Shipments { get; set; } = new();
}

/// <summary>One line posted to PurchaseOrders/AddItem.</summary>
public class AddPurchaseOrderItemViewModel
{
    public int PurchaseOrderId { get; set; }
    public int DisplayOrder { get; set; }
    public int? ItemTemplateId { get; set; }
    public int? BundleTemplateId { get; set; }
    public string Description { get; set; } = string.Empty;
    public string? SKU { get; set; }
    public string? CategoryName { get; set; }
    public int QuantityOrdered { get; set; } = 1;
    public string? UnitOfMeasure { get; set; }
    public decimal UnitCost { get; set; }
    public decimal? UnitPrice { get; set; }
}

/// <summary>Body of PurchaseOrders/AddShipment: the shipment and the root lines (or parts of them) it carries.</summary>
public class AddShipmentRequest
{
    public int PurchaseOrderId { get; set; }
    public string? ShippingCompany { get; set; }
    public string? TrackingNumber { get; set; }
    public string? TrackingUrl { get; set; }
    public DateTime? ShipDate { get; set; }
    public DateTime? EstimatedDeliveryDate { get; set; }
    public decimal? ShippingCost { get; set; }
    public ShippingCostAllocationMethod ShippingCostAllocationMethod { get; set; }
    public decimal? Weight { get; set; }
    public List<ShipmentItemRequest>? Items { get; set; }
}

/// <summary>A quantity of one purchase-order line to put on a shipment.</summary>
public class ShipmentItemRequest
{
    public int ItemId { get; set; }
    public int Quantity { get; set; }
}

/// <summary>Body of PurchaseOrders/UpdateShipment; <see cref="Status"/> is a <see cref="ShipmentStatus"/> value.</summary>
public class UpdateShipmentRequest
{
    public int Id { get; set; }
    public string? ShippingCompany { get; set; }
    public string? TrackingNumber { get; set; }
    public string? TrackingUrl { get; set; }
    public DateTime? ShipDate { get; set; }
    public DateTime? EstimatedDeliveryDate { get; set; }
    public DateTime? ActualDeliveryDate { get; set; }
    public decimal? ShippingCost { get; set; }
    public ShippingCostAllocationMethod ShippingCostAllocationMethod { get; set; }
    public decimal? Weight { get; set; }
    public string? Notes { get; set; }
    public int? Status { get; set; }
}

/// <summary>Body of PurchaseOrders/RedistributeItems: received items to move below the receiving location.</summary>
public class RedistributeItemsViewModel
{
    public int PurchaseOrderId { get; set; }

    /// <summary>0 means every delivered shipment of the order.</summary>
    public int ShipmentId { get; set; }

    /// <summary>Destination for items that name none of their own.</summary>
    public int? BulkDestinationId { get; set; }

    public List<RedistributeItemMove> Items { get; set; } = new();
}

public class RedistributeItemMove
{
    public int ItemId { get; set; }
    public int? DestinationLocationId { get; set; }
}

/// <summary>A stock item received from a purchase order, as PurchaseOrders/GetDeliveredItems lists it.</summary>
public class DeliveredItemViewModel
{
    public int ItemId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int CurrentLocationId { get; set; }
    public string CurrentLocationName { get; set; } = string.Empty;
    public int AvailableQuantity { get; set; }
    public bool IsBundle { get; set; }
    public int? BundleId { get; set; }
    public string? BundleName { get; set; }
    public int? ItemTemplateId { get; set; }
    public List<string> Properties { get; set; } = new();
}

/// <summary>A location under the receiving location, with its path, for PurchaseOrders/GetChildLocations.</summary>
public class LocationHierarchyViewModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public int Level { get; set; }
    public bool IsReceivingLocation { get; set; }
}

/// <summary>One entry of an item's MoveHistory JSON.</summary>
public class MoveHistoryEntry
{
    public string? From { get; set; }
    public string? To { get; set; }
    public int Quantity { get; set; }
    public string? MovedBy { get; set; }
    public DateTime MovedAt { get; set; }
    public string? Reason { get; set; }
}
