/*
 * Drives the app end to end in local mode through HTTP clients from the shared FlexApp fixture. It
 * covers sign-in and sign-out, user and role management, account settings, two-factor setup,
 * dashboard notifications, help and error pages, feedback, logs, the roles REST API and MCP tools.
 * Most tests sign in either with the fixture's default account or as a fresh user that
 * NewUserAsync writes straight into Identity through a DI scope. Form posts go through
 * FlexApp.PostFormAsync. JSON calls go through Send, which adds a new Idempotency-Key each time,
 * or through CallToolAsync, which wraps a JSON-RPC tools/call. The tests share one database, so
 * role names and emails carry a random GUID suffix to keep them unique.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Flex.Tests;

/// <summary>Accounts, users, roles, dashboard, help, errors, feedback and logs, in local mode.</summary>
[Collection(nameof(AppCollection))]
public class AccountsTests(FlexApp app)
{
    /// <summary>
    /// Every user the helpers create gets this password, so it must pass the app's Identity
    /// password rules or the CreateAsync assertion in NewUserAsync fails.
    /// </summary>
    private const string Password = "Member#2026test";

    // ---- sign in / out, access denied, request access ----

    [Fact]
    public async Task Signing_out_ends_the_session()
    {
        // With no arguments SignInAsync uses the fixture's default account, which the logs test
        // shows is an organization admin.
        var client = await app.SignInAsync();

        // Logout is posted from the settings page's form.
        var response = await FlexApp.PostFormAsync(client, "/Account/Settings", "/Account/Logout", new());

        // The redirect only shows the post was accepted.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // The proof is that a page needing sign-in now redirects to the login page, so the cookie
        // no longer authenticates.
        Assert.StartsWith("/Account/Login", (await client.GetAsync("/Account/Settings")).Headers.Location!.AbsolutePath);
    }

    [Fact]
    public async Task A_user_without_ManageUsers_gets_the_access_denied_page()
    {
        var client = await SignInAsNewUserAsync(FlexRoles.User);

        var denied = await client.GetAsync("/Roles");
        // Clients here do not follow redirects on their own, so the denial is read from the
        // Location header before FollowAsync loads the page.
        Assert.Contains("/Account/AccessDenied", denied.Headers.Location!.ToString());
        var page = await FollowAsync(client, denied);

        Assert.Contains("Access denied", page);
        // The access-denied page echoes the path that was refused.
        Assert.Contains("Path: /Roles", page);
    }

    [Fact]
    public async Task Requesting_access_says_this_installation_takes_no_requests_when_sync_is_off()
    {
        // Browser gives a client with no sign-in, since access is requested anonymously.
        var response = await FlexApp.PostFormAsync(app.Browser(), "/Account/RequestAccess", "/Account/RequestAccess", new()
        {
            ["FirstName"] = "Rita", ["LastName"] = "Request", ["Email"] = "rita@flex.test", ["OrganizationName"] = "My Organization",
        });

        // The form is answered directly with the message, not with a redirect, so the body is read
        // as it is.
        Assert.Contains("Account requests are not available on this installation.", await response.Content.ReadAsStringAsync());
    }

    // ---- manage users ----

    [Fact]
    public async Task The_admin_lists_users_edits_their_roles_and_deactivates_one()
    {
        // Two fresh users, so that one can have its roles edited and the other be deactivated
        // without touching accounts other tests rely on.
        var (member, _) = await NewUserAsync(FlexRoles.User);
        var (other, _) = await NewUserAsync(FlexRoles.User);
        var client = await app.SignInAsync();
        var list = await client.GetStringAsync("/Account/UserList");
        Assert.Contains(member.Email!, list);
        Assert.Contains(other.Email!, list);

        // Only Manager is posted. The check below expects Manager alone, so the user's User role
        // is replaced, not added to.
        var edited = await FlexApp.PostFormAsync(client, $"/Account/EditRoles/{member.Id}", $"/Account/EditRoles/{member.Id}",
            new() { ["selectedRoles"] = FlexRoles.Manager });
        Assert.Equal(HttpStatusCode.Redirect, edited.StatusCode);
        // The toggle flips an active user to inactive.
        var toggled = await FlexApp.PostFormAsync(client, "/Account/UserList", "/Account/ToggleUserStatus", new() { ["userId"] = other.Id });
        Assert.Equal(HttpStatusCode.Redirect, toggled.StatusCode);

        // The saved state is read back through Identity in a new scope, not from the rendered
        // pages.
        using var scope = app.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
        Assert.Equal(new[] { FlexRoles.Manager }, await users.GetRolesAsync((await users.FindByIdAsync(member.Id))!));
        Assert.False((await users.FindByIdAsync(other.Id))!.IsActive);
    }

    [Fact]
    public async Task Adding_a_user_needs_the_sync_server_and_says_so_in_local_mode()
    {
        var client = await app.SignInAsync();

        var response = await FlexApp.PostFormAsync(client, "/Account/Register", "/Account/Register", new()
        {
            ["Email"] = "new.user@flex.test", ["FirstName"] = "New", ["LastName"] = "User", ["Password"] = Password, ["SelectedRole"] = FlexRoles.User,
        });

        // Registering in local mode is refused, and the message appears on the page the redirect
        // leads to.
        Assert.Contains("device is not connected to the remote server", await FollowAsync(client, response));
    }

    [Fact]
    public async Task A_deactivated_user_cannot_sign_in()
    {
        // NewUserAsync returns no client for an inactive user, so sign-in is tried here with the
        // correct password and only the deactivation can cause the refusal.
        var (user, _) = await NewUserAsync(FlexRoles.User, active: false);

        var response = await FlexApp.PostFormAsync(app.Browser(), "/Account/Login", "/Account/Login",
            new() { ["Email"] = user.Email!, ["Password"] = Password });

        Assert.Contains("This account has been deactivated.", await response.Content.ReadAsStringAsync());
    }

    // ---- my account ----

    [Fact]
    public async Task A_user_changes_their_name_and_password_and_signs_in_with_the_new_one()
    {
        var (user, client) = await NewUserAsync(FlexRoles.User);

        var wrong = await FlexApp.PostFormAsync(client, "/Account/Settings", "/Account/Settings", new()
        {
            ["FirstName"] = "Renamed", ["LastName"] = "Member", ["Email"] = user.Email!, ["CurrentPassword"] = "Not#thePassword1", ["NewPassword"] = "Changed#2026test",
        });
        // A wrong current password re-renders the form with an error and saves neither the name
        // nor the password.
        Assert.Contains("Incorrect password.", await wrong.Content.ReadAsStringAsync());
        // A new email sent with a wrong current password is not saved either.
        var moved = await FlexApp.PostFormAsync(client, "/Account/Settings", "/Account/Settings", new()
        {
            ["FirstName"] = "Renamed", ["LastName"] = "Member", ["Email"] = "moved." + user.Email, ["CurrentPassword"] = "Not#thePassword1", ["NewPassword"] = "Changed#2026test",
        });
        Assert.Contains("Incorrect password.", await moved.Content.ReadAsStringAsync());
        // The user is still found under the old address, so the new email was not saved.
        Assert.NotNull(await FindAsync(user.Email!));

        // With the correct current password, the name change and the password change are both
        // saved.
        var changed = await FlexApp.PostFormAsync(client, "/Account/Settings", "/Account/Settings", new()
        {
            ["FirstName"] = "Renamed", ["LastName"] = "Member", ["Email"] = user.Email!, ["CurrentPassword"] = Password, ["NewPassword"] = "Changed#2026test",
        });
        var page = await FollowAsync(client, changed);
        Assert.Contains("Your password has been changed successfully.", page);
        // After the redirect the settings form is pre-filled with the new first name.
        Assert.Contains("value=\"Renamed\"", page);
        // Signing in with the new password is the final check that it took effect.
        await app.SignInAsync(user.Email!, "Changed#2026test");
    }

    [Fact]
    public async Task A_user_turns_on_two_factor_with_a_code_from_the_authenticator()
    {
        var (_, client) = await NewUserAsync(FlexRoles.User);
        var setup = await client.GetStringAsync("/Account/EnableAuthenticator");
        // The base32 key is taken from the "secret=" parameter on the setup page, matching only
        // the base32 characters A–Z and 2–7.
        var secret = Regex.Match(setup, "secret=([A-Z2-7]+)").Groups[1].Value;

        var wrong = await FlexApp.PostFormAsync(client, "/Account/EnableAuthenticator", "/Account/EnableAuthenticator", new() { ["Code"] = "000000" });
        Assert.Contains("The verification code is not valid.", await wrong.Content.ReadAsStringAsync());

        var enabled = await FlexApp.PostFormAsync(client, "/Account/EnableAuthenticator", "/Account/EnableAuthenticator",
            new() { ["Code"] = TotpCode(secret, DateTimeOffset.UtcNow) });
        var page = await enabled.Content.ReadAsStringAsync();
        Assert.Contains("Two-factor sign-in is on", page);
        // Once two-factor is on, the page lists ten codes, each in its own <li><code> element.
        Assert.Equal(10, Regex.Matches(page, "<li><code>").Count);
    }

    // ---- custom roles (screens) ----

    [Fact]
    public async Task The_admin_creates_edits_assigns_and_deletes_a_custom_role()
    {
        var (member, _) = await NewUserAsync(FlexRoles.User);
        var client = await app.SignInAsync();
        // Six random hex characters keep the role name unique across tests and repeated runs on
        // the shared database.
        var name = "Packer " + Guid.NewGuid().ToString("N")[..6];

        // Permissions are posted as indexed AvailablePermissions entries. Model binding gathers
        // these into a list, and only entries with IsChecked true are granted.
        var created = await FlexApp.PostFormAsync(client, "/Roles/Create", "/Roles/Create", new()
        {
            ["Name"] = name, ["Description"] = "Packs orders",
            ["AvailablePermissions[0].Id"] = "ManageInventory", ["AvailablePermissions[0].IsChecked"] = "true",
            ["AvailablePermissions[1].Id"] = "ManageTransfers", ["AvailablePermissions[1].IsChecked"] = "true",
        });
        Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
        // The lazy [\s\S]*? stops at the first Edit link after the cell holding the role's name,
        // which is that row's id.
        var id = Regex.Match(await client.GetStringAsync("/Roles"), $"{name}</td>[\\s\\S]*?/Roles/Edit/(\\d+)").Groups[1].Value;

        // The upper-cased name is still refused, so the duplicate check ignores case.
        var duplicate = await FlexApp.PostFormAsync(client, "/Roles/Create", "/Roles/Create", new() { ["Name"] = name.ToUpperInvariant() });
        Assert.Contains("A role with this name already exists.", await duplicate.Content.ReadAsStringAsync());

        // Only ManageLocations is posted. The check below expects exactly that list, so editing
        // replaces the permissions rather than merging them.
        await FlexApp.PostFormAsync(client, $"/Roles/Edit/{id}", $"/Roles/Edit/{id}", new()
        {
            ["Id"] = id, ["Name"] = name, ["AvailablePermissions[0].Id"] = "ManageLocations", ["AvailablePermissions[0].IsChecked"] = "true",
        });
        await FlexApp.PostFormAsync(client, $"/Roles/AssignUsers/{id}", $"/Roles/AssignUsers/{id}", new()
        {
            ["RoleId"] = id, ["Users[0].UserId"] = member.Id, ["Users[0].IsAssigned"] = "true",
        });
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            Assert.Equal(new[] { "ManageLocations" }, (await db.CustomRoles.SingleAsync(r => r.Id == int.Parse(id))).Permissions);
            var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
            // Assigning a custom role adds the user to an Identity role named CustomRole_{id}.
            // That name is what links the user to the role's permissions.
            Assert.Contains($"CustomRole_{id}", await users.GetRolesAsync((await users.FindByIdAsync(member.Id))!));
        }

        var deleted = await FlexApp.PostFormAsync(client, $"/Roles/Delete/{id}", $"/Roles/Delete/{id}", new());
        Assert.Equal(HttpStatusCode.Redirect, deleted.StatusCode);
        Assert.DoesNotContain(name, await client.GetStringAsync("/Roles"));
        // After deletion the edit page for the old id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/Roles/Edit/{id}")).StatusCode);
    }

    [Fact]
    public async Task A_custom_role_grants_its_permissions_to_a_user_without_a_built_in_role()
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // The role is created in organization 1, the same one NewUserAsync puts users in.
        var role = new CustomRole { Name = "Readers " + Guid.NewGuid().ToString("N")[..6], OrganizationId = 1, Permissions = ["ViewInventory"] };
        db.CustomRoles.Add(role);
        await db.SaveChangesAsync();
        // The matching Identity role must exist before NewUserAsync can add the user to it.
        await scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>().CreateAsync(new IdentityRole($"CustomRole_{role.Id}"));
        var (_, client) = await NewUserAsync($"CustomRole_{role.Id}");

        // ViewInventory from the custom role is enough for the home page.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/")).StatusCode);
        // Without ManageUsers, /Roles is still denied.
        Assert.Contains("/Account/AccessDenied", (await client.GetAsync("/Roles")).Headers.Location!.ToString());
    }

    // ---- dashboard ----

    [Fact]
    public async Task The_dashboard_shows_job_notifications_and_the_setup_checklist_and_dismisses_one_as_its_script_does()
    {
        // An organization of its own, so the other tests' data never completes its setup checklist.
        var number = "N-" + Guid.NewGuid().ToString("N")[..6];
        // The admin's email carries the same random suffix as the organization and job, so reruns
        // never collide.
        var email = $"dash.{number}@flex.test";
        Notification lowStock;
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // The organization is created and saved first, because its generated Id is needed by
            // the customer, job, user and notification.
            var org = new Organization { Name = "Dash " + number, BillingStatus = OrganizationBillingStatus.Trial, TrialEndsUtc = DateTime.UtcNow.AddDays(30) };
            db.Add(org);
            await db.SaveChangesAsync();
            var customer = new Customer { Name = "Dash Customer", OrganizationId = org.Id };
            db.Customers.Add(customer);
            await db.SaveChangesAsync();
            // An in-progress job scheduled for today is expected to produce both the "Job in
            // Progress" and the "Job Scheduled Today" notices checked below.
            db.Jobs.Add(new Job { JobNumber = number, CustomerId = customer.Id, OrganizationId = org.Id, Status = JobStatus.InProgress, ScheduledDate = DateTime.UtcNow });
            await db.SaveChangesAsync();
            var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
            var admin = new ApplicationUser { UserName = email, Email = email, FirstName = "Dash", LastName = "Admin", OrganizationId = org.Id, IsActive = true };
            Assert.True((await users.CreateAsync(admin, Password)).Succeeded);
            await users.AddToRoleAsync(admin, FlexRoles.OrganizationAdmin);
            // The low-stock notification is kept in a variable so its Id, filled in by
            // SaveChangesAsync, can be dismissed later.
            db.Notifications.Add(lowStock = new Notification { OrganizationId = org.Id, Title = "Low stock", Type = NotificationType.LowStock, CreatedDate = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        var client = await app.SignInAsync(email, Password);

        var page = await client.GetStringAsync("/");
        Assert.Contains($"Job #{number}", page);
        Assert.Contains("Job in Progress", page);
        Assert.Contains("Job Scheduled Today", page);
        Assert.Contains("Set up your organization", page);
        Assert.Contains("action=\"/Home/FinishSetupLater\"", page);

        // Finds the data-notification-id that follows the "Job in Progress" entry for this job's
        // number, not for any other job.
        var id = Regex.Match(page, $"<strong>Job in Progress</strong>[^<]*<span>Job #{number}[\\s\\S]*?data-notification-id=\"(\\d+)\"").Groups[1].Value;
        // The dismiss endpoint takes JSON, so the antiforgery token from the page's form is sent
        // in the RequestVerificationToken header instead of a form field.
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var dismiss = new HttpRequestMessage(HttpMethod.Post, "/Home/DismissNotification") { Content = JsonContent.Create(new { notificationId = int.Parse(id) }) };
        dismiss.Headers.Add("RequestVerificationToken", token);
        var answer = await client.SendAsync(dismiss);
        // The endpoint answers with a JSON object whose success flag must be true.
        Assert.True((await answer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());

        // Reloading the dashboard shows the dismissed notification is gone.
        Assert.DoesNotContain($"data-notification-id=\"{id}\"", await client.GetStringAsync("/"));
        // A low-stock notice, shown to those who may view inventory, is dismissed as well.
        var dismissLowStock = new HttpRequestMessage(HttpMethod.Post, "/Home/DismissNotification") { Content = JsonContent.Create(new { notificationId = lowStock.Id }) };
        // The same token from the earlier page load is reused for the second dismissal.
        dismissLowStock.Headers.Add("RequestVerificationToken", token);
        Assert.True((await (await client.SendAsync(dismissLowStock)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
    }

    // ---- changelog, about, help, errors, feedback ----

    [Fact]
    public async Task Changelog_about_and_the_manual_open_and_legal_links_lead_to_the_product_site()
    {
        var client = await app.SignInAsync();

        Assert.Contains("What's new", await client.GetStringAsync("/Home/Changelog"));
        // The About page shows the version string.
        Assert.Contains("1.0.0-beta", await client.GetStringAsync("/About"));
        // The manual is read from a client with no sign-in.
        Assert.Contains("Users and roles", await app.Browser().GetStringAsync("/About/Manual"));
        // The privacy link is a redirect to an external address, checked through the Location
        // header.
        Assert.Equal("https://product-site.example/privacy", (await app.Browser().GetAsync("/Home/Privacy")).Headers.Location!.ToString());
    }

    [Fact]
    public async Task The_help_centre_serves_its_pages_and_search_index_without_signing_in()
    {
        var browser = app.Browser();

        // The bare /help path redirects to the getting-started page.
        Assert.Equal("/help/getting-started", (await browser.GetAsync("/help")).Headers.Location!.ToString());
        var manual = await browser.GetStringAsync("/help/manual");
        Assert.Contains("data-go=\"/Account/UserList\"", manual);
        Assert.Contains("$520", await browser.GetStringAsync("/help/support"));
        // The search index is a JSON array whose entries name their page.
        var index = await browser.GetFromJsonAsync<JsonElement>("/help/index.json");
        Assert.Contains(index.EnumerateArray(), s => s.GetProperty("page").GetString() == "getting-started");
        // An address ending in .html redirects to the same page without the extension.
        Assert.Equal("/help/introduction", (await browser.GetAsync("/help/introduction.html")).Headers.Location!.ToString());
    }

    [Fact]
    public async Task An_unknown_address_gets_the_not_found_page()
    {
        var response = await (await app.SignInAsync()).GetAsync("/no/such/page");

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        // The not-found page echoes the unknown path and keeps the 404 status.
        Assert.Contains("Path: /no/such/page", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Feedback_is_sent_and_an_empty_subject_is_refused()
    {
        var client = await app.SignInAsync();

        // Both outcomes of the feedback form redirect back, and the message is read from the page
        // they lead to.
        var sent = await FlexApp.PostFormAsync(client, "/Feedback", "/Feedback/Submit",
            new() { ["feedbackType"] = "Bug", ["subject"] = "Save button", ["message"] = "It does nothing." });
        Assert.Contains("Your feedback has been sent. Thank you!", await FollowAsync(client, sent));

        var empty = await FlexApp.PostFormAsync(client, "/Feedback", "/Feedback/Submit",
            new() { ["feedbackType"] = "Bug", ["subject"] = " ", ["message"] = "No subject." });
        Assert.Contains("Subject and message are required.", await FollowAsync(client, empty));
    }

    // ---- logs ----

    [Fact]
    public async Task A_system_admin_views_downloads_and_clears_the_log_files_and_an_organization_admin_may_not()
    {
        var orgAdmin = await app.SignInAsync();
        // An organization admin is denied the logs page.
        Assert.Contains("/Account/AccessDenied", (await orgAdmin.GetAsync("/Logs")).Headers.Location!.ToString());

        // The listener must run before signing in, because a SystemAdmin's sign-in is also checked
        // against the sync server address. The using statement closes it when the test ends.
        using var syncServer = RemoteSignInStandIn.Start();
        var client = await SignInAsSystemAdminAsync();
        var list = await client.GetStringAsync("/Logs");
        // Takes the first log file name of the form flex-<digits>.log from the list's links.
        var file = Regex.Match(list, "fileName=(flex-[0-9]+\\.log)").Groups[1].Value;
        Assert.NotEmpty(file);

        Assert.Contains("View Log: " + file, await client.GetStringAsync($"/Logs/View?fileName={file}"));
        var download = await client.GetAsync($"/Logs/Download?fileName={file}");
        Assert.Equal("text/plain", download.Content.Headers.ContentType!.MediaType);
        // A file name that climbs out of the log folder is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/Logs/View?fileName=../appsettings.json")).StatusCode);
        var cleared = await FlexApp.PostFormAsync(client, "/Logs", "/Logs/Clear", new());
        Assert.Contains("Old log files cleared successfully.", await FollowAsync(client, cleared));
    }

    // ---- REST: roles and admin removal requests ----

    [Fact]
    public async Task The_roles_api_creates_lists_updates_and_deletes_a_custom_role()
    {
        // The API key carries exactly these permissions. The roles API refuses to grant any
        // permission the key itself lacks.
        var api = await app.ApiClientAsync("ManageUsers", "ManageRoles", "ViewInventory", "ManageInventory");
        var name = "Api role " + Guid.NewGuid().ToString("N")[..6];

        // Creating a role answers 201 with the new role's id in the body.
        var created = await Send(api, HttpMethod.Post, "/api/v1/roles", new { name, permissions = new[] { "ViewInventory" } });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();

        var list = await api.GetFromJsonAsync<JsonElement>("/api/v1/roles");
        // The list holds built-in roles such as Manager alongside custom ones.
        Assert.Contains(list.GetProperty("items").EnumerateArray(), r => r.GetProperty("name").GetString() == "Manager");
        Assert.Contains(list.GetProperty("items").EnumerateArray(), r => r.GetProperty("name").GetString() == name);

        var patched = await Send(api, HttpMethod.Patch, $"/api/v1/roles/{id}", new { permissions = new[] { "ViewInventory", "ManageInventory" } });
        // PATCH replaces the permission list, and the answer returns it in the posted order.
        Assert.Equal(new[] { "ViewInventory", "ManageInventory" }, (await patched.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("permissions").EnumerateArray().Select(p => p.GetString()));

        Assert.Equal(HttpStatusCode.OK, (await Send(api, HttpMethod.Delete, $"/api/v1/roles/{id}")).StatusCode);
        // After deletion the role's address answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await api.GetAsync($"/api/v1/roles/{id}")).StatusCode);
    }

    [Fact]
    public async Task The_roles_api_refuses_a_duplicate_a_blank_name_a_permission_beyond_the_key_and_a_key_without_ManageRoles()
    {
        var api = await app.ApiClientAsync("ManageUsers", "ManageRoles", "ViewInventory");

        // "manager" conflicts with the built-in Manager, so names are compared without regard to
        // case.
        Assert.Equal(HttpStatusCode.Conflict, (await Send(api, HttpMethod.Post, "/api/v1/roles", new { name = "manager" })).StatusCode);
        // A blank name is refused as 422.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await Send(api, HttpMethod.Post, "/api/v1/roles", new { name = " " })).StatusCode);
        // This key lacks ManageInvoices, so granting it is forbidden and the response names that
        // permission.
        var beyond = await Send(api, HttpMethod.Post, "/api/v1/roles", new { name = "Biller", permissions = new[] { "ManageInvoices" } });
        Assert.Equal(HttpStatusCode.Forbidden, beyond.StatusCode);
        Assert.Contains("ManageInvoices", await beyond.Content.ReadAsStringAsync());

        var reader = await app.ApiClientAsync("ManageUsers");
        // A key without ManageRoles cannot create roles at all.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(reader, HttpMethod.Post, "/api/v1/roles", new { name = "Nope" })).StatusCode);
    }

    [Fact]
    public async Task Admin_removal_requests_need_the_sync_server_and_are_checked_first()
    {
        var api = await app.ApiClientAsync("ManageUsers");
        var admin = await FindAsync(FlexApp.AdminEmail);

        var list = await api.GetAsync("/api/v1/users/removal-requests");
        // Listing removal requests needs the sync server, so in local mode it answers 503 with an
        // explanation.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, list.StatusCode);
        Assert.Contains("not connected to the remote server", await list.Content.ReadAsStringAsync());

        var noRole = await Send(api, HttpMethod.Post, $"/api/v1/users/{admin.Id}/removal-requests", new { action = "Demote" });
        // These requests are rejected with 422 and 404 before any server call, so the input checks
        // run before the connection check.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, noRole.StatusCode);
        var unknown = await Send(api, HttpMethod.Post, "/api/v1/users/no-such-user/removal-requests", new { action = "Deactivate" });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    // ---- MCP ----

    [Fact]
    public async Task Mcp_user_admin_tools_list_and_create_roles_list_users_and_report_what_needs_the_server()
    {
        var api = await app.ApiClientAsync("ManageUsers", "ManageRoles", "ViewInventory");
        var name = "Mcp role " + Guid.NewGuid().ToString("N")[..6];

        // Tool results come back as text inside the JSON-RPC answer, so the checks look for names
        // in the unescaped body.
        var created = await CallToolAsync(api, "create_role", new { name, permissions = new[] { "ViewInventory" } });
        Assert.Contains(name, created);
        Assert.Contains(name, await CallToolAsync(api, "list_roles", new { }));
        Assert.Contains(FlexApp.AdminEmail, await CallToolAsync(api, "list_users", new { }));
        // A duplicate role is reported inside the tool result, with HTTP 200, not as an HTTP
        // error.
        Assert.Contains("A role with this name already exists.", await CallToolAsync(api, "create_role", new { name }));
        // The tool that needs the sync server reports that it is not connected, in the same way.
        Assert.Contains("not connected to the remote server", await CallToolAsync(api, "list_admin_removal_requests", new { }));
    }

    // ---- helpers ----

    private async Task<(ApplicationUser User, HttpClient Client)> NewUserAsync(string role, bool active = true)
    {
        // Users land in organization 1 with the shared Password, and their last name is set to the
        // role name.
        using var scope = app.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
        var email = $"member.{Guid.NewGuid():N}@flex.test";
        var user = new ApplicationUser { UserName = email, Email = email, FirstName = "Member", LastName = role, OrganizationId = 1, IsActive = active };
        Assert.True((await users.CreateAsync(user, Password)).Succeeded);
        await users.AddToRoleAsync(user, role);
        // An inactive user cannot sign in, so no client is returned for one. Callers must ignore
        // the Client item in that case.
        return (user, active ? await app.SignInAsync(email, Password) : null!);
    }

    private async Task<HttpClient> SignInAsNewUserAsync(string role) => (await NewUserAsync(role)).Client;

    private async Task<ApplicationUser> FindAsync(string email)
    {
        using var scope = app.Services.CreateScope();
        // The result is marked non-null, so callers must pass the email of an existing user.
        return (await scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>().FindByEmailAsync(email))!;
    }

    /// <summary>The sync server's SystemAdmin, held locally too: a SystemAdmin's sign-in is also checked there.</summary>
    private async Task<HttpClient> SignInAsSystemAdminAsync()
    {
        using (var scope = app.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
            // The shared database keeps this account between tests, so it is created only on the
            // first call and reused after that.
            if (await users.FindByEmailAsync(RemoteSignInStandIn.Email) is null)
            {
                var admin = new ApplicationUser { UserName = RemoteSignInStandIn.Email, Email = RemoteSignInStandIn.Email, OrganizationId = 1, IsActive = true };
                Assert.True((await users.CreateAsync(admin, RemoteSignInStandIn.Password)).Succeeded);
                await users.AddToRoleAsync(admin, FlexRoles.SystemAdmin);
            }
        }
        // This sign-in is also checked against the address RemoteSignInStandIn listens on, so the
        // listener must already be running.
        return await app.SignInAsync(RemoteSignInStandIn.Email, RemoteSignInStandIn.Password);
    }

    /// <summary>Follows the redirects from a response and returns the page they end on.</summary>
    private static async Task<string> FollowAsync(HttpClient client, HttpResponseMessage response)
    {
        // Keeps requesting the Location while the answer is 302. Any other status ends the loop,
        // and that response's body is returned.
        while (response.StatusCode is HttpStatusCode.Redirect or HttpStatusCode.Found)
            response = await client.GetAsync(response.Headers.Location!.ToString());
        return await response.Content.ReadAsStringAsync();
    }

    private static Task<HttpResponseMessage> Send(HttpClient api, HttpMethod method, string path, object? body = null)
    {
        var request = new HttpRequestMessage(method, path);
        // The body is optional, so DELETE calls send no content.
        if (body != null) request.Content = JsonContent.Create(body);
        // A new key on every call makes each request a separate operation, never a replay of an
        // earlier one.
        request.Headers.Add("Idempotency-Key", Guid.NewGuid().ToString());
        return api.SendAsync(request);
    }

    private static async Task<string> CallToolAsync(HttpClient api, string tool, object arguments)
    {
        // A single JSON-RPC 2.0 tools/call request with a fixed id of 1, naming the tool and
        // passing its arguments object.
        var request = new HttpRequestMessage(HttpMethod.Post, "/mcp")
        {
            Content = JsonContent.Create(new { jsonrpc = "2.0", id = 1, method = "tools/call", @params = new { name = tool, arguments } })
        };
        request.Headers.Accept.ParseAdd("application/json");
        // Both JSON and event-stream are accepted, since the MCP endpoint may answer in either
        // form.
        request.Headers.Accept.ParseAdd("text/event-stream");
        var response = await api.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Turns escape sequences in the raw body back into characters, so text inside the result's
        // JSON strings can be matched as plain text.
        return Regex.Unescape(await response.Content.ReadAsStringAsync());
    }

    /// <summary>The RFC 6238 code of a base32 authenticator key at a moment.</summary>
    private static string TotpCode(string base32, DateTimeOffset at)
    {
        // Each base32 character becomes the 5-bit binary form of its index in the alphabet. For
        // example 'C' is index 2, giving "00010".
        var bits = string.Concat(base32.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        // Cuts the bit string into whole bytes and drops any leftover bits. For example, 16
        // characters give 80 bits, which is 10 bytes.
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        // The time step is 30 seconds. For example, a time 95 seconds after the epoch gives
        // counter 3.
        var counter = BitConverter.GetBytes(at.ToUnixTimeSeconds() / 30);
        // The counter is hashed as 8 big-endian bytes, so it is reversed on little-endian
        // machines.
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(key, counter);
        // The low four bits of the last hash byte choose the offset, 0 to 15, of the four bytes to
        // read.
        var offset = hash[^1] & 0x0F;
        // Joins the four bytes into a 31-bit number, clearing the top bit so the value is never
        // negative.
        var value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        // Keeps the last six decimal digits, left-padded with zeros. For example, 1234 becomes
        // "001234".
        return (value % 1_000_000).ToString("D6");
    }

    /// <summary>
    /// Answers the sync server's password check (POST /api/auth/validate) on its settings address for one
    /// account, so a SystemAdmin can sign in while the test runs. A running sync server stand-in answers instead.
    /// </summary>
    private sealed class RemoteSignInStandIn : IDisposable
    {
        public const string Email = "sysadmin@standin.local";
        public const string Password = "StandIn-Admin-1!";
        /// <summary>
        /// Null when the port could not be bound. Dispose then does nothing.
        /// </summary>
        private readonly HttpListener? _listener;

        private RemoteSignInStandIn(HttpListener? listener) => _listener = listener;

        public static RemoteSignInStandIn Start()
        {
            var listener = new HttpListener();
            // Only the /api/auth/ path on this local address and port is listened on.
            listener.Prefixes.Add("http://127.0.0.1:5080/api/auth/");
            try { listener.Start(); }
            catch (HttpListenerException) { return new RemoteSignInStandIn(null); }
            // The answering loop runs in the background for as long as the listener is open.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once Close stops the listener, which ends the loop.
                    try { context = await listener.GetContextAsync(); } catch { return; }
                    var body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.InputStream);
                    // Succeeds only for the validate path with exactly this account's email and
                    // password. Anything else gets 401 and success false.
                    var ok = context.Request.Url!.AbsolutePath == "/api/auth/validate"
                        && body.GetProperty("email").GetString() == Email && body.GetProperty("password").GetString() == Password;
                    context.Response.StatusCode = ok ? 200 : 401;
                    await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new { success = ok }));
                    context.Response.Close();
                }
            });
            return new RemoteSignInStandIn(listener);
        }

        public void Dispose() => _listener?.Close();
    }
}
