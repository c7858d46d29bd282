/*
 * End-to-end checks, run against the shared app fixture, of category management, category
 * properties, property calculations with global variables, the gated kit and bundle-template
 * pages, and the REST and MCP category interfaces. Every test starts from its own rows made by
 * SeedAsync and names what it creates with a random tag, so tests sharing one database find their
 * own records by name without colliding. Page actions are driven either as form posts through
 * FlexApp.PostFormAsync or as script-style JSON calls through SendJson, which first loads a page
 * to lift its antiforgery token. API-key clients use Write or McpAsync instead. Results are
 * checked both in responses and by reading the database through QueryAsync, each query in a fresh
 * service scope.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Flex.Tests;

/// <summary>Item categories and their properties, calculations and global variables, kits and bundle
/// templates (gated), REST categories and the MCP category tools.</summary>
[Collection(nameof(AppCollection))]
public class CategoriesTests(FlexApp app)
{
    /// <summary>Two inventory items (the second a child of the first) with numeric properties, named apart by a tag.</summary>
    private sealed record Stock(string Tag, int Org, int Saw, int Blade, int Length, int Width, int Area, int Weight);

    /// <summary>
    /// Inserts the two items straight into the database for the admin account's organization. The
    /// tag is the first eight hex digits of a new Guid, which keeps item and category names
    /// distinct between tests. Property ids are read back after SaveChangesAsync, once keys are
    /// assigned. Area starts at 0 and is the value the calculation tests overwrite, with Length 10,
    /// Width 3 and Weight 7 as inputs.
    /// </summary>
    private async Task<Stock> SeedAsync()
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // FirstAsync throws if the admin account is missing, so seeding depends on the fixture
        // having created it.
        var org = (await db.Users.FirstAsync(u => u.Email == FlexApp.AdminEmail)).OrganizationId;
        var tag = Guid.NewGuid().ToString("N")[..8];
        ItemProperty Number(string name, string value) => new() { PropertyName = name, PropertyValue = value, DataType = PropertyDataType.Number };
        var saw = new Item { Name = "Saw " + tag, OrganizationId = org, Properties = [Number("Length", "10"), Number("Width", "3"), Number("Area", "0")] };
        // Setting ParentItem to the saw object rather than an id lets one SaveChangesAsync insert
        // both rows with the link filled in. The calculation tests rely on this link to reach
        // Blade's Weight from the saw and Saw's Length from the blade.
        var blade = new Item { Name = "Blade " + tag, OrganizationId = org, ParentItem = saw, Properties = [Number("Weight", "7")] };
        db.Items.AddRange(saw, blade);
        await db.SaveChangesAsync();
        // Single assumes each property name appears once on an item, which holds for the seeded
        // lists.
        int Id(Item i, string name) => i.Properties.Single(p => p.PropertyName == name).Id;
        return new(tag, org, saw.Id, blade.Id, Id(saw, "Length"), Id(saw, "Width"), Id(saw, "Area"), Id(blade, "Weight"));
    }

    /// <summary>
    /// Runs one query in its own scope, so each check gets a new context with nothing tracked from
    /// earlier calls and reads what the app's requests actually wrote. The scope is disposed only
    /// after the awaited query completes.
    /// </summary>
    private async Task<T> QueryAsync<T>(Func<ApplicationDbContext, Task<T>> query)
    {
        using var scope = app.Services.CreateScope();
        return await query(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
    }

    /// <summary>
    /// Category names carry the test's tag, so a name lookup finds the row just created; FirstAsync
    /// throws when none matches.
    /// </summary>
    private Task<int> CategoryIdAsync(string name) =>
        QueryAsync(db => db.ItemCategories.Where(c => c.Name == name).Select(c => c.Id).FirstAsync());

    private static Task<HttpResponseMessage> Post(HttpClient client, string page, string action, Dictionary<string, string> fields) =>
        FlexApp.PostFormAsync(client, page, action, fields);

    /// <summary>A JSON call as a page's script makes it: the page's antiforgery token in the request header.</summary>
    private static async Task<JsonElement> SendJson(HttpClient client, string page, string path, object? body, string method = "POST")
    {
        // The token is scraped from the page's hidden antiforgery input, so that page must render
        // a form. The tests use /ItemCategories as a token source even for Calculations and
        // BundleTemplates endpoints.
        var token = Regex.Match(await client.GetStringAsync(page), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var request = new HttpRequestMessage(new HttpMethod(method), path) { Content = JsonContent.Create(body) };
        request.Headers.Add("RequestVerificationToken", token);
        var response = await client.SendAsync(request);
        // The body is parsed whatever the status code, so an endpoint that answers with an HTML
        // page instead of JSON makes JsonDocument.Parse throw rather than yield a false result.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// GetProperty throws KeyNotFoundException when the response has no success field, so Ok only
    /// suits endpoints that always return one.
    /// </summary>
    private static bool Ok(JsonElement json) => json.GetProperty("success").GetBoolean();

    /// <summary>Creates a category through the New category form and returns its id.</summary>
    private async Task<int> CreateAsync(HttpClient client, string name, int? parent = null)
    {
        // An empty ParentCategoryId field is posted when no parent is given.
        var response = await Post(client, "/ItemCategories/Create", "/ItemCategories/Create",
            new() { ["Name"] = name, ["Description"] = "", ["ParentCategoryId"] = parent?.ToString() ?? "" });
        // A redirect is the form's success outcome; a validation failure re-renders the page and
        // fails this assertion.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return await CategoryIdAsync(name);
    }

    // ── 105: categories (tree, create, edit, delete, hierarchy, global categories) ──

    [Fact]
    public async Task Categories_are_created_edited_moved_and_deleted()
    {
        var s = await SeedAsync();
        var client = await app.SignInAsync();
        var tools = await CreateAsync(client, "Tools " + s.Tag);
        var saws = await CreateAsync(client, "Saws " + s.Tag, tools);
        // Child categories are listed with a ↳ marker before their name. The page is HTML-decoded
        // first, so an entity-encoded arrow still matches.
        Assert.Contains("↳ Saws " + s.Tag, System.Net.WebUtility.HtmlDecode(await client.GetStringAsync("/ItemCategories")));
        // An empty name re-renders the create form with a required-field message instead of
        // redirecting.
        Assert.Contains("is required", await (await Post(client, "/ItemCategories/Create", "/ItemCategories/Create", new() { ["Name"] = "" })).Content.ReadAsStringAsync());

        var edit = await client.GetStringAsync($"/ItemCategories/Edit/{saws}");
        // The edit form's RowVersion hidden field is sent back as the concurrency value. HTML
        // decoding undoes attribute encoding, so the posted string is the value the page carried.
        var rowVersion = System.Net.WebUtility.HtmlDecode(Regex.Match(edit, "name=\"RowVersion\" value=\"([^\"]*)\"").Groups[1].Value);
        var form = new Dictionary<string, string> { ["Id"] = saws.ToString(), ["Name"] = "Hand saws " + s.Tag, ["Description"] = "Cutting", ["ParentCategoryId"] = tools.ToString(), ["RowVersion"] = rowVersion };
        Assert.Equal(HttpStatusCode.Redirect, (await Post(client, $"/ItemCategories/Edit/{saws}", $"/ItemCategories/Edit/{saws}", form)).StatusCode);
        var edited = await QueryAsync(db => db.ItemCategories.AsNoTracking().FirstAsync(c => c.Id == saws));
        Assert.Equal(("Hand saws " + s.Tag, "Cutting"), (edited.Name, edited.Description));
        // After an edit the test expects a non-empty SyncId, a SyncVersion past 1 and a
        // ParentCategorySyncId equal to the parent's SyncId. The cast to Guid? lets Assert.Equal
        // compare with the nullable column.
        Assert.NotEqual(Guid.Empty, edited.SyncId);
        Assert.True(edited.SyncVersion > 1);
        Assert.Equal(await QueryAsync(db => db.ItemCategories.Where(c => c.Id == tools).Select(c => (Guid?)c.SyncId).FirstAsync()), edited.ParentCategorySyncId);

        // A category cannot move under its own descendant, on the form or through the script's endpoints.
        var loop = new Dictionary<string, string> { ["Id"] = tools.ToString(), ["Name"] = "Tools " + s.Tag, ["ParentCategoryId"] = saws.ToString(), ["RowVersion"] = "" };
        // Tools is posted with its own child Saws as parent, and the re-rendered form contains the
        // circular reference message.
        Assert.Contains("circular reference", await (await Post(client, $"/ItemCategories/Edit/{tools}", $"/ItemCategories/Edit/{tools}", loop)).Content.ReadAsStringAsync());
        // The JSON endpoint refuses the same move with success false. An unknown id is answered
        // with the message Category not found.
        Assert.False(Ok(await SendJson(client, "/ItemCategories", "/ItemCategories/UpdateCategory", new { id = tools, name = "Tools", parentCategoryId = saws })));
        Assert.Equal("Category not found", (await SendJson(client, "/ItemCategories", "/ItemCategories/UpdateCategory", new { id = 999999, name = "x" })).GetProperty("message").GetString());

        // CreateCategory returns the new category under category.id. A name of only a space is
        // refused.
        var drills = (await SendJson(client, "/ItemCategories", "/ItemCategories/CreateCategory", new { name = "Drills " + s.Tag, parentCategoryId = saws }))
            .GetProperty("category").GetProperty("id").GetInt32();
        Assert.False(Ok(await SendJson(client, "/ItemCategories", "/ItemCategories/CreateCategory", new { name = " " })));
        // UpdateHierarchy takes a batch of moves. The int? cast gives the anonymous element a
        // nullable parent field.
        Assert.True(Ok(await SendJson(client, "/ItemCategories", "/ItemCategories/UpdateHierarchy", new { changes = new[] { new { categoryId = drills, parentCategoryId = (int?)tools } } })));
        Assert.Equal(tools, (await client.GetFromJsonAsync<JsonElement>($"/ItemCategories/GetEditData/{drills}")).GetProperty("parentCategoryId").GetInt32());
        // Tools now has two children, Saws and the moved Drills, and childCategoriesCount reports
        // exactly that.
        Assert.Equal(2, (await client.GetFromJsonAsync<JsonElement>($"/ItemCategories/GetDetails/{tools}")).GetProperty("childCategoriesCount").GetInt32());

        // A parent with children is refused; a leaf is soft-deleted and gone from the screens.
        await Post(client, $"/ItemCategories/Delete/{tools}", $"/ItemCategories/Delete/{tools}", new());
        Assert.False(await QueryAsync(db => db.ItemCategories.AnyAsync(c => c.Id == tools && c.IsDeleted)));
        // Drills is a leaf: its delete confirmation page shows its name, the post redirects, and
        // Details then answers 404.
        Assert.Contains("Drills " + s.Tag, await client.GetStringAsync($"/ItemCategories/Delete/{drills}"));
        Assert.Equal(HttpStatusCode.Redirect, (await Post(client, $"/ItemCategories/Delete/{drills}", $"/ItemCategories/Delete/{drills}", new())).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/ItemCategories/Details/{drills}")).StatusCode);
    }

    [Fact]
    public async Task A_category_is_made_global_for_a_template_builder_with_its_ancestors()
    {
        var s = await SeedAsync();
        var client = await app.SignInAsync();
        var tools = await CreateAsync(client, "Tools " + s.Tag);
        var saws = await CreateAsync(client, "Saws " + s.Tag, tools);
        // The template builder is inserted directly, since no request in this test creates one.
        var builder = await QueryAsync(async db =>
        {
            var b = new TemplateBuilder { Name = "Builder " + s.Tag, OrganizationId = s.Org };
            db.TemplateBuilders.Add(b);
            await db.SaveChangesAsync();
            return b.Id;
        });

        // Adding only Saws also links its ancestor Tools, so the builder ends up with both ids.
        // Both lists are sorted because the row order is not fixed.
        Assert.True(Ok(await SendJson(client, "/ItemCategories", "/ItemCategories/UpdateGlobalCategories", new { changes = new[] { new { categoryId = saws, templateBuilderId = builder, add = true } } })));
        var linked = await QueryAsync(db => db.Set<TemplateBuilderGlobalCategory>().Where(g => g.TemplateBuilderId == builder).Select(g => g.CategoryId).ToListAsync());
        Assert.Equal(new[] { tools, saws }.Order(), linked.Order());
        Assert.Contains("Builder " + s.Tag, await client.GetStringAsync("/ItemCategories"));

        // Removing Saws leaves the ancestor link to Tools in place.
        Assert.True(Ok(await SendJson(client, "/ItemCategories", "/ItemCategories/UpdateGlobalCategories", new { changes = new[] { new { categoryId = saws, templateBuilderId = builder, add = false } } })));
        Assert.Equal(new[] { tools }, await QueryAsync(db => db.Set<TemplateBuilderGlobalCategory>().Where(g => g.TemplateBuilderId == builder).Select(g => g.CategoryId).ToListAsync()));

        // Two siblings added in one request link their shared parent once.
        var fasteners = await CreateAsync(client, "Fasteners " + s.Tag);
        // The tuple awaits the two creations in order, Nuts then Bolts, both under Fasteners.
        var (nuts, bolts) = (await CreateAsync(client, "Nuts " + s.Tag, fasteners), await CreateAsync(client, "Bolts " + s.Tag, fasteners));
        Assert.True(Ok(await SendJson(client, "/ItemCategories", "/ItemCategories/UpdateGlobalCategories", new { changes = new[] { new { categoryId = nuts, templateBuilderId = builder, add = true }, new { categoryId = bolts, templateBuilderId = builder, add = true } } })));
        // Exactly one link row for Fasteners means the shared ancestor was not added twice within
        // one batch.
        Assert.Equal(1, await QueryAsync(db => db.Set<TemplateBuilderGlobalCategory>().CountAsync(g => g.TemplateBuilderId == builder && g.CategoryId == fasteners)));
    }

    // ── 106: category properties and data-type repair ──

    [Fact]
    public async Task Category_properties_are_added_edited_repaired_and_deleted()
    {
        var s = await SeedAsync();
        var client = await app.SignInAsync();
        var tools = await CreateAsync(client, "Tools " + s.Tag);
        var saws = await CreateAsync(client, "Saws " + s.Tag, tools);
        // Add posts the add-property form. DataType is the enum's numeric value as a string.
        // DefaultValue and DisplayOrder are fixed, so only name, type and options vary between
        // calls.
        Task Add(int category, string name, string type, string options = "") => Post(client, $"/ItemCategories/ManageProperties/{category}", "/ItemCategories/AddProperty",
            new() { ["categoryId"] = category.ToString(), ["PropertyName"] = name, ["DataType"] = type, ["Options"] = options, ["DefaultValue"] = "", ["DisplayOrder"] = "0" });
        // Brand goes on Tools first, so the Brand later added to Saws overrides an inherited
        // property.
        await Add(tools, "Brand", "0");
        await Add(saws, "Brand", "0");
        await Add(saws, "Blade", "0", "Rip,Crosscut");
        // The second Blade repeats the name with another type. The count of two below shows it was
        // not added as a separate property.
        await Add(saws, "Blade", "1");

        var props = await QueryAsync(db => db.CategoryProperties.AsNoTracking().Where(p => p.CategoryId == saws).ToListAsync());
        Assert.Equal(2, props.Count);
        // OverridesParentProperty is set because Tools, the parent, already has a Brand.
        Assert.True(props.Single(p => p.PropertyName == "Brand").OverridesParentProperty);
        var page = await client.GetStringAsync($"/ItemCategories/ManageProperties/{saws}");
        Assert.Contains("Rip,Crosscut", page);

        // Options on a Text property are repaired to Dropdown.
        var blade = props.Single(p => p.PropertyName == "Blade");
        // The repair endpoint redirects after rewriting data types. Blade had options, so its type
        // becomes Dropdown.
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync($"/ItemCategories/RefreshPropertyDataTypes/{saws}")).StatusCode);
        Assert.Equal(PropertyDataType.Dropdown, await QueryAsync(db => db.CategoryProperties.Where(p => p.Id == blade.Id).Select(p => p.DataType).FirstAsync()));
        // categoryIds is parsed from the query string. A non-numeric value makes the endpoint
        // answer 400 instead of an empty list.
        var json = await client.GetFromJsonAsync<JsonElement>($"/ItemCategories/GetCategoryProperties?categoryIds={saws}");
        Assert.Equal(2, json.GetProperty("properties").GetArrayLength());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/ItemCategories/GetCategoryProperties?categoryIds=abc")).StatusCode);

        var brand = props.Single(p => p.PropertyName == "Brand");
        // EditProperty renames Brand to Maker. Fields such as Options and DefaultValue are not
        // posted.
        await Post(client, $"/ItemCategories/ManageProperties/{saws}", "/ItemCategories/EditProperty",
            new() { ["categoryId"] = saws.ToString(), ["Id"] = brand.Id.ToString(), ["PropertyName"] = "Maker", ["DataType"] = "0", ["DisplayOrder"] = "2" });
        Assert.Equal("Maker", await QueryAsync(db => db.CategoryProperties.Where(p => p.Id == brand.Id).Select(p => p.PropertyName).FirstAsync()));
        // The same property posted with the Tools category id answers 404, so a property is edited
        // only through the category it belongs to.
        Assert.Equal(HttpStatusCode.NotFound, (await Post(client, $"/ItemCategories/ManageProperties/{saws}", "/ItemCategories/EditProperty",
            new() { ["categoryId"] = tools.ToString(), ["Id"] = brand.Id.ToString(), ["PropertyName"] = "X" })).StatusCode);
        // The delete is confirmed by the property id no longer being found.
        await Post(client, $"/ItemCategories/ManageProperties/{saws}", "/ItemCategories/DeleteProperty", new() { ["id"] = brand.Id.ToString(), ["categoryId"] = saws.ToString() });
        Assert.False(await QueryAsync(db => db.CategoryProperties.AnyAsync(p => p.Id == brand.Id)));
    }

    // ── 107: apply a category to items ──

    [Fact]
    public async Task A_category_is_assigned_to_items_and_applied_to_one()
    {
        var s = await SeedAsync();
        var client = await app.SignInAsync();
        var saws = await CreateAsync(client, "Saws " + s.Tag);
        // Teeth is required with a default of 24. Assignment writes that default onto each
        // selected item.
        await Post(client, $"/ItemCategories/ManageProperties/{saws}", "/ItemCategories/AddProperty",
            new() { ["categoryId"] = saws.ToString(), ["PropertyName"] = "Teeth", ["DataType"] = "1", ["DefaultValue"] = "24", ["IsRequired"] = "true" });

        Assert.Contains("Blade " + s.Tag, await client.GetStringAsync($"/ItemCategories/AssignToItems/{saws}"));
        // Items are posted as an indexed list. Only entries with IsSelected true receive the
        // category, so Saw gets Teeth and Blade does not.
        var assigned = await Post(client, $"/ItemCategories/AssignToItems/{saws}", "/ItemCategories/AssignToItems", new()
        {
            ["CategoryId"] = saws.ToString(), ["CategoryName"] = "Saws",
            ["Items[0].ItemId"] = s.Saw.ToString(), ["Items[0].ItemName"] = "Saw", ["Items[0].IsSelected"] = "true",
            ["Items[1].ItemId"] = s.Blade.ToString(), ["Items[1].ItemName"] = "Blade", ["Items[1].IsSelected"] = "false",
        });
        // On success the action redirects to the category's Details page.
        Assert.Equal($"/ItemCategories/Details/{saws}", assigned.Headers.Location?.OriginalString);
        Assert.Equal("24", await QueryAsync(db => db.ItemProperties.Where(p => p.ItemId == s.Saw && p.PropertyName == "Teeth").Select(p => p.PropertyValue).FirstAsync()));
        Assert.False(await QueryAsync(db => db.ItemProperties.AnyAsync(p => p.ItemId == s.Blade && p.PropertyName == "Teeth")));

        // ApplyCategory works on one item named in the query. Its page lists the category's
        // properties before the post, and an unknown item id answers 404.
        Assert.Contains("Teeth", await client.GetStringAsync($"/ItemCategories/ApplyCategory/{saws}?itemId={s.Blade}"));
        var applied = await Post(client, $"/ItemCategories/ApplyCategory/{saws}?itemId={s.Blade}", "/ItemCategories/ApplyCategory",
            new() { ["CategoryId"] = saws.ToString(), ["CategoryName"] = "Saws", ["ItemId"] = s.Blade.ToString(), ["ItemName"] = "Blade" });
        Assert.Equal(HttpStatusCode.Redirect, applied.StatusCode);
        Assert.True(await QueryAsync(db => db.ItemProperties.AnyAsync(p => p.ItemId == s.Blade && p.PropertyName == "Teeth")));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/ItemCategories/ApplyCategory/{saws}?itemId=999999")).StatusCode);
    }

    // ── 108: calculations and global variables ──

    [Fact]
    public async Task A_calculation_is_authored_with_references_and_a_global_variable()
    {
        var s = await SeedAsync();
        var client = await app.SignInAsync();
        // Opening the modal for Area creates its calculation row, which is why the next query can
        // find it by ItemPropertyId.
        Assert.Contains("Calculation for Area", await client.GetStringAsync($"/Calculations/EditCalculationModal?propertyId={s.Area}"));
        var calc = await QueryAsync(db => db.PropertyCalculations.Where(c => c.ItemPropertyId == s.Area).Select(c => c.Id).FirstAsync());
        var page = $"/Calculations/Edit/{calc}";
        var editor = await client.GetStringAsync(page);
        // The editor offers the child Blade's Weight under an item-qualified name, so properties
        // of related items are listed alongside the saw's own.
        Assert.Contains("Blade " + s.Tag + ".Weight", editor);
        Assert.Contains("globalVariablesModal", editor);

        // Reference asks the server to record a property reference and returns the text to insert
        // into the expression. direction is passed through as given.
        async Task<string> Reference(int property, int direction) =>
            (await SendJson(client, page, "/Calculations/AddPropertyReference", new { calculationId = calc, propertyId = property, direction })).GetProperty("insertValue").GetString()!;
        var length = await Reference(s.Length, 0);
        var width = await Reference(s.Width, 0);
        var weight = await Reference(s.Weight, 2);
        // Adding Length a second time reports Merged, and the reference count later stays at
        // three, so a repeated property reuses its reference.
        Assert.Equal("Merged", (await SendJson(client, page, "/Calculations/AddPropertyReference", new { calculationId = calc, propertyId = s.Length, direction = 0 })).GetProperty("code").GetString());
        // An unknown property id fails.
        Assert.False(Ok(await SendJson(client, page, "/Calculations/AddPropertyReference", new { calculationId = calc, propertyId = 999999 })));

        // Global variables as the modal's script calls them (no token).
        var name = "Rate" + s.Tag;
        // These endpoints are posted without an antiforgery header. A second variable with the
        // same name is refused with 400.
        Assert.Equal(HttpStatusCode.Created, (await client.PostAsJsonAsync("/api/GlobalVariables", new { name, value = 0.5m })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/GlobalVariables", new { name, value = 1m })).StatusCode);

        // Globals are written as $ followed by the name. With Length 10, Width 3, the global 0.5
        // and Weight 7, the expression gives 10 × 3 × 0.5 + 7 = 22, and the save writes that into
        // Area.
        var saved = await SendJson(client, page, "/Calculations/SaveCalculationById", new { calculationId = calc, expressionTemplate = $"{length} * {width} * ${name} + {weight}" });
        Assert.True(Ok(saved));
        Assert.Equal(22m, decimal.Parse(await QueryAsync(db => db.ItemProperties.Where(p => p.Id == s.Area).Select(p => p.PropertyValue).FirstAsync())));
        // A supplied expression is the one evaluated (22 + 1), not the stored one.
        Assert.Equal("23", (await SendJson(client, page, "/Calculations/EvaluateExpression", new { calculationId = calc, expressionTemplate = $"{length} * {width} * ${name} + {weight} + 1", itemId = s.Saw })).GetProperty("result").GetString()!.Split('.')[0]);

        // The variable's id is looked up by its unique name. Its usage count is one, the saved
        // Area calculation, and deleting a variable still in use answers 400.
        var variable = (await client.GetFromJsonAsync<JsonElement>("/api/GlobalVariables")).EnumerateArray().First(v => v.GetProperty("name").GetString() == name).GetProperty("id").GetInt32();
        Assert.Equal(1, await client.GetFromJsonAsync<int>($"/api/GlobalVariables/{variable}/usage"));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"/api/GlobalVariables/{variable}")).StatusCode);

        // A second global whose name begins with the first one's name: each is replaced whole (22 + 10).
        Assert.Equal(HttpStatusCode.Created, (await client.PostAsJsonAsync("/api/GlobalVariables", new { name = name + "Max", value = 10m })).StatusCode);
        // The save gives 22 + 10 = 32, so each name resolved to its own value.
        Assert.True(Ok(await SendJson(client, page, "/Calculations/SaveCalculationById", new { calculationId = calc, expressionTemplate = $"{length} * {width} * ${name} + {weight} + ${name}Max" })));
        Assert.Equal(32m, decimal.Parse(await QueryAsync(db => db.ItemProperties.Where(p => p.Id == s.Area).Select(p => p.PropertyValue).FirstAsync())));

        // Mistakes the save checks for: unbalanced parentheses, a reference of another calculation, an unknown id.
        Assert.Contains("parenthesis", (await SendJson(client, page, "/Calculations/SaveCalculationById", new { calculationId = calc, expressionTemplate = $"({length} * 2" })).GetProperty("error").GetString());
        // The tripled braces in the interpolated string produce a literal {guid}, a reference
        // token this calculation does not own.
        Assert.False(Ok(await SendJson(client, page, "/Calculations/SaveCalculationById", new { calculationId = calc, expressionTemplate = $"{{{Guid.NewGuid()}}} * 2" })));
        Assert.False(Ok(await SendJson(client, page, "/Calculations/SaveCalculationById", new { calculationId = 999999, expressionTemplate = "1" })));

        // Three references remain: Length, Width and Weight, with the repeated Length merged into
        // one.
        var references = (await client.GetFromJsonAsync<JsonElement>($"/Calculations/GetCalculationReferences?calculationId={calc}")).GetProperty("references");
        Assert.Equal(3, references.GetArrayLength());
        // An insert value is the reference id wrapped in braces, so trimming the braces yields the
        // id RemovePropertyReference expects. A second removal of the same id fails.
        var weightRef = weight.Trim('{', '}');
        Assert.True(Ok(await SendJson(client, page, "/Calculations/RemovePropertyReference", new { referenceId = weightRef })));
        Assert.False(Ok(await SendJson(client, page, "/Calculations/RemovePropertyReference", new { referenceId = weightRef })));
    }

    [Fact]
    public async Task A_saved_calculation_reopened_on_its_page_is_changed_and_saved()
    {
        var s = await SeedAsync();
        var client = await app.SignInAsync();
        // The calculation id is read from the modal's data-calculation-id attribute instead of the
        // database.
        var calc = int.Parse(Regex.Match(await client.GetStringAsync($"/Calculations/EditCalculationModal?propertyId={s.Area}"), "data-calculation-id=\"(\\d+)\"").Groups[1].Value);
        var page = $"/Calculations/Edit/{calc}";
        async Task<string> Reference(int property) =>
            (await SendJson(client, page, "/Calculations/AddPropertyReference", new { calculationId = calc, propertyId = property })).GetProperty("insertValue").GetString()!;
        // Length 10 × Width 3 saves as 30.
        Assert.True(Ok(await SendJson(client, page, "/Calculations/SaveCalculationById", new { calculationId = calc, expressionTemplate = $"{await Reference(s.Length)} * {await Reference(s.Width)}" })));

        // Reopened: the page shows the display form and its script fills the box with the stored expression.
        var reopened = await client.GetStringAsync(page);
        Assert.Contains("<code>{Length} * {Width}</code>", reopened);
        Assert.Contains("fetch('/Calculations/GetCalculationReferences?calculationId=' + calculationId)", reopened);
        // The stored expression comes from the same endpoint the page script fetches. Multiplying
        // it by 2 gives 30 × 2 = 60.
        var expression = (await client.GetFromJsonAsync<JsonElement>($"/Calculations/GetCalculationReferences?calculationId={calc}")).GetProperty("expression").GetString();
        Assert.True(Ok(await SendJson(client, page, "/Calculations/SaveCalculationById", new { calculationId = calc, expressionTemplate = expression + " * 2" })));
        Assert.Equal(60m, decimal.Parse(await QueryAsync(db => db.ItemProperties.Where(p => p.Id == s.Area).Select(p => p.PropertyValue).FirstAsync())));
        // Prefixing an opening parenthesis to a valid expression gives this exact message.
        Assert.Equal("Missing closing parenthesis in expression",
            (await SendJson(client, page, "/Calculations/SaveCalculationById", new { calculationId = calc, expressionTemplate = "(" + expression })).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Calculations_are_found_refreshed_saved_on_the_form_and_removed()
    {
        var s = await SeedAsync();
        var client = await app.SignInAsync();
        // The modal is fetched only so that Area's calculation row gets created.
        await client.GetStringAsync($"/Calculations/EditCalculationModal?propertyId={s.Area}");
        var calc = await QueryAsync(db => db.PropertyCalculations.Where(c => c.ItemPropertyId == s.Area).Select(c => c.Id).FirstAsync());
        var page = $"/Calculations/Edit/{calc}";

        // From the saw, the child's property is found by its Blade-qualified name. From the blade,
        // the parent's Length is found by its bare name. An unknown name gives success false.
        var found = await client.GetFromJsonAsync<JsonElement>($"/Calculations/FindPropertyByName?itemId={s.Saw}&propertyName=Blade%20{s.Tag}.Weight");
        Assert.Equal(s.Weight, found.GetProperty("result").GetProperty("propertyId").GetInt32());
        Assert.Equal(s.Length, (await client.GetFromJsonAsync<JsonElement>($"/Calculations/FindPropertyByName?itemId={s.Blade}&propertyName=Length")).GetProperty("result").GetProperty("propertyId").GetInt32());
        Assert.False(Ok(await client.GetFromJsonAsync<JsonElement>($"/Calculations/FindPropertyByName?itemId={s.Saw}&propertyName=Nope")));

        var length = (await SendJson(client, page, "/Calculations/AddPropertyReference", new { calculationId = calc, propertyId = s.Length })).GetProperty("insertValue").GetString();
        // The form save posts the calculation, item and property ids with the expression. A
        // successful save redirects back to the edit page.
        var form = new Dictionary<string, string>
        {
            ["CalculationId"] = calc.ToString(), ["ItemId"] = s.Saw.ToString(), ["PropertyId"] = s.Area.ToString(), ["Name"] = "Area",
            ["PropertyName"] = "Area", ["Expression"] = $"{length} * 2", ["Priority"] = "1", ["Enabled"] = "true",
        };
        var save = await Post(client, page, "/Calculations/Save", form);
        Assert.Equal(page, save.Headers.Location?.OriginalString);
        // Length 10 × 2 gives 20.
        Assert.Equal("20", await QueryAsync(db => db.ItemProperties.Where(p => p.Id == s.Area).Select(p => p.PropertyValue).FirstAsync()));
        // Clearing Expression on the form is a validation error. On the JSON save, by contrast, an
        // empty template deletes the calculation.
        form["Expression"] = "";
        Assert.Contains("Expression field is required", await (await Post(client, page, "/Calculations/Save", form)).Content.ReadAsStringAsync());

        // Length is changed straight in the database, bypassing the app, so only the refresh
        // brings Area up to date: 6 × 2 = 12.
        await QueryAsync(db => db.ItemProperties.Where(p => p.Id == s.Length).ExecuteUpdateAsync(u => u.SetProperty(p => p.PropertyValue, "6")));
        var refreshed = await SendJson(client, page, $"/Calculations/RefreshItemCalculations?itemId={s.Saw}", null);
        // Only the part before the decimal point is compared, so trailing decimals do not matter.
        Assert.Equal("12", refreshed.GetProperty("updatedProperties")[0].GetProperty("propertyValue").GetString()!.Split('.')[0]);
        // UpdateCalculations with an unknown item fails. GetProperties lists the saw's three
        // seeded properties.
        Assert.False(Ok(await SendJson(client, page, "/Calculations/UpdateCalculations", new { itemId = 999999 })));
        Assert.Equal(3, (await client.GetFromJsonAsync<JsonElement>($"/Calculations/GetProperties?itemId={s.Saw}")).GetProperty("properties").GetArrayLength());

        // An empty expression removes the calculation.
        Assert.True((await SendJson(client, page, "/Calculations/SaveCalculationById", new { calculationId = calc, expressionTemplate = "", autoSave = false })).GetProperty("deleted").GetBoolean());
        Assert.False(await QueryAsync(db => db.PropertyCalculations.AnyAsync(c => c.Id == calc)));
        // An unknown calculation id on the edit page answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Calculations/Edit/999999")).StatusCode);
    }

    [Fact]
    public async Task A_unit_price_formula_from_the_page_computes_each_item_and_keeps_one_calculation()
    {
        var s = await SeedAsync();
        var client = await app.SignInAsync();
        // The rate is 3 and is used as $Rate plus the tag in both panel formulas.
        var rate = "Rate" + s.Tag;
        Assert.Equal(HttpStatusCode.Created, (await client.PostAsJsonAsync("/api/GlobalVariables", new { name = rate, value = 3m })).StatusCode);
        var panels = await QueryAsync(async db =>
        {
            ItemProperty Number(string name, string value) => new() { PropertyName = name, PropertyValue = value, DataType = PropertyDataType.Number };
            // Two items with the same name and different sizes, each with Unit Price starting at
            // 0.80.
            var items = new[] { ("2", "3"), ("4", "5") }.Select(d => new Item
            {
                Name = "Panel " + s.Tag, OrganizationId = s.Org, Properties = [Number("Length", d.Item1), Number("Width", d.Item2), Number("Unit Price", "0.80")],
            }).ToList();
            db.Items.AddRange(items);
            await db.SaveChangesAsync();
            return items.Select(i => new[] { "Length", "Width", "Unit Price" }.Select(n => i.Properties.Single(p => p.PropertyName == n).Id).Prepend(i.Id).ToArray()).ToList();
        });

        // ids: the item, then its Length, Width and Unit Price.
        foreach (var (ids, expected) in panels.Zip(new[] { 18m, 60m }))
        {
            // The page for the Unit Price property offers its references to add and the global as $Name.
            var page = await client.GetStringAsync($"/Calculations/Edit/{ids[3]}");
            // The edit route is given the Unit Price property id here. The page it returns lists
            // the item's properties as references and carries the calculation's own id, which the
            // calls below use.
            Assert.Contains($"data-property=\"{ids[1]}\"", page);
            Assert.Contains($"<code>${rate}</code>", page);
            var calc = int.Parse(Regex.Match(page, "data-calculation-id=\"(\\d+)\"").Groups[1].Value);
            var edit = $"/Calculations/Edit/{calc}";
            // This call sends the property under referencedPropertyId, while the other tests send
            // propertyId.
            async Task<string> Reference(int property) =>
                (await SendJson(client, edit, "/Calculations/AddPropertyReference", new { calculationId = calc, referencedPropertyId = property })).GetProperty("insertValue").GetString()!;
            // 2 × 3 × 3 = 18 for the first panel and 4 × 5 × 3 = 60 for the second.
            var formula = $"{await Reference(ids[1])} * {await Reference(ids[2])} * ${rate}";
            Assert.True(Ok(await SendJson(client, edit, "/Calculations/SaveCalculationById", new { calculationId = calc, expressionTemplate = formula })));
            Assert.Equal(expected, decimal.Parse(await QueryAsync(db => db.ItemProperties.Where(p => p.Id == ids[3]).Select(p => p.PropertyValue).FirstAsync())));
        }

        // Opened again from the property, and saved on the form without its id, it stays the property's one calculation.
        var second = panels[1];
        var again = await client.GetStringAsync($"/Calculations/Edit/{second[3]}");
        // SingleAsync throws if the property had gained a second calculation.
        var calculation = await QueryAsync(db => db.PropertyCalculations.SingleAsync(c => c.ItemPropertyId == second[3]));
        Assert.Contains($"data-calculation-id=\"{calculation.Id}\"", again);
        // The form omits CalculationId. The save still updates the existing calculation, and the
        // count stays at one.
        var form = new Dictionary<string, string>
        {
            ["ItemId"] = second[0].ToString(), ["PropertyId"] = second[3].ToString(), ["Name"] = "Unit Price", ["PropertyName"] = "Unit Price", ["Expression"] = calculation.Expression, ["Enabled"] = "true",
        };
        Assert.Equal(HttpStatusCode.Redirect, (await Post(client, $"/Calculations/Edit/{calculation.Id}", "/Calculations/Save", form)).StatusCode);
        Assert.Equal(1, await QueryAsync(db => db.PropertyCalculations.CountAsync(c => c.ItemPropertyId == second[3])));

        // Width changes on the item's page; refreshing computes it again (4 × 6 × 3).
        var editPage = $"/Calculations/Edit/{calculation.Id}";
        // ChangePropertyValue is a PUT sent with the token from the edit page. Width becomes 6.
        Assert.True(Ok(await SendJson(client, editPage, "/Inventory/ChangePropertyValue", new { propertyId = second[2], newValue = "6" }, "PUT")));
        var refreshed = await SendJson(client, editPage, $"/Calculations/RefreshItemCalculations?itemId={second[0]}", null);
        // The refreshed value comes back in updatedProperties as a string, parsed to 72.
        Assert.Equal(72m, decimal.Parse(refreshed.GetProperty("updatedProperties")[0].GetProperty("propertyValue").GetString()!));

        // The unbalanced-parenthesis error is the same for a calculation opened from a property.
        var unbalanced = await SendJson(client, editPage, "/Calculations/SaveCalculationById", new { calculationId = calculation.Id, expressionTemplate = "(" + calculation.Expression });
        Assert.Equal("Missing closing parenthesis in expression", unbalanced.GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_template_calculation_is_edited_in_its_modal()
    {
        var s = await SeedAsync();
        var client = await app.SignInAsync();
        var (template, total) = await QueryAsync(async db =>
        {
            // Total starts as an empty Text property, and the calculation fills it.
            var t = new ItemTemplate
            {
                Name = "Kit " + s.Tag, OrganizationId = s.Org, Barcodes = [],
                Properties = [new() { PropertyName = "Qty", PropertyValue = "4", DataType = PropertyDataType.Number }, new() { PropertyName = "Total", PropertyValue = "", DataType = PropertyDataType.Text }],
            };
            db.ItemTemplates.Add(t);
            await db.SaveChangesAsync();
            return (t.Id, t.Properties.Single(p => p.PropertyName == "Total").Id);
        });

        // The template modal creates the calculation for Total, found next by
        // ItemTemplatePropertyId, and lists Qty as a possible reference.
        Assert.Contains("Qty", await client.GetStringAsync($"/Calculations/EditCalculationModalForTemplate?templatePropertyId={total}&templateId={template}"));
        var calc = await QueryAsync(db => db.PropertyCalculations.Where(c => c.ItemTemplatePropertyId == total).Select(c => c.Id).FirstAsync());
        var qty = await QueryAsync(db => db.ItemTemplateProperties.Where(p => p.ItemTemplateId == template && p.PropertyName == "Qty").Select(p => p.Id).FirstAsync());
        // Template properties are referenced with templatePropertyId. The token comes from
        // /ItemCategories, since any page with an antiforgery input will serve.
        var reference = (await SendJson(client, "/ItemCategories", "/Calculations/AddPropertyReference", new { calculationId = calc, templatePropertyId = qty })).GetProperty("insertValue").GetString();
        Assert.True(Ok(await SendJson(client, "/ItemCategories", "/Calculations/SaveCalculationById", new { calculationId = calc, expressionTemplate = $"{reference} * 3" })));
        // Qty 4 × 3 = 12 is stored on the template's Total property.
        Assert.Equal("12", await QueryAsync(db => db.ItemTemplateProperties.Where(p => p.Id == total).Select(p => p.PropertyValue).FirstAsync()));

        // An item made from the template on its page gets the calculation and its value (5 × 3).
        var made = await Post(client, $"/ItemTemplates/CreateItem/{template}", "/ItemTemplates/CreateItem", new()
        {
            ["TemplateId"] = template.ToString(), ["Name"] = "Kit " + s.Tag, ["Quantity"] = "1",
            ["Properties[0].TemplatePropertyId"] = qty.ToString(), ["Properties[0].PropertyName"] = "Qty", ["Properties[0].PropertyValue"] = "5", ["Properties[0].DataType"] = "Number",
            ["Properties[1].TemplatePropertyId"] = total.ToString(), ["Properties[1].PropertyName"] = "Total", ["Properties[1].DataType"] = "Number", ["Properties[1].IsCalculated"] = "true",
        });
        // The item form posts Qty 5 and marks Total as calculated; a redirect signals the item was
        // created.
        Assert.Equal(HttpStatusCode.Redirect, made.StatusCode);
        Assert.Equal(15m, decimal.Parse(await QueryAsync(db => db.ItemProperties.Where(p => p.Item!.TemplateId == template && p.PropertyName == "Total").Select(p => p.PropertyValue).FirstAsync())));
        // An unknown template id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/Calculations/EditCalculationModalForTemplate?templatePropertyId={total}&templateId=999999")).StatusCode);
    }

    // ── 109, 110: kits and bundle templates stay behind their Coming Soon gates ──

    [Fact]
    public async Task Kits_and_bundle_templates_show_coming_soon_but_their_json_endpoints_work()
    {
        var s = await SeedAsync();
        var client = await app.SignInAsync();
        var saws = await CreateAsync(client, "Saws " + s.Tag);
        // The gated pages render a coming-soon message in place of their usual content.
        Assert.Contains("Kits (coming soon)", await client.GetStringAsync("/Kits/Create"));
        Assert.Contains("Bundle Templates (coming soon)", await client.GetStringAsync("/BundleTemplates/Instantiate/1"));
        // Create needs the SuperAdmin policy (the SystemAdmin role) before the gate.
        Assert.Contains("AccessDenied", (await Post(client, "/BundleTemplates", "/BundleTemplates/Create", new() { ["Name"] = "x" })).Headers.Location?.OriginalString);

        // The kit is inserted directly, since the create page is gated.
        await QueryAsync(async db =>
        {
            db.Add(new Kit { Name = "Kit " + s.Tag, OrganizationId = s.Org });
            return await db.SaveChangesAsync();
        });
        // GetKits filters by the search text, so the tag matches exactly this kit.
        Assert.Single((await client.GetFromJsonAsync<JsonElement>($"/Kits/GetKits?search={s.Tag}")).EnumerateArray());
        // Kit category properties load for an existing category and fail for an unknown id.
        Assert.True(Ok(await client.GetFromJsonAsync<JsonElement>($"/Kits/GetKitItemCategoryProperties?categoryId={saws}")));
        Assert.False(Ok(await client.GetFromJsonAsync<JsonElement>("/Kits/GetKitItemCategoryProperties?categoryId=999999")));

        var bundle = await QueryAsync(async db =>
        {
            // The bundle has one item, so itemIndex 0 addresses Frame.
            var b = new BundleTemplate { Name = "Bundle " + s.Tag, OrganizationId = s.Org, Items = [new BundleTemplateItem { Name = "Frame", Quantity = 1 }] };
            db.BundleTemplates.Add(b);
            await db.SaveChangesAsync();
            return b.Id;
        });
        // A non-empty expression saves and an empty one is refused. The saved calculation is then
        // listed under its property name.
        Assert.True(Ok(await SendJson(client, "/ItemCategories", "/BundleTemplates/SaveCalculation", new { templateId = bundle, itemIndex = 0, propertyName = "Total", expression = "2 * 3" })));
        Assert.False(Ok(await SendJson(client, "/ItemCategories", "/BundleTemplates/SaveCalculation", new { templateId = bundle, itemIndex = 0, propertyName = "Total", expression = "" })));
        var calculated = await client.GetFromJsonAsync<JsonElement>($"/BundleTemplates/GetCalculatedProperties/{bundle}");
        Assert.Equal("Total", calculated.GetProperty("calculations")[0].GetProperty("propertyName").GetString());
        // An unknown bundle template fails. Available item templates are listed with success true.
        Assert.False(Ok(await client.GetFromJsonAsync<JsonElement>("/BundleTemplates/GetCalculatedProperties/999999")));
        Assert.True(Ok(await client.GetFromJsonAsync<JsonElement>("/BundleTemplates/GetAvailableItemTemplates")));
    }

    // ── REST and MCP ──

    private static async Task<HttpResponseMessage> Write(HttpClient client, HttpMethod method, string path, object? body = null)
    {
        // A null body sends no content, as for the DELETE calls and the assignment post. Each
        // write carries a fresh Idempotency-Key, so no two requests share one.
        var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Add("Idempotency-Key", Guid.NewGuid().ToString());
        return await client.SendAsync(request);
    }

    /// <summary>
    /// Creates an item template directly. Its id is what the REST and MCP item-category calls
    /// address.
    /// </summary>
    private async Task<int> TemplateAsync(Stock s) => await QueryAsync(async db =>
    {
        var t = new ItemTemplate { Name = "Jigsaw " + s.Tag, OrganizationId = s.Org, Barcodes = [] };
        db.ItemTemplates.Add(t);
        await db.SaveChangesAsync();
        return t.Id;
    });

    [Fact]
    public async Task Rest_categories_and_properties_are_managed_with_a_key()
    {
        var s = await SeedAsync();
        var item = await TemplateAsync(s);
        // This client has both ViewInventory and ManageInventory. The client made near the end has
        // only ViewInventory.
        var api = await app.ApiClientAsync("ViewInventory", "ManageInventory");

        var created = await Write(api, HttpMethod.Post, "/api/v1/categories", new { name = "Clamps " + s.Tag });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
        // An empty name is answered with 422 and a repeated name with 409.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await Write(api, HttpMethod.Post, "/api/v1/categories", new { name = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await Write(api, HttpMethod.Post, "/api/v1/categories", new { name = "Clamps " + s.Tag })).StatusCode);
        Assert.Contains("Clamps " + s.Tag, await api.GetStringAsync($"/api/v1/categories?search={s.Tag}"));
        Assert.Equal(HttpStatusCode.OK, (await Write(api, HttpMethod.Patch, $"/api/v1/categories/{id}", new { description = "Holding" })).StatusCode);
        // A PATCH with no fields is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Write(api, HttpMethod.Patch, $"/api/v1/categories/{id}", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.GetAsync("/api/v1/categories/999999")).StatusCode);

        // dataType is sent as a number here. A second Jaw on the same category is answered with
        // 409.
        Assert.Equal(HttpStatusCode.Created, (await Write(api, HttpMethod.Post, $"/api/v1/categories/{id}/properties", new { name = "Jaw", dataType = 1, defaultValue = "4" })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await Write(api, HttpMethod.Post, $"/api/v1/categories/{id}/properties", new { name = "Jaw" })).StatusCode);
        // The property id comes from the list, where Jaw is the only property.
        var property = (await api.GetFromJsonAsync<JsonElement>($"/api/v1/categories/{id}/properties")).GetProperty("properties")[0].GetProperty("id").GetInt32();
        Assert.Equal(HttpStatusCode.OK, (await Write(api, HttpMethod.Patch, $"/api/v1/categories/{id}/properties/{property}", new { defaultValue = "6" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Write(api, HttpMethod.Delete, $"/api/v1/categories/{id}/properties/999999")).StatusCode);

        // Assigning returns the item's direct category ids with the new category first. An unknown
        // category is answered with 404.
        var assigned = await (await Write(api, HttpMethod.Post, $"/api/v1/items/{item}/categories/{id}")).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(id, assigned.GetProperty("directCategoryIds")[0].GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await Write(api, HttpMethod.Post, $"/api/v1/items/{item}/categories/999999")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Write(api, HttpMethod.Delete, $"/api/v1/items/{item}/categories/{id}")).StatusCode);
        // After removal the item's direct category list is empty.
        Assert.Equal(0, (await api.GetFromJsonAsync<JsonElement>($"/api/v1/items/{item}/categories")).GetProperty("directCategoryIds").GetArrayLength());

        Assert.Equal(HttpStatusCode.OK, (await Write(api, HttpMethod.Delete, $"/api/v1/categories/{id}")).StatusCode);
        var readOnly = await app.ApiClientAsync("ViewInventory");
        // A key without ManageInventory gets 403 on a write.
        Assert.Equal(HttpStatusCode.Forbidden, (await Write(readOnly, HttpMethod.Post, "/api/v1/categories", new { name = "Nope " + s.Tag })).StatusCode);
    }

    private static async Task<JsonElement> McpAsync(HttpClient client, string tool, object arguments)
    {
        // The call is a JSON-RPC 2.0 tools/call. @params escapes the C# keyword so the member
        // serializes as params.
        var request = new HttpRequestMessage(HttpMethod.Post, "/mcp")
        {
            Content = JsonContent.Create(new { jsonrpc = "2.0", id = 1, method = "tools/call", @params = new { name = tool, arguments } })
        };
        // Both media types are accepted because the endpoint may answer either with plain JSON or
        // with a server-sent event stream.
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        var body = await (await client.SendAsync(request)).Content.ReadAsStringAsync();
        // Event-stream lines lose their data: prefix, and the first line starting with { is taken
        // as the JSON message, which also covers a plain JSON body.
        var json = body.Split('\n').Select(l => l.StartsWith("data: ") ? l[6..] : l).First(l => l.StartsWith('{'));
        return JsonDocument.Parse(json).RootElement.GetProperty("result");
    }

    /// <summary>
    /// Tool results carry their payload as text in the first content entry.
    /// </summary>
    private static string Text(JsonElement result) => result.GetProperty("content")[0].GetProperty("text").GetString()!;

    [Fact]
    public async Task Mcp_category_tools_manage_categories_properties_and_item_links()
    {
        var s = await SeedAsync();
        var item = await TemplateAsync(s);
        var mcp = await app.ApiClientAsync("ViewInventory", "ManageInventory");

        // create_category returns its record as JSON text inside content, so the text is parsed a
        // second time to get the id.
        var id = JsonDocument.Parse(Text(await McpAsync(mcp, "create_category", new { name = "Sanders " + s.Tag }))).RootElement.GetProperty("id").GetInt32();
        // Invalid input, such as an empty name here or the unknown dataType Wood below, comes back
        // with isError true.
        Assert.True((await McpAsync(mcp, "create_category", new { name = "" })).GetProperty("isError").GetBoolean());
        Assert.Contains("Sanders " + s.Tag, Text(await McpAsync(mcp, "list_categories", new { search = s.Tag })));
        Assert.Contains("Grit", Text(await McpAsync(mcp, "add_category_property", new { categoryId = id, name = "Grit", dataType = "Number", defaultValue = "120" })));
        Assert.True((await McpAsync(mcp, "add_category_property", new { categoryId = id, name = "Kind", dataType = "Wood" })).GetProperty("isError").GetBoolean());
        Assert.Contains("\"isAssigned\":true", Text(await McpAsync(mcp, "assign_item_category", new { itemId = item, categoryId = id })));
        // An unknown item is reported in the result text.
        Assert.Contains("does not exist", Text(await McpAsync(mcp, "assign_item_category", new { itemId = 999999, categoryId = id })));
        // After removal, the returned text no longer names the category.
        Assert.DoesNotContain("Sanders", Text(await McpAsync(mcp, "remove_item_category", new { itemId = item, categoryId = id })));
        Assert.Contains("\"id\":" + id, Text(await McpAsync(mcp, "delete_category", new { categoryId = id })));

        var readOnly = await app.ApiClientAsync("ViewInventory");
        // A read-only key's call is answered with text naming the missing ManageInventory
        // permission.
        Assert.Contains("ManageInventory", Text(await McpAsync(readOnly, "create_category", new { name = "Nope " + s.Tag })));
    }
}
