using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Flex.Tests;

[Collection(nameof(AppCollection))]
public class StartTests(FlexApp app)
{
    [Fact]
    public async Task First_admin_signs_in_and_gets_the_dashboard_with_the_menu()
    {
        // The no-argument sign-in gives a client that already carries a signed-in session, so the
        // dashboard answers 200 with the menu and not a redirect.
        var client = await app.SignInAsync();

        var dashboard = await client.GetAsync("/");

        Assert.Equal(HttpStatusCode.OK, dashboard.StatusCode);
        var html = await dashboard.Content.ReadAsStringAsync();
        Assert.Contains("href=\"/Customers\"", html);
        Assert.Contains("Sign out", html);
    }

    [Fact]
    public async Task A_wrong_password_shows_the_login_page_again_with_an_error()
    {
        var client = app.Browser();

        var response = await FlexApp.PostFormAsync(client, "/Account/Login", "/Account/Login",
            new() { ["Email"] = FlexApp.AdminEmail, ["Password"] = "Wrong#password1" });

        // A failed login answers 200 with the login page drawn again, and it does not redirect.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Invalid login attempt.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Health_answers_without_signing_in()
    {
        var response = await app.Browser().GetAsync("/health");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    [Fact]
    public async Task An_api_key_reads_me_and_lists_the_mcp_tools()
    {
        var client = await app.ApiClientAsync("ViewJobs");

        var me = await client.GetFromJsonAsync<JsonElement>("/api/v1/me");
        Assert.Equal("My Organization", me.GetProperty("organizationName").GetString());
        Assert.Contains("ViewJobs", me.GetProperty("permissions").EnumerateArray().Select(p => p.GetString()));

        var request = new HttpRequestMessage(HttpMethod.Post, "/mcp")
        {
            Content = JsonContent.Create(new { jsonrpc = "2.0", id = 1, method = "tools/list" })
        };
        // The MCP call lists both JSON and event-stream in Accept, as its streamable HTTP
        // transport expects from a client.
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        var tools = await client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, tools.StatusCode);
        Assert.Contains("\"tools\"", await tools.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Api_and_mcp_refuse_a_caller_without_a_key()
    {
        // This client has neither a bearer key nor a session, so both the API and MCP must answer
        // 401.
        var client = app.CreateClient();

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/v1/me")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("/mcp", JsonContent.Create(new { jsonrpc = "2.0", id = 1, method = "tools/list" }))).StatusCode);
    }
}
