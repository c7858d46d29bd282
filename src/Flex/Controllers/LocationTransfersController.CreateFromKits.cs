/*
 * Builds the location-transfer form and turns its submission into delivery requests. The GET
 * action can narrow locations to a job's property and prefill the form from a template, a kit or a
 * single item. The POST action validates the form, then creates either one request tied to a job
 * or one request per source location for a global transfer. Both actions, through the shared
 * ReloadCreateVm helper, fill the same location, item, template and kit lists, so every
 * redisplayed view has its pick lists populated.
 */
using Flex;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.Services;
using Flex.Services.Jobs;
using Flex.ViewModels;

namespace Flex.Controllers
{
    [Authorize(Policy = "ManageTransfers")]
    public partial class LocationTransfersController : Controller
    {
        /// <summary>
        /// Every parameter is optional, and sourceLocationId and destinationLocationId are not read
        /// by this method.
        /// </summary>
        public async Task<IActionResult> Create(int? jobId, int? templateId, int? kitId, int? itemId, int? sourceLocationId, int? destinationLocationId)
        {
            var user = await _userService.GetUserAsync();
            var allLocationsQuery = _context.Locations.Where(l => l.IsActive);

            // A job id that matches no job, or whose property the user can't access, returns
            // Forbid before any list is loaded; otherwise only that property's active locations
            // are offered.
            if (jobId.HasValue)
            {
                var job = await _context.Jobs.FindAsync(jobId.Value);
                if (job == null || !await _userService.HasAccessToPropertyAsync(job.PropertyId)) return Forbid();
                allLocationsQuery = allLocationsQuery.Where(l => l.PropertyId == job.PropertyId);
            }

            var allLocations = await allLocationsQuery.ToListAsync();
            // MyFavorites compares each location id as text with the entries of the user's
            // comma-separated FavoriteLocationIds, so "3,12" selects locations 3 and 12 but not 1
            // or 2. With no user the comparison is false and the list is empty.
            var vm = new CreateLocationTransferViewModel
            {
                AllLocations = allLocations,
                MyFavorites = allLocations.Where(l => user?.FavoriteLocationIds.Split(',').Contains(l.Id.ToString()) == true).ToList(),
                MyPlaces = allLocations.Where(l => l.ListName == ListName.MyPlaces).ToList(),
                OtherPlaces = allLocations.Where(l => l.ListName == ListName.OtherPlaces).ToList(),
                InventoryItems = await _context.Items.ToListAsync(),
                Templates = await _context.TransferTemplates.Where(t => t.IsActive).ToListAsync(),
                Kits = await _context.Kits.Where(k => k.IsActive).ToListAsync()
            };

            if (templateId.HasValue)
            {
                var template = await _transferTemplateService.ApplyTemplateAsync(templateId.Value);
                if (template != null) { vm.SourceLocationId = template.SourceLocationId; vm.DestinationLocationId = template.DestinationLocationId; vm.PickupContact = template.DefaultPickupContact; vm.DeliveryContact = template.DefaultDeliveryContact; vm.NeedsPiano = template.NeedsPiano; vm.NeedsInvoicing = template.NeedsInvoicing; vm.SpecialInstructions = template.SpecialInstructions; vm.SelectedTemplateId = templateId.Value; ViewBag.TemplateName = template.Name; foreach (var ti in template.Items) vm.Items.Add(new TransferItemViewModel { ItemId = ti.ItemId, ItemName = ti.Item.Name, Quantity = ti.DefaultQuantity, UnitOfMeasure = ti.UnitOfMeasure, IsNewItem = false }); }
            }
            // A kit is applied after any template, so it overwrites source, destination, flags,
            // instructions and the title label, and appends its items after the template's.
            // Contacts are not set by a kit, so template contacts remain.
            if (kitId.HasValue)
            {
                var kit = await _kitService.GetKitWithItemsAsync(kitId.Value);
                if (kit != null) { vm.SourceLocationId = kit.SourceLocationId; vm.DestinationLocationId = kit.DestinationLocationId; vm.NeedsPiano = kit.NeedsPiano; vm.NeedsInvoicing = kit.NeedsInvoicing; vm.SpecialInstructions = kit.SpecialInstructions; vm.SelectedKitId = kitId.Value; ViewBag.TemplateName = $"Kit: {kit.Name}"; foreach (var ki in kit.KitItems) vm.Items.Add(new TransferItemViewModel { ItemId = ki.ItemId, ItemName = ki.Item.Name, Quantity = ki.DefaultQuantity, UnitOfMeasure = ki.UnitOfMeasure.ToString(), IsNewItem = false }); }
            }
            else if (itemId.HasValue)
            {
                // Reached only when no kitId is given; an unknown item id adds nothing, and a
                // found item starts at quantity 1.
                var item = await _context.Items.FindAsync(itemId.Value);
                if (item != null)
                    vm.Items.Add(new TransferItemViewModel { ItemId = item.Id, ItemName = item.Name, Quantity = 1, UnitOfMeasure = item.UnitOfMeasure.ToString(), IsNewItem = false });
            }

            return View(vm);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create(CreateLocationTransferViewModel vm)
        {
            var user = await _userService.GetUserAsync();

            // Each missing requirement adds its own error so all are reported together, and any
            // error redisplays the form without creating a request.
            if (!vm.Items.Any())
                ModelState.AddModelError(nameof(vm.Items), "At least one item is required.");

            if (!vm.SourceLocationId.HasValue)
                ModelState.AddModelError(nameof(vm.SourceLocationId), "Pick up location is required.");
            if (!vm.DestinationLocationId.HasValue)
                ModelState.AddModelError(nameof(vm.DestinationLocationId), "Delivery location is required.");

            if (!ModelState.IsValid)
            {
                await ReloadCreateVm(vm, user);
                return View(vm);
            }

            ItemSource itemSource;
            // Any ItemOrigin other than "storage" or "temp", including null, maps to ClientOwned.
            switch (vm.ItemOrigin)
            {
                case "storage": itemSource = ItemSource.TALVILIXStorage; break;
                case "temp": itemSource = ItemSource.DirectFromTalvilix; break;
                default: itemSource = ItemSource.ClientOwned; break;
            }

            if (vm.JobId.HasValue)
            {
                // Job-based: single request
                var job = await _context.Jobs.FindAsync(vm.JobId.Value);
                // Property access is checked again here because JobId arrives from the posted
                // form.
                if (job == null || !await _userService.HasAccessToPropertyAsync(job.PropertyId)) return Forbid();
                var destLocation = await _context.Locations.FindAsync(vm.DestinationLocationId.Value);
                // Item names fall back from the custom name to the catalog name to "Item". Pickup
                // and delivery text come from the form fields, not from location records.
                var (success, request, message) = await _itemRequestService.CreateLocalDeliveryRequestAsync(
                    jobId: vm.JobId.Value,
                    items: vm.Items.Select(i => new TransferItemModel
                    {
                        ItemId = i.ItemId,
                        Name = i.CustomItemName ?? i.ItemName ?? "Item",
                        Quantity = i.Quantity,
                        UnitOfMeasure = i.UnitOfMeasure
                    }).ToList(),
                    pickupLocation: vm.PickupLocation,
                    deliveryLocation: vm.DeliveryLocation,
                    needsHelp: vm.NeedsPiano,
                    needsInvoicing: vm.NeedsInvoicing,
                    specialInstructions: vm.SpecialInstructions,
                    orderedByUserId: user?.Id,
                    sourceLocationId: vm.SourceLocationId,
                    destinationLocationId: vm.DestinationLocationId,
                    itemSource: itemSource);

                // On success the message is shown and the submitted values stay in the form.
                if (success && request != null)
                {
                    ViewBag.Success = message;
                    await ReloadCreateVm(vm, user);
                    return View(vm);
                }
                // The service message is shown as a model-level error, the lists are reloaded, and
                // execution falls through to the final return.
                ModelState.AddModelError("", message);
                await ReloadCreateVm(vm, user);
            }
            else
            {
                // Global: group items per source, create separate transfer for each
                var createdCount = 0;
                // Global path, taken when the form carries no job.
                var destLocation = await _context.Locations.FindAsync(vm.DestinationLocationId.Value);

                // Each item goes to its own override source, else the form's source, which
                // validation above guarantees has a value. For example, items A with override 5
                // and B and C without, with source 2, form groups 5:{A} and 2:{B,C}, giving two
                // requests.
                var itemsBySource = vm.Items.GroupBy(i => i.SourceOverrideLocationId ?? vm.SourceLocationId!.Value);
                foreach (var group in itemsBySource)
                {
                    var sourceLoc = await _context.Locations.FindAsync(group.Key);
                    // A source id with no location record skips its whole group without counting
                    // it or reporting an error.
                    if (sourceLoc == null) continue;

                    // Pickup uses the source location's name; delivery falls back to "TALVILIX"
                    // when the destination isn't found.
                    var (success, _, _) = await _itemRequestService.CreateLocalDeliveryRequestAsync(
                        jobId: null,
                        items: group.Select(i => new TransferItemModel
                        {
                            ItemId = i.ItemId,
                            Name = i.CustomItemName ?? i.ItemName ?? "Item",
                            Quantity = i.Quantity,
                            UnitOfMeasure = i.UnitOfMeasure
                        }).ToList(),
                        pickupLocation: sourceLoc.Name,
                        deliveryLocation: destLocation?.Name ?? "TALVILIX",
                        needsHelp: vm.NeedsPiano,
                        needsInvoicing: vm.NeedsInvoicing,
                        specialInstructions: vm.SpecialInstructions,
                        orderedByUserId: user?.Id,
                        sourceLocationId: group.Key,
                        destinationLocationId: vm.DestinationLocationId,
                        itemSource: itemSource);
                    // Only successful requests are counted, and the service messages from failed
                    // ones are discarded.
                    if (success) createdCount++;
                }

                // The message reports only the count, so if one of two groups fails it reads "1
                // transfer request(s) created."
                ViewBag.Success = $"{createdCount} transfer request(s) created.";
                await ReloadCreateVm(vm, user);
                return View(vm);
            }

            // Reached only after the job request failed, with the service message in ModelState.
            return View(vm);
        }

        /// <summary>
        /// Replaces only the list properties and leaves the user's entered values untouched. Unlike
        /// the GET action, it does not narrow locations to a job's property.
        /// </summary>
        private async Task ReloadCreateVm(CreateLocationTransferViewModel vm, ApplicationUser? user)
        {
            var allLocations = await _context.Locations.Where(l => l.IsActive).ToListAsync();
            vm.AllLocations = allLocations;
            vm.MyFavorites = allLocations.Where(l => user?.FavoriteLocationIds.Split(',').Contains(l.Id.ToString()) == true).ToList();
            vm.MyPlaces = allLocations.Where(l => l.ListName == ListName.MyPlaces).ToList();
            vm.OtherPlaces = allLocations.Where(l => l.ListName == ListName.OtherPlaces).ToList();
            vm.InventoryItems = await _context.Items.ToListAsync();
            vm.Templates = await _context.TransferTemplates.Where(t => t.IsActive).ToListAsync();
            vm.Kits = await _context.Kits.Where(k => k.IsActive).ToListAsync();
        }
    }
}
