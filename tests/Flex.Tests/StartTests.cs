using System.Net;

namespace Flex.Tests;

[Collection(nameof(AppCollection))]
public class StartTests(FlexApp app)
{
    [Fact]
    public async Task First_admin_signs_in_and_gets_the_dashboard_with_the_menu()
    {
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

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Invalid login attempt.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Health_answers_without_signing_in()
    {
        var response = await app.Browser().GetAsync("/health");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }
}
