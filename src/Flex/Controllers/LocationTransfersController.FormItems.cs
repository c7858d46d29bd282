using Flex.ViewModels;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers;

public partial class LocationTransfersController : Controller
{
    /// <summary>
    /// Turns the form's ticked items (SelectedItemIds, quantities in RawQuantities keyed by item id)
    /// into transfer lines. Lines the form already posted keep their own fields; a raw quantity, when
    /// given, replaces theirs. Rows without an item, rows whose box is unticked (every row posts its
    /// line, so the stop picked in the waypoint distribution binds to it), and stops without a
    /// location, are dropped.
    /// </summary>
    private static void ProcessTransferItemsFromForm(MultiItemTransferViewModel vm)
    {
        vm.Items = (vm.Items ?? new List<TransferItemViewModel>()).Where(i => i.ItemId > 0 && vm.SelectedItemIds.Contains(i.ItemId)).ToList();
        vm.Waypoints = (vm.Waypoints ?? new List<TransferWaypointViewModel>()).Where(w => w.LocationId > 0).ToList();
        foreach (var itemId in vm.SelectedItemIds ?? new List<int>())
        {
            if (itemId > 0 && !vm.Items.Any(i => i.ItemId == itemId))
            {
                vm.Items.Add(new TransferItemViewModel { ItemId = itemId, ItemName = "", Quantity = 1 });
            }
        }

        foreach (var line in vm.Items)
        {
            if (vm.RawQuantities.TryGetValue(line.ItemId.ToString(), out var raw) && int.TryParse(raw, out var quantity) && quantity > 0)
            {
                line.Quantity = quantity;
            }
        }
    }
}
