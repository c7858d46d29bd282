/*
 * Receives units against a purchase order in two phases. First it loads the order within the
 * actor's organization and checks every requested line, building a list of legs. Only then does it
 * open a transaction and apply each leg. For each leg, ReceiveAsync raises the received count, and
 * CreateStockAsync turns the units into stock: one Item per unit for an item-template line, or one
 * Bundle with its inner items per unit for a bundle-template line. Shipping cost from
 * PurchaseOrderShippingCost is attached to that stock as properties. Check failures come back as
 * PurchaseOrderReceiveResult values, while a null request or actor throws instead.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.PurchaseOrders;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// Purchase-order service.
/// </summary>
public sealed partial class PurchaseOrderService : IPurchaseOrderService
{
    /// <summary>
    /// The one context shared by both methods; entities loaded in ReceiveAsync stay tracked here,
    /// so changes made in CreateStockAsync and the final SaveChangesAsync persist them together.
    /// </summary>
    private readonly ApplicationDbContext _context;

    public PurchaseOrderService(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<PurchaseOrderReceiveResult> ReceiveAsync(
        int purchaseOrderId,
        ReceivePurchaseOrderRequest request,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        // Loads the order with each line's templates, barcodes and properties, and the order's
        // shipments; AsSplitQuery loads each collection include with its own SQL query instead of
        // one wide join. Another organization's order or a soft-deleted one comes back null,
        // exactly like a missing id.
        var purchaseOrder = await _context.PurchaseOrders
            .Include(po => po.Items).ThenInclude(i => i.ItemTemplate!).ThenInclude(t => t.Barcodes)
            .Include(po => po.Items).ThenInclude(i => i.ItemTemplate!).ThenInclude(t => t.Properties)
            .Include(po => po.Items).ThenInclude(i => i.BundleTemplate)
            .Include(po => po.Shipments)
            .AsSplitQuery()
            .FirstOrDefaultAsync(po => po.Id == purchaseOrderId && po.OrganizationId == actor.OrganizationId && !po.IsDeleted, ct);
        if (purchaseOrder is null)
        {
            return PurchaseOrderReceiveResult.MissingRow();
        }

        // Only Delivered and PartialReceived orders accept receipts; any other status is reported
        // back unchanged.
        if (!IsReceivable(purchaseOrder.Status))
        {
            return PurchaseOrderReceiveResult.WrongStatus(purchaseOrder.Status);
        }

        if (request.Lines is null || request.Lines.Count == 0)
        {
            return PurchaseOrderReceiveResult.Fail("lines", "At least one line is required.");
        }

        // Every line is checked before anything is written: one bad line and nothing is received.
        var legs = new List<(PurchaseOrderItem Line, int Quantity, int LocationId, string Field)>();
        // The index builds field paths such as lines[2].quantity, so each failure points at the
        // request line that caused it.
        for (var index = 0; index < request.Lines.Count; index++)
        {
            var line = request.Lines[index];
            var field = $"lines[{index}]";
            if (line is null)
            {
                return PurchaseOrderReceiveResult.Fail(field, "Every line needs a lineId and a quantity.");
            }

            // Lines are matched only among this order's own items; with SkipUnknownLines an id
            // from elsewhere is ignored instead of failing the whole request.
            var poItem = purchaseOrder.Items.FirstOrDefault(i => i.Id == line.LineId);
            if (poItem is null)
            {
                if (request.SkipUnknownLines)
                {
                    continue;
                }

                return PurchaseOrderReceiveResult.Fail(field + ".lineId", $"Line {line.LineId} is not on this purchase order.");
            }

            // The check runs against legs already accepted, so a line id repeated in the request
            // is refused on its second appearance.
            if (legs.Any(l => l.Line.Id == poItem.Id))
            {
                return PurchaseOrderReceiveResult.Fail(field + ".lineId", $"Line {poItem.Id} is listed more than once.");
            }

            // A cancelled line is not live and is skipped.
            if (poItem.Status == ItemReceivingStatus.Cancelled)
            {
                continue;
            }

            if (line.Quantity < 1)
            {
                return PurchaseOrderReceiveResult.Fail(field + ".quantity", "Quantity must be at least 1.");
            }

            // Example: ordered 10, received 7, request 5 gives remaining 3; without
            // ClampToRemaining the request fails, with it quantity becomes 3. If received already
            // exceeds ordered, remaining and the clamped quantity are negative.
            var remaining = poItem.QuantityOrdered - poItem.QuantityReceived;
            var quantity = line.Quantity;
            if (quantity > remaining)
            {
                if (!request.ClampToRemaining)
                {
                    return PurchaseOrderReceiveResult.Fail(field + ".quantity", $"Cannot receive more than {Math.Max(0, remaining)} remaining units of line {poItem.Id}.");
                }

                quantity = remaining;
            }

            // A quantity clamped to zero or below means nothing is left on the line, so it is
            // skipped rather than failing.
            if (quantity <= 0)
            {
                continue;
            }

            // A line without its own location falls back to the order's receiving location, and
            // either one must be a non-deleted location of the actor's organization.
            var locationId = line.LocationId ?? purchaseOrder.ReceivingLocationId;
            var locationExists = await _context.Locations.AnyAsync(
                l => l.Id == locationId && l.OrganizationId == actor.OrganizationId && !l.IsDeleted, ct);
            if (!locationExists)
            {
                return PurchaseOrderReceiveResult.Fail(field + ".locationId", "No location with this id exists in your organization.");
            }

            legs.Add((poItem, quantity, locationId, field));
        }

        // Reached when every line was cancelled, unknown and skipped, or had nothing left to
        // receive.
        if (legs.Count == 0)
        {
            return PurchaseOrderReceiveResult.Fail("lines", "No line of this purchase order is left to receive.");
        }

        // Non-relational providers get no transaction. On relational ones, returning before
        // CommitAsync leaves the transaction uncommitted, so disposing it rolls back the saves
        // CreateStockAsync made for earlier legs.
        await using var tx = _context.Database.IsRelational() ? await _context.Database.BeginTransactionAsync(ct) : null;

        // The session is added before the loop, so the intermediate saves inside CreateStockAsync
        // store it while still InProgress; it becomes Completed just before the final save.
        ReceivingSession? session = null;
        if (request.RecordReceivingSession)
        {
            session = new ReceivingSession
            {
                PurchaseOrderId = purchaseOrder.Id,
                StartedAt = DateTime.UtcNow,
                OrganizationId = purchaseOrder.OrganizationId,
                ReceivedById = actor.Id,
                Status = ReceivingStatus.InProgress,
                Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim()
            };
            _context.ReceivingSessions.Add(session);
        }

        var outcomes = new List<ReceivedLineOutcome>();
        foreach (var (poItem, quantity, locationId, field) in legs)
        {
            // The count is raised in the database only while it stays within the ordered quantity,
            // so a concurrent receipt of the same line that got there first refuses this one.
            if (_context.Database.IsRelational())
            {
                // ExecuteUpdateAsync runs directly against the database, outside the change
                // tracker, and returns the affected row count; zero means the guard in Where did
                // not hold.
                var raised = await _context.PurchaseOrderItems
                    .Where(i => i.Id == poItem.Id && i.QuantityReceived + quantity <= i.QuantityOrdered)
                    .ExecuteUpdateAsync(s => s.SetProperty(i => i.QuantityReceived, i => i.QuantityReceived + quantity), ct);
                if (raised == 0)
                {
                    return PurchaseOrderReceiveResult.Fail(field + ".quantity", $"Line {poItem.Id} was received meanwhile; fewer units remain.");
                }
            }

            // The tracked copy is raised by hand to match what the database now holds.
            poItem.QuantityReceived += quantity;
            if (_context.Database.IsRelational())
            {
                // Making the new value the original leaves the property unmodified, so
                // SaveChangesAsync does not write QuantityReceived again over the value the atomic
                // update stored.
                _context.Entry(poItem).Property(i => i.QuantityReceived).OriginalValue = poItem.QuantityReceived;
            }

            if (poItem.QuantityReceived >= poItem.QuantityOrdered)
            {
                poItem.Status = ItemReceivingStatus.Received;
                poItem.ReceivedDate = DateTime.UtcNow;
            }

            // The name falls back from item template to bundle template to the line's description.
            var outcome = new ReceivedLineOutcome
            {
                LineId = poItem.Id,
                ItemName = poItem.ItemTemplate?.Name ?? poItem.BundleTemplate?.Name ?? poItem.Description,
                QuantityReceivedNow = quantity,
                QuantityReceived = poItem.QuantityReceived,
                QuantityOrdered = poItem.QuantityOrdered
            };
            await CreateStockAsync(purchaseOrder, poItem, quantity, locationId, actor, outcome, ct);
            outcomes.Add(outcome);

            session?.ReceivedItems.Add(new ReceivedItem
            {
                PurchaseOrderItemId = poItem.Id,
                QuantityReceived = quantity,
                DestinationLocationId = locationId,
                CreatedBundleId = outcome.CreatedBundleIds.Count > 0 ? outcome.CreatedBundleIds[0] : null,
                ReceivedAt = DateTime.UtcNow
            });
        }

        // The status is recomputed from the shipments: Received when every unit is received and
        // every shipment delivered, otherwise PartialReceived.
        var fullyReceived = purchaseOrder.Items.All(i => i.QuantityReceived >= i.QuantityOrdered);
        // CalculateStatus decides only whether the order counts as Received; any other answer is
        // stored as PartialReceived.
        purchaseOrder.Status = purchaseOrder.CalculateStatus() == PurchaseOrderStatus.Received
            ? PurchaseOrderStatus.Received
            : PurchaseOrderStatus.PartialReceived;
        if (purchaseOrder.Status == PurchaseOrderStatus.Received)
        {
            purchaseOrder.ReceivedDate = DateTime.UtcNow;
            purchaseOrder.ReceivedById = actor.Id;
        }

        purchaseOrder.UpdatedAt = DateTime.UtcNow;
        purchaseOrder.UpdatedById = actor.Id;

        if (session is not null)
        {
            session.CompletedAt = DateTime.UtcNow;
            session.Status = ReceivingStatus.Completed;
        }

        // Saves the session, line statuses and order fields; the quantity counts themselves were
        // already written by ExecuteUpdateAsync.
        await _context.SaveChangesAsync(ct);
        if (tx is not null)
        {
            await tx.CommitAsync(ct);
        }

        return PurchaseOrderReceiveResult.Ok(purchaseOrder.Id, purchaseOrder.Status, fullyReceived, outcomes);
    }

    private static bool IsReceivable(PurchaseOrderStatus status) =>
        status == PurchaseOrderStatus.Delivered || status == PurchaseOrderStatus.PartialReceived;

    /// <summary>
    /// Creates quantity stock for one purchase-order line, carrying the landed
    /// cost and recording the shipment on the item.
    /// </summary>
    private async Task CreateStockAsync(
        PurchaseOrder purchaseOrder,
        PurchaseOrderItem poItem,
        int quantity,
        int destinationLocationId,
        ApplicationUser user,
        ReceivedLineOutcome outcome,
        CancellationToken ct)
    {
        // The shipment is looked up among those loaded with the order; a line with no ShipmentId,
        // or with an id not found there, gets no shipping share and no shipping properties.
        var shipment = poItem.ShipmentId is int shipmentId
            ? purchaseOrder.Shipments.FirstOrDefault(s => s.Id == shipmentId)
            : null;
        decimal shippingCostPerItem = 0m;
        if (shipment is not null)
        {
            // All lines on the same shipment form the pool its cost is split across.
            var shipmentItems = purchaseOrder.Items
                .Where(i => i.ShipmentId == shipment.Id)
                .ToList();
            shippingCostPerItem = PurchaseOrderShippingCost.CalculatePerItem(shipment, poItem, shipmentItems);
        }

        if (poItem.ItemTemplate is not null)
        {
            // Single item: quantity indicates how many individual items.
            for (var itemIndex = 0; itemIndex < quantity; itemIndex++)
            {
                var newItem = new Item
                {
                    Name = poItem.ItemTemplate.Name,
                    Description = poItem.ItemTemplate.Description,
                    LocationId = destinationLocationId,
                    OrganizationId = user.OrganizationId,
                    TemplateId = poItem.ItemTemplateId,
                    SourcePurchaseOrderId = purchaseOrder.Id,
                    IsDeleted = false
                };

                newItem.Properties = [];
                if (poItem.ItemTemplate.Properties is not null && poItem.ItemTemplate.Properties.Any())
                {
                    foreach (var prop in poItem.ItemTemplate.Properties)
                    {
                        // A template Cost in any letter case is dropped, so the purchase price
                        // below becomes the only Cost; when the line has no UnitPrice the item
                        // gets no Cost property at all.
                        if (prop.PropertyName.Equals("Cost", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        newItem.Properties.Add(new ItemProperty
                        {
                            PropertyName = prop.PropertyName,
                            PropertyValue = prop.PropertyValue,
                            DataType = prop.DataType
                        });
                    }
                }

                if (poItem.UnitPrice.HasValue)
                {
                    newItem.Properties.Add(new ItemProperty
                    {
                        PropertyName = "Cost",
                        PropertyValue = poItem.UnitPrice.Value.ToString("F2"),
                        DataType = PropertyDataType.Number
                    });
                }

                if (shipment is not null)
                {
                    // Adds Shipping Cost and Total Cost, where Total Cost is the unit price plus
                    // the shipping share.
                    PurchaseOrderShippingCost.AddProperties(
                        newItem,
                        shippingCostPerItem,
                        poItem.UnitPrice,
                        shipment.Id);
                }

                _context.Items.Add(newItem);
                // This save assigns newItem.Id, which the outcome and the barcode rows' ItemId
                // need; with the save below, each unit costs two saves.
                await _context.SaveChangesAsync(ct);
                outcome.CreatedItemIds.Add(newItem.Id);

                // Copy the template's barcodes onto the new item.
                if (poItem.ItemTemplate.Barcodes is not null)
                {
                    foreach (var barcode in poItem.ItemTemplate.Barcodes)
                    {
                        _context.ItemBarcodes.Add(new ItemBarcode
                        {
                            ItemId = newItem.Id,
                            OrganizationId = user.OrganizationId,
                            BarcodeValue = barcode.BarcodeValue,
                            Type = barcode.Type,
                            IsPrimary = barcode.IsPrimary,
                            CreatedAt = DateTime.UtcNow
                        });
                    }
                }

                // Assign the template's category to the new item.
                if (poItem.ItemTemplate.CategoryId is int categoryId)
                {
                    // FindAsync checks tracked entities before querying; a category id that no
                    // longer exists is skipped.
                    var category = await _context.ItemCategories.FindAsync([categoryId], ct);
                    if (category is not null)
                    {
                        newItem.Categories.Add(category);
                    }
                }

                await _context.SaveChangesAsync(ct);
            }
        }
        else if (poItem.BundleTemplate is not null)
        {
            // Pack: quantity indicates how many complete bundles.
            var bundleTemplate = await _context.BundleTemplates
                .Include(bt => bt.Items)
                .ThenInclude(bti => bti.Properties)
                .FirstOrDefaultAsync(bt => bt.Id == poItem.BundleTemplateId, ct);

            if (bundleTemplate is null)
            {
                return;
            }

            for (var batch = 0; batch < quantity; batch++)
            {
                var bundle = new Bundle
                {
                    Name = bundleTemplate.Name,
                    Description = bundleTemplate.Description,
                    BundleTemplateId = bundleTemplate.Id,
                    LocationId = destinationLocationId,
                    OrganizationId = user.OrganizationId,
                    CreatedBy = user.Id,
                    IsActive = true
                };

                _context.Bundles.Add(bundle);
                // Saved first so bundle.Id exists for the inner items' BundleId and for the
                // outcome.
                await _context.SaveChangesAsync(ct);
                outcome.CreatedBundleIds.Add(bundle.Id);

                foreach (var templateItem in bundleTemplate.Items)
                {
                    // A template quantity below 1 still yields one inner item per bundle.
                    var itemQuantity = Math.Max(1, templateItem.Quantity);
                    for (var itemIndex = 0; itemIndex < itemQuantity; itemIndex++)
                    {
                        var newItem = new Item
                        {
                            Name = templateItem.Name,
                            Description = templateItem.Description,
                            LocationId = destinationLocationId,
                            OrganizationId = user.OrganizationId,
                            BundleId = bundle.Id,
                            TemplateId = templateItem.ItemTemplateId,
                            SourcePurchaseOrderId = purchaseOrder.Id
                        };

                        if (templateItem.Properties is not null && templateItem.Properties.Any())
                        {
                            newItem.Properties = [];
                            foreach (var prop in templateItem.Properties)
                            {
                                newItem.Properties.Add(new ItemProperty
                                {
                                    PropertyName = prop.PropertyName,
                                    PropertyValue = prop.PropertyValue,
                                    DataType = prop.DataType
                                });
                            }
                        }

                        if (shipment is not null)
                        {
                            // Pack shipping is allocated equally among every inside item.
                            var totalInsideItems = bundleTemplate.Items.Sum(x => Math.Max(1, x.Quantity));
                            var perInnerItemShippingCost = totalInsideItems > 0
                                ? Math.Round(shippingCostPerItem / totalInsideItems, 2)
                                : 0m;

                            PurchaseOrderShippingCost.AddProperties(
                                newItem,
                                perInnerItemShippingCost,
                                null,
                                shipment.Id);
                        }

                        _context.Items.Add(newItem);
                        await _context.SaveChangesAsync(ct);

                        if (templateItem.ItemTemplateId is int itemTemplateId)
                        {
                            // Inner items take every category of their item template through its
                            // Categories navigation, unlike single items, which get the template's
                            // one CategoryId.
                            var itemCategories = await _context.ItemTemplates
                                .Where(t => t.Id == itemTemplateId)
                                .SelectMany(t => t.Categories)
                                .ToListAsync(ct);
                            foreach (var category in itemCategories)
                            {
                                newItem.Categories.Add(category);
                            }

                            await _context.SaveChangesAsync(ct);
                        }
                    }
                }
            }
        }
    }
}
