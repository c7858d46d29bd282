/*
 * Runs the catalog end to end against the shared app fixture and checks the results in its
 * database. Most tests first call SeedAsync, which stores one storage location and two item
 * templates whose names carry a random eight-character tag, so searches and assertions only match
 * that test's rows. A test signs in as the admin and drives the app's pages, form posts and JSON
 * endpoints over HttpClient. It then reads the stored rows back through QueryAsync, which opens a
 * fresh scoped ApplicationDbContext for each read. JSON calls first fetch a page to copy its
 * antiforgery token into a header (Send), while REST and MCP calls go through an API-key client
 * and send an Idempotency-Key instead. A few tests resolve services straight from the app's
 * service provider and call them without HTTP.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Flex.Tests;

/// <summary>The catalog: items, item templates, similar items, pricing, add-ons, template builders; REST items and the MCP item tools.</summary>
[Collection(nameof(AppCollection))]
public class CatalogTests(FlexApp app)
{
    /// <summary>
    /// Names the tag and the database ids of the rows SeedAsync stores: the location and the Table
    /// and Chair templates.
    /// </summary>
    private sealed record Catalog(string Tag, int Location, int Table, int Chair);

    /// <summary>A storage location and two catalog items (Cost, Unit Price and Color properties), named apart by a tag.</summary>
    private async Task<Catalog> SeedAsync()
    {
        // A new scope gives this method its own scoped DbContext, which is disposed when the
        // method returns.
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Every seeded row takes the admin user's organization, so the signed-in admin sees it on
        // every screen. FirstAsync throws if the admin user does not exist.
        var org = (await db.Users.FirstAsync(u => u.Email == FlexApp.AdminEmail)).OrganizationId;
        // Eight hex characters of a new GUID, for example "3f9a0c1e"; names such as "Table
        // 3f9a0c1e" are then unique to this call.
        var tag = Guid.NewGuid().ToString("N")[..8];
        // Takes the organization's first location type that is neither a job site nor a transport
        // vehicle. FirstAsync throws if the organization has no such type.
        var type = await db.LocationTypes.FirstAsync(t => t.OrganizationId == org && !t.IsJobSite && !t.IsTransportVehicle);
        var location = new Location { Name = "Store " + tag, Address = "", LocationTypeId = type.Id, OrganizationId = org, Status = LocationStatus.Active };
        // Cost and Unit Price are stored as text but typed Number. Table gets 100/150 and Chair
        // 20/35, and later tests rely on these values (price sort, clone, unchanged cost).
        ItemTemplate Template(string name, string cost, string price) => new()
        {
            Name = name + " " + tag, OrganizationId = org, Barcodes = [],
            Properties =
            [
                new() { PropertyName = "Cost", PropertyValue = cost, DataType = PropertyDataType.Number },
                new() { PropertyName = "Unit Price", PropertyValue = price, DataType = PropertyDataType.Number },
                new() { PropertyName = "Color", PropertyValue = "Brown", DataType = PropertyDataType.Text },
            ],
        };
        var table = Template("Table", "100", "150");
        var chair = Template("Chair", "20", "35");
        db.Add(location);
        db.ItemTemplates.AddRange(table, chair);
        // The ids read just below are assigned only by this save.
        await db.SaveChangesAsync();
        return new(tag, location.Id, table.Id, chair.Id);
    }

    /// <summary>
    /// Each call runs in its own scope and context, so the query reads from the database rather
    /// than from a change tracker that saw earlier writes.
    /// </summary>
    private async Task<T> QueryAsync<T>(Func<ApplicationDbContext, Task<T>> query)
    {
        using var scope = app.Services.CreateScope();
        return await query(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
    }

    private static Task<HttpResponseMessage> Post(HttpClient client, string page, string action, Dictionary<string, string> fields) =>
        FlexApp.PostFormAsync(client, page, action, fields);

    /// <summary>Where a page's form (by id) or its button (by text) posts, as rendered.</summary>
    private static string ActionOf(string html, string marker) =>
        Regex.Match(html, $"id=\"{marker}\"[^>]*action=\"(?<a>[^\"]+)\"|formaction=\"(?<a>[^\"]+)\">{marker}<").Groups["a"].Value;

    /// <summary>A JSON call as the page's script makes it: the page's antiforgery token in the request header.</summary>
    private static async Task<HttpResponseMessage> Send(HttpClient client, string page, string path, object? body, string method = "POST")
    {
        // The pattern expects the attributes in the order name, type, value. When the page has no
        // such input, the token is "" and the header is sent with an empty value.
        var token = Regex.Match(await client.GetStringAsync(page), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var request = new HttpRequestMessage(new HttpMethod(method), path) { Content = JsonContent.Create(body) };
        request.Headers.Add("RequestVerificationToken", token);
        return await client.SendAsync(request);
    }

    /// <summary>
    /// Throws if the response body is not JSON, for example an HTML error page, which makes the
    /// test fail at this point.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    private static async Task<JsonElement> SendJson(HttpClient client, string page, string path, object? body, string method = "POST") =>
        await Json(await Send(client, page, path, body, method));

    /// <summary>
    /// FirstAsync throws when the template has no property of that name, so a missing property
    /// fails the test here.
    /// </summary>
    private static Task<string> PropertyAsync(ApplicationDbContext db, int template, string name) =>
        db.ItemTemplateProperties.Where(p => p.ItemTemplateId == template && p.PropertyName == name).Select(p => p.PropertyValue).FirstAsync();

    private async Task<int> TemplateIdAsync(string name) =>
        await QueryAsync(db => db.ItemTemplates.Where(t => t.Name == name).Select(t => t.Id).FirstAsync());

    // ── items (catalog screen and its JSON endpoints) ───────────────────

    [Fact]
    public async Task The_catalog_lists_searches_and_shows_items()
    {
        var c = await SeedAsync();
        var client = await app.SignInAsync();

        // The '+' is a space in the query string, so the search is "table <tag>", which must match
        // the table and not the chair of the same tag.
        var search = await client.GetStringAsync($"/Items?search=table+{c.Tag}");
        Assert.Contains($"Table {c.Tag}", search);
        Assert.DoesNotContain($"Chair {c.Tag}", search);
        Assert.Contains("bulkEditPricingModal", search);
        Assert.Contains("Brown", await client.GetStringAsync($"/Items/Details/{c.Table}"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Items/Details/999999")).StatusCode);

        var page = await SendJson(client, "/Items", "/Items/FilterItems", new { searchTerm = c.Tag, page = 1, pageSize = 20 });
        // Exactly the two templates seeded with this tag: Table and Chair.
        Assert.Equal(2, page.GetProperty("totalCount").GetInt32());
        // A page size of 0 is rejected with success false, not answered with an empty page.
        Assert.False((await SendJson(client, "/Items", "/Items/FilterItems", new { searchTerm = c.Tag, page = 1, pageSize = 0 })).GetProperty("success").GetBoolean());
        // Prices sort as numbers: 35 before 150.
        var byPrice = await SendJson(client, "/Items", "/Items/GetItems", new { searchTerm = c.Tag, sortBy = "price", page = 1, pageSize = 20 });
        // Sorted as text, "150" would come before "35" because '1' < '3'; sorted as numbers, the
        // 35 Chair comes first.
        Assert.Equal($"Chair {c.Tag}", byPrice.GetProperty("items")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task Catalog_items_are_created_and_cloned()
    {
        var c = await SeedAsync();
        var client = await app.SignInAsync();

        // Creates a new template with cost 3, price 7 and a text property Brand; the returned
        // newTemplateId is then used to read Brand back from the database.
        var created = await SendJson(client, "/Items", "/Items/CreateItem", new { name = "Lamp " + c.Tag, cost = 3, price = 7, properties = new[] { new { name = "Brand", value = "Acme", dataType = 0 } } });
        Assert.True(created.GetProperty("success").GetBoolean());
        var lamp = created.GetProperty("newTemplateId").GetInt32();
        Assert.Equal("Acme", await QueryAsync(db => PropertyAsync(db, lamp, "Brand")));
        // An empty name is refused.
        Assert.False((await SendJson(client, "/Items", "/Items/CreateItem", new { name = "" })).GetProperty("success").GetBoolean());

        var clone = await Json(await Post(client, "/Items", "/Items/CloneTemplate", new() { ["id"] = c.Table.ToString(), ["newName"] = "Side table " + c.Tag }));
        Assert.True(clone.GetProperty("success").GetBoolean());
        // The clone carries the Table's Unit Price of "150" into the new template.
        Assert.Equal("150", await QueryAsync(db => PropertyAsync(db, clone.GetProperty("newTemplateId").GetInt32(), "Unit Price")));
    }

    [Fact]
    public async Task A_catalog_item_is_renamed_and_its_properties_edited()
    {
        var c = await SeedAsync();
        var client = await app.SignInAsync();
        // The ids of the Table's Color and Cost properties, which SetTemplateProperty addresses
        // below.
        var color = await QueryAsync(db => db.ItemTemplateProperties.Where(p => p.ItemTemplateId == c.Table && p.PropertyName == "Color").Select(p => p.Id).FirstAsync());
        var cost = await QueryAsync(db => db.ItemTemplateProperties.Where(p => p.ItemTemplateId == c.Table && p.PropertyName == "Cost").Select(p => p.Id).FirstAsync());

        Assert.True((await SendJson(client, "/Items", "/Items/UpdateItemName", new { itemTemplateId = c.Table, newName = "Dining table " + c.Tag })).GetProperty("success").GetBoolean());
        // An unknown template id gives 404, not a JSON error body.
        Assert.Equal(HttpStatusCode.NotFound, (await Send(client, "/Items", "/Items/UpdateItemName", new { itemTemplateId = 999999, newName = "X" })).StatusCode);
        Assert.True((await Json(await Post(client, "/Items", "/Items/SetTemplateProperty", new() { ["propertyId"] = color.ToString(), ["value"] = "Walnut" }))).GetProperty("success").GetBoolean());
        // Cost is typed Number, so "abc" is refused; the check below that Cost is still "100"
        // shows that nothing was written.
        Assert.False((await Json(await Post(client, "/Items", "/Items/SetTemplateProperty", new() { ["propertyId"] = cost.ToString(), ["value"] = "abc" }))).GetProperty("success").GetBoolean());
        // Adds a property that exists only on this template; it is checked below as Finish =
        // "Matte".
        Assert.True((await Json(await Post(client, "/Items", "/Items/AddItemLevelProperty", new() { ["itemTemplateId"] = c.Table.ToString(), ["name"] = "Finish", ["value"] = "Matte" }))).GetProperty("success").GetBoolean());

        Assert.Equal("Dining table " + c.Tag, await QueryAsync(db => db.ItemTemplates.Where(t => t.Id == c.Table).Select(t => t.Name).FirstAsync()));
        Assert.Equal("Walnut", await QueryAsync(db => PropertyAsync(db, c.Table, "Color")));
        Assert.Equal("Matte", await QueryAsync(db => PropertyAsync(db, c.Table, "Finish")));
        Assert.Equal("100", await QueryAsync(db => PropertyAsync(db, c.Table, "Cost")));
    }

    [Fact]
    public async Task Catalog_items_are_put_into_stock()
    {
        var c = await SeedAsync();
        var client = await app.SignInAsync();

        // The modal must offer the seeded location, and its form's action is read from the
        // rendered HTML instead of being written into the test.
        var modal = await client.GetStringAsync($"/Items/GetInstantiateModal/{c.Table}");
        Assert.Contains("Store " + c.Tag, modal);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Items/GetInstantiateModal/999999")).StatusCode);
        var created = await SendJson(client, "/Items", ActionOf(modal, "instantiateForm"), new { itemTemplateId = c.Table, quantity = 2, locationId = c.Location });
        Assert.Equal(2, created.GetProperty("createdCount").GetInt32());
        // One unit each of two templates gives createdCount 2.
        var bulk = await SendJson(client, "/Items", "/Items/BulkCreateInventory", new { itemTemplateIds = new[] { c.Table, c.Chair }, quantity = 1, locationId = c.Location });
        Assert.Equal(2, bulk.GetProperty("createdCount").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await Send(client, "/Items", "/Items/CreateInventoryItems", new { itemTemplateId = 999999, quantity = 1, locationId = c.Location })).StatusCode);

        // The first call made 2 Table units and the bulk call 1 more, so 2 + 1 = 3 at the seeded
        // location; the catalog list shows this as "3 InStock".
        Assert.Equal(3, await QueryAsync(db => db.Items.CountAsync(i => i.TemplateId == c.Table && i.LocationId == c.Location)));
        Assert.Contains("3 InStock", await client.GetStringAsync($"/Items?search=table+{c.Tag}"));

        // A misc item never holds stock, in bulk as one at a time.
        await QueryAsync(db => db.ItemTemplates.Where(t => t.Id == c.Chair).ExecuteUpdateAsync(s => s.SetProperty(t => t.IsMiscItem, true)));
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, "/Items", "/Items/BulkCreateInventory", new { itemTemplateIds = new[] { c.Chair }, quantity = 1, locationId = c.Location })).StatusCode);
        // Still only the 1 Chair unit from the earlier bulk call; the refused request added none.
        Assert.Equal(1, await QueryAsync(db => db.Items.CountAsync(i => i.TemplateId == c.Chair)));
    }

    [Fact]
    public async Task Catalog_items_are_deactivated_restored_and_purged()
    {
        var c = await SeedAsync();
        var client = await app.SignInAsync();

        Assert.True((await Json(await Post(client, "/Items", "/Items/Deactivate", new() { ["id"] = c.Table.ToString() }))).GetProperty("success").GetBoolean());
        Assert.Contains($"Table {c.Tag}", await client.GetStringAsync("/Items/Deactivated"));
        // A restore goes back from the Deactivated page.
        Assert.True((await Json(await Post(client, "/Items/Deactivated", "/Items/Restore", new() { ["id"] = c.Table.ToString() }))).GetProperty("success").GetBoolean());
        // The Table is active again after the restore, and permanent delete is refused; the check
        // at the end shows that its IsDeleted flag is still false.
        Assert.False((await Json(await Post(client, "/Items/Deactivated", "/Items/PermanentDelete", new() { ["id"] = c.Table.ToString() }))).GetProperty("success").GetBoolean());

        Assert.True((await SendJson(client, "/Items", "/Items/BulkDeactivate", new { itemIds = new[] { c.Chair } })).GetProperty("success").GetBoolean());
        Assert.True((await Json(await Post(client, "/Items/Deactivated", "/Items/PermanentDelete", new() { ["id"] = c.Chair.ToString() }))).GetProperty("success").GetBoolean());
        // IgnoreQueryFilters also reaches rows that the context's filters hide, so finding no row
        // at all shows that the Chair was removed, not just flagged.
        Assert.False(await QueryAsync(db => db.ItemTemplates.IgnoreQueryFilters().AnyAsync(t => t.Id == c.Chair)));
        Assert.False(await QueryAsync(db => db.ItemTemplates.Where(t => t.Id == c.Table).Select(t => t.IsDeleted).FirstAsync()));
    }

    [Fact]
    public async Task Prices_are_edited_in_bulk_and_kept_in_tier_groups()
    {
        var c = await SeedAsync();
        var client = await app.SignInAsync();
        var ids = new[] { c.Table, c.Chair };

        // Both selected templates are counted.
        Assert.Equal(2, (await SendJson(client, "/Items", "/Items/GetBulkEditPricingInfo", new { itemTemplateIds = ids })).GetProperty("selectedItemCount").GetInt32());
        Assert.True((await SendJson(client, "/Items", "/Items/BulkUpdatePricing", new { itemTemplateIds = ids, cost = 11, price = 19 })).GetProperty("success").GetBoolean());
        // Parsed as decimals because the stored text may not be exactly "11". The Chair's cost and
        // the Table's price together show that both templates took the new cost 11 and price 19.
        Assert.Equal(11m, decimal.Parse(await QueryAsync(db => PropertyAsync(db, c.Chair, "Cost"))));
        Assert.Equal(19m, decimal.Parse(await QueryAsync(db => PropertyAsync(db, c.Table, "Unit Price"))));

        // Two breakpoints, 10 and 50, with one price each for the Table: 18 and 16.
        var group = await SendJson(client, "/Items", "/BulkPricing/SaveGroup", new { name = "Wholesale " + c.Tag, breakpoints = new[] { 10, 50 }, members = new[] { new { itemTemplateId = c.Table, prices = new decimal?[] { 18, 16 } } } });
        Assert.True(group.GetProperty("success").GetBoolean());
        Assert.Contains("Wholesale " + c.Tag, await client.GetStringAsync("/BulkPricing/Data"));
        // A group with an empty name is refused.
        Assert.False((await SendJson(client, "/Items", "/BulkPricing/SaveGroup", new { name = "", breakpoints = new[] { 10 } })).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task Add_on_groups_and_options_are_configured()
    {
        var c = await SeedAsync();
        var client = await app.SignInAsync();

        var group = await SendJson(client, "/Items", "/AddOns/SaveGroup", new { itemTemplateId = c.Table, name = "Legs", selectionMode = 0 });
        // The option is added to the group by the id that SaveGroup returned.
        var option = await SendJson(client, "/Items", "/AddOns/SaveOption", new { modifierGroupId = group.GetProperty("id").GetInt32(), name = "Steel legs", priceType = 0, priceValue = 25, isDefault = true });
        Assert.True(option.GetProperty("success").GetBoolean());
        var configurator = await client.GetStringAsync($"/AddOns/ConfiguratorData?itemTemplateId={c.Table}");
        Assert.Contains("Steel legs", configurator);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, "/Items", "/AddOns/SaveGroup", new { itemTemplateId = c.Table, name = "" })).StatusCode);

        // A group removed on its own stays removed when the item is deactivated and restored.
        var top = (await SendJson(client, "/Items", "/AddOns/SaveGroup", new { itemTemplateId = c.Table, name = "Top", selectionMode = 0 })).GetProperty("id").GetInt32();
        await SendJson(client, "/Items", "/AddOns/SaveOption", new { modifierGroupId = top, name = "Glass top", priceType = 0, priceValue = 40 });
        // The body is the bare group id, serialized as a JSON number.
        Assert.True((await SendJson(client, "/Items", "/AddOns/DeleteGroup", top)).GetProperty("success").GetBoolean());
        await Post(client, "/Items", "/Items/Deactivate", new() { ["id"] = c.Table.ToString() });
        Assert.True((await Json(await Post(client, "/Items/Deactivated", "/Items/Restore", new() { ["id"] = c.Table.ToString() }))).GetProperty("success").GetBoolean());
        // Restoring the item brings back the group it still had, Legs with its Steel legs option.
        Assert.Contains("Steel legs", await client.GetStringAsync($"/AddOns/ConfiguratorData?itemTemplateId={c.Table}"));
        // The Top group is still flagged deleted; IgnoreQueryFilters is needed to read a row in
        // that state at all.
        Assert.True(await QueryAsync(db => db.ItemTemplateModifierGroups.IgnoreQueryFilters().Where(g => g.Id == top).Select(g => g.IsDeleted).FirstAsync()));
    }

    // ── item templates ─────────────────────────────────────────────────

    [Fact]
    public async Task Item_templates_are_listed_shown_and_searched()
    {
        var c = await SeedAsync();
        var client = await app.SignInAsync();

        Assert.Contains($"Chair {c.Tag}", await client.GetStringAsync("/ItemTemplates"));
        Assert.Contains("Unit Price", await client.GetStringAsync($"/ItemTemplates/Details/{c.Chair}"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/ItemTemplates/Details/999999")).StatusCode);
        Assert.Contains($"Chair {c.Tag}", await client.GetStringAsync($"/ItemTemplates/SearchTemplates?term=chair+{c.Tag}"));
        // The Chair's Unit Price "35" is returned as the number 35 in the JSON.
        Assert.Contains("\"defaultPrice\":35", await client.GetStringAsync($"/ItemTemplates/SearchInventory?query=chair+{c.Tag}"));
    }

    [Fact]
    public async Task An_item_template_is_created_edited_and_drafted()
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        var client = await app.SignInAsync();

        // Indexed field names such as Properties[0].PropertyName bind to the template's property
        // list; DataType "1" is sent as the property's data type.
        var created = await Post(client, "/ItemTemplates/Create", "/ItemTemplates/Create", new()
        {
            ["Name"] = "Desk " + tag, ["Properties[0].PropertyName"] = "Width", ["Properties[0].PropertyValue"] = "120", ["Properties[0].DataType"] = "1",
        });
        Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
        // The template is found by its unique name because the redirect is not parsed for an id.
        var desk = await TemplateIdAsync("Desk " + tag);
        Assert.Equal("120", await QueryAsync(db => PropertyAsync(db, desk, "Width")));
        // A missing name does not redirect; the form comes back with its validation message.
        Assert.Contains("The Name field is required.", await (await Post(client, "/ItemTemplates/Create", "/ItemTemplates/Create", new() { ["Name"] = "" })).Content.ReadAsStringAsync());

        // An item of the template, then a new template property Depth and a calculation on Width that refers to it:
        // the next edit brings both to the item, the calculation referring to the item's own Depth.
        await QueryAsync(async db =>
        {
            // The Include loads the template's only property, Width. That makes
            // template.Properties.First() below the Width property even after Depth is added.
            var template = await db.ItemTemplates.Include(t => t.Properties).FirstAsync(t => t.Id == desk);
            // The item starts with Width only; Depth and the calculation are brought to it by the
            // edit below.
            db.Items.Add(new Item { Name = "Desk " + tag, Description = "", OrganizationId = template.OrganizationId, TemplateId = desk,
                Properties = [new ItemProperty { PropertyName = "Width", PropertyValue = "120", DataType = PropertyDataType.Number }] });
            var depth = new ItemTemplateProperty { PropertyName = "Depth", PropertyValue = "60", DataType = PropertyDataType.Number };
            var toDepth = new CalculationPropertyReference { ReferencedTemplateProperty = depth };
            template.Properties.Add(depth);
            // The expression refers to Depth through the reference's id, "{<id>} * 2". The id is
            // read before SaveChanges, so it must already exist when the reference object is made.
            db.PropertyCalculations.Add(new PropertyCalculation { TemplateProperty = template.Properties.First(), Name = "Double depth", Expression = $"{{{toDepth.Id}}} * 2", IsEnabled = true, PropertyReferences = [toDepth] });
            return await db.SaveChangesAsync();
        });

        var editPage = await client.GetStringAsync($"/ItemTemplates/Edit/{desk}");
        Assert.Contains("Desk " + tag, editPage);
        // The first of the page's blank rows takes the new property; the other blank rows are posted as rendered.
        var row = Regex.Matches(editPage, "name=\"Properties\\[\\d+\\]\\.Id\"").Count;
        var edited = await FlexApp.SubmitFormAsync(client, $"/ItemTemplates/Edit/{desk}", "Properties[", new()
        {
            ["Name"] = "Standing desk " + tag, [$"Properties[{row}].PropertyName"] = "Height", [$"Properties[{row}].PropertyValue"] = "110", [$"Properties[{row}].DataType"] = "1",
        });
        Assert.Equal(HttpStatusCode.Redirect, edited.StatusCode);
        Assert.Equal("110", await QueryAsync(db => PropertyAsync(db, desk, "Height")));
        // Finds the calculation now held by the item's own Width property, not the template's.
        var copied = await QueryAsync(db => db.PropertyCalculations.Include(c => c.PropertyReferences).ThenInclude(r => r.ReferencedProperty)
            .FirstAsync(c => c.Property!.PropertyName == "Width" && c.Property.Item!.TemplateId == desk));
        var toItemDepth = Assert.Single(copied.PropertyReferences);
        // The copied calculation has one reference, pointing at the item's Depth. Its expression
        // now carries that reference's id rather than the template reference's id.
        Assert.Equal(("Depth", $"{{{toItemDepth.Id}}} * 2"), (toItemDepth.ReferencedProperty?.PropertyName, copied.Expression));

        var draft = await SendJson(client, "/ItemTemplates", "/ItemTemplates/CreateOrGetDraft", new { });
        var draftId = draft.GetProperty("templateId").GetInt32();
        // Property id 0 adds a new property named Depth to the draft, and the call is sent with
        // PUT.
        Assert.Equal(HttpStatusCode.OK, (await Send(client, "/ItemTemplates", "/ItemTemplates/UpsertPropertyName", new { propertyId = 0, templateId = draftId, newName = "Depth" }, "PUT")).StatusCode);
        Assert.Contains("Depth", await client.GetStringAsync($"/ItemTemplates/GetPropertiesPartial?templateId={draftId}"));
        Assert.True((await SendJson(client, "/ItemTemplates", "/ItemTemplates/FinalizeDraft", new { templateId = draftId, name = "Shelf " + tag })).GetProperty("success").GetBoolean());
        // After FinalizeDraft names it, the template is no longer a draft.
        Assert.False(await QueryAsync(db => db.ItemTemplates.Where(t => t.Id == draftId).Select(t => t.IsDraft).FirstAsync()));
    }

    [Fact]
    public async Task A_components_function_adds_up_a_property_of_an_items_components()
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var org = (await db.Users.FirstAsync(u => u.Email == FlexApp.AdminEmail)).OrganizationId;
        Item Leg(string width) => new() { Name = "Leg", Description = "", OrganizationId = org,
            Properties = [new ItemProperty { PropertyName = "Width", PropertyValue = width, DataType = PropertyDataType.Number }] };
        // A table whose two component legs have Width 2 and 3.
        var table = new Item { Name = "Table", Description = "", OrganizationId = org, Components = [Leg("2"), Leg("3")] };
        db.Items.Add(table);
        await db.SaveChangesAsync();

        // The parameter id in braces names the property whose values the components give.
        var id = Guid.NewGuid().ToString();
        var engine = new Flex.Services.ExpressionEngine(scope.ServiceProvider.GetRequiredService<Flex.Services.ICalculationService>());
        // The parameter map turns the braced id into the Width property, so SUM adds the legs'
        // widths: (2 + 3) * 2 = 10.
        Assert.Equal(10m, await engine.EvaluateAsync($"Components.SUM({{{id}}}) * 2", table, new Dictionary<string, string> { [id] = "Width" }));

        // A call takes only its own arguments, IFERROR falls back when its first argument fails, a Parent name in single
        // quotes keeps its hyphen, and a dot is the decimal point where the culture writes a comma.
        Assert.Equal(6m, await engine.EvaluateAsync("1 + SUM(2, 3)", table));
        // 1 / 0 fails, so IFERROR yields its fallback 7.
        Assert.Equal(7m, await engine.EvaluateAsync("IFERROR(1 / 0, 7)", table));
        // The quoted name is looked up under the key Parent."Top-Width" and gives 4, so 4 * 2 = 8.
        // Read as Top minus Width, it would not give 8.
        Assert.Equal(8m, await engine.EvaluateAsync("Parent.'Top-Width' * 2", table, new Dictionary<string, string> { ["Parent.\"Top-Width\""] = "4" }));
        var culture = CultureInfo.CurrentCulture;
        // German culture uses a comma as the decimal separator. Expecting 3 shows that "1.5" is
        // still read as 1.5, while a culture-based parse would give 15 and then 30.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // The finally block puts the old culture back even when the assertion fails, so later code
        // on this thread keeps its own culture.
        try { Assert.Equal(3m, await engine.EvaluateAsync("1.5 * 2", table)); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task Item_templates_are_deleted_one_at_a_time_and_in_bulk()
    {
        var c = await SeedAsync();
        // A second seed supplies a different template for the bulk path.
        var extra = await SeedAsync();
        var client = await app.SignInAsync();

        Assert.Contains($"Table {c.Tag}", await client.GetStringAsync($"/ItemTemplates/Delete/{c.Table}"));
        Assert.Equal(HttpStatusCode.Redirect, (await Post(client, $"/ItemTemplates/Delete/{c.Table}", $"/ItemTemplates/Delete/{c.Table}", new() { ["cascadeDelete"] = "true" })).StatusCode);
        // The first bulk post only returns a confirmation page naming the template; the delete
        // itself happens in BulkDeleteConfirmed.
        var confirm = await Post(client, "/ItemTemplates", "/ItemTemplates/BulkDelete", new() { ["selectedIds"] = extra.Table.ToString() });
        Assert.Contains($"Table {extra.Tag}", await confirm.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Redirect, (await Post(client, "/ItemTemplates", "/ItemTemplates/BulkDeleteConfirmed", new() { ["selectedIds"] = extra.Table.ToString(), ["cascadeDelete"] = "true" })).StatusCode);

        // Both deleted tables are still rows, only flagged IsDeleted, so the query must ignore the
        // filters to see them.
        Assert.True(await QueryAsync(db => db.ItemTemplates.IgnoreQueryFilters().Where(t => t.Id == c.Table || t.Id == extra.Table).AllAsync(t => t.IsDeleted)));
        // Deleting the first seed's Table leaves its Chair untouched.
        Assert.False(await QueryAsync(db => db.ItemTemplates.Where(t => t.Id == c.Chair).Select(t => t.IsDeleted).FirstAsync()));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/ItemTemplates/Delete/999999")).StatusCode);
    }

    [Fact]
    public async Task Stock_items_are_created_from_a_template()
    {
        var c = await SeedAsync();
        var client = await app.SignInAsync();
        var form = new Dictionary<string, string>
        {
            ["TemplateId"] = c.Chair.ToString(), ["Name"] = "Chair " + c.Tag, ["Quantity"] = "2", ["LocationId"] = c.Location.ToString(),
            ["Properties[0].PropertyName"] = "Color", ["Properties[0].PropertyValue"] = "Green",
        };

        // The create page offers the seeded location.
        Assert.Contains("Store " + c.Tag, await client.GetStringAsync($"/ItemTemplates/CreateItem/{c.Chair}"));
        Assert.Equal(HttpStatusCode.Redirect, (await Post(client, $"/ItemTemplates/CreateItem/{c.Chair}", "/ItemTemplates/CreateItem", form)).StatusCode);
        // Quantity 2 gives two Chair items at the seeded location.
        Assert.Equal(2, await QueryAsync(db => db.Items.CountAsync(i => i.TemplateId == c.Chair && i.LocationId == c.Location)));

        // A calculated property naming two properties, one name inside the other: each becomes its own reference.
        var calculated = new Dictionary<string, string>(form)
        {
            ["Quantity"] = "1", ["Properties[1].PropertyName"] = "Rate", ["Properties[1].PropertyValue"] = "2", ["Properties[2].PropertyName"] = "Rate Extra",
            ["Properties[2].PropertyValue"] = "3", ["Properties[3].PropertyName"] = "Total", ["Properties[3].IsCalculated"] = "true", ["Properties[3].CalculationExpression"] = "Rate Extra * Rate",
        };
        Assert.Equal(HttpStatusCode.Redirect, (await Post(client, $"/ItemTemplates/CreateItem/{c.Chair}", "/ItemTemplates/CreateItem", calculated)).StatusCode);
        // "Rate" sits inside "Rate Extra". The expression must end up as exactly two braced
        // 36-character ids joined by " * ", not with "Rate" replaced inside "Rate Extra".
        Assert.Matches(@"^\{[0-9a-f-]{36}\} \* \{[0-9a-f-]{36}\}$", await QueryAsync(db => db.PropertyCalculations
            .Where(pc => pc.Property!.PropertyName == "Total" && pc.Property.Item!.TemplateId == c.Chair).Select(pc => pc.Expression).FirstAsync()));

        form["Quantity"] = "0";
        // Quantity 0 is outside the allowed range and is refused with this validation message.
        Assert.Contains("Quantity must be between 1 and 100", await (await Post(client, $"/ItemTemplates/CreateItem/{c.Chair}", "/ItemTemplates/CreateItem", form)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Similar_items_are_linked_and_unlinked()
    {
        var c = await SeedAsync();
        var client = await app.SignInAsync();

        Assert.True((await SendJson(client, "/ItemTemplates", "/ItemTemplates/AddSimilarItem", new { itemTemplateId = c.Table, similarItemTemplateId = c.Chair, similarityType = "Alternative", similarityScore = 0.8 })).GetProperty("success").GetBoolean());
        Assert.Contains($"Chair {c.Tag}", await client.GetStringAsync($"/ItemTemplates/GetSimilarItems/{c.Table}"));
        // A template cannot be made similar to itself, which gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, "/ItemTemplates", "/ItemTemplates/AddSimilarItem", new { itemTemplateId = c.Table, similarItemTemplateId = c.Table })).StatusCode);
        // The ids travel in the query string; with a null body, JsonContent sends the JSON null.
        Assert.Equal(HttpStatusCode.OK, (await Send(client, "/ItemTemplates", $"/ItemTemplates/RemoveSimilarItem?itemTemplateId={c.Table}&similarItemTemplateId={c.Chair}", null, "DELETE")).StatusCode);
        // After the removal, the list is an empty JSON array.
        Assert.Equal("[]", await client.GetStringAsync($"/ItemTemplates/GetSimilarItems/{c.Table}"));

        Assert.Contains("Similar Items", await client.GetStringAsync("/SimilarItems"));
        Assert.Contains("coming soon", await client.GetStringAsync("/SimilarItems/Configure"));
    }

    // ── template builders ──────────────────────────────────────────────

    /// <summary>A template builder made on the Create screen, with a Size (S, M) and a Color (Red, Blue) property.</summary>
    private async Task<int> BuilderAsync(HttpClient client, string name)
    {
        var created = await Post(client, "/TemplateBuilder/Create", "/TemplateBuilder/Create", new() { ["Name"] = name });
        Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
        // The new builder's id is the last segment of the redirect's Location, for example
        // "/TemplateBuilder/Details/42" gives 42.
        var id = int.Parse(created.Headers.Location!.OriginalString.Split('/').Last());
        // Responses to these posts are not checked here. Tests that use the builder rely on both
        // properties being stored, each with two comma-separated options.
        foreach (var (property, options) in new[] { ("Size", "S,M"), ("Color", "Red,Blue") })
            await Post(client, $"/TemplateBuilder/Details/{id}", "/TemplateBuilder/AddProperty", new()
            {
                ["TemplateBuilderId"] = id.ToString(), ["PropertyName"] = property, ["DataType"] = "4", ["Options"] = options, ["ReturnAction"] = "Details",
            });
        return id;
    }

    [Fact]
    public async Task Template_builders_are_created_edited_deleted_and_restored()
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        var client = await app.SignInAsync();
        var id = await BuilderAsync(client, "Shirts " + tag);

        // An empty name comes back with an error instead of a redirect.
        Assert.Contains("Name is required", await (await Post(client, "/TemplateBuilder/Create", "/TemplateBuilder/Create", new() { ["Name"] = "" })).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Redirect, (await Post(client, $"/TemplateBuilder/Edit/{id}", $"/TemplateBuilder/Edit/{id}", new() { ["Id"] = id.ToString(), ["Name"] = "Tees " + tag })).StatusCode);
        Assert.Contains("Tees " + tag, await client.GetStringAsync("/TemplateBuilder"));
        // The renamed builder also appears on the items screen's builder list.
        Assert.Contains("Tees " + tag, await client.GetStringAsync("/Items/TemplateBuilders"));

        Assert.Equal(HttpStatusCode.Redirect, (await Post(client, $"/TemplateBuilder/Details/{id}", $"/TemplateBuilder/Delete/{id}", new())).StatusCode);
        Assert.Contains("Tees " + tag, await client.GetStringAsync("/TemplateBuilder/Deleted"));
        Assert.Equal(HttpStatusCode.Redirect, (await Post(client, "/TemplateBuilder/Deleted", $"/TemplateBuilder/Restore/{id}", new())).StatusCode);
        // Details responds OK again once the builder is restored.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/TemplateBuilder/Details/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/TemplateBuilder/Details/999999")).StatusCode);
    }

    [Fact]
    public async Task Builder_properties_and_options_are_maintained()
    {
        var client = await app.SignInAsync();
        var id = await BuilderAsync(client, "Caps " + Guid.NewGuid().ToString("N")[..8]);
        // The id of the builder's Size property, which the option and property calls below
        // address.
        var size = await QueryAsync(db => db.TemplateBuilderProperties.Where(p => p.TemplateBuilderId == id && p.PropertyName == "Size").Select(p => p.Id).FirstAsync());
        var page = $"/TemplateBuilder/Edit/{id}";

        Assert.True((await SendJson(client, page, "/TemplateBuilder/AddOptionAjax", new { propertyId = size, value = "L" })).GetProperty("success").GetBoolean());
        // The added option L is listed on the Details page.
        Assert.Contains("<li>L", await client.GetStringAsync($"/TemplateBuilder/Details/{id}"));
        // The option S is hidden below by its database id.
        var small = await QueryAsync(db => db.TemplateBuilderPropertyOptions.Where(o => o.TemplateBuilderPropertyId == size && o.Value == "S").Select(o => o.Id).FirstAsync());
        Assert.True((await Json(await Post(client, page, "/TemplateBuilder/HideOption", new() { ["id"] = small.ToString() }))).GetProperty("success").GetBoolean());
        Assert.True((await SendJson(client, page, "/TemplateBuilder/SoftDeleteProperty", new { propertyId = size })).GetProperty("success").GetBoolean());
        // The soft-deleted Size appears among the deleted properties; the test reads this response
        // as raw text.
        Assert.Contains("Size", await (await Send(client, page, "/TemplateBuilder/GetDeletedProperties", new { id })).Content.ReadAsStringAsync());
        Assert.True((await SendJson(client, page, "/TemplateBuilder/RestoreProperty", new { propertyId = size })).GetProperty("success").GetBoolean());
        // An empty name is refused by UpdateBasicInfo.
        Assert.False((await SendJson(client, page, "/TemplateBuilder/UpdateBasicInfo", new { id, name = "" })).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task Variations_are_generated_from_a_builder()
    {
        var client = await app.SignInAsync();
        var id = await BuilderAsync(client, "Polos " + Guid.NewGuid().ToString("N")[..8]);
        var generate = await client.GetStringAsync($"/TemplateBuilder/Generate/{id}");
        // Groups the page's option inputs by property id, giving each property the list of its
        // option ids; all rendered options are selected, for example two Size ids and two Color
        // ids.
        var options = Regex.Matches(generate, "name=\"option-(\\d+)\" value=\"(\\d+)\"")
            .GroupBy(m => m.Groups[1].Value, m => int.Parse(m.Groups[2].Value)).ToDictionary(g => g.Key, g => g.ToList());

        var preview = await SendJson(client, $"/TemplateBuilder/Generate/{id}", "/TemplateBuilder/PreviewGeneration", new { templateBuilderId = id, selectedOptions = options });
        // Two sizes times two colours give 2 × 2 = 4 new variations.
        Assert.Equal(4, preview.GetProperty("newCount").GetInt32());
        // The action comes from the rendered generateForm; cost 5 and price 12 are sent along.
        var result = await SendJson(client, $"/TemplateBuilder/Generate/{id}", ActionOf(generate, "generateForm"), new { templateBuilderId = id, selectedOptions = options, cost = 5, price = 12 });
        Assert.Equal(4, result.GetProperty("createdCount").GetInt32());
        // Each of the 4 templates is linked to this builder.
        Assert.Equal(4, await QueryAsync(db => db.ItemTemplates.CountAsync(t => t.TemplateBuilderId == id)));
        Assert.Equal(HttpStatusCode.NotFound, (await Send(client, $"/TemplateBuilder/Generate/{id}", "/TemplateBuilder/GenerateVariations", new { templateBuilderId = 999999, selectedOptions = options })).StatusCode);
    }

    [Fact]
    public async Task Unassigned_items_join_a_builder_or_make_one()
    {
        var c = await SeedAsync();
        var client = await app.SignInAsync();
        var builder = await BuilderAsync(client, "Hats " + c.Tag);

        var page = await client.GetStringAsync("/TemplateBuilder/UnassignedItems");
        Assert.Contains($"Table {c.Tag}", page);
        // The action is read from the "Create builder" button's formaction.
        var made = await SendJson(client, "/TemplateBuilder/UnassignedItems", ActionOf(page, "Create builder"), new { name = "Furniture " + c.Tag, itemTemplateIds = new[] { c.Table } });
        Assert.True(made.GetProperty("success").GetBoolean());
        // The Table is now linked to the builder that this call created.
        Assert.Equal(made.GetProperty("templateBuilderId").GetInt32(), await QueryAsync(db => db.ItemTemplates.Where(t => t.Id == c.Table).Select(t => t.TemplateBuilderId).FirstAsync()));
        // An empty builder name gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, "/TemplateBuilder/UnassignedItems", "/TemplateBuilder/CreateFromItems", new { name = "", itemTemplateIds = new[] { c.Chair } })).StatusCode);
        // An item the assignment cannot take (here one of another organization) fails the creation, not passed over.
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var other = new Organization { Name = "Other " + c.Tag };
            db.Add(other);
            await db.SaveChangesAsync();
            // The stool belongs to a new organization, not to the one that the Table's
            // organization id below names.
            var stool = new ItemTemplate { Name = "Stool " + c.Tag, OrganizationId = other.Id, Barcodes = [] };
            db.Add(stool);
            await db.SaveChangesAsync();
            var org = await db.ItemTemplates.Where(t => t.Id == c.Table).Select(t => t.OrganizationId).FirstAsync();
            // The service is called without HTTP, and a list that mixes organizations makes the
            // whole call throw instead of skipping the stool.
            await Assert.ThrowsAsync<InvalidOperationException>(() => scope.ServiceProvider.GetRequiredService<Flex.Services.IUnassignedItemService>()
                .CreateTemplateBuilderFromItemsAsync([c.Table, stool.Id], "Mixed " + c.Tag, "", org));
        }

        var assigned = await SendJson(client, "/TemplateBuilder/UnassignedItems", ActionOf(page, "unassignedForm"), new { templateBuilderId = builder, itemTemplateIds = new[] { c.Chair } });
        // One item, the Chair, is assigned to the builder made in BuilderAsync.
        Assert.Equal(1, assigned.GetProperty("assignedCount").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await Send(client, "/TemplateBuilder/UnassignedItems", "/TemplateBuilder/AssignItems", new { templateBuilderId = 999999, itemTemplateIds = new[] { c.Chair } })).StatusCode);
    }

    // ── REST and MCP ───────────────────────────────────────────────────

    private static async Task<HttpResponseMessage> Write(HttpClient client, HttpMethod method, string path, object body)
    {
        var request = new HttpRequestMessage(method, path) { Content = JsonContent.Create(body) };
        // A fresh key for every call, so no two writes share a key.
        request.Headers.Add("Idempotency-Key", Guid.NewGuid().ToString());
        return await client.SendAsync(request);
    }

    /// <summary>Two stock units of the table, made through the catalog screen's endpoint.</summary>
    private async Task<int> UnitAsync(Catalog c)
    {
        var client = await app.SignInAsync();
        var created = await SendJson(client, "/Items", "/Items/CreateInventoryItems", new { itemTemplateId = c.Table, quantity = 2, locationId = c.Location });
        // Returns only the first of the two new unit ids.
        return created.GetProperty("createdItemIds")[0].GetInt32();
    }

    [Fact]
    public async Task Rest_lists_items_and_edits_their_properties_and_units()
    {
        var c = await SeedAsync();
        var unit = await UnitAsync(c);
        var api = await app.ApiClientAsync("ViewInventory", "ManageInventory");
        var color = await QueryAsync(db => db.ItemTemplateProperties.Where(p => p.ItemTemplateId == c.Table && p.PropertyName == "Color").Select(p => p.Id).FirstAsync());

        Assert.Contains($"Chair {c.Tag}", await api.GetStringAsync($"/api/v1/items?search={c.Tag}"));
        // onHand is 2, the two units that UnitAsync made.
        Assert.Equal(2, (await api.GetFromJsonAsync<JsonElement>($"/api/v1/items/{c.Table}")).GetProperty("item").GetProperty("onHand").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await api.GetAsync("/api/v1/items/999999")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await Write(api, HttpMethod.Put, $"/api/v1/items/{c.Table}/properties/{color}/value", new { value = "Walnut" })).StatusCode);
        Assert.Contains("Walnut", await api.GetStringAsync($"/api/v1/items/{c.Table}/properties"));

        Assert.Equal(2, (await api.GetFromJsonAsync<JsonElement>($"/api/v1/items/{c.Table}/units")).GetProperty("items").GetArrayLength());
        // The lowercase "color" in the path updates the unit's "Color" property, as the database
        // read below shows.
        Assert.Equal(HttpStatusCode.OK, (await Write(api, HttpMethod.Put, $"/api/v1/items/{c.Table}/units/{unit}/properties/color", new { value = "Grey" })).StatusCode);
        Assert.Equal("Grey", await QueryAsync(db => db.ItemProperties.Where(p => p.ItemId == unit && p.PropertyName == "Color").Select(p => p.PropertyValue).FirstAsync()));
        Assert.Equal(HttpStatusCode.NotFound, (await Write(api, HttpMethod.Put, $"/api/v1/items/{c.Table}/units/{unit}/properties/Nope", new { value = "x" })).StatusCode);
        // The unit has a Cost property, yet this write is answered with Conflict rather than OK.
        Assert.Equal(HttpStatusCode.Conflict, (await Write(api, HttpMethod.Put, $"/api/v1/items/{c.Table}/units/{unit}/properties/Cost", new { value = "3" })).StatusCode);

        // A value read by two calculations that a third joins, and a fourth reads the third: all follow a change.
        var form = new Dictionary<string, string> { ["TemplateId"] = c.Chair.ToString(), ["Name"] = "Calc " + c.Tag, ["Quantity"] = "1", ["LocationId"] = c.Location.ToString() };
        // Pairs of name and value: Qty holds the plain value 1, and each of the other four holds
        // an expression.
        string[] calcs = ["Qty", "1", "Low", "Qty + 1", "High", "Qty * 10", "Both", "Low + High", "Twice", "Both * 2"];
        // Property 0 gets a PropertyValue and IsCalculated "False"; properties 1 to 4 get a
        // CalculationExpression and "True".
        for (var i = 0; i < 5; i++)
            (form[$"Properties[{i}].PropertyName"], form[i == 0 ? "Properties[0].PropertyValue" : $"Properties[{i}].CalculationExpression"], form[$"Properties[{i}].IsCalculated"]) = (calcs[2 * i], calcs[2 * i + 1], (i > 0).ToString());
        Assert.Equal(HttpStatusCode.Redirect, (await Post(await app.SignInAsync(), $"/ItemTemplates/CreateItem/{c.Chair}", "/ItemTemplates/CreateItem", form)).StatusCode);
        var calculated = await QueryAsync(db => db.Items.Where(i => i.Name == "Calc " + c.Tag).Select(i => i.Id).FirstAsync());
        Assert.Equal(HttpStatusCode.OK, (await Write(api, HttpMethod.Put, $"/api/v1/items/{c.Chair}/units/{calculated}/properties/Qty", new { value = "2" })).StatusCode);
        // With Qty = 2: Low = 3, High = 20, Both = 3 + 20 = 23, Twice = 23 * 2 = 46. The value 46
        // shows that the change ran through both levels of calculations.
        Assert.Equal("46", await QueryAsync(db => db.ItemProperties.Where(p => p.ItemId == calculated && p.PropertyName == "Twice").Select(p => p.PropertyValue).FirstAsync()));
    }

    [Fact]
    public async Task A_read_only_key_cannot_change_a_unit()
    {
        var c = await SeedAsync();
        var unit = await UnitAsync(c);
        var api = await app.ApiClientAsync("ViewInventory");

        // The key has only ViewInventory, so a write gives 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Write(api, HttpMethod.Put, $"/api/v1/items/{c.Table}/units/{unit}/properties/Color", new { value = "Grey" })).StatusCode);
    }

    private static async Task<JsonElement> McpAsync(HttpClient client, string tool, object arguments)
    {
        // A JSON-RPC 2.0 tools/call request with the tool name and its arguments under params.
        var request = new HttpRequestMessage(HttpMethod.Post, "/mcp")
        {
            Content = JsonContent.Create(new { jsonrpc = "2.0", id = 1, method = "tools/call", @params = new { name = tool, arguments } })
        };
        // Accepting both JSON and an event stream lets the server answer in either form.
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        var body = await (await client.SendAsync(request)).Content.ReadAsStringAsync();
        // In an event stream the JSON sits on a "data: " line, so the prefix is cut off; the first
        // line that starts with '{' is taken. First throws if there is no such line.
        var json = body.Split('\n').Select(l => l.StartsWith("data: ") ? l[6..] : l).First(l => l.StartsWith('{'));
        // GetProperty throws if the reply holds no result, for example a JSON-RPC error.
        return JsonDocument.Parse(json).RootElement.GetProperty("result");
    }

    /// <summary>
    /// The text of the result's first content item.
    /// </summary>
    private static string Text(JsonElement result) => result.GetProperty("content")[0].GetProperty("text").GetString()!;

    [Fact]
    public async Task Mcp_item_tools_read_and_write_the_catalog()
    {
        var c = await SeedAsync();
        var unit = await UnitAsync(c);
        var mcp = await app.ApiClientAsync("ViewInventory", "ManageInventory");

        Assert.Contains($"Table {c.Tag}", Text(await McpAsync(mcp, "get_item", new { id = c.Table })));
        // An unknown item comes back as a result with isError true, not as a JSON-RPC error.
        Assert.True((await McpAsync(mcp, "get_item", new { id = 999999 })).GetProperty("isError").GetBoolean());
        Assert.Contains("Walnut", Text(await McpAsync(mcp, "set_item_property", new { itemId = c.Table, propertyName = "Color", value = "Walnut" })));
        // The value set on the item shows up in its unit listing.
        Assert.Contains("Walnut", Text(await McpAsync(mcp, "list_item_units", new { itemId = c.Table })));
        Assert.Contains("Grey", Text(await McpAsync(mcp, "set_item_unit_property", new { itemId = c.Table, unitId = unit, propertyName = "Color", value = "Grey" })));
        var missing = await McpAsync(mcp, "set_item_unit_property", new { itemId = c.Table, unitId = unit, propertyName = "Nope", value = "x" });
        // An unknown property name is reported in the tool's text.
        Assert.Contains("no property with this name", Text(missing));
    }
}
