/*
 * End-to-end tests of the inventory features against the running program: every test shares one
 * FlexApp fixture through the collection, so all tests write to the same database. Each test signs
 * in and seeds its own locations, catalog item and three units with SeedAsync, then drives pages,
 * JSON endpoints or MCP tools over HTTP. It checks the outcome in the responses and by reading the
 * database through QueryAsync. Names carry a random tag, so lookups by name find only the current
 * test's rows. JSON and form calls first load a page to take its antiforgery token.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Flex.Tests;

/// <summary>Inventory: browse, details and history, edit, copy and move, delete and restore, bundles, repair tools, barcodes; the MCP stock and lifecycle tools.</summary>
[Collection(nameof(AppCollection))]
public class InventoryTests(FlexApp app)
{
    /// <summary>Two locations, one catalog item (Color property) and its stock: two units at A, one at B.</summary>
    private sealed record Stock(string Tag, int A, int B, int Template, int[] Items);

    /// <summary>
    /// The catalog item and locations are written straight to the database, but the units are
    /// created through the Items endpoint, so the program's own creation logic builds them. The
    /// returned Items array holds the two A units first and the B unit last, and the tests index it
    /// on that order.
    /// </summary>
    private async Task<Stock> SeedAsync(HttpClient client)
    {
        // The first 8 hex characters of a new Guid are added to every seeded name. Searches and
        // name lookups then match only this test's rows, even though other tests fill the same
        // database.
        var tag = Guid.NewGuid().ToString("N")[..8];
        // The three ids come back as a tuple from one scoped context, so every seeded row is saved
        // in a single SaveChanges.
        var (a, b, template) = await QueryAsync(async db =>
        {
            // The organization is taken from the first-start admin, so the seeded rows belong to
            // the same organization the signed-in client works in.
            var org = (await db.Users.FirstAsync(u => u.Email == FlexApp.AdminEmail)).OrganizationId;
            // The location type must be neither a job site nor a transport vehicle. FirstAsync
            // throws when the organization has no such type, and then every test that seeds fails
            // here.
            var type = await db.LocationTypes.FirstAsync(t => t.OrganizationId == org && !t.IsJobSite && !t.IsTransportVehicle);
            // This local function builds an active location named with the tag. The address is
            // left empty.
            Location Place(string name) => new() { Name = name + " " + tag, Address = "", LocationTypeId = type.Id, OrganizationId = org, Status = LocationStatus.Active };
            var (a, b) = (Place("Bay"), Place("Van"));
            // The catalog item starts with no barcodes and one text property, Color = Red. Later
            // tests find this property on the created units and change or protect it there.
            var drill = new ItemTemplate
            {
                Name = "Drill " + tag, OrganizationId = org, Barcodes = [],
                Properties = [new() { PropertyName = "Color", PropertyValue = "Red", DataType = PropertyDataType.Text }],
            };
            db.AddRange(a, b, drill);
            // SaveChangesAsync fills in the database-generated ids, which are read on the next
            // line.
            await db.SaveChangesAsync();
            return (a.Id, b.Id, drill.Id);
        });
        // Two units are created at A and one at B, for 3 in all. The JSON result is not checked
        // here; the Items query below shows what was made.
        await SendJson(client, "/Items", "/Items/CreateInventoryItems", new { itemTemplateId = template, quantity = 2, locationId = a });
        await SendJson(client, "/Items", "/Items/CreateInventoryItems", new { itemTemplateId = template, quantity = 1, locationId = b });
        // Ordering by Id puts the two units of the first call before the unit of the second,
        // provided ids grow with insertion.
        var items = await QueryAsync(db => db.Items.Where(i => i.TemplateId == template).OrderBy(i => i.Id).Select(i => i.Id).ToArrayAsync());
        return new(tag, a, b, template, items);
    }

    /// <summary>
    /// Each call opens a new DI scope and so a fresh DbContext. It therefore reads what the HTTP
    /// requests wrote, not rows an earlier query tracked. The query must fully materialize its
    /// result inside the delegate, because the context is disposed with the scope as soon as the
    /// await returns.
    /// </summary>
    private async Task<T> QueryAsync<T>(Func<ApplicationDbContext, Task<T>> query)
    {
        using var scope = app.Services.CreateScope();
        return await query(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
    }

    /// <summary>
    /// IgnoreQueryFilters lifts the context's global filters, so an item with IsDeleted set is
    /// still found. Its Properties are loaded as well.
    /// </summary>
    private Task<Item> ItemAsync(int id) => QueryAsync(db => db.Items.IgnoreQueryFilters().Include(i => i.Properties).FirstAsync(i => i.Id == id));

    private static Task<HttpResponseMessage> Post(HttpClient client, string page, string action, Dictionary<string, string> fields) =>
        FlexApp.PostFormAsync(client, page, action, fields);

    /// <summary>A JSON call as the page's script makes it: the page's antiforgery token in the request header.</summary>
    private static async Task<HttpResponseMessage> Send(HttpClient client, string page, string path, object? body, string method = "POST")
    {
        // The regex needs the attributes in exactly the order name, type, value. If the page has
        // no such input, Groups[1].Value is empty and an empty token is sent.
        var token = Regex.Match(await client.GetStringAsync(page), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var request = new HttpRequestMessage(new HttpMethod(method), path) { Content = JsonContent.Create(body) };
        // The token goes in a request header, not a form field, since the body here is JSON.
        request.Headers.Add("RequestVerificationToken", token);
        return await client.SendAsync(request);
    }

    /// <summary>
    /// The whole body is parsed as JSON. An empty or HTML body, such as a redirect or an error
    /// page, makes JsonDocument.Parse throw, and that fails the test at this point.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// This combines Send and Json for endpoints that answer with a JSON object.
    /// </summary>
    private static async Task<JsonElement> SendJson(HttpClient client, string page, string path, object? body, string method = "POST") =>
        await Json(await Send(client, page, path, body, method));

    /// <summary>
    /// This is the form-post counterpart of SendJson: it posts with the token in a form field and
    /// parses the JSON reply.
    /// </summary>
    private static async Task<JsonElement> PostJson(HttpClient client, string page, string action, Dictionary<string, string> fields) =>
        await Json(await Post(client, page, action, fields));

    // ── browse (job 80) ─────────────────────────────────────────────────

    [Fact]
    public async Task Inventory_is_browsed_by_item_location_and_template()
    {
        var client = await app.SignInAsync();
        var s = await SeedAsync(client);

        // The inventory landing page must render its repair-tools section.
        Assert.Contains("Repair tools", await client.GetStringAsync("/Inventory"));
        var cards = await client.GetStringAsync($"/Inventory/SearchInventoryCards?search={s.Tag}");
        // The row for the catalog item shows its name, three empty cells and a count of 3 (2 at
        // Bay plus 1 at Van).
        Assert.Matches($"Drill {s.Tag}</a></td>\\s*<td></td>\\s*<td></td>\\s*<td></td>\\s*<td>3</td>", cards);
        // Filtering by location A leaves only the two Bay units.
        Assert.Contains("<td>2</td>", await client.GetStringAsync($"/Inventory/SearchInventoryCards?search={s.Tag}&locationIds={s.A}"));
        Assert.Contains($"Van {s.Tag}", await client.GetStringAsync("/Inventory/GetInventoryLocationTree"));
        // The stock page lists each location with its unit count in parentheses: Bay holds 2.
        Assert.Contains($"Bay {s.Tag} (2)", await client.GetStringAsync($"/Inventory/ItemStock/{s.Template}"));
        // Stock data filtered to location B must leave out Bay.
        Assert.DoesNotContain($"Bay {s.Tag}", await client.GetStringAsync($"/Inventory/GetItemStockData?itemTemplateId={s.Template}&locationIds={s.B}"));
        Assert.Contains($"Drill {s.Tag}", await client.GetStringAsync($"/Inventory/LegacyIndex?search={s.Tag}"));
        Assert.Contains($"Drill {s.Tag}", await client.GetStringAsync($"/Inventory/GetFilteredInventory?viewMode=template&search={s.Tag}"));
        Assert.Contains("Red", await client.GetStringAsync($"/Inventory/GetInventoryPropertyFilters?locationIds={s.A}"));
        // The grid API counts all 3 units of the catalog item.
        Assert.Equal(3, (await Json(await client.GetAsync($"/api/inventory/grid?itemTemplateId={s.Template}"))).GetProperty("totalCount").GetInt32());
        // An unknown catalog item id on the stock page answers NotFound, not an empty page.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Inventory/ItemStock/999999")).StatusCode);
    }

    // ── details, history, undo and redo (job 81) ────────────────────────

    [Fact]
    public async Task An_item_is_shown_and_an_edit_undone_and_redone()
    {
        var client = await app.SignInAsync();
        var s = await SeedAsync(client);
        var item = s.Items[0];
        // The id of the item's own Color property row is used. This is the row the edit changes
        // and the undo restores.
        var color = (await ItemAsync(item)).Properties.Single(p => p.PropertyName == "Color").Id;

        Assert.Contains($"Bay {s.Tag}", await client.GetStringAsync($"/Inventory/Details/{item}"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Inventory/Details/999999")).StatusCode);
        Assert.Contains($"History of Drill {s.Tag}", await client.GetStringAsync($"/Inventory/History/{item}"));

        // Color changes from Red to Green through a PUT. That change is the newest entry in the
        // item's history.
        await SendJson(client, "/Inventory", "/Inventory/ChangePropertyValue", new { PropertyId = color, NewValue = "Green" }, "PUT");
        var history = await Json(await client.GetAsync($"/Inventory/GetItemHistory?itemId={item}"));
        // The first history entry is taken as the change just made. Undo and redo below both work
        // on this action id.
        var action = history.GetProperty("history")[0].GetProperty("id").GetInt32();
        // Undo must report success and put the value back to Red in the database, not just in the
        // reply.
        Assert.True((await SendJson(client, "/Inventory", "/Inventory/UndoAction", new { ActionId = action })).GetProperty("success").GetBoolean());
        Assert.Equal("Red", (await ItemAsync(item)).Properties.Single(p => p.Id == color).PropertyValue);
        // After the undo, the item's undo/redo state must offer a redo.
        Assert.True((await Json(await client.GetAsync($"/Inventory/GetUndoRedoState?itemId={item}"))).GetProperty("canRedo").GetBoolean());
        // Redo reapplies the same action, so the value is Green again.
        await SendJson(client, "/Inventory", "/Inventory/RedoAction", new { ActionId = action });
        Assert.Equal("Green", (await ItemAsync(item)).Properties.Single(p => p.Id == color).PropertyValue);
        // An unknown action id gives success false in a normal JSON reply, not an error status.
        Assert.False((await SendJson(client, "/Inventory", "/Inventory/UndoAction", new { ActionId = 999999 })).GetProperty("success").GetBoolean());
    }

    // ── edit (job 82) ───────────────────────────────────────────────────

    [Fact]
    public async Task An_item_is_edited_through_the_edit_page()
    {
        var client = await app.SignInAsync();
        var s = await SeedAsync(client);
        // item is the first unit at Bay and other is the unit at Van. Other is made a child of
        // item below.
        var (item, other) = (s.Items[0], s.Items[2]);
        var category = await QueryAsync(async db =>
        {
            // The category is created in the item's organization so that it can be applied to the
            // item.
            var c = new ItemCategory { Name = "Tools " + s.Tag, Description = "", OrganizationId = (await db.Items.FindAsync(item))!.OrganizationId };
            db.Add(c);
            await db.SaveChangesAsync();
            return c.Id;
        });
        var page = $"/Inventory/Edit/{item}";

        Assert.Contains($"value=\"Drill {s.Tag}\"", await client.GetStringAsync(page));
        // A rename answers OK. An empty name is refused with BadRequest and leaves the earlier
        // rename in place.
        Assert.Equal(HttpStatusCode.OK, (await Send(client, page, "/Inventory/ChangeItemName", new { ItemId = item, NewName = "Drill one " + s.Tag }, "PUT")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, page, "/Inventory/ChangeItemName", new { ItemId = item, NewName = "" }, "PUT")).StatusCode);
        await Send(client, page, "/Inventory/ChangeItemDescription", new { ItemId = item, NewDescription = "Chuck worn" }, "PUT");
        // Other becomes a child of item, which the asserts after the edits confirm.
        Assert.Equal(HttpStatusCode.OK, (await Send(client, page, "/Inventory/ChangeItemParent", new { ItemId = other, NewParentItemId = item }, "PUT")).StatusCode);
        // Making item a child of its own child would close a loop, so the call is refused with
        // BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, page, "/Inventory/ChangeItemParent", new { ItemId = item, NewParentItemId = other }, "PUT")).StatusCode);
        await Send(client, page, "/Inventory/ApplyCategoryToItem", new { ItemId = item, CategoryId = category });

        // The item is reloaded with its categories to check name, description and the single
        // category applied.
        var edited = await QueryAsync(db => db.Items.Include(i => i.Categories).FirstAsync(i => i.Id == item));
        Assert.Equal(("Drill one " + s.Tag, "Chuck worn"), (edited.Name, edited.Description));
        Assert.Equal(category, edited.Categories.Single().Id);
        Assert.Equal(item, (await ItemAsync(other)).ParentItemId);
        // The refreshed edit view must show the new category.
        Assert.Contains($"Tools {s.Tag}", await client.GetStringAsync($"/Inventory/GetRefreshedEditView/{item}"));
        // A new property row can be rendered for the item at the given index.
        Assert.Contains("property-row", await client.GetStringAsync($"/Inventory/GetNewPropertyRow?itemId={item}&index=1"));

        // A property the item has from its catalog item is not deleted on the item.
        var color = (await ItemAsync(item)).Properties.Single(p => p.PropertyName == "Color").Id;
        // Deleting the property the item got from its catalog item must not answer OK. The next
        // line checks that the row is still in the database.
        Assert.NotEqual(HttpStatusCode.OK, (await Send(client, page, $"/Inventory/DeleteProperty?propertyId={color}", null, "DELETE")).StatusCode);
        Assert.True(await QueryAsync(db => db.ItemProperties.AnyAsync(p => p.Id == color)));
    }

    // ── create, copy and quick move (job 83) ────────────────────────────

    [Fact]
    public async Task Items_are_copied_and_moved()
    {
        var client = await app.SignInAsync();
        var s = await SeedAsync(client);
        var item = s.Items[0];
        var form = new Dictionary<string, string> { ["OriginalItemId"] = item.ToString(), ["OriginalItemName"] = "Drill", ["Name"] = "Copy " + s.Tag, ["LocationId"] = s.B.ToString() };

        // The copy form is posted with the token from the copy page. On success the reply
        // redirects to the catalog item's stock page.
        var copied = await Post(client, $"/Inventory/Copy/{item}", "/Inventory/Copy", form);
        Assert.Equal($"/Inventory/ItemStock/{s.Template}", copied.Headers.Location?.OriginalString);
        // SingleAsync also proves that exactly one copy with that name exists, placed at Van.
        Assert.Equal(s.B, await QueryAsync(db => db.Items.Where(i => i.Name == "Copy " + s.Tag).Select(i => i.LocationId).SingleAsync()));
        form["LocationId"] = "999999";
        // With an unknown location id, the form comes back with an error message and no redirect.
        Assert.Contains("The selected location was not found.", await (await Post(client, $"/Inventory/Copy/{item}", "/Inventory/Copy", form)).Content.ReadAsStringAsync());
        // The JSON copy call makes as many copies as Quantity asks for, here 2. LocationId is sent
        // as a string.
        var ajax = await SendJson(client, "/Inventory", "/Inventory/CopyAjax", new { OriginalItemId = item, Name = "Twin " + s.Tag, LocationId = s.A.ToString(), Quantity = 2 });
        Assert.Equal(2, ajax.GetProperty("copiedItems").GetArrayLength());

        // A quick move to a known location succeeds. A move to an unknown one reports failure in
        // the JSON reply.
        Assert.True((await SendJson(client, "/Inventory", "/Inventory/QuickMoveAjax", new { ItemId = item, LocationId = s.B })).GetProperty("success").GetBoolean());
        Assert.False((await SendJson(client, "/Inventory", "/Inventory/QuickMoveAjax", new { ItemId = item, LocationId = 999999 })).GetProperty("success").GetBoolean());
        // All three seeded units are moved to Bay in one call. The count below excludes the
        // copies, because it filters on the seeded ids.
        await SendJson(client, "/Inventory", "/Inventory/BulkQuickMoveAjax", new { ItemIds = s.Items, LocationId = s.A });
        Assert.Equal(3, await QueryAsync(db => db.Items.CountAsync(i => s.Items.Contains(i.Id) && i.LocationId == s.A)));

        // Creating from a catalog item only redirects to the catalog item's create page. An
        // unknown id gives NotFound.
        Assert.Equal($"/ItemTemplates/CreateItem/{s.Template}", (await client.GetAsync($"/Inventory/CreateFromTemplate/{s.Template}")).Headers.Location?.OriginalString);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Inventory/CreateFromTemplate/999999")).StatusCode);

        // An item is not moved under its own child.
        await Send(client, "/Inventory", "/Inventory/ChangeItemParent", new { ItemId = s.Items[1], NewParentItemId = item }, "PUT");
        // The preceding call makes Items[1] a child of item. Setting item's parent to that child
        // must fail even with ForceUpdate, and item keeps no parent.
        Assert.False((await SendJson(client, "/Inventory", "/Inventory/UpdateItemParentWithImpact", new { ItemId = item, NewParentId = s.Items[1], ForceUpdate = true })).GetProperty("success").GetBoolean());
        Assert.Null((await ItemAsync(item)).ParentItemId);
    }

    // ── delete, restore, permanent delete (job 84) ──────────────────────

    [Fact]
    public async Task Items_are_deleted_restored_and_purged()
    {
        var client = await app.SignInAsync();
        var s = await SeedAsync(client);
        // The first unit becomes the parent of the second. The third stays loose and is used for
        // the bulk-delete paths.
        var (parent, child, third) = (s.Items[0], s.Items[1], s.Items[2]);
        await Send(client, "/Inventory", "/Inventory/ChangeItemParent", new { ItemId = child, NewParentItemId = parent }, "PUT");

        // The delete page warns that the item has one item below it.
        Assert.Contains("1 items below it", await client.GetStringAsync($"/Inventory/Delete/{parent}"));
        // deleteChildren=true soft-deletes the child along with the parent. The form post answers
        // with a redirect.
        var deleted = await Post(client, $"/Inventory/Delete/{parent}", $"/Inventory/Delete/{parent}", new() { ["deleteChildren"] = "true" });
        Assert.Equal(HttpStatusCode.Redirect, deleted.StatusCode);
        Assert.True((await ItemAsync(child)).IsDeleted);
        Assert.Contains($"Drill {s.Tag}", await client.GetStringAsync("/Inventory/DeletedItems"));
        // restoreDescendants=true brings the child back together with the parent.
        await Post(client, "/Inventory/DeletedItems", "/Inventory/Restore", new() { ["id"] = parent.ToString(), ["restoreDescendants"] = "true" });
        Assert.False((await ItemAsync(child)).IsDeleted);
        Assert.Equal(HttpStatusCode.NotFound, (await Post(client, "/Inventory/DeletedItems", "/Inventory/Restore", new() { ["id"] = "999999" })).StatusCode);

        // A bulk delete with a single id soft-deletes the third unit.
        await Post(client, $"/Inventory/ItemStock/{s.Template}", "/Inventory/BulkDelete", new() { ["itemIds"] = third.ToString() });
        Assert.True((await ItemAsync(third)).IsDeleted);
        // The JSON delete marks the child deleted again. The bulk JSON delete does the same for
        // the parent.
        Assert.True((await SendJson(client, "/Inventory", "/Inventory/DeleteAjax", new { ItemId = child })).GetProperty("success").GetBoolean());
        await SendJson(client, "/Inventory", "/Inventory/BulkDeleteAjax", new { ItemIds = new[] { parent } });
        // An empty id list is refused with success false.
        Assert.False((await SendJson(client, "/Inventory", "/Inventory/BulkDeleteAjax", new { ItemIds = Array.Empty<int>() })).GetProperty("success").GetBoolean());

        // Permanent deletes remove the rows outright: even with the filters lifted, none of the
        // three seeded ids remain.
        await Post(client, "/Inventory/DeletedItems", "/Inventory/PermanentDelete", new() { ["id"] = child.ToString() });
        await Post(client, "/Inventory/DeletedItems", "/Inventory/BulkPermanentDelete", new() { ["selectedItems"] = $"{parent},{third}" });
        Assert.Equal(0, await QueryAsync(db => db.Items.IgnoreQueryFilters().CountAsync(i => s.Items.Contains(i.Id))));
        // An empty selection deletes nothing, and the next load of the deleted-items page shows
        // the message.
        await Post(client, "/Inventory/DeletedItems", "/Inventory/BulkPermanentDelete", new() { ["selectedItems"] = "" });
        Assert.Contains("No items were selected", await client.GetStringAsync("/Inventory/DeletedItems"));
        // The token comes from /Inventory. An unknown id on the delete action answers NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await Post(client, "/Inventory", "/Inventory/Delete/999999", new())).StatusCode);
    }

    /// <summary>
    /// The chain top &gt; middle &gt; low is deleted in the middle without its children and
    /// restored twice. The test checks that the restored item's parent, and any child that was let
    /// go, come back only while they still fit.
    /// </summary>
    [Fact]
    public async Task A_restored_item_keeps_its_live_parent_and_gets_back_the_children_its_delete_let_go()
    {
        var client = await app.SignInAsync();
        var s = await SeedAsync(client);
        var (top, middle, low) = (s.Items[0], s.Items[1], s.Items[2]);
        await Send(client, "/Inventory", "/Inventory/ChangeItemParent", new { ItemId = middle, NewParentItemId = top }, "PUT");
        await Send(client, "/Inventory", "/Inventory/ChangeItemParent", new { ItemId = low, NewParentItemId = middle }, "PUT");

        // Deleting middle without its children detaches low, so low's parent becomes null.
        await Post(client, $"/Inventory/Delete/{middle}", $"/Inventory/Delete/{middle}", new() { ["deleteChildren"] = "false" });
        Assert.Null((await ItemAsync(low)).ParentItemId);
        await Post(client, "/Inventory/DeletedItems", "/Inventory/Restore", new() { ["id"] = middle.ToString() });

        // After restore, middle is under top again and low is under middle again.
        Assert.Equal(top, (await ItemAsync(middle)).ParentItemId);
        Assert.Equal(middle, (await ItemAsync(low)).ParentItemId);

        // A child let go and since moved under another live parent stays there.
        await Post(client, $"/Inventory/Delete/{middle}", $"/Inventory/Delete/{middle}", new() { ["deleteChildren"] = "false" });
        // While middle is deleted, low is moved under top. Restoring middle must then leave low
        // where it is.
        await Send(client, "/Inventory", "/Inventory/ChangeItemParent", new { ItemId = low, NewParentItemId = top }, "PUT");
        await Post(client, "/Inventory/DeletedItems", "/Inventory/Restore", new() { ["id"] = middle.ToString() });
        Assert.Equal(top, (await ItemAsync(low)).ParentItemId);
    }

    /// <summary>
    /// A user with only the plain User role signs in and tries to delete an item. The test checks
    /// that this is refused and nothing changes.
    /// </summary>
    [Fact]
    public async Task Deleting_an_item_needs_the_manage_inventory_right()
    {
        var client = await app.SignInAsync();
        var s = await SeedAsync(client);
        var email = $"viewer{s.Tag}@flex.test";
        using (var scope = app.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
            // The viewer is created in the seeded item's organization with a confirmed e-mail and
            // an active account, so the sign-in below succeeds.
            var viewer = new ApplicationUser { UserName = email, Email = email, EmailConfirmed = true, FirstName = "View", LastName = "Only", IsActive = true, OrganizationId = (await ItemAsync(s.Items[0])).OrganizationId, SyncId = Guid.NewGuid() };
            Assert.True((await users.CreateAsync(viewer, FlexApp.AdminPassword)).Succeeded);
            await users.AddToRoleAsync(viewer, FlexRoles.User);
        }
        var viewerClient = await app.SignInAsync(email, FlexApp.AdminPassword);

        // The token comes from /Inventory as the viewer. The delete answers with a redirect to the
        // access-denied page.
        var refused = await Post(viewerClient, "/Inventory", $"/Inventory/Delete/{s.Items[0]}", new());
        Assert.Contains("/Account/AccessDenied", refused.Headers.Location?.OriginalString);
        // The item must still not be marked deleted after the refused call.
        Assert.False((await ItemAsync(s.Items[0])).IsDeleted);
    }

    // ── bundles (job 85) ────────────────────────────────────────────────

    [Fact]
    public async Task A_bundle_is_shown_and_broken()
    {
        var client = await app.SignInAsync();
        var s = await SeedAsync(client);
        // The bundle and a new bundle template are written directly. The three units are then tied
        // to the bundle with one database-side update.
        var bundle = await QueryAsync(async db =>
        {
            var org = (await db.Items.FindAsync(s.Items[0]))!.OrganizationId;
            var kit = new Bundle { Name = "Kit " + s.Tag, BundleTemplate = new BundleTemplate { Name = "Kit", OrganizationId = org }, LocationId = s.A, OrganizationId = org, CreatedDate = DateTime.UtcNow };
            db.Add(kit);
            await db.SaveChangesAsync();
            // ExecuteUpdateAsync runs as one SQL UPDATE and bypasses the change tracker, which is
            // why the kit must already be saved and have its id.
            await db.Items.Where(i => s.Items.Contains(i.Id)).ExecuteUpdateAsync(u => u.SetProperty(i => i.BundleId, kit.Id));
            return kit.Id;
        });

        Assert.Contains($"Bundle Kit {s.Tag}", await client.GetStringAsync($"/Inventory/BundleDetails/{bundle}"));
        // Breaking the bundle releases all 3 units and clears their BundleId.
        var broken = await PostJson(client, "/Inventory", "/Inventory/BreakBundle", new() { ["bundleId"] = bundle.ToString() });
        Assert.Contains("3 items have been released", broken.GetProperty("message").GetString());
        Assert.Null((await ItemAsync(s.Items[0])).BundleId);
        // Breaking the same bundle again reports success false.
        Assert.False((await PostJson(client, "/Inventory", "/Inventory/BreakBundle", new() { ["bundleId"] = bundle.ToString() })).GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Inventory/BundleDetails/999999")).StatusCode);
    }

    // ── repair tools (job 86) ───────────────────────────────────────────

    [Fact]
    public async Task Repair_tools_break_parent_cycles()
    {
        // The test forces a parent loop into the database and checks that the repair tool cuts it.
        var client = await app.SignInAsync();
        var s = await SeedAsync(client);
        await QueryAsync(async db =>
        {
            // The two units are pointed at each other (0 → 1 → 0) with direct updates. The edit
            // endpoints refuse such a loop.
            await db.Items.Where(i => i.Id == s.Items[0]).ExecuteUpdateAsync(u => u.SetProperty(i => i.ParentItemId, s.Items[1]));
            return await db.Items.Where(i => i.Id == s.Items[1]).ExecuteUpdateAsync(u => u.SetProperty(i => i.ParentItemId, s.Items[0]));
        });

        var fixedCycles = await PostJson(client, "/Inventory", "/Inventory/FixCircularReferences", new());
        // Only at least one fix is required. The next line checks that at least one of the two
        // parent links is now null.
        Assert.True(fixedCycles.GetProperty("fixedCount").GetInt32() >= 1);
        Assert.Contains(null, new[] { (await ItemAsync(s.Items[0])).ParentItemId, (await ItemAsync(s.Items[1])).ParentItemId });
        // The bundle-template repair answers with a redirect.
        Assert.Equal(HttpStatusCode.Redirect, (await Post(client, "/Inventory", "/Inventory/FixBundleItemTemplates", new())).StatusCode);
        // A post without an antiforgery token is refused with BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/Inventory/FixCircularReferences", null)).StatusCode);
    }

    // ── barcodes (job 87) ───────────────────────────────────────────────

    [Fact]
    public async Task Barcodes_are_kept_on_stock_items()
    {
        var client = await app.SignInAsync();
        var s = await SeedAsync(client);
        var item = s.Items[0].ToString();

        // The added barcode's id is kept: it later becomes the primary barcode and must be the
        // only one left.
        var added = await PostJson(client, "/Inventory", "/Inventory/AddBarcode", new() { ["itemId"] = item, ["barcodeValue"] = "BC" + s.Tag, ["barcodeType"] = "CODE128" });
        var barcode = added.GetProperty("barcode").GetProperty("id").GetInt32().ToString();
        // The same value on another unit is reported back as a conflict.
        Assert.True((await PostJson(client, "/Inventory", "/Inventory/AddBarcode", new() { ["itemId"] = s.Items[1].ToString(), ["barcodeValue"] = "BC" + s.Tag, ["barcodeType"] = "CODE128" })).GetProperty("hasConflict").GetBoolean());
        // A generated internal barcode starts with "INT-". It is removed again below.
        var generated = await PostJson(client, "/Inventory", "/Inventory/GenerateInternalBarcode", new() { ["itemId"] = item });
        Assert.StartsWith("INT-", generated.GetProperty("barcode").GetProperty("barcodeValue").GetString());
        Assert.True((await PostJson(client, "/Inventory", "/Inventory/SetPrimaryBarcode", new() { ["barcodeId"] = barcode, ["itemId"] = item })).GetProperty("success").GetBoolean());
        Assert.True((await PostJson(client, "/Inventory", "/Inventory/RemoveBarcode", new() { ["barcodeId"] = generated.GetProperty("barcode").GetProperty("id").GetInt32().ToString() })).GetProperty("success").GetBoolean());

        var barcodes = await Json(await client.GetAsync($"/Inventory/GetItemBarcodes?itemId={item}"));
        // After the generated one is removed, only the added barcode remains, and it is primary.
        Assert.Equal(("BC" + s.Tag, true), (barcodes[0].GetProperty("barcodeValue").GetString(), barcodes[0].GetProperty("isPrimary").GetBoolean()));
        Assert.Equal(1, barcodes.GetArrayLength());
        Assert.Contains("CODE128", await client.GetStringAsync("/Inventory/GetBarcodeTypes"));
        // Removing an unknown barcode gives success false. Adding to an unknown item answers
        // NotFound.
        Assert.False((await PostJson(client, "/Inventory", "/Inventory/RemoveBarcode", new() { ["barcodeId"] = "999999" })).GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await Post(client, "/Inventory", "/Inventory/AddBarcode", new() { ["itemId"] = "999999", ["barcodeValue"] = "x", ["barcodeType"] = "SKU" })).StatusCode);
    }

    /// <summary>
    /// Barcodes are handled through both the Items and the ItemTemplates endpoints. The test checks
    /// that a barcode added on the catalog item reaches its units.
    /// </summary>
    [Fact]
    public async Task Barcodes_are_kept_on_catalog_items_and_templates()
    {
        var client = await app.SignInAsync();
        var s = await SeedAsync(client);
        var template = s.Template.ToString();

        Assert.True((await PostJson(client, "/Items", "/Items/AddBarcode", new() { ["itemTemplateId"] = template, ["barcodeValue"] = "SKU" + s.Tag, ["barcodeType"] = "SKU" })).GetProperty("success").GetBoolean());
        Assert.True((await PostJson(client, "/Items", "/Items/GenerateInternalBarcode", new() { ["itemTemplateId"] = template })).GetProperty("success").GetBoolean());
        var onItems = await Json(await client.GetAsync($"/api/Items/{template}/barcodes"));
        // The generated barcode is found by its type, "Internal", in the catalog item's barcode
        // list.
        var internalId = onItems.EnumerateArray().First(b => b.GetProperty("barcodeType").GetString() == "Internal").GetProperty("id").GetInt32().ToString();
        Assert.True((await PostJson(client, "/Items", "/Items/SetPrimaryBarcode", new() { ["barcodeId"] = internalId, ["itemTemplateId"] = template })).GetProperty("success").GetBoolean());
        // The internal barcode is made primary and then removed; both steps must report success.
        Assert.True((await PostJson(client, "/Items", "/Items/RemoveBarcodeFromTemplate", new() { ["barcodeId"] = internalId })).GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await Post(client, "/Items", "/Items/AddBarcode", new() { ["itemTemplateId"] = "999999", ["barcodeValue"] = "x", ["barcodeType"] = "SKU" })).StatusCode);

        // The UPC barcode is added through the ItemTemplates endpoints, made primary and then
        // removed. The template's list must no longer hold it.
        var upc = await PostJson(client, "/ItemTemplates", "/ItemTemplates/AddBarcode", new() { ["templateId"] = template, ["barcodeValue"] = "UPC" + s.Tag, ["barcodeType"] = "UPC" });
        var upcId = upc.GetProperty("barcode").GetProperty("id").GetInt32().ToString();
        Assert.True((await PostJson(client, "/ItemTemplates", "/ItemTemplates/SetPrimaryBarcode", new() { ["barcodeId"] = upcId, ["templateId"] = template })).GetProperty("success").GetBoolean());
        Assert.True((await PostJson(client, "/ItemTemplates", "/ItemTemplates/GenerateInternalBarcode", new() { ["templateId"] = template })).GetProperty("success").GetBoolean());
        Assert.True((await PostJson(client, "/ItemTemplates", "/ItemTemplates/RemoveBarcode", new() { ["barcodeId"] = upcId })).GetProperty("success").GetBoolean());
        var onTemplate = await Json(await client.GetAsync($"/api/ItemTemplates/{template}/barcodes"));
        Assert.DoesNotContain(onTemplate.EnumerateArray(), b => b.GetProperty("barcodeValue").GetString() == "UPC" + s.Tag);
        // The SKU added on the catalog item must appear among the barcodes of its first unit.
        Assert.Contains("SKU" + s.Tag, await QueryAsync(db => db.ItemBarcodes.Where(b => b.ItemId == s.Items[0]).Select(b => b.BarcodeValue).ToListAsync()));
        Assert.Equal(HttpStatusCode.NotFound, (await Post(client, "/ItemTemplates", "/ItemTemplates/AddBarcode", new() { ["templateId"] = "999999", ["barcodeValue"] = "x", ["barcodeType"] = "UPC" })).StatusCode);
    }

    /// <summary>
    /// One barcode value, taken from the first seed's tag, is added to the first catalog item. It
    /// is then added to the second catalog item, once without and once with forceAdd.
    /// </summary>
    [Fact]
    public async Task A_barcode_another_catalog_item_holds_is_added_to_a_template_only_when_confirmed()
    {
        var client = await app.SignInAsync();
        // Two separate seeds give two catalog items, each with its own units.
        var (s, t) = (await SeedAsync(client), await SeedAsync(client));
        Dictionary<string, string> Add(int template, string type, bool force = false) =>
            new() { ["itemTemplateId"] = template.ToString(), ["barcodeValue"] = "BC" + s.Tag, ["barcodeType"] = type, ["forceAdd"] = force.ToString() };

        Assert.True((await PostJson(client, "/Items", "/Items/AddBarcodeToItemTemplate", Add(s.Template, "SKU"))).GetProperty("ok").GetBoolean());
        // Without forceAdd, the second catalog item is refused with ok false, and the reply names
        // the catalog item that already holds the value.
        var conflict = await PostJson(client, "/Items", "/Items/AddBarcodeToItemTemplate", Add(t.Template, "UPC"));
        Assert.False(conflict.GetProperty("ok").GetBoolean());
        Assert.Equal("Drill " + s.Tag, conflict.GetProperty("conflictingItemName").GetString());
        // With forceAdd the value is added anyway, and it reaches the second catalog item's first
        // unit.
        Assert.True((await PostJson(client, "/Items", "/Items/AddBarcodeToItemTemplate", Add(t.Template, "UPC", force: true))).GetProperty("ok").GetBoolean());
        Assert.Contains("BC" + s.Tag, await QueryAsync(db => db.ItemBarcodes.Where(b => b.ItemId == t.Items[0]).Select(b => b.BarcodeValue).ToListAsync()));
    }

    // ── inventory check (Reports/DebugInventoryCounts) ──────────────────

    [Fact]
    public async Task The_inventory_check_counts_stock_and_its_value_by_location()
    {
        // The check is read before and after seeding, and only the differences are compared,
        // because other tests add stock to the same database.
        var client = await app.SignInAsync();
        async Task<JsonElement> Check() => await Json(await client.GetAsync("/Reports/DebugInventoryCounts"));
        var before = await Check();
        var s = await SeedAsync(client);
        await QueryAsync(db =>
        {
            // A Cost of 12 is given to the two Bay units only, so the value grows by 2 × 12 = 24.
            db.ItemProperties.AddRange(s.Items[..2].Select(i => new ItemProperty { ItemId = i, PropertyName = "Cost", PropertyValue = "12" }));
            return db.SaveChangesAsync();
        });

        var after = await Check();
        // The three seeded units raise the expected count by 3.
        Assert.Equal(3, after.GetProperty("expectedInventoryCount").GetInt32() - before.GetProperty("expectedInventoryCount").GetInt32());
        Assert.Equal(24m, after.GetProperty("expectedInventoryValue").GetDecimal() - before.GetProperty("expectedInventoryValue").GetDecimal());
        var bay = after.GetProperty("itemsByLocationBreakdown").EnumerateArray().Single(l => l.GetProperty("locationName").GetString() == "Bay " + s.Tag);
        // Bay alone shows the 2 units and their 24 in cost.
        Assert.Equal((2, 24m), (bay.GetProperty("count").GetInt32(), bay.GetProperty("totalCost").GetDecimal()));
    }

    // ── MCP stock and lifecycle tools ───────────────────────────────────

    private static async Task<JsonElement> McpAsync(HttpClient client, string tool, object arguments)
    {
        // The tool call is sent as a JSON-RPC "tools/call" request to /mcp.
        var request = new HttpRequestMessage(HttpMethod.Post, "/mcp")
        {
            Content = JsonContent.Create(new { jsonrpc = "2.0", id = 1, method = "tools/call", @params = new { name = tool, arguments } })
        };
        // Both media types are accepted, so the server may answer with plain JSON or with a
        // server-sent event stream.
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        var body = await (await client.SendAsync(request)).Content.ReadAsStringAsync();
        // "data: " prefixes are stripped, and the first line that starts with '{' is taken. This
        // reads both reply forms the same way.
        var json = body.Split('\n').Select(l => l.StartsWith("data: ") ? l[6..] : l).First(l => l.StartsWith('{'));
        // A reply without "result", such as a JSON-RPC error, throws here and fails the test.
        return JsonDocument.Parse(json).RootElement.GetProperty("result");
    }

    /// <summary>
    /// This reads the text of the first content block of a tool result.
    /// </summary>
    private static string Text(JsonElement result) => result.GetProperty("content")[0].GetProperty("text").GetString()!;

    /// <summary>
    /// Units are counted through the context's query filters, unlike ItemAsync. Units removed by a
    /// stock change therefore no longer count, if they were only marked deleted.
    /// </summary>
    private Task<int> OnHandAsync(Stock s, int location) =>
        QueryAsync(db => db.Items.CountAsync(i => i.TemplateId == s.Template && i.LocationId == location));

    /// <summary>
    /// Stock is adjusted and moved through MCP tools with an API key. Counts are followed per
    /// location: A starts at 2 and B at 1.
    /// </summary>
    [Fact]
    public async Task Mcp_stock_tools_adjust_and_move_stock()
    {
        var s = await SeedAsync(await app.SignInAsync());
        var mcp = await app.ApiClientAsync("ViewInventory", "ManageInventory");

        // The tools take the catalog item id as itemId. +2 at B makes 3 there; moving 1 from B to
        // A gives A 3 and B 2.
        Assert.Contains("Added 2", Text(await McpAsync(mcp, "adjust_stock", new { itemId = s.Template, delta = 2, locationId = s.B })));
        Assert.Contains("Moved 1", Text(await McpAsync(mcp, "move_stock", new { itemId = s.Template, fromLocationId = s.B, quantity = 1, toLocationId = s.A })));
        Assert.Equal((3, 2), (await OnHandAsync(s, s.A), await OnHandAsync(s, s.B)));
        var batch = new object[] { new { action = "Adjust", itemId = s.Template, delta = -1, locationId = s.A },
                                   new { action = "Move", itemId = s.Template, fromLocationId = s.B, toLocationId = s.A, quantity = 2 } };
        // The batch runs −1 at A (3 → 2) and then moves 2 from B to A, ending at A 4 and B 0.
        Assert.Contains("Applied 2", Text(await McpAsync(mcp, "apply_stock_batch", new { operations = batch })));
        Assert.Equal((4, 0), (await OnHandAsync(s, s.A), await OnHandAsync(s, s.B)));

        // A delta of 0 comes back as a tool error.
        Assert.True((await McpAsync(mcp, "adjust_stock", new { itemId = s.Template, delta = 0, locationId = s.A })).GetProperty("isError").GetBoolean());
        // Moving 5 from the empty B is refused, and the message names the quantity.
        Assert.Contains("cannot move 5", Text(await McpAsync(mcp, "move_stock", new { itemId = s.Template, fromLocationId = s.B, quantity = 5, toLocationId = s.A })));
        var readOnly = await app.ApiClientAsync("ViewInventory");
        // A key with only ViewInventory is refused, and the message names the missing
        // ManageInventory right.
        Assert.Contains("ManageInventory", Text(await McpAsync(readOnly, "adjust_stock", new { itemId = s.Template, delta = 1, locationId = s.A })));
    }

    /// <summary>A change log that is down: every write throws.</summary>
    public class DownChangeLog : System.Reflection.DispatchProxy
    {
        /// <summary>
        /// Every interface method throws synchronously, including methods that return a Task, so
        /// the caller meets the failure at the call rather than at an await.
        /// </summary>
        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args) => throw new InvalidOperationException("change log down");
    }

    /// <summary>
    /// Stock changes must still count as done when the change log fails. The proxy stands in for
    /// the change log of a service built directly.
    /// </summary>
    [Fact]
    public async Task Stock_removed_or_moved_is_reported_done_when_only_its_journal_fails()
    {
        var s = await SeedAsync(await app.SignInAsync());
        using var scope = app.Services.CreateScope();
        var actor = await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Users.FirstAsync(u => u.Email == FlexApp.AdminEmail);
        // ActivatorUtilities takes the other constructor arguments from the scope. The failing
        // proxy fills the IChangeLogService parameter.
        var stock = ActivatorUtilities.CreateInstance<Flex.Services.InventoryAdjustmentService>(scope.ServiceProvider,
            System.Reflection.DispatchProxy.Create<Flex.Services.IChangeLogService, DownChangeLog>());

        // −1 at A leaves 1 there, and moving that 1 to B leaves A 0 and B 2.
        var removed = await stock.AdjustAsync(s.Template, s.A, -1, null, actor);
        var moved = await stock.MoveAsync(s.Template, s.A, s.B, 1, null, actor);
        // Only the prefixes are compared: "Removed 1" has 9 characters and "Moved 1" has 7. A
        // shorter message would make the slice throw.
        Assert.Equal(("Removed 1", "Moved 1"), (removed.Message[..9], moved.Message[..7]));
        Assert.Equal((0, 2), (await OnHandAsync(s, s.A), await OnHandAsync(s, s.B)));
    }

    [Fact]
    public async Task Mcp_deactivates_a_catalog_item()
    {
        // The catalog item is deactivated through an MCP tool.
        var s = await SeedAsync(await app.SignInAsync());
        var mcp = await app.ApiClientAsync("ViewInventory", "ManageInventory");

        Assert.Contains("deactivated", Text(await McpAsync(mcp, "deactivate_item", new { itemId = s.Template })));
        // The catalog item is only marked deleted, so it is read with the filters lifted.
        Assert.True(await QueryAsync(db => db.ItemTemplates.IgnoreQueryFilters().Where(t => t.Id == s.Template).Select(t => t.IsDeleted).SingleAsync()));
        // An unknown id is answered with a "does not exist" message.
        Assert.Contains("does not exist", Text(await McpAsync(mcp, "deactivate_item", new { itemId = 999999 })));
    }
}
