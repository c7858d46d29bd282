using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Flex.Tests;

/// <summary>Page scripts: the files the pages load, the states lookup, the waypoint item distribution; forms of JSON actions.</summary>
[Collection(nameof(AppCollection))]
public class PageScriptsTests(FlexApp app)
{
    [Fact]
    public async Task The_pages_load_their_scripts_and_styles()
    {
        var client = await app.SignInAsync();
        foreach (var page in new[] { "/", "/Items", "/Locations", "/Customers/Create" })
        {
            var html = await client.GetStringAsync(page);
            var files = Regex.Matches(html, "(?:src|href)=\"(/(?:lib|js|css)/[^\"?]+)|from '(/js/[^'?]+)").Select(m => m.Groups[1].Value + m.Groups[2].Value).ToList();
            Assert.Contains("/lib/jquery/jquery.min.js", files);
            foreach (var file in files)
                Assert.True((await client.GetAsync(file)).StatusCode == HttpStatusCode.OK, page + " loads " + file);
        }
        Assert.Contains("export function initializeInvoiceModals", await client.GetStringAsync("/js/Jobs/Details/invoiceModals.js"));
    }

    [Fact]
    public async Task The_states_lookup_leaves_out_the_blocked_states()
    {
        var client = await app.SignInAsync();
        await FlexApp.PostFormAsync(client, "/Settings", "/Settings/UpdateBlockedStates", new() { ["blockedStates"] = "TX" });

        var codes = (await client.GetFromJsonAsync<JsonElement>("/api/Common/GetStates")).EnumerateArray().Select(s => s.GetProperty("code").GetString()).ToList();
        Assert.Contains("OR", codes);
        Assert.DoesNotContain("TX", codes);
        Assert.DoesNotContain("", codes);
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Browser().GetAsync("/api/Common/GetStates")).StatusCode);
    }

    [Fact]
    public async Task Items_are_distributed_to_the_stops_of_a_multi_stop_template()
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var org = (await db.Users.FirstAsync(u => u.Email == FlexApp.AdminEmail)).OrganizationId;
        var tag = Guid.NewGuid().ToString("N")[..8];
        var type = await db.LocationTypes.FirstAsync(t => t.OrganizationId == org && !t.IsJobSite && !t.IsTransportVehicle);
        var places = new[] { "Yard", "North", "South", "Depot" }.Select(n => new Location { Name = $"{n} {tag}", LocationTypeId = type.Id, OrganizationId = org, Status = LocationStatus.Active }).ToArray();
        db.AddRange(places);
        await db.SaveChangesAsync();
        var units = Enumerable.Range(0, 3).Select(i => new Item { Name = $"Crate {tag}", Description = "", OrganizationId = org, LocationId = places[0].Id }).ToArray();
        var route = new TransferTemplate { Name = "Run " + tag, OrganizationId = org, SourceLocationId = places[0].Id, DestinationLocationId = places[3].Id, HasWaypoints = true };
        route.Waypoints.Add(new() { LocationId = places[1].Id, WaypointOrder = 1 });
        route.Waypoints.Add(new() { LocationId = places[2].Id, WaypointOrder = 2 });
        db.AddRange(units);
        db.Add(route);
        await db.SaveChangesAsync();
        var client = await app.SignInAsync();

        // The form offers the template's stops to the distribution; its script names a stop by its order.
        var page = $"/LocationTransfers/MultiItemTransfer?templateId={route.Id}";
        Assert.Contains($"North {tag} (Stop 1)", await client.GetStringAsync(page));
        var (a, b, unticked) = (units[0].Id.ToString(), units[1].Id.ToString(), units[2].Id.ToString());
        var fields = new List<KeyValuePair<string, string>>
        {
            new("SourceLocationId", places[0].Id.ToString()), new("DestinationLocationId", places[3].Id.ToString()),
            new("SelectedItemIds", a), new("SelectedItemIds", b), new("UseWaypoints", "true"),
            new("Waypoints[0].LocationId", places[1].Id.ToString()), new("Waypoints[0].WaypointOrder", "1"),
            new("Waypoints[1].LocationId", places[2].Id.ToString()), new("Waypoints[1].WaypointOrder", "2"),
            new("Items[" + a + "].DestinationWaypointId", "1"), new("Items[" + b + "].DestinationWaypointId", ""),
            new("__RequestVerificationToken", Regex.Match(await client.GetStringAsync(page), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value),
        };
        foreach (var id in new[] { a, b, unticked })
            fields.AddRange([new("Items.index", id), new("Items[" + id + "].ItemId", id)]);
        var created = await client.PostAsync("/LocationTransfers/Create", new FormUrlEncodedContent(fields));
        Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);

        var transfer = int.Parse(created.Headers.Location!.OriginalString.Split('/').Last());
        var lines = await db.LocationTransferItems.AsNoTracking().Where(t => t.LocationTransferLogId == transfer).ToDictionaryAsync(t => t.ItemId, t => t.DestinationWaypointId);
        var north = await db.TransferWaypoints.Where(w => w.LocationTransferLogId == transfer && w.WaypointOrder == 1).Select(w => w.Id).FirstAsync();
        Assert.Equal(2, lines.Count);
        Assert.Equal(north, lines[units[0].Id]);
        Assert.Null(lines[units[1].Id]);
    }

    [Fact]
    public async Task Forms_of_json_actions_are_posted_by_the_script_and_answer_what_it_shows()
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var tag = Guid.NewGuid().ToString("N")[..8];
        var template = new ItemTemplate { Name = "Bolt " + tag, Description = "", AutoGeneratedName = "", OrganizationId = (await db.Users.FirstAsync(u => u.Email == FlexApp.AdminEmail)).OrganizationId };
        db.Add(template);
        await db.SaveChangesAsync();
        var client = await app.SignInAsync();

        // The forms carry the attribute json-form.js posts by, and their pages load it.
        var page = $"/Items/Details/{template.Id}";
        foreach (var (path, form) in new[] { (page, "data-json-reply=\"/Items/Details/{newTemplateId}\" action=\"/Items/CloneTemplate\""),
                     ("/Inventory", "data-json-reply action=\"/Inventory/FixCircularReferences\""), ("/Settings/PaymentSettings", "data-json-reply action=\"/Settings/TestSquareConnection\"") })
        {
            var html = await client.GetStringAsync(path);
            Assert.Contains(form, html);
            Assert.Contains("<script src=\"/js/json-form.js\"></script>", html);
        }
        Assert.Contains("form[data-json-reply]", await client.GetStringAsync("/js/json-form.js"));

        // Posted as the script posts it (the form's own fields, token included): the reply names the new item, whose page shows it.
        var clone = JsonDocument.Parse(await (await FlexApp.SubmitFormAsync(client, page, "CloneTemplate", new() { ["newName"] = "Copy " + tag })).Content.ReadAsStringAsync()).RootElement;
        Assert.True(clone.GetProperty("success").GetBoolean());
        Assert.Contains("<h1>Copy " + tag + "</h1>", await client.GetStringAsync($"/Items/Details/{clone.GetProperty("newTemplateId").GetInt32()}"));
        var refused = JsonDocument.Parse(await (await FlexApp.SubmitFormAsync(client, page, "CloneTemplate", new() { ["newName"] = "Copy " + tag })).Content.ReadAsStringAsync()).RootElement;
        Assert.False(refused.GetProperty("success").GetBoolean());
        Assert.Equal($"An active item named \"Copy {tag}\" already exists. Choose a different name.", refused.GetProperty("message").GetString());
    }
}
