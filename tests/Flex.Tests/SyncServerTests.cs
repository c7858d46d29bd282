/*
 * Integration tests drive installs of the program through their pages, JSON endpoints and services
 * against an in-process sync server, reached through the standin extern alias. SyncRig starts that
 * server on a loopback port with seed settings for a system admin and a registration key, adds an
 * organization owner, then builds installs whose configuration points at the server's URL and
 * registers them. The tests share one registered desktop install and one database through the
 * collection fixture, so assertions mostly use Contains, unique tags or counts taken just before
 * the action rather than exact totals. Server state is read or changed only while holding
 * Store.Gate, and local state through a fresh service scope. A separate two-factor test runs in
 * another collection on the plain app fixture.
 */
extern alias standin;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Flex.Attachments;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using StandIn = standin::SyncServer;

namespace Flex.Tests;

/// <summary>
/// The jobs that go through the sync server, run against its stand-in (stubs/SyncServer) hosted in this
/// process on a free port. Each install is a host of the program on the rig's own database with its own
/// content root, where it keeps its device registration and sync state. The collection runs apart from the
/// others because the program keeps the sync server's address process-wide.
/// </summary>
[CollectionDefinition(nameof(SyncCollection), DisableParallelization = true)]
public sealed class SyncCollection : ICollectionFixture<SyncRig> { }

/// <summary>
/// Holds one sync server and every install built for the collection. InitializeAsync must finish
/// before any install is made, because each install's Sync:ApiBaseUrl is read from Url.
/// </summary>
public sealed class SyncRig : IAsyncLifetime
{
    /// <summary>
    /// Passed to the server as its SeedAdmin configuration; Key is the registration key that
    /// registered installs and OtherDeviceTokenAsync register with.
    /// </summary>
    public const string SysAdmin = "sysadmin@standin.local", SysAdminPassword = "StandIn-Admin-1!", Key = "STANDIN-LOCAL-KEY";
    /// <summary>
    /// Created on the server only, by AddServerUser in InitializeAsync, as an OrganizationAdmin of
    /// the organization held in Acme.
    /// </summary>
    public const string Owner = "owner@acme.test", Password = "Owner#2026test";

    /// <summary>
    /// The database every install from Install shares, Desktop included; it is disposed after all
    /// installs.
    /// </summary>
    private readonly FlexApp _database = new();
    /// <summary>
    /// Temporary content roots of the server and of each install, deleted recursively at the end of
    /// DisposeAsync.
    /// </summary>
    private readonly List<string> _roots = new();
    /// <summary>
    /// Databases made by InstallOnOwnDatabase, disposed after the shared one.
    /// </summary>
    private readonly List<FlexApp> _databases = new();
    /// <summary>
    /// Every install factory in order of creation, so DisposeAsync can end each one separately.
    /// </summary>
    private readonly List<WebApplicationFactory<Program>> _installs = new();
    /// <summary>
    /// Assigned in InitializeAsync; nothing may touch Store or Url before then.
    /// </summary>
    private WebApplication _standIn = null!;

    public string Url { get; private set; } = "";
    /// <summary>
    /// Resolved from the server's container on each access; it was registered as a singleton, so
    /// every access returns the same instance the endpoints use.
    /// </summary>
    public StandIn.Store Store => _standIn.Services.GetRequiredService<StandIn.Store>();
    /// <summary>
    /// Set in InitializeAsync; its SyncId is the organizationSyncId tests push under and compare
    /// local rows against.
    /// </summary>
    public StandIn.Org Acme { get; private set; } = null!;

    /// <summary>A desktop install that syncs, registered with the stand-in.</summary>
    public WebApplicationFactory<Program> Desktop { get; private set; } = null!;

