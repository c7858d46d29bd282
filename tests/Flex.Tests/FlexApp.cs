using System.Net;
using System.Text.RegularExpressions;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Flex.Tests;

/// <summary>
/// The real program, started once per test collection on a fresh PostgreSQL database that is dropped afterwards.
/// The server comes from FLEX_TEST_PG (default: the local server of .ci/run).
/// </summary>
public sealed class FlexApp : WebApplicationFactory<Program>
{
    public const string AdminEmail = "admin@flex.test";
    public const string AdminPassword = "Admin#2026test";

    private static readonly string PostgresServer =
        Environment.GetEnvironmentVariable("FLEX_TEST_PG") ?? "Host=localhost;Port=5432;Username=flex;Password=flex";

    public string Database { get; } = "flex_test_" + Guid.NewGuid().ToString("N")[..12];

    public string ConnectionString => $"{PostgresServer};Database={Database}";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Testing");
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:RemoteConnection"] = ConnectionString,
            ["FirstStart:AdminEmail"] = AdminEmail,
            ["FirstStart:AdminPassword"] = AdminPassword,
            ["Serilog:MinimumLevel:Default"] = "Warning",
        }));
    }

    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>A browser session signed in through the login form.</summary>
    public async Task<HttpClient> SignInAsync(string email = AdminEmail, string password = AdminPassword)
    {
        var client = Browser();
        var response = await PostFormAsync(client, "/Account/Login", "/Account/Login",
            new() { ["Email"] = email, ["Password"] = password });
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return client;
    }

    /// <summary>An API key of the first admin's organization with the given permissions, and a client that sends it.</summary>
    public async Task<HttpClient> ApiClientAsync(params string[] permissions)
    {
        using var scope = Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
        var admin = (await users.FindByEmailAsync(AdminEmail))!;
        var created = await scope.ServiceProvider.GetRequiredService<IApiKeyService>().CreateAsync(
            admin.OrganizationId, "tests", permissions, FlexRoles.DefaultPermissions["OrganizationAdmin"], admin.Id);
        Assert.True(created.Succeeded, created.Error);
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new("Bearer", created.Plaintext);
        return client;
    }

    /// <summary>Opens the page at formPage, takes its antiforgery token and posts the fields to action.</summary>
    public static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string formPage, string action, Dictionary<string, string> fields)
    {
        var page = await client.GetStringAsync(formPage);
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        fields["__RequestVerificationToken"] = token;
        return await client.PostAsync(action, new FormUrlEncodedContent(fields));
    }

    /// <summary>
    /// Submits a page's form as a browser does: to its rendered action, with its rendered values (checked boxes, the
    /// selected or first option, text areas; not the contents of a template) and the given fields in their place.
    /// The form is the page's first post form that holds the given text (such as a field's name).
    /// </summary>
    public static async Task<HttpResponseMessage> SubmitFormAsync(HttpClient client, string page, string holding, Dictionary<string, string> fields)
    {
        static string Attr(string tag, string name) => WebUtility.HtmlDecode(Regex.Match(tag, $" {name}=\"([^\"]*)\"").Groups[1].Value);
        var form = Regex.Matches(Regex.Replace(await client.GetStringAsync(page), "<template[\\s\\S]*?</template>", ""), "<form\\b[^>]*>[\\s\\S]*?</form>")
            .Select(m => m.Value).First(f => Attr(Regex.Match(f, "^<[^>]*>").Value, "method") == "post" && f.Contains(holding));
        var values = new List<KeyValuePair<string, string>>();
        foreach (Match m in Regex.Matches(form, "<input [^>]*>|<select [^>]*>[\\s\\S]*?</select>|<textarea [^>]*>\\r?\\n?([^<]*)</textarea>"))
        {
            var tag = Regex.Match(m.Value, "^<[^>]*>").Value;
            if (Attr(tag, "name") == "" || Attr(tag, "type") is "checkbox" or "radio" && !tag.Contains(" checked")) continue;
            values.Add(new(Attr(tag, "name"), tag.StartsWith("<textarea") ? WebUtility.HtmlDecode(m.Groups[1].Value) : !tag.StartsWith("<select") ? Attr(tag, "value")
                : Attr(Regex.Matches(m.Value, "<option[^>]*>").Select(o => o.Value).OrderBy(o => o.Contains(" selected") ? 0 : 1).FirstOrDefault() ?? "", "value")));
        }
        return await client.PostAsync(Attr(Regex.Match(form, "^<[^>]*>").Value, "action"),
            new FormUrlEncodedContent(values.Where(v => !fields.ContainsKey(v.Key)).Concat(fields)));
    }

    protected override void Dispose(bool disposing)
    {
        try { End(() => base.Dispose(disposing)); }
        finally { if (disposing) DropDatabase(); }
    }

    /// <summary>
    /// Disposes a host. The factory stops the host while the program's own app.Run() stops and then disposes it
    /// too, so a hosted service may meet its disposed state; that is the end of the host either way.
    /// </summary>
    public static void End(Action dispose)
    {
        try { dispose(); }
        catch (Exception e) when (e is ObjectDisposedException || e is AggregateException a && a.Flatten().InnerExceptions.All(i => i is ObjectDisposedException)) { }
    }

    private void DropDatabase()
    {
        NpgsqlConnection.ClearAllPools();
        using var connection = new NpgsqlConnection($"{PostgresServer};Database=postgres");
        connection.Open();
        using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{Database}\" WITH (FORCE)", connection);
        drop.ExecuteNonQuery();
    }
}

[CollectionDefinition(nameof(AppCollection))]
public sealed class AppCollection : ICollectionFixture<FlexApp> { }
