/*
 * Produces an inventory report for one location, as a web page, as a PDF, and as a transfer
 * confirmation page. The two report actions follow the same path. Each checks that the location
 * belongs to the signed-in user's current job. Each optionally widens the search to child or all
 * descendant locations, then loads items and packed bundles in that location set. Each groups the
 * results in a dictionary keyed by parent bundle id, with null holding top-level entries. The page
 * action passes that dictionary and the raw item list to its view through ViewBag. The PDF action
 * adds a missing-items list under key -1 and lays everything out with QuestPDF as a downloadable
 * A4 file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Flex.Areas.Identity.Data;
using Flex.Core.Data;
using Flex.Core.Repositories;
using Flex.Models;
using Flex.Extensions;
using Flex.Configuration;

namespace Flex.Controllers
{
    public partial class LocationTransfersController : Controller
    {
        /// <summary>
        /// Location-based items report - items at a location with optional unit and parent items
        /// </summary>
        public async Task<IActionResult> LocationItemsReport(int locationId, int? jobId, bool includeChildLocations = false, bool includeAllDescendants = false)
        {
            var currentUser = await _userManager.GetUserAsync(User);
            // An anonymous or unknown user gets an authentication challenge instead of a 404,
            // before any location data is read.
            if (currentUser == null) return Challenge();
            var location = await _locationRepo.GetByIdAsync(locationId);
            // A location from another job returns 404, the same as a location that does not exist,
            // so the report is limited to the user's current job.
            if (location == null || location.JobId != currentUser.CurrentJobId) return NotFound();
            var job = await _jobRepo.GetByIdAsync(location.JobId);
            if (job == null) return NotFound();
            // Location IDs to search
            var locationIds = new List<int> { locationId };
            // The requested location is always searched; the two flags only add more ids to the
            // list.
            if (includeChildLocations)
                locationIds.AddRange(await GetChildLocationIds(locationId));
            if (includeAllDescendants)
                locationIds.AddRange(await GetAllDescendantLocationIds(locationId));
            // The child and descendant lists can overlap, so duplicates are removed. For example,
            // location 1 with children [5,6] and descendants [5,6,9] becomes [1,5,6,9].
            locationIds = locationIds.Distinct().ToList();

            // Get all items at those locations (item-level)
            var itemQuery = _context.Items
                .Include(i => i.Bundle)
                .Include(i => i.ItemType)
                    .ThenInclude(it => it.Category)
                .Include(i => i.ItemSpecifications)
                    .ThenInclude(s => s.PropertyType)
                .Where(i => locationIds.Contains(i.LocationId));
            // Items are matched on their own LocationId, so this list also holds items that sit
            // inside bundles at these locations; the bundle, item type, category and
            // specifications are eager-loaded with them.
            var items = await itemQuery.ToListAsync();

            // Get all packed bundles at those locations (bundle-level)
            var bundles = await _bundleRepo.FindAsync(b => b.LocationId != null && locationIds.Contains(b.LocationId!.Value) && b.Status == BundleStatus.Packed);

            // Entries under the null key are top-level; entries under a bundle id are the children
            // of that bundle. Here each entry is an anonymous object tagged with a Type string for
            // the view.
            var topLevelBundleTotals = new Dictionary<int?, List<object>>(); // parentBundleId -> child items and bundles

            // Add top-level packed bundles (not a child of another packed bundle)
            foreach (var bundle in bundles.Where(b => b.ParentBundleId == null))
            {
                // The null key is created only when the first top-level entry is added, so with no
                // top-level bundles or loose items the dictionary has no null key at all.
                if (!topLevelBundleTotals.ContainsKey(null))
                    topLevelBundleTotals[null] = new List<object>();
                // Top-level bundles are added before loose items, so in the null list bundles come
                // first.
                topLevelBundleTotals[null].Add(new { Type = "Bundle", Bundle = bundle });
            }

            // Add top-level items (not in any bundle)
            foreach (var item in items)
            {
                // Items that belong to a bundle are left out of the top-level list; they are still
                // available to the view through ViewBag.Items.
                if (item.BundleId == null)
                {
                    if (!topLevelBundleTotals.ContainsKey(null))
                        topLevelBundleTotals[null] = new List<object>();
                    topLevelBundleTotals[null].Add(new { Type = "Item", Item = item });
                }
            }

            // Recursively add child bundles for packed bundles
            void AddChildrenRecursively(Bundle parent)
            {
                // Children are found by a linear scan of the loaded bundles, so only packed
                // bundles in the searched locations can appear as children.
                var children = bundles.Where(b => b.ParentBundleId == parent.Id).ToList();
                foreach (var child in children)
                {
                    if (!topLevelBundleTotals.ContainsKey(parent.Id))
                        topLevelBundleTotals[parent.Id] = new List<object>();
                    topLevelBundleTotals[parent.Id].Add(new { Type = "Bundle", Bundle = child });
                    // Recursion goes as deep as the bundle nesting. A packed bundle whose parent
                    // is not in the loaded set is never reached and appears under no key.
                    AddChildrenRecursively(child);
                }
            }
            // This runs after the top-level pass, so child lists are keyed by the parent bundle's
            // id and never touch the null list.
            foreach (var bundle in bundles.Where(b => b.ParentBundleId == null))
                AddChildrenRecursively(bundle);

            // Always include "Direct Items" section in the report view, even if empty
            // The view will handle displaying "No items directly at this location" when topLevelBundleTotals[null] is empty
            ViewBag.TopLevelBundleTotals = topLevelBundleTotals;
            ViewBag.LocationId = locationId;
            ViewBag.LocationName = location.Name;
            // jobId is passed through from the query string as given; the job number shown comes
            // from the location's job instead.
            ViewBag.JobId = jobId;
            ViewBag.JobNumber = job.JobNumber;
            ViewBag.IncludeChildLocations = includeChildLocations;
            ViewBag.IncludeAllDescendants = includeAllDescendants;
            // The view gets the full item list, including bundled items, next to the grouped
            // dictionary.
            ViewBag.Items = items;
            return View();
        }

        /// <summary>
        /// Generate PDF for location-based items report
        /// </summary>
        public async Task<IActionResult> LocationItemsReportPdf(int locationId, bool includeChildLocations = false, bool includeAllDescendants = false)
        {
            var user = await _userManager.GetUserAsync(User);
            // The name is trimmed, so a user with only a first name does not print a trailing
            // space; with no user it prints N/A.
            var currentUserFullName = user != null ? $"{user.FirstName} {user.LastName}".Trim() : "N/A";
            var location = await _locationRepo.GetByIdAsync(locationId);
            // With no signed-in user the comparison is against null, and the request ends in
            // NotFound rather than a challenge.
            if (location == null || location.JobId != user?.CurrentJobId) return NotFound();
            var job = await _jobRepo.GetByIdAsync(location.JobId);
            if (job == null) return NotFound();

            // Location IDs to search
            var locationIds = new List<int> { locationId };
            if (includeChildLocations)
                locationIds.AddRange(await GetChildLocationIds(locationId));
            if (includeAllDescendants)
                locationIds.AddRange(await GetAllDescendantLocationIds(locationId));
            locationIds = locationIds.Distinct().ToList();

            // Unlike the page action, this also loads each item's bundle location, which the
            // location lookup for the PDF relies on.
            var itemQuery = _context.Items
                .Include(i => i.Bundle).ThenInclude(bundle => bundle!.Location)
                .Include(i => i.ItemType).ThenInclude(it => it.Category)
                .Include(i => i.ItemSpecifications).ThenInclude(s => s.PropertyType)
                .Where(i => locationIds.Contains(i.LocationId));
            var items = await itemQuery.ToListAsync();
            var bundles = await _bundleRepo.FindAsync(b => b.LocationId != null && locationIds.Contains(b.LocationId!.Value) && b.Status == BundleStatus.Packed);
            var topLevelBundleTotals = new Dictionary<int?, List<object>>();
            foreach (var bundle in bundles.Where(b => b.ParentBundleId == null))
            {
                if (!topLevelBundleTotals.ContainsKey(null)) topLevelBundleTotals[null] = new List<object>();
                // Here the raw Bundle and Item entities are stored, not tagged anonymous objects,
                // so later code can filter entries with OfType.
                topLevelBundleTotals[null].Add(bundle);
            }
            foreach (var item in items)
            {
                if (item.BundleId == null)
                {
                    if (!topLevelBundleTotals.ContainsKey(null)) topLevelBundleTotals[null] = new List<object>();
                    topLevelBundleTotals[null].Add(item);
                }
            }
            void AddChildrenRecursively(Bundle parent)
            {
                var children = bundles.Where(b => b.ParentBundleId == parent.Id).ToList();
                foreach (var child in children)
                {
                    if (!topLevelBundleTotals.ContainsKey(parent.Id)) topLevelBundleTotals[parent.Id] = new List<object>();
                    topLevelBundleTotals[parent.Id].Add(child);
                    AddChildrenRecursively(child);
                }
            }
            foreach (var bundle in bundles.Where(b => b.ParentBundleId == null))
                AddChildrenRecursively(bundle);

            // Add missing items section (no public/internal notes, just descriptions)
            var allPossibleItems = new List<Item>();
            // Candidate items are every item at the searched locations plus every item recorded in
            // any packed bundle, even one stored at another location.
            foreach (var item in items) allPossibleItems.Add(item);
            foreach (var bundle in bundles)
            {
                // This issues one repository query per packed bundle, so the query count grows
                // with the number of bundles.
                var bundleItems = await _itemRepo.FindAsync(i => i.BundleId == bundle.Id);
                foreach (var item in bundleItems)
                    allPossibleItems.Add(item);
            }
            // Found ids are the ids of items listed directly in any list, plus the first element
            // returned by GetAllNestedItemIds for each listed bundle.
            var foundItemIds = topLevelBundleTotals.Values.SelectMany(list => list.OfType<Item>().Select(i => i.Id))
                .Concat(topLevelBundleTotals.Values.SelectMany(list => list.OfType<Bundle>().SelectMany(b => GetAllNestedItemIds(b).Item1)))
                .ToHashSet();
            // Missing means a candidate whose id is not in the found set; lookup is by id against
            // a HashSet, so it is constant time per item.
            var missingItems = allPossibleItems.Where(i => !foundItemIds.Contains(i.Id)).ToList();
            // -1 is used as a key that no real bundle id is expected to take. It is always
            // assigned, so the Missing Items heading is always printed, even when the list is
            // empty.
            topLevelBundleTotals[-1] = missingItems.Cast<object>().ToList(); // -1 key for missing items section

            // The location entity is taken from a loaded bundle, or from a listed item's bundle.
            // If no listed entry yields one, the requested location is used.
            var model = topLevelBundleTotals.Values.SelectMany(list => list).OfType<Bundle>().FirstOrDefault()?.Location ?? topLevelBundleTotals.Values.SelectMany(list => list).OfType<Item>().FirstOrDefault()?.Bundle?.Location ?? location;
            if (model == null) return NotFound();
            // The organisation settings service is resolved per request from the container rather
            // than injected into the controller.
            var orgInfoService = HttpContext.RequestServices.GetRequiredService<Flex.Services.IOrganizationSettingsService>();
            var orgInfo = orgInfoService.OrganizationInfo;

            // QuestPDF requires a license type to be set before a document is generated, so this
            // must run before GeneratePdf.
            QuestPDF.Settings.License = LicenseType.Community;
            var pdf = Document.Create(document =>
            {
                document.Page(page =>
                {
                    // The margin is 30 points on an A4 page, with Roboto 10 as the default text
                    // style. Everything is placed in the page content, so the header block prints
                    // once at the start of the flow.
                    page.Margin(30);
                    page.Size(PageSizes.A4);
                    page.DefaultTextStyle(x => x.FontFamily("Roboto").FontSize(10));
                    page.Content().Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            if (!string.IsNullOrEmpty(orgInfo.LogoBase64))
                            {
                                // If the stored logo is not valid Base64, the conversion throws
                                // and the same grey 70 by 70 placeholder is drawn instead.
                                try { row.AutoItem().Width(70).Height(70).Image(Convert.FromBase64String(orgInfo.LogoBase64)); } catch { row.AutoItem().Width(70).Height(70).Background(Colors.Grey.Lighten2); }
                            }
                            else { row.AutoItem().Width(70).Height(70).Background(Colors.Grey.Lighten2); }
                            // A fixed 10-point gap separates the logo from the organisation
                            // details column.
                            row.ConstantItem(10);
                            row.AutoItem().Column(c =>
                            {
                                c.Item().Text($"{orgInfo.OrgName}").FontSize(20).Bold();
                                // Evvatra logo and text (font size 7)
                                c.Item().Row(evvatraRow =>
                                {
                                    // The path is relative, so it is resolved against the process
                                    // working directory when the document is built.
                                    evvatraRow.AutoItem().Width(50).Height(50).Image("wwwroot/img/logo.png");
                                    evvatraRow.ConstantItem(5);
                                    evvatraRow.AutoItem().AlignLeft().Column(evvatraCol =>
                                    {
                                        evvatraCol.Item().Text("Transfer created on EVVATRA.").FontSize(7);
                                        evvatraCol.Item().Text("www.evvatra.example").FontSize(7).Style(TextStyle.Default.FontColor(Colors.Grey.Darken2));
                                    });
                                });
                                c.Item().Text($"Company: {orgInfo.Company}");
                                c.Item().Text($"Address: {orgInfo.AddressLine1}, {orgInfo.City} {orgInfo.State} {orgInfo.ZipPostCode}");
                                c.Item().Text($"Phone: {orgInfo.Phone} | Email: {orgInfo.Email}");
                                c.Item().Text($"ABN: {orgInfo.ABN}");
                                if (!string.IsNullOrEmpty(orgInfo.WebsiteUrl))
                                {
                                    c.Item().Text($"Web: {orgInfo.WebsiteUrl}").FontColor(Colors.Blue.Medium).Underline();
                                }
                                // Job details
                                if (job != null)
                                {
                                    c.Item().Text($"Job Number: {job.JobNumber}");
                                    if (!string.IsNullOrEmpty(job.Client))
                                        c.Item().Text($"Client: {job.Client}");
                                    if (!string.IsNullOrEmpty(job.ClientContact))
                                        c.Item().Text($"Contact: {job.ClientContact}");
                                    if (!string.IsNullOrEmpty(job.Site))
                                        c.Item().Text($"Site: {job.Site}");
                                    if (!string.IsNullOrEmpty(job.SiteContact))
                                        c.Item().Text($"Site Contact: {job.SiteContact}");
                                }
                            });
                            // The relative item takes the leftover width, which pushes the
                            // location and barcode column to the right edge.
                            row.RelativeItem();
                            row.AutoItem().AlignRight().AlignTop().Column(info =>
                            {
                                info.Item().Width(150).AlignCenter().Text(location.Name)
                                    .FontSize(14)
                                    .Bold();
                                // A location without a BarCode prints an empty barcode value
                                // here.
                                info.Item().Text($"{orgInfo.OrgName} Job: {job.JobNumber} - {location.BarCode?.Barcode}")
                                    .FontSize(9)
                                    .Style(TextStyle.Default.FontColor(Colors.Grey.Darken2));
                                // A grey 150 by 70 box reserves the barcode area, so the layout
                                // stays the same whether or not an image is drawn.
                                info.Item().Width(150).Height(70).Background(Colors.Grey.Lighten2).AlignMiddle().AlignCenter().Element(cont =>
                                {
                                    // The null-conditional check means location.BarCode is known
                                    // to be non-null inside this branch.
                                    if (!string.IsNullOrEmpty(location.BarCode?.ImageBase64))
                                    {
                                        try
                                        {
                                            var barcodeBytes = Convert.FromBase64String(location.BarCode.ImageBase64);
                                            cont.Image(barcodeBytes);
                                    }
                                    catch
                                    {
                                        // Invalid Base64 falls back to the same note as a missing
                                        // barcode image.
                                        cont.Text("* Barcode not available.").Style(TextStyle.Default.FontColor(Colors.Grey.Darken2).Italic());
                                    }
                                }
                                else
                                {
                                    cont.Text("* Barcode not available.").Style(TextStyle.Default.FontColor(Colors.Grey.Darken2).Italic());
                                }
                            });
                            info.Item().Text(text =>
                            {
                                text.Span("Page ").FontSize(9).Style(TextStyle.Default.FontColor(Colors.Grey.Darken2));
                                text.CurrentPageNumber().FontSize(9).Style(TextStyle.Default.FontColor(Colors.Grey.Darken2));
                            });
                            info.Item().Text(text =>
                            {
                                text.Span("Created by: ").FontSize(9).Style(TextStyle.Default.FontColor(Colors.Grey.Darken2));
                                text.Span(currentUserFullName).FontSize(9).Bold().Style(TextStyle.Default.FontColor(Colors.Grey.Darken2));
                            });
                            info.Item().Text(text =>
                            {
                                text.Span("Date: ").FontSize(9).Style(TextStyle.Default.FontColor(Colors.Grey.Darken2));
                                // Date and time come from the server's local clock when the
                                // document is built.
                                text.Span($"{DateTime.Now:yyyy-MM-dd}").FontSize(9).Bold().Style(TextStyle.Default.FontColor(Colors.Grey.Darken2));
                                text.Span("  Time: ").FontSize(9).Style(TextStyle.Default.FontColor(Colors.Grey.Darken2));
                                text.Span($"{DateTime.Now:HH:mm}").FontSize(9).Bold().Style(TextStyle.Default.FontColor(Colors.Grey.Darken2));
                            });
                            info.Item().Text(text =>
                            {
                                text.Span($"{orgInfo.OrgName} inventory items at {location.Name} Location.").FontSize(9).Style(TextStyle.Default.FontColor(Colors.Grey.Darken2));
                            });

                            });
                        });

                        // A 10-point spacer sits between the header and the item listing.
                        col.Item().Height(10);

                        // Helper to recursively render items and bundles
                        void RenderItem(ColumnDescriptor col, Item item, int indentLevel)
                        {
                            // Each indent level adds 20 points, so an item at level 2 starts 40
                            // points in and its specifications start 50 points in.
                            col.Item().PaddingLeft(indentLevel * 20).Text(text =>
                            {
                                text.Span(item.ItemType?.Name ?? "Unknown Item Type").Bold().FontSize(11);
                                if (item.ItemType?.Category != null)
                                {
                                    text.Span(" (").FontSize(9).Style(TextStyle.Default.FontColor(Colors.Grey.Darken2));
                                    text.Span(item.ItemType.Category.Name).FontSize(9).Bold().Style(TextStyle.Default.FontColor(Colors.Grey.Darken2));
                                    text.Span(")").FontSize(9).Style(TextStyle.Default.FontColor(Colors.Grey.Darken2));
                                }
                            });
                            // Specifications are printed as Name: Value pairs, with Property used
                            // when the property type is not loaded.
                            if (item.ItemSpecifications.Any())
                            {
                                col.Item().PaddingLeft(indentLevel * 20 + 10).Column(specCol =>
                                {
                                    foreach (var spec in item.ItemSpecifications)
                                    {
                                        specCol.Item().Text(text =>
                                        {
                                            text.Span($"{spec.PropertyType?.Name ?? "Property"}: ").Bold();
                                            text.Span(spec.Value);
                                        });
                                    }
                                });
                            }
                        }
                        void RenderBundle(ColumnDescriptor col, Bundle bundle, int indentLevel)
                        {
                            // Bundle rendering walks the entity's own Items and
                            // InverseParentBundle collections, not the parent-keyed lists in the
                            // dictionary.
                            col.Item().PaddingLeft(indentLevel * 20).Text(text =>
                            {
                                text.Span("Bundle: ").Bold().FontSize(11);
                                text.Span(bundle.Name ?? "Unnamed Bundle").FontSize(11);
                                text.Span(" (Barcode: ").FontSize(9).Style(TextStyle.Default.FontColor(Colors.Grey.Darken2));
                                // A bundle without a barcode record prints N/A instead of a value.
                                text.Span(bundle.BarCode != null ? bundle.BarCode.Barcode.ToString() : "N/A").FontSize(9).Bold().Style(TextStyle.Default.FontColor(Colors.Grey.Darken2));
                                text.Span(")").FontSize(9).Style(TextStyle.Default.FontColor(Colors.Grey.Darken2));
                            });
                            // List items in this bundle
                            var bundleItems = bundle.Items.OrderBy(i => i.Id).ToList();
                            // Bundle contents are ordered by id so the output order is stable
                            // between runs.
                            foreach (var item in bundleItems)
                            {
                                RenderItem(col, item, indentLevel + 1);
                            }
                            // List child bundles recursively
                            var childBundles = bundle.InverseParentBundle.OrderBy(b => b.Id).ToList();
                            // Each child bundle is rendered one level deeper, and its own items
                            // and children follow recursively.
                            foreach (var child in childBundles)
                            {
                                RenderBundle(col, child, indentLevel + 1);
                            }
                        }

                        // Render direct items
                        if (topLevelBundleTotals.TryGetValue(null, out var directItems))
                        {
                            // The null list is read twice: this pass prints only loose items, so
                            // they always come before the bundles even though the bundles were
                            // inserted first.
                            foreach (var obj in directItems)
                            {
                                if (obj is Item item)
                                    RenderItem(col, item, 0);
                            }
                        }
                        // Render top-level bundles and their descendants
                        if (topLevelBundleTotals.TryGetValue(null, out var topLevelObjs))
                        {
                            // The second pass prints only the top-level bundles, each followed by
                            // its nested contents.
                            foreach (var obj in topLevelObjs)
                            {
                                if (obj is Bundle bundle)
                                    RenderBundle(col, bundle, 0);
                            }
                        }
                        // Highlight missing items
                        if (topLevelBundleTotals.TryGetValue(-1, out var missingObjs))
                        {
                            // Missing items are printed flat at indent 0 under a red heading,
                            // without bundle context.
                            col.Item().PaddingTop(8).Text("Missing Items:").Bold().FontSize(12).FontColor(Colors.Red.Darken2);
                            foreach (var obj in missingObjs)
                            {
                                if (obj is Item item)
                                    RenderItem(col, item, 0);
                            }
                        }
                    });
                });
            });
            // Layout and rendering happen here, in memory, producing the whole PDF as a byte
            // array.
            var pdfBytes = pdf.GeneratePdf();
            // Use LocationId in filename for traceability
            var pdfFileName = $"LocationItemsReport_Loc_{locationId}.pdf";
            // Giving a file name makes the response a download with that name instead of an inline
            // view.
            return File(pdfBytes, "application/pdf", pdfFileName);
        }

        /// <summary>
        /// Show transfer confirmation page
        /// </summary>
        public async Task<IActionResult> LocationItemsConfirm(int locationId, bool includeChildLocations = false, bool includeAllDescendants = false)
        {
            var currentUser = await _userManager.GetUserAsync(User);
            // No job is looked up when there is no user or the user has no current job, and the
            // location is not checked against the job. The view then receives null names rather
            // than a 404.
            var job = currentUser?.CurrentJobId != null ? await _jobRepo.GetByIdAsync(currentUser.CurrentJobId.Value) : null;
            var location = await _locationRepo.GetByIdAsync(locationId);
            ViewBag.LocationId = locationId;
            ViewBag.LocationName = location?.Name;
            ViewBag.JobNumber = job?.JobNumber;
            ViewBag.IncludeChildLocations = includeChildLocations;
            ViewBag.IncludeAllDescendants = includeAllDescendants;
            return View();
        }
    }
}