    /// <summary>
    /// The order matters: the server must be listening and Url set before Install, since
    /// registering an install calls the server at that address.
    /// </summary>
    public async Task InitializeAsync()
    {
        // The server gets its own temporary content root, recorded so DisposeAsync deletes it.
        var root = Directory.CreateTempSubdirectory("standin-").FullName;
        _roots.Add(root);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = root });
        // In-memory values are added after the defaults, so they take precedence over any seed
        // settings found in files under the content root.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["SeedAdmin:Email"] = SysAdmin, ["SeedAdmin:Password"] = SysAdminPassword, ["SeedAdmin:RegistrationKey"] = Key,
        });
        // Port 0 asks the system for any free port; the real address is only known after
        // StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSingleton<StandIn.Store>();
        // Endpoints are mapped on the built application and must all be in place before StartAsync
        // begins serving requests.
        _standIn = builder.Build();
        StandIn.AuthEndpoints.MapAuth(_standIn);
        StandIn.SyncEndpoints.MapSync(_standIn);
        StandIn.AdminEndpoints.MapAdmin(_standIn);
        await _standIn.StartAsync();
        // After start, Urls reports the bound address with its actual port rather than port 0.
        Url = _standIn.Urls.First();

        // The first call creates the organization and adds the owner to it; later calls without an
        // organization reuse it by name.
        Acme = AddServerUser(Owner, Password, "OrganizationAdmin", null);
        // Registers as part of Install, so a failed registration fails fixture setup for the whole
        // collection.
        Desktop = Install();
    }

    /// <summary>A user the sync server knows, in its organization Acme Plumbing unless another is given.</summary>
    public StandIn.Org AddServerUser(string email, string password, string role, StandIn.Org? org)
    {
        // Taking Store.Gate keeps this change from interleaving with any other code that takes the
        // same gate, such as Read and the tests' own locked blocks.
        lock (Store.Gate)
        {
            // The organization is found by exact name or created on first use; a given org skips
            // the lookup.
            org ??= Store.Orgs.FirstOrDefault(o => o.Name == "Acme Plumbing") ?? Store.AddOrg("Acme Plumbing");
            Store.Users.Add(new StandIn.User { Email = email, PasswordHash = StandIn.Store.Hash(password), Role = role, OrgSyncId = org.SyncId, FirstName = email.Split('@')[0] });
            return org;
        }
    }

    /// <summary>Another install of the program on the rig's database: sync on, desktop mode, plus the given settings.</summary>
    public WebApplicationFactory<Program> Install(bool registered = true, params (string Key, string? Value)[] settings) =>
        InstallOn(_database, registered, settings);

    /// <summary>An install on a database of its own.</summary>
    public WebApplicationFactory<Program> InstallOnOwnDatabase(out FlexApp database, params (string Key, string? Value)[] settings)
    {
        // A fresh database, tracked so DisposeAsync disposes it after the shared one.
        database = new FlexApp();
        _databases.Add(database);
        return InstallOn(database, true, settings);
    }

    /// <summary>The rig's database as libpq (dblink) names it.</summary>
    public string SourceConnection()
    {
        // Parses the shared database's Npgsql connection string so its parts can be rewritten as
        // libpq key=value pairs.
        var server = new Npgsql.NpgsqlConnectionStringBuilder(_database.ConnectionString);
        // Gives a single space-separated line such as "host=h port=5432 dbname=d user=u
        // password=p", the form the sandbox install receives as Sandbox:SourceConnection.
        return $"host={server.Host} port={server.Port} dbname={server.Database} user={server.Username} password={server.Password}";
    }

    private WebApplicationFactory<Program> InstallOn(FlexApp database, bool registered, (string Key, string? Value)[] settings)
    {
        // Each install gets its own content root, where its device registration and sync state are
        // kept apart from other installs.
        var root = Directory.CreateTempSubdirectory("flex-install-").FullName;
        // Walks up from the test binaries' directory until the directory holding Flex.sln is
        // found, the repository root.
        var source = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(source, "Flex.sln"))) source = Path.GetDirectoryName(source)!;
        // The program's own appsettings.json is copied into the new root so the install reads the
        // same base settings as the real application.
        File.Copy(Path.Combine(source, "src", "Flex", "appsettings.json"), Path.Combine(root, "appsettings.json"));
        // Defaults for every install: sync on, pointed at this rig's server, desktop rather than
        // web hosting.
        var values = new Dictionary<string, string?> { ["Sync:Enabled"] = "true", ["Sync:ApiBaseUrl"] = Url, ["Hosting:WebHosted"] = "false" };
        // Given settings overwrite the defaults by key, so ("Sync:Enabled", "false") turns sync
        // off and ("Hosting:WebHosted", "true") makes a web host.
        foreach (var (key, value) in settings) values[key] = value;
        // Settings, not app configuration: the start reads these before the host is built.
        var app = database.WithWebHostBuilder(b =>
        {
            // The content root set here is where the install finds the copied settings file and
            // keeps its registration.
            b.UseContentRoot(root);
            foreach (var (key, value) in values) b.UseSetting(key, value);
        });
        // Root and factory are recorded before registering, so DisposeAsync still cleans them up
        // if registration fails.
        _roots.Add(root);
        _installs.Add(app);
        // Unregistered installs are left to register themselves through the DeviceRegistration
        // page or the registration service in a test.
        if (registered)
        {
            // Reading Services starts the install's host; registration then runs in its own scope
            // against the server at Url.
            using var scope = app.Services.CreateScope();
            // Blocked on synchronously because InstallOn is not async; the result's Error becomes
            // the assertion message on failure.
            var result = scope.ServiceProvider.GetRequiredService<IDeviceRegistrationService>().RegisterDeviceAsync(Key).GetAwaiter().GetResult();
            Assert.True(result.Success, result.Error);
        }
        return app;
    }

    /// <summary>Reads the stand-in's state while no request changes it.</summary>
    public T Read<T>(Func<StandIn.Store, T> read)
    {
        // Tests read collections of the server's store through this so they don't read them while
        // another locked block is changing them.
        lock (Store.Gate) return read(Store);
    }

    /// <summary>The names of the customers the server holds.</summary>
    public List<string?> ServerCustomers() => Read(s => s.Rows
        .Where(r => r.Type == "customers" && r.Data is { ValueKind: JsonValueKind.Object } d && d.TryGetProperty("name", out _))
        .Select(r => r.Data!.Value.GetProperty("name").GetString()).ToList());

    /// <summary>Registers a device the way another install would, and returns its token.</summary>
    public async Task<string> OtherDeviceTokenAsync(string name)
    {
        // A plain client with no install behind it, posting straight to the server as a second
        // device would.
        using var http = new HttpClient();
        // The device name doubles as the hardware ID, so each name gives a distinct device.
        var reply = await http.PostAsJsonAsync(Url + "/api/sync/register", new { registrationKey = Key, deviceName = name, hardwareId = name });
        // Throws if the reply has no apiToken property, which fails the calling test.
        return (await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("apiToken").GetString()!;
    }

    /// <summary>
    /// Installs go first since they use the databases and the server; the temporary roots are
    /// deleted only after every host and database is disposed.
    /// </summary>
    public async Task DisposeAsync()
    {
        // Each install apart, so one whose host is already gone (it shut itself down from its page) doesn't
        // keep the others running; then their databases.
        foreach (var install in _installs) FlexApp.End(install.Dispose);
        // The shared database, then each separate one, then the server.
        _database.Dispose();
        foreach (var database in _databases) database.Dispose();
        await _standIn.DisposeAsync();
        foreach (var root in _roots) Directory.Delete(root, true);
    }
}

/// <summary>
/// Every test shares rig.Desktop, the shared database and the server with the other tests of the
/// collection, so data one test adds stays visible to the rest.
/// </summary>
[Collection(nameof(SyncCollection))]
public class SyncServerTests(SyncRig rig)
{
    /// <summary>
    /// Auto-redirect is off so tests can read the status and Location header of each redirect
    /// instead of the page it leads to.
    /// </summary>
    private static HttpClient Browser(WebApplicationFactory<Program> install) =>
        install.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>
    /// Fails unless the login answers with a redirect to exactly expectedLocation, such as "/" for
    /// an organization user or "/SystemAdmin" for the system admin.
    /// </summary>
    private static async Task<HttpClient> SignInAsync(WebApplicationFactory<Program> install, string email, string password, string expectedLocation)
    {
        var client = Browser(install);
        var response = await FlexApp.PostFormAsync(client, "/Account/Login", "/Account/Login", new() { ["Email"] = email, ["Password"] = password });
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal(expectedLocation, response.Headers.Location?.OriginalString);
        return client;
    }

    private static Task<HttpClient> SysAdminAsync(WebApplicationFactory<Program> install) =>
        SignInAsync(install, SyncRig.SysAdmin, SyncRig.SysAdminPassword, "/SystemAdmin");

    /// <summary>
    /// Collects the text of each paragraph with class success or error, decoding entities so a page
    /// showing an apostrophe as an entity still matches a plain "'". A message containing markup
    /// would not match the pattern.
    /// </summary>
    private static async Task<List<string>> MessagesAsync(HttpClient client, string page) =>
        Regex.Matches(await client.GetStringAsync(page), "<p class=\"(?:success|error)\">([^<]*)</p>")
            .Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToList();

    /// <summary>
    /// Null fields are sent as an empty form.
    /// </summary>
    private static async Task<HttpResponseMessage> PostAsync(HttpClient client, string formPage, string action, Dictionary<string, string>? fields = null) =>
        await FlexApp.PostFormAsync(client, formPage, action, fields ?? new());

    /// <summary>Waits out the sync that a sign-in starts, then runs one and returns its answer.</summary>
    private static async Task<JsonElement> SyncNowAsync(HttpClient client)
    {
        // Up to 60 tries with half a second between them, about 30 seconds plus request time,
        // before giving up.
        for (var attempt = 0; attempt < 60; attempt++)
        {
            var status = await client.GetFromJsonAsync<JsonElement>("/Account/SyncStatus");
            // A sync already running, such as the one a sign-in starts, is waited out rather than
            // overlapped.
            if (!status.GetProperty("syncing").GetBoolean())
            {
                var reply = await PostAsync(client, "/", "/Account/TriggerSync", new() { ["immediate"] = "true" });
                var result = await reply.Content.ReadFromJsonAsync<JsonElement>();
                // A reply whose durationMs is zero or less is not taken as a finished sync; the
                // loop waits and tries again.
                if (result.GetProperty("durationMs").GetDouble() > 0) return result;
            }
            await Task.Delay(500);
        }
        throw new TimeoutException("The install never got to sync.");
    }

    /// <summary>
    /// Creates an API key for the user's own organization with the given permissions and returns a
    /// client sending its plaintext as a Bearer token.
    /// </summary>
    private static async Task<HttpClient> McpClientAsync(WebApplicationFactory<Program> install, string email, params string[] permissions)
    {
        using var scope = install.Services.CreateScope();
        // Throws if the email has no local user, since the key needs the user's organization and
        // ID.
        var user = (await scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>().FindByEmailAsync(email))!;
        var key = await scope.ServiceProvider.GetRequiredService<IApiKeyService>().CreateAsync(
            user.OrganizationId, "sync tests", permissions, FlexRoles.DefaultPermissions["OrganizationAdmin"], user.Id);
        var client = install.CreateClient();
        client.DefaultRequestHeaders.Authorization = new("Bearer", key.Plaintext);
        return client;
    }

    private static async Task<string> CallToolAsync(HttpClient client, string tool, object arguments)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/mcp")
        {
            Content = JsonContent.Create(new { jsonrpc = "2.0", id = 1, method = "tools/call", @params = new { name = tool, arguments } })
        };
        // Both media types are accepted, so the server may answer with plain JSON or an event
        // stream.
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        // Returns the raw body without checking the status; the tests check the tool's effect in
        // the database or on the server instead.
        return await (await client.SendAsync(request)).Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Each call runs in a new scope that is disposed afterwards, so reads come from a context
    /// created for this call.
    /// </summary>
    private T Db<T>(WebApplicationFactory<Program> install, Func<ApplicationDbContext, T> read)
    {
        using var scope = install.Services.CreateScope();
        return read(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
    }

    [Fact]
    public async Task A_new_install_registers_with_a_key_and_a_wrong_key_is_refused()
    {
        // Unregistered so the registration page is still reachable.
        var install = rig.Install(registered: false);
        var client = Browser(install);

        // A wrong key answers 200 with the page shown again and a failure message, not a redirect.
        var wrong = await PostAsync(client, "/Account/DeviceRegistration", "/Account/DeviceRegistration", new() { ["RegistrationKey"] = "NOT-A-KEY" });
        Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
        Assert.Contains("Registration failed", await wrong.Content.ReadAsStringAsync());

        // The device count is taken just before the right key, so devices added by other tests
        // don't affect the +1 check.
        var devices = rig.Read(s => s.Devices.Count);
        var right = await PostAsync(client, "/Account/DeviceRegistration", "/Account/DeviceRegistration", new() { ["RegistrationKey"] = SyncRig.Key });
        Assert.Equal("/Account/Login", right.Headers.Location?.OriginalString);
        Assert.Equal(devices + 1, rig.Read(s => s.Devices.Count));
        // Once registered, the registration page itself redirects to the login.
        Assert.Equal("/Account/Login", (await client.GetAsync("/Account/DeviceRegistration")).Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task A_sync_pushes_new_customers_and_pulls_another_devices_customers()
    {
        // Signs in as the owner, which also starts a sync, hence the wait in SyncNowAsync.
        var client = await SignInAsync(rig.Desktop, SyncRig.Owner, SyncRig.Password, "/");
        // Customers are created through the MCP tool rather than the database, so they go through
        // the program's normal create path.
        var mcp = await McpClientAsync(rig.Desktop, SyncRig.Owner, "ManageCustomers", "ViewCustomers");
        await CallToolAsync(mcp, "create_customer", new { name = "Pushed One" });
        await CallToolAsync(mcp, "create_customer", new { name = "Pushed Two" });

        var pushed = await SyncNowAsync(client);
        // The sync the sign-in started, or the periodic one, may have taken some of the rows already.
        Assert.True(pushed.GetProperty("success").GetBoolean(), pushed.ToString());
        // Contains rather than equality, since other tests also leave customers on the server.
        var names = rig.ServerCustomers();
        Assert.Contains("Pushed One", names);
        Assert.Contains("Pushed Two", names);

        using var other = new HttpClient();
        // A second device registered on the server; its pushes stand for another desktop's
        // changes.
        other.DefaultRequestHeaders.Authorization = new("Bearer", await rig.OtherDeviceTokenAsync("other-desktop"));
        var now = DateTime.UtcNow;
        // Two customers built directly as sync envelopes with a fixed version of 1 and a fresh
        // sync ID each.
        var remote = new[] { "Pulled Three", "Pulled Four" }.Select(name => new
        {
            syncId = Guid.NewGuid(), syncVersion = 1, lastModifiedUtc = now, isDeleted = false,
            data = new { name, customerType = 0, priceTier = 0, paymentTerms = 0, isActive = true, customerStatus = 0, createdDate = now }
        }).ToArray();
        // An invoice of one of them with a full job discount (factor 0).
        var freeInvoice = new { syncId = Guid.NewGuid(), syncVersion = 1, lastModifiedUtc = now, isDeleted = false,
            data = new { invoiceNumber = "INV-FREE", customerSyncId = remote.First().syncId, status = 0, jobDiscountPercent = 100m, jobDiscountFactor = 0m, invoiceDate = now, dueDate = now } };
        (await other.PostAsJsonAsync(rig.Url + "/api/sync/push", new { organizationSyncId = rig.Acme.SyncId, entities = new { customers = remote, invoices = new[] { freeInvoice } } })).EnsureSuccessStatusCode();

        // This sync must pull the other device's customers and the invoice into the desktop's
        // database.
        var pulled = await SyncNowAsync(client);
        Assert.True(pulled.GetProperty("success").GetBoolean(), pulled.ToString());
        // IgnoreQueryFilters so rows hidden by the context's query filters still count.
        var local = Db(rig.Desktop, db => db.Customers.IgnoreQueryFilters().Select(c => c.Name).ToList());
        Assert.Contains("Pulled Three", local);
        Assert.Contains("Pulled Four", local);
        // The pulled factor of 0 must stay 0 locally rather than be replaced by another value.
        Assert.Equal(0m, Db(rig.Desktop, db => db.Invoices.IgnoreQueryFilters().Single(i => i.InvoiceNumber == "INV-FREE").JobDiscountFactor));

        // Another device's customer stored just after the server answered this device's pull is taken by the next sync.
        var token = rig.Desktop.Services.GetRequiredService<IDeviceRegistrationService>().GetRegistrationInfo()!.ApiToken;
        // Under the gate, the row is added with LastModifiedUtc equal to the time the server last
        // answered this device and StoredUtc one tick later, with the next sequence number.
        lock (rig.Store.Gate)
        {
            // Throws unless exactly one device on the server has the desktop's token, and unless
            // that device has synced.
            var pullAnswered = rig.Store.Devices.Single(d => d.Token == token).LastSyncAt!.Value;
            rig.Store.Rows.Add(new StandIn.Row { Org = rig.Acme.SyncId, SyncId = Guid.NewGuid(), Type = "customers", SyncVersion = 1, LastModifiedUtc = pullAnswered,
                Data = JsonSerializer.SerializeToElement(new { name = "Pulled Five", customerType = 0, priceTier = 0, paymentTerms = 0, isActive = true, customerStatus = 0, createdDate = now }),
                StoredUtc = pullAnswered.AddTicks(1), Seq = ++rig.Store.Seq });
        }
        // The next sync must take the row stored after the previous answer.
        Assert.True((await SyncNowAsync(client)).GetProperty("success").GetBoolean());
        Assert.Contains("Pulled Five", Db(rig.Desktop, db => db.Customers.IgnoreQueryFilters().Select(c => c.Name).ToList()));

        var status = await client.GetFromJsonAsync<JsonElement>("/Account/SyncStatus");
        Assert.True(status.GetProperty("isRegistered").GetBoolean());
        // After a successful sync nothing is left waiting to be pushed.
        Assert.Equal(0, status.GetProperty("pendingPushCount").GetInt32());
        var hub = await client.GetFromJsonAsync<JsonElement>("/Account/GetSignalRInfo");
        // The hub address is the configured server URL with "/hubs/sync" appended.
        Assert.Equal(rig.Url + "/hubs/sync", hub.GetProperty("hubUrl").GetString());
    }

    [Fact]
    public async Task A_pulled_user_joins_only_the_organization_the_server_names()
    {
        // Eight hex characters used as the pulled users' last name, so only this test's users are
        // found below.
        var tag = Guid.NewGuid().ToString("N")[..8];
        lock (rig.Store.Gate)
        {
            // One of Acme, one of an organization this install does not hold.
            foreach (var org in new[] { rig.Acme.SyncId, Guid.NewGuid() })
                rig.Store.Rows.Add(new StandIn.Row { Org = rig.Acme.SyncId, SyncId = Guid.NewGuid(), Type = "aspNetUsers", SyncVersion = 1, LastModifiedUtc = DateTime.UtcNow,
                    Data = JsonSerializer.SerializeToElement(new { id = Guid.NewGuid().ToString(), email = $"{Guid.NewGuid():N}@acme.test", firstName = "Pulled", lastName = tag, organizationSyncId = org }),
                    StoredUtc = DateTime.UtcNow, Seq = ++rig.Store.Seq });
        }
        // Sign-in comes after the rows are added, so the sync that follows sees both.
        var client = await SignInAsync(rig.Desktop, SyncRig.Owner, SyncRig.Password, "/");

        Assert.True((await SyncNowAsync(client)).GetProperty("success").GetBoolean());
        var acme = Db(rig.Desktop, db => db.Organizations.Single(o => o.SyncId == rig.Acme.SyncId).Id);
        // Assert.Single proves only one of the two pulled users exists locally, and its
        // organization is the local one with Acme's SyncId.
        Assert.Equal(acme, Assert.Single(Db(rig.Desktop, db => db.Users.Where(u => u.LastName == tag).Select(u => u.OrganizationId).ToList())));
    }

    [Fact]
    public async Task A_system_admin_does_not_sync()
    {
        // Signing in as the system admin on a registered install.
        var client = await SysAdminAsync(rig.Desktop);

        var reply = await (await PostAsync(client, "/SystemAdmin", "/Account/TriggerSync")).Content.ReadFromJsonAsync<JsonElement>();

        // The sync is skipped by role rather than run and failed.
        Assert.Equal("Sync disabled for SystemAdmin", reply.GetProperty("message").GetString());
        Assert.True(reply.GetProperty("skipped").GetBoolean());
    }

    [Fact]
    public async Task The_periodic_sync_pushes_what_is_pending()
    {
        // An organization this install never synced, with a member and a customer waiting to be pushed.
        Db(rig.Desktop, db =>
        {
            // The new organization is saved first so its generated Id exists for the user and
            // customer that refer to it.
            var org = new Organization { Name = "Periodic Co", SyncId = Guid.NewGuid() };
            db.Organizations.Add(org);
            db.SaveChanges();
            db.Users.Add(new ApplicationUser { UserName = "member@periodic.test", Email = "member@periodic.test", OrganizationId = org.Id, IsActive = true });
            db.Customers.Add(new Customer { Name = "Periodic Push", OrganizationId = org.Id });
            return db.SaveChanges();
        });
        // Single fails if the host did not register exactly one SyncHostedService.
        var periodic = rig.Desktop.Services.GetServices<IHostedService>().OfType<SyncHostedService>().Single();

        // Called directly instead of waiting for its timer, so the test doesn't depend on the
        // period.
        await periodic.SyncAllAsync(CancellationToken.None);

        Assert.Contains("Periodic Push", rig.ServerCustomers());
    }

    [Fact]
    public async Task The_desktop_shuts_down_from_its_page_and_a_web_host_has_no_such_page()
    {
        // On a database of its own, without sync: the rig ends this install apart from the others.
        var desktop = rig.InstallOnOwnDatabase(out _, ("Sync:Enabled", "false"));
        // Before sign-in the shutdown page only redirects.
        Assert.Equal(HttpStatusCode.Redirect, (await Browser(desktop).GetAsync("/Home/Shutdown")).StatusCode);
        var client = await SignInAsync(desktop, FlexApp.AdminEmail, FlexApp.AdminPassword, "/");
        Assert.Contains("Shut down", await client.GetStringAsync("/Home/Shutdown"));
        // The stopping token is taken before the shutdown request, so it can be checked after the
        // host has begun to stop.
        var stopping = desktop.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;

        var reply = await PostAsync(client, "/Home/Shutdown", "/Home/DoShutdown");

        // The JSON reply is checked as raw text for the success flag.
        Assert.Contains("\"success\":true", await reply.Content.ReadAsStringAsync());
        // The stop is only checked after a fixed three-second wait.
        await Task.Delay(TimeSpan.FromSeconds(3));
        Assert.True(stopping.IsCancellationRequested);
        // A web-hosted install on the shared database, left unregistered, signs in with the same
        // admin.
        var web = rig.Install(registered: false, ("Hosting:WebHosted", "true"));
        var webClient = await SignInAsync(web, FlexApp.AdminEmail, FlexApp.AdminPassword, "/");
        // On a web host the shutdown page answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await webClient.GetAsync("/Home/Shutdown")).StatusCode);
    }

    [Fact]
    public async Task A_system_admin_creates_organizations_and_users_on_the_server()
    {
        var client = await SysAdminAsync(rig.Desktop);

        // Each message is read from the SystemAdmin page after the form post.
        await PostAsync(client, "/SystemAdmin/CreateOrganization", "/SystemAdmin/CreateOrganization", new() { ["Name"] = "Beta Heating" });
        Assert.Contains("Organization 'Beta Heating' created on server.", await MessagesAsync(client, "/SystemAdmin"));
        await PostAsync(client, "/SystemAdmin/CreateOrganization", "/SystemAdmin/CreateOrganization", new() { ["Name"] = "Gamma Cooling" });
        // An empty name gets a validation message in the page returned by the post itself.
        var empty = await PostAsync(client, "/SystemAdmin/CreateOrganization", "/SystemAdmin/CreateOrganization", new() { ["Name"] = "" });
        Assert.Contains("The Name field is required.", await empty.Content.ReadAsStringAsync());

        // Single fails if a previous run of this test in the same server left a second
        // organization of that name.
        var beta = rig.Read(s => s.Orgs.Single(o => o.Name == "Beta Heating"));
        // The user form must offer the new server organization as an option whose value is its
        // SyncId.
        Assert.Contains($"value=\"{beta.SyncId}\"", await client.GetStringAsync("/SystemAdmin/CreateUser"));
        var user = new Dictionary<string, string>
        {
            ["Email"] = "lead@beta.test", ["FirstName"] = "Lee", ["LastName"] = "Lead", ["Password"] = "Lead#2026test",
            ["SelectedRole"] = "Manager", ["OrganizationSyncId"] = beta.SyncId.ToString()
        };
        await PostAsync(client, "/SystemAdmin/CreateUser", "/SystemAdmin/CreateUser", new(user));
        Assert.Contains("User lead@beta.test created on server with role Manager.", await MessagesAsync(client, "/SystemAdmin"));
        // The same email a second time is refused by the server, and its reason appears in the
        // message.
        await PostAsync(client, "/SystemAdmin/CreateUser", "/SystemAdmin/CreateUser", new(user));
        Assert.Contains("Failed to create user on server: A user with this email already exists.", await MessagesAsync(client, "/SystemAdmin"));

        // The remote list must show the new user under the organization's name.
        var remote = await client.GetFromJsonAsync<JsonElement>("/SystemAdmin/GetRemoteUsers");
        Assert.Contains(remote.GetProperty("users").EnumerateArray(), u => u.GetProperty("email").GetString() == "lead@beta.test"
            && u.GetProperty("organizationName").GetString() == "Beta Heating");
    }

    [Fact]
    public async Task A_system_admin_resets_a_server_password_and_an_edit_the_server_refuses_changes_nothing()
    {
        // A user known only to the server, with role User.
        rig.AddServerUser("reset@acme.test", "Reset#2026test", "User", null);
        var target = rig.Read(s => s.UserByEmail("reset@acme.test")!);
        var client = await SysAdminAsync(rig.Desktop);

        await PostAsync(client, "/SystemAdmin", "/SystemAdmin/ResetRemoteUserPassword", new() { ["userSyncId"] = target.SyncId.ToString(), ["email"] = target.Email });
        var page = await client.GetStringAsync("/SystemAdmin");
        // The generated password is read from the page's code element and decoded before being
        // checked against the server's stored hash.
        var password = WebUtility.HtmlDecode(Regex.Match(page, "New password of reset@acme.test: <code>([^<]*)</code>").Groups[1].Value);
        Assert.True(rig.Read(_ => StandIn.Store.CheckPassword(target, password)));
        // An empty GUID and empty email are rejected before reaching the server.
        await PostAsync(client, "/SystemAdmin", "/SystemAdmin/ResetRemoteUserPassword", new() { ["userSyncId"] = Guid.Empty.ToString(), ["email"] = "" });
        Assert.Contains("Invalid user information.", await MessagesAsync(client, "/SystemAdmin"));

        // The local admin has no account on the server, so the server refuses the edit.
        var local = Db(rig.Desktop, db => db.Users.Single(u => u.Email == FlexApp.AdminEmail));
        await PostAsync(client, $"/SystemAdmin/EditUser/{local.Id}", "/SystemAdmin/EditUser", new()
        {
            ["Id"] = local.Id, ["FirstName"] = "Renamed", ["LastName"] = "Admin", ["OrganizationId"] = local.OrganizationId.ToString(),
            ["IsActive"] = "true", ["SelectedRole"] = "OrganizationAdmin"
        });
        Assert.Contains(await MessagesAsync(client, "/SystemAdmin"), m => m.StartsWith("Failed to update user on server:"));
        // The local first name is unchanged, showing a refused server update leaves the local
        // record as it was.
        Assert.NotEqual("Renamed", Db(rig.Desktop, db => db.Users.Single(u => u.Email == FlexApp.AdminEmail).FirstName));
    }

    [Fact]
    public async Task A_system_admin_generates_emails_and_revokes_registration_keys()
    {
        var client = await SysAdminAsync(rig.Desktop);

        // Asks for two keys; the page then lists them one per line in a pre element.
        await PostAsync(client, "/SystemAdmin/RegistrationKeys", "/SystemAdmin/GenerateRegistrationKeys", new() { ["count"] = "2" });
        var keys = WebUtility.HtmlDecode(Regex.Match(await client.GetStringAsync("/SystemAdmin"), "<pre>([^<]*)</pre>").Groups[1].Value)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, keys.Length);
        var list = await client.GetStringAsync("/SystemAdmin/RegistrationKeys");
        // Both new keys must also appear in the key list page.
        Assert.All(keys, key => Assert.Contains(key, list));

        await PostAsync(client, "/SystemAdmin/RegistrationKeys", "/SystemAdmin/EmailRegistrationKey", new() { ["registrationKey"] = keys[0], ["recipientEmail"] = "new@device.test" });
        Assert.Contains("Registration key emailed to new@device.test.", await MessagesAsync(client, "/SystemAdmin/RegistrationKeys"));
        // An empty recipient is rejected with a message naming both required fields.
        await PostAsync(client, "/SystemAdmin/RegistrationKeys", "/SystemAdmin/EmailRegistrationKey", new() { ["registrationKey"] = keys[0], ["recipientEmail"] = "" });
        Assert.Contains("Registration key and recipient email are required.", await MessagesAsync(client, "/SystemAdmin/RegistrationKeys"));

        var id = rig.Read(s => s.Keys.Single(k => k.Key == keys[1]).Id);
        // The key ID comes from the server's store, since the form posts IDs rather than key text.
        await PostAsync(client, "/SystemAdmin/RegistrationKeys", "/SystemAdmin/RevokeKey", new() { ["keyId"] = id.ToString() });
        Assert.Contains("Registration key revoked successfully.", await MessagesAsync(client, "/SystemAdmin/RegistrationKeys"));
        // Revoking marks the key inactive on the server.
        Assert.False(rig.Read(s => s.Keys.Single(k => k.Id == id).IsActive));
    }

    [Fact]
    public async Task A_system_admin_lists_devices_and_revokes_one()
    {
        // A second device registered straight with the server, so it is listed there.
        var token = await rig.OtherDeviceTokenAsync("revoke-me");
        var device = rig.Read(s => s.Devices.Single(d => d.Token == token));
        var client = await SysAdminAsync(rig.Desktop);
        // The device list shows each device as its name followed by its ID in parentheses.
        Assert.Contains($"revoke-me ({device.Id})", await client.GetStringAsync("/SystemAdmin/Devices"));

        await PostAsync(client, "/SystemAdmin/Devices", $"/SystemAdmin/RevokeDevice?deviceId={device.Id}");
        Assert.Contains("Device access revoked successfully.", await MessagesAsync(client, "/SystemAdmin/Devices"));
        Assert.False(device.IsActive);
        // Posting without a deviceId gets the invalid-ID message.
        await PostAsync(client, "/SystemAdmin/Devices", "/SystemAdmin/RevokeDevice");
        Assert.Contains("Invalid device ID.", await MessagesAsync(client, "/SystemAdmin/Devices"));
    }

    [Fact]
    public async Task A_system_admin_inspects_sync_status_and_organization_data_and_wipes_a_local_copy()
    {
        var client = await SysAdminAsync(rig.Desktop);
        // The status page must show the install as connected to the server.
        Assert.Contains("<dt>Connected</dt><dd>Yes</dd>", await client.GetStringAsync("/SystemAdmin/SyncStatus"));

        var orgId = Db(rig.Desktop, db =>
        {
            var org = new Organization { Name = "Wiped Co", SyncId = Guid.NewGuid() };
            db.Organizations.Add(org);
            db.SaveChanges();
            var customer = new Customer { Name = "To be wiped", OrganizationId = org.Id };
            // Rows the wipe must take apart child first: a sales order line on a transfer at the second of its three
            // stops, a job with its option chosen, a template builder and its category (each linked to the other), a deleted item,
            // an item whose property carries a calculation.
            var type = new LocationType { Name = "Store", Description = "", OrganizationId = org.Id };
            // Three locations of one type; the transfer runs from the first to the third with the
            // second as a waypoint.
            var stops = new[] { "A", "B", "C" }.Select(n => new Location { Name = n, LocationType = type, OrganizationId = org.Id }).ToList();
            var order = new SalesOrder { OrderNumber = "W-1", Customer = customer, OrganizationId = org.Id };
            // InitiatedById takes any existing user, since the wipe only concerns this
            // organization's rows.
            var transfer = new LocationTransferLog { OrganizationId = org.Id, SourceLocation = stops[0], DestinationLocation = stops[2], SalesOrder = order, HasWaypoints = true, InitiatedById = db.Users.First().Id };
            transfer.TransferItems.Add(new LocationTransferItem { SalesOrderItem = new SalesOrderItem { SalesOrder = order }, Quantity = 1 });
            stops.ForEach(stop => transfer.Waypoints.Add(new TransferWaypoint { Location = stop, WaypointOrder = stops.IndexOf(stop) }));
            var option = new JobEstimateOption { Job = new Job { JobNumber = "W-1", Customer = customer, OrganizationId = org.Id }, Name = "Good" };
            var builder = new TemplateBuilder { Name = "Pipes", OrganizationId = org.Id, Category = new ItemCategory { Name = "Pipes", OrganizationId = org.Id } };
            // The item marked deleted still belongs to the organization and must be wiped too.
            db.AddRange(transfer, option, builder, new Item { Name = "Gone", OrganizationId = org.Id, Location = stops[1], IsDeleted = true });
            db.Add(new PropertyCalculation { Property = new ItemProperty { Item = new Item { Name = "Tile", OrganizationId = org.Id, Location = stops[0] }, PropertyName = "Area", PropertyValue = "2" }, Name = "Area", Expression = "1 + 1" });
            db.SaveChanges();
            (transfer.CurrentWaypoint, option.Job.SelectedOptionId, builder.Category.TemplateBuilderId) = (transfer.Waypoints.ElementAt(1), option.Id, builder.Id);
            db.SaveChanges();
            return org.Id;
        });
        var syncId = Db(rig.Desktop, db => db.Organizations.Single(o => o.Id == orgId).SyncId);
        // A server row of type "Customers" for this organization; its type matches the tableName
        // queried below and differs from the "customers" rows ServerCustomers counts.
        lock (rig.Store.Gate)
            rig.Store.Rows.Add(new StandIn.Row { Org = syncId, SyncId = Guid.NewGuid(), Type = "Customers", SyncVersion = 1, Data = JsonSerializer.SerializeToElement(new { name = "On the server" }) });

        Assert.Contains("Customers", await client.GetStringAsync($"/SystemAdmin/OrganizationData/{orgId}"));
        // The table data comes from the server by the organization's SyncId.
        var rows = await client.GetFromJsonAsync<JsonElement>($"/SystemAdmin/OrganizationTableData?organizationId={orgId}&organizationSyncId={syncId}&tableName=Customers");
        Assert.Equal("On the server", rows.GetProperty("rows")[0].GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/SystemAdmin/CompareOrganizationData/{orgId}")).StatusCode);
        // Without an organization ID the data page answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/SystemAdmin/OrganizationData")).StatusCode);

        var wiped = await (await PostAsync(client, $"/SystemAdmin/LocalOrganizationData/{orgId}", "/SystemAdmin/WipeLocalOrgData", new() { ["organizationId"] = orgId.ToString() }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(wiped.GetProperty("success").GetBoolean(), wiped.ToString());
        // 20 is the number of rows this test adds under the organization, not counting the
        // organization itself: customer, location type, three locations, sales order and its item,
        // transfer, transfer item, three waypoints, job, option, builder, category, two items,
        // property and calculation.
        Assert.Equal(20, wiped.GetProperty("rowsDeleted").GetInt32());
        Assert.False(Db(rig.Desktop, db => db.Customers.IgnoreQueryFilters().Any(c => c.OrganizationId == orgId)
            || db.Items.IgnoreQueryFilters().Any(i => i.OrganizationId == orgId) || db.Locations.IgnoreQueryFilters().Any(l => l.OrganizationId == orgId)));
        // An ID with no organization is reported as not found.
        var unknown = await (await PostAsync(client, $"/SystemAdmin/LocalOrganizationData/{orgId}", "/SystemAdmin/WipeLocalOrgData", new() { ["organizationId"] = "999999" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Organization not found.", unknown.GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_system_admin_uploads_app_updates_sets_the_latest_and_pushes_one()
    {
        var client = await SysAdminAsync(rig.Desktop);
        // Each upload reads a fresh antiforgery token from the updates page and posts it with the
        // notes and file as multipart form data.
        async Task Upload(string fileName)
        {
            var page = await client.GetStringAsync("/SystemAdmin/AppUpdates");
            var form = new MultipartFormDataContent
            {
                { new StringContent(Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value), "__RequestVerificationToken" },
                { new StringContent("Fixes"), "releaseNotes" },
                { new ByteArrayContent("MZ installer"u8.ToArray()), "installerFile", fileName }
            };
            await client.PostAsync("/SystemAdmin/UploadUpdate", form);
        }

        await Upload("FlexSetup_2.1.0.exe");
        // The message names the host of the server URL.
        Assert.Contains($"Version 2.1.0 uploaded to 127.0.0.1.", await MessagesAsync(client, "/SystemAdmin/AppUpdates"));
        // A version with build metadata and a non-matching name are both posted; the second leaves
        // the format error as the latest message.
        await Upload("FlexSetup_2.2.0+build7.exe");
        await Upload("installer.zip");
        Assert.Contains("Invalid installer filename. Expected format: FlexSetup_x.x.x.exe", await MessagesAsync(client, "/SystemAdmin/AppUpdates"));

        // Setting latest answers JSON with a success flag.
        var latest = await (await PostAsync(client, "/SystemAdmin/AppUpdates", "/SystemAdmin/SetLatestVersion", new() { ["version"] = "2.2.0" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(latest.GetProperty("success").GetBoolean());
        await PostAsync(client, "/SystemAdmin/AppUpdates", "/SystemAdmin/PushUpdate", new() { ["version"] = "2.1.0" });
        Assert.Contains("Update notification sent to devices on 127.0.0.1.", await MessagesAsync(client, "/SystemAdmin/AppUpdates"));
        Assert.Contains("Latest on the server: 2.2.0.", await client.GetStringAsync("/SystemAdmin/AppUpdates"));
        // Pushing 2.1.0 must set that target version on at least one server device.
        Assert.True(rig.Read(s => s.Devices.Any(d => d.TargetVersion == "2.1.0")));
    }

    [Fact]
    public async Task The_sandbox_pulls_an_organization_from_production_and_acts_as_its_user_and_is_closed_elsewhere()
    {
        // Production is the rig's database; an organization of it with a member and two customers.
        var production = Db(rig.Desktop, db =>
        {
            // The ID is set explicitly, in the range 7000 to 7999, and is the production ID the
            // sandbox is asked for below.
            var org = new Organization { Id = 7000 + Random.Shared.Next(1000), Name = "Demo Source Co", SyncId = Guid.NewGuid() };
            db.Organizations.Add(org);
            db.SaveChanges();
            db.Customers.AddRange(new Customer { Name = "Demo Alpha", OrganizationId = org.Id }, new Customer { Name = "Demo Beta", OrganizationId = org.Id });
            db.SaveChanges();
            return org.Id;
        });
        using (var scope = rig.Desktop.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
            var member = new ApplicationUser { UserName = "demo@source.test", Email = "demo@source.test", OrganizationId = production, IsActive = true };
            Assert.True((await users.CreateAsync(member, "Demo#2026test")).Succeeded);
            // The member's role is set so the pulled user is not a SystemAdmin and can be acted
            // as.
            await users.AddToRoleAsync(member, FlexRoles.Manager);
        }
        // The sandbox has its own database and reaches the shared one through the libpq connection
        // line from SourceConnection.
        var sandbox = rig.InstallOnOwnDatabase(out var sandboxDb, ("Hosting:Sandbox", "true"), ("Sandbox:SourceConnection", rig.SourceConnection()));
        // Walks up to the repository root to find the sandbox's SQL script.
        var source = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(source.FullName, "Flex.sln"))) source = source.Parent!;
        await using (var connection = new Npgsql.NpgsqlConnection(sandboxDb.ConnectionString))
        {
            await connection.OpenAsync();
            // The script is run on the sandbox's database before any pull is asked for.
            await using var install = new Npgsql.NpgsqlCommand(await File.ReadAllTextAsync(Path.Combine(source.FullName, "src", "Flex", "Sandbox", "sandbox_sync.sql")), connection);
            await install.ExecuteNonQueryAsync();
        }
        var client = await SysAdminAsync(sandbox);

        // ID 0 is rejected with a prompt.
        await PostAsync(client, "/SystemAdmin", "/Sandbox/SyncOrg", new() { ["organizationId"] = "0" });
        Assert.Contains("Enter a production organization ID.", await MessagesAsync(client, "/SystemAdmin"));
        await PostAsync(client, "/SystemAdmin", "/Sandbox/SyncOrg", new() { ["organizationId"] = production.ToString() });
        // The message starts with the production organization's name followed by "pulled".
        Assert.Contains(await MessagesAsync(client, "/SystemAdmin"), m => m.StartsWith("Demo Source Co: pulled "));
        // Both production customers must now exist in the sandbox under the same organization ID,
        // compared in name order.
        Assert.Equal(new[] { "Demo Alpha", "Demo Beta" }, Db(sandbox, db => db.Customers.IgnoreQueryFilters()
            .Where(c => c.OrganizationId == production).Select(c => c.Name).OrderBy(n => n).ToArray()));

        var self = Db(sandbox, db => db.Users.Single(u => u.Email == SyncRig.SysAdmin).Id);
        // Acting as the system admin's own account is refused.
        await PostAsync(client, "/SystemAdmin", "/Sandbox/ActAs", new() { ["userId"] = self });
        Assert.Contains("Pick a non-SystemAdmin user to act as.", await MessagesAsync(client, "/SystemAdmin"));
        var pulled = Db(sandbox, db => db.Users.Single(u => u.Email == "demo@source.test").Id);
        var acting = await PostAsync(client, "/SystemAdmin", "/Sandbox/ActAs", new() { ["userId"] = pulled });
        // Acting as the pulled user redirects to the home page, which then offers to stop.
        Assert.Equal("/", acting.Headers.Location?.OriginalString);
        Assert.Contains("Stop acting as demo@source.test", await client.GetStringAsync("/"));
        var back = await PostAsync(client, "/", "/Sandbox/StopActingAs");
        // Stopping returns to the SystemAdmin page, and that page is reachable again.
        Assert.Equal("/SystemAdmin", back.Headers.Location?.OriginalString);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/SystemAdmin")).StatusCode);

        var desktop = await SysAdminAsync(rig.Desktop);
        // On an install not in sandbox mode the sandbox action answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync(desktop, "/SystemAdmin", "/Sandbox/SyncOrg", new() { ["organizationId"] = production.ToString() })).StatusCode);
    }

    [Fact]
    public async Task An_organization_admin_adds_a_user_on_the_server_once()
    {
        var client = await SignInAsync(rig.Desktop, SyncRig.Owner, SyncRig.Password, "/");
        // The form has no organization field; the new user is expected in the owner's
        // organization.
        var fields = new Dictionary<string, string> { ["Email"] = "new.hire@acme.test", ["FirstName"] = "New", ["LastName"] = "Hire", ["Password"] = "Hire#2026test", ["SelectedRole"] = "Manager" };

        var created = await PostAsync(client, "/", "/Account/Register", new(fields));
        // A successful registration redirects to the user list.
        Assert.Equal("/Account/UserList", created.Headers.Location?.OriginalString);
        var user = rig.Read(s => s.UserByEmail("new.hire@acme.test")!);
        // The server holds the user with the chosen role in the owner's organization.
        Assert.Equal(("Manager", rig.Acme.SyncId), (user.Role, user.OrgSyncId!.Value));
        Assert.True(Db(rig.Desktop, db => db.Users.Any(u => u.Email == "new.hire@acme.test")));
        // The local user carries the same SyncId as the server's user.
        Assert.Equal(user.SyncId, Db(rig.Desktop, db => db.Users.Single(u => u.Email == "new.hire@acme.test").SyncId));
        var mcp = await McpClientAsync(rig.Desktop, SyncRig.Owner, FlexRoles.DefaultPermissions["OrganizationAdmin"]);
        await CallToolAsync(mcp, "create_user", new { email = "tool.hire@acme.test", firstName = "Tool", lastName = "Hire", password = "Hire#2026test" });
        // A user made through the MCP tool also gets the server's SyncId locally.
        Assert.Equal(rig.Read(s => s.UserByEmail("tool.hire@acme.test")!.SyncId), Db(rig.Desktop, db => db.Users.Single(u => u.Email == "tool.hire@acme.test").SyncId));

        await PostAsync(client, "/", "/Account/Register", new(fields));
        // A second registration with the same form leaves exactly one server user with that email.
        Assert.Equal(1, rig.Read(s => s.Users.Count(u => u.Email == "new.hire@acme.test")));
    }

    [Fact]
    public async Task A_password_change_reaches_the_server_first()
    {
        // A user known only to the server, signing in on the desktop.
        rig.AddServerUser("clerk@acme.test", "Clerk#2026test", "User", null);
        var client = await SignInAsync(rig.Desktop, "clerk@acme.test", "Clerk#2026test", "/");

        var changed = await PostAsync(client, "/", "/Account/Settings", new()
        {
            ["FirstName"] = "Clara", ["LastName"] = "Clerk", ["Email"] = "clerk@acme.test", ["CurrentPassword"] = "Clerk#2026test", ["NewPassword"] = "Clerk#2027test"
        });

        // A redirect marks the settings as saved.
        Assert.Equal(HttpStatusCode.Redirect, changed.StatusCode);
        // The server holds the new password.
        Assert.True(rig.Read(s => StandIn.Store.CheckPassword(s.UserByEmail("clerk@acme.test")!, "Clerk#2027test")));
        // Signing in again with the new password must redirect to the home page.
        await SignInAsync(rig.Desktop, "clerk@acme.test", "Clerk#2027test", "/");
    }

    [Fact]
    public async Task Billing_links_lead_to_the_servers_page_that_takes_no_payment()
    {
        var client = await SignInAsync(rig.Desktop, SyncRig.Owner, SyncRig.Password, "/");

        // Both billing actions redirect to the server's no-payment page with a return URL.
        foreach (var action in new[] { "StartSubscription", "ManageBilling" })
        {
            var link = await PostAsync(client, "/Billing", "/Billing/" + action);
            Assert.StartsWith(rig.Url + "/billing/no-payment?returnUrl=", link.Headers.Location?.OriginalString);
        }

        using var http = new HttpClient();
        Assert.Contains("No payment is taken here", await http.GetStringAsync(rig.Url + "/billing/no-payment"));
        // The local organization's billing status stays Trial.
        Assert.Equal(OrganizationBillingStatus.Trial, Db(rig.Desktop, db => db.Organizations.Single(o => o.SyncId == rig.Acme.SyncId).BillingStatus));
    }

    [Fact]
    public async Task The_update_api_reports_the_version_and_proxies_an_installer_from_the_server()
    {
        // An update added straight to the server's store, with content the download must return
        // unchanged.
        lock (rig.Store.Gate)
            rig.Store.Updates.Add(new StandIn.AppUpdate { Id = 90, Version = "9.0.0", FileName = "FlexSetup_9.0.0.exe", Bytes = "MZ nine"u8.ToArray() });
        // The version endpoint answers without sign-in; the status endpoint does not.
        Assert.Equal(HttpStatusCode.OK, (await Browser(rig.Desktop).GetAsync("/api/UpdateApi/version")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Browser(rig.Desktop).GetAsync("/api/UpdateApi/status")).StatusCode);
        var client = await SignInAsync(rig.Desktop, SyncRig.Owner, SyncRig.Password, "/");

        var status = await client.GetFromJsonAsync<JsonElement>("/api/UpdateApi/status");
        Assert.False(status.GetProperty("isUpdating").GetBoolean());
        // The download is fetched through the install, which takes it from the server URL passed
        // in the query.
        var installer = await client.GetByteArrayAsync($"/api/UpdateApi/download?url={Uri.EscapeDataString(rig.Url + "/api/sync/updates/download/9.0.0")}&filename=setup.exe");
        Assert.Equal("MZ nine"u8.ToArray(), installer);
        var elsewhere = rig.Url.Replace("127.0.0.1", "localhost") + "/api/sync/updates/download/9.0.0";
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/api/UpdateApi/download?url={Uri.EscapeDataString(elsewhere)}&filename=setup.exe")).StatusCode);
        // Starting an update with an empty version is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/UpdateApi/start", new { version = "" })).StatusCode);
    }

    [Fact]
    public async Task An_app_device_is_let_in_only_with_a_session_the_server_confirms()
    {
        // An install with app-device access turned on.
        var install = rig.Install(registered: true, ("Api:AppDevice:Enabled", "true"));
        await SignInAsync(install, SyncRig.Owner, SyncRig.Password, "/");
        var local = Db(install, db => db.Users.Single(u => u.Email == SyncRig.Owner));
        // The server organization is tied to the local organization ID under the gate.
        lock (rig.Store.Gate) rig.Acme.InstallId = local.OrganizationId;
        using var http = new HttpClient();
        // A user session validated by the server; its userToken is sent as X-User-Token below.
        var session = await (await http.PostAsJsonAsync(rig.Url + "/api/auth/validate", new { email = SyncRig.Owner, password = SyncRig.Password })).Content.ReadFromJsonAsync<JsonElement>();
        var device = await rig.OtherDeviceTokenAsync("phone");
        async Task<HttpResponseMessage> StatusAs(string userToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/UpdateApi/status");
            // Every request carries the device token as Bearer and the user token in its own
            // header.
            request.Headers.Authorization = new("Bearer", device);
            request.Headers.Add("X-User-Token", userToken);
            return await install.CreateClient().SendAsync(request);
        }

        // An unknown user token is refused even with a valid device token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await StatusAs("not-a-session")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await StatusAs(session.GetProperty("userToken").GetString()!)).StatusCode);
    }

    [Fact]
    public async Task A_photo_saved_while_offline_is_uploaded_by_the_pending_pass()
    {
        // Left unregistered so the photo cannot be uploaded when saved.
        var install = rig.Install(registered: false);
        var syncId = Guid.NewGuid();
        // The attachment's content; the last assertion compares it byte for byte with what the
        // server stores.
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
        using (var scope = install.Services.CreateScope())
        {
            var writer = scope.ServiceProvider.GetRequiredService<IJobAttachmentWriter>();
            await writer.SaveAsync(1, syncId, "png", png);
            // With no registration, publishing queues the file instead of uploading it.
            Assert.Equal(AttachmentPublishOutcome.Queued, await writer.PublishAsync(1, syncId, "png"));
            Assert.True((await scope.ServiceProvider.GetRequiredService<IDeviceRegistrationService>().RegisterDeviceAsync(SyncRig.Key)).Success);
        }

        // Markers of other runs on this machine may come first; passes go on until this one is settled.
        for (var pass = 0; pass < 10 && !rig.Read(s => s.Attachments.ContainsKey(syncId)); pass++)
        {
            using var scope = install.Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IJobAttachmentStore>().UploadPendingAsync(50);
        }

        // The server must hold exactly the saved bytes under the attachment's SyncId.
        Assert.Equal(png, rig.Read(s => s.Attachments[syncId].Bytes));
    }
}

/// <summary>
/// Runs in the app collection on the shared FlexApp, with no sync server.
/// </summary>
[Collection(nameof(AppCollection))]
public class TwoFactorGateTests(FlexApp app)
{
    [Fact]
    public async Task A_member_of_an_organization_that_requires_two_factor_is_sent_to_set_it_up_first()
    {
        const string email = "member@twofactor.test", password = "Member#2026test";
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // A new organization saved first so its ID exists for its settings and member.
            var org = new Organization { Name = "Two-factor Co", SyncId = Guid.NewGuid() };
            db.Organizations.Add(org);
            await db.SaveChangesAsync();
            var settings = OrganizationSettings.CreateDefault(org.Id, email, false);
            // Two-factor is required for the whole organization.
            settings.RequireTwoFactor = true;
            db.OrganizationSettings.Add(settings);
            await db.SaveChangesAsync();
            var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
            var member = new ApplicationUser { UserName = email, Email = email, OrganizationId = org.Id, IsActive = true };
            Assert.True((await users.CreateAsync(member, password)).Succeeded);
            // The member is a plain user and has no authenticator set up.
            await users.AddToRoleAsync(member, FlexRoles.User);
        }
        var client = await app.SignInAsync(email, password);

        var page = await client.GetAsync("/");
        // A page request redirects to authenticator setup.
        Assert.Equal("/Account/EnableAuthenticator", page.Headers.Location?.OriginalString);
        var script = new HttpRequestMessage(HttpMethod.Get, "/Account/SyncStatus");
        // The sync status endpoint still answers 200.
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(script)).StatusCode);
        var fetch = new HttpRequestMessage(HttpMethod.Get, "/Customers");
        // With Sec-Fetch-Mode set to cors, the same gate answers 403 with a JSON error instead of
        // a redirect.
        fetch.Headers.Add("Sec-Fetch-Mode", "cors");
        var refused = await client.SendAsync(fetch);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal("two_factor_required", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }
}
