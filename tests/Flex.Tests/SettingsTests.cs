/*
 * Drives the running Flex program end to end over HTTP to check organization settings, logos, API
 * keys, webhooks, automation runs, modules, billing, the request log, the MCP endpoint, the API
 * documents and the Square webhook. Most tests share one FlexApp: they sign in with a cookie
 * client, or take a bearer client from ApiClientAsync, then read the effect back from rendered
 * HTML, JSON or the database through WithDb. Tests that need settings the shared app lacks start
 * an OwnApp on a fresh database, which is dropped when it is disposed. The delivery test also runs
 * a Receiver, a local HTTPS endpoint that captures the first request it gets. Background work is
 * awaited by polling with Until.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Flex.Tests;

/// <summary>Organization settings, API keys, webhooks (screens, REST, delivery), modules, billing, the request log,
/// the MCP host's prompts and resources, the API docs and the Square webhook.</summary>
[Collection(nameof(AppCollection))]
public class SettingsTests(FlexApp app)
{
    [Fact]
    public async Task Business_operations_blocked_states_and_reply_to_are_saved()
    {
        var client = await app.SignInAsync();

        // The three forms are posted one after another, and each is checked only afterwards
        // through a fresh GET of /Settings, so the page must show all of them together.
        await FlexApp.PostFormAsync(client, "/Settings", "/Settings/UpdateBusinessOperations",
            new() { ["jobsDisplayName"] = "Work orders", ["allowNegativeInventory"] = "true", ["deviceLeaseDays"] = "45" });
        await FlexApp.PostFormAsync(client, "/Settings", "/Settings/UpdateBlockedStates", new() { ["blockedStates"] = "TX" });
        await FlexApp.PostFormAsync(client, "/Settings", "/Settings/UpdateEmailSettings", new() { ["emailReplyToAddress"] = "office@example.com" });

        var page = await client.GetStringAsync("/Settings");
        Assert.Contains("value=\"Work orders\"", page);
        Assert.Contains("name=\"deviceLeaseDays\" value=\"45\"", page);
        // TX is confirmed by its blocked-states checkbox being rendered as checked, not by a text
        // value.
        Assert.Contains("value=\"TX\" checked=\"checked\"", page);
        Assert.Contains("value=\"office@example.com\"", page);
        // No form here posts the operation mode; the page must still report Hybrid after these
        // saves.
        Assert.Contains("Operation mode: Hybrid", page);
    }

    [Fact]
    public async Task Settings_refuse_a_lease_out_of_range_and_a_bad_reply_to_address()
    {
        var client = await app.SignInAsync();

        // 3 is below the 7 to 90 day range in the error text. The error is read from the next
        // render of /Settings, not from the post response.
        await FlexApp.PostFormAsync(client, "/Settings", "/Settings/UpdateBusinessOperations", new() { ["deviceLeaseDays"] = "3" });
        Assert.Contains("Device lease must be between 7 and 90 days.", await client.GetStringAsync("/Settings"));

        await FlexApp.PostFormAsync(client, "/Settings", "/Settings/UpdateEmailSettings", new() { ["emailReplyToAddress"] = "not-an-address" });
        Assert.Contains("Please enter a valid reply-to email address.", await client.GetStringAsync("/Settings"));
    }

    [Fact]
    public async Task A_logo_is_uploaded_cropped_to_three_to_one_and_removed()
    {
        var client = await app.SignInAsync();
        // A 600 by 300 image is 2:1. Cropping it to 3:1 across the full 600 width gives a height
        // of 600 / 3 = 200, which the crop page must prefill as CropHeight.
        using var image = new Image<Rgba32>(600, 300);
        using var png = new MemoryStream();
        await image.SaveAsPngAsync(png);
        var token = Token(await client.GetStringAsync("/Settings"));

        var upload = await client.PostAsync("/Settings/UploadLogo", new MultipartFormDataContent
        {
            { new StringContent(token), "__RequestVerificationToken" },
            { new ByteArrayContent(png.ToArray()), "logoFile", "logo.png" },
        });
        var crop = await upload.Content.ReadAsStringAsync();
        Assert.Contains("name=\"CropHeight\" value=\"200\"", crop);
        // Collects the crop form's prefilled TempImagePath, OriginalFileName, OriginalWidth,
        // OriginalHeight and every Crop field, and posts them back unchanged so the suggested 3:1
        // crop is accepted. ToDictionary throws if a field name appears twice.
        var fields = Regex.Matches(crop, "name=\"(TempImagePath|OriginalFileName|OriginalWidth|OriginalHeight|Crop\\w+)\" value=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        // The crop page carries its own antiforgery token, which is sent with the crop instead of
        // the one used for the upload.
        fields["__RequestVerificationToken"] = Token(crop);
        await client.PostAsync("/Settings/CropAndSaveLogo", new FormUrlEncodedContent(fields));
        // The saved logo is expected as a .jpg even though a PNG was uploaded, named org_, digits,
        // an underscore and a hex-and-dash id.
        Assert.Matches("<img src=\"/uploads/logos/org_\\d+_[0-9a-f-]+\\.jpg\"", await client.GetStringAsync("/Settings"));

        // The logo is removed so that other tests signed in to the same organization see none.
        await FlexApp.PostFormAsync(client, "/Settings", "/Settings/RemoveLogo", new());
        Assert.DoesNotContain("/uploads/logos/", await client.GetStringAsync("/Settings"));
    }

    [Fact]
    public async Task An_svg_logo_is_kept_as_drawn_and_served_without_scripts()
    {
        var client = await app.SignInAsync();
        // The drawing is already 300 by 100, which is 3:1. The test goes from the upload straight
        // back to the settings page without a crop step.
        var svg = new StringContent("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"300\" height=\"100\"><rect width=\"300\" height=\"100\"/></svg>");
        svg.Headers.ContentType = new("image/svg+xml");

        await client.PostAsync("/Settings/UploadLogo", new MultipartFormDataContent
        {
            { new StringContent(Token(await client.GetStringAsync("/Settings"))), "__RequestVerificationToken" },
            { svg, "logoFile", "logo.svg" },
        });
        // Finds the stored .svg path on the settings page and requests it directly, as a browser
        // would.
        var logo = await client.GetAsync(Regex.Match(await client.GetStringAsync("/Settings"), "/uploads/logos/org_\\d+_[0-9a-f-]+\\.svg").Value);

        Assert.Equal("image/svg+xml", logo.Content.Headers.ContentType?.MediaType);
        // Single() also requires the response to carry exactly one Content-Security-Policy value.
        Assert.Contains("script-src 'none'", logo.Headers.GetValues("Content-Security-Policy").Single());
        await FlexApp.PostFormAsync(client, "/Settings", "/Settings/RemoveLogo", new());
    }

    [Fact]
    public async Task An_api_key_made_on_the_settings_page_is_shown_once_works_and_stops_when_revoked()
    {
        var client = await app.SignInAsync();
        // A random suffix makes the name unique, so the row regex on the key list can only match
        // this key.
        var name = "Key " + Guid.NewGuid().ToString("N")[..8];

        await FlexApp.PostFormAsync(client, "/Settings/CreateApiKey", "/Settings/CreateApiKey",
            new() { ["Name"] = name, ["Permissions"] = "ViewJobs" });
        // The plaintext is read from the first view of the created page. The second GET must
        // redirect, so the key is shown only once.
        var plaintext = Regex.Match(await client.GetStringAsync("/Settings/ApiKeyCreated"), "flx_live_\\w+").Value;
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Settings/ApiKeyCreated")).StatusCode);

        // A fresh client without the sign-in cookie, so the key alone must authenticate both the
        // REST and the MCP calls.
        var api = app.CreateClient();
        api.DefaultRequestHeaders.Authorization = new("Bearer", plaintext);
        Assert.Equal(HttpStatusCode.OK, (await api.GetAsync("/api/v1/me")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Mcp(api, "tools/list")).StatusCode);

        // Matches lazily from the key's name cell to the first RevokeApiKey/<id> link after it.
        // (?:.|\n) lets the match run across line breaks.
        var id = Regex.Match(await client.GetStringAsync("/Settings/ApiKeys"), $"<td>{name}</td>(?:.|\\n)*?RevokeApiKey/(\\d+)").Groups[1].Value;
        await FlexApp.PostFormAsync(client, "/Settings/ApiKeys", "/Settings/RevokeApiKey/" + id, new());
        // Revocation must take effect at once for both /api/v1 and /mcp, with no wait.
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.GetAsync("/api/v1/me")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Mcp(api, "tools/list")).StatusCode);
    }

    [Fact]
    public async Task A_key_without_a_permission_is_not_created()
    {
        var client = await app.SignInAsync();

        // No Permissions field is posted. The form comes back with status 200 and the error,
        // instead of a redirect.
        var response = await FlexApp.PostFormAsync(client, "/Settings/CreateApiKey", "/Settings/CreateApiKey", new() { ["Name"] = "Empty" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Select at least one permission for the key.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_webhook_is_made_with_its_secret_shown_once_then_deleted()
    {
        var client = await app.SignInAsync();
        // A random host keeps the URL unique, so the list regex and the final DoesNotContain
        // concern only this subscription.
        var url = $"https://{Guid.NewGuid():N}.example.invalid/flex";

        await FlexApp.PostFormAsync(client, "/Settings/CreateWebhook", "/Settings/CreateWebhook",
            new() { ["Url"] = url, ["Events"] = "job.created" });
        // The secret must be at least 40 word or dash characters. The second GET below must
        // redirect, so it is shown only once.
        Assert.Matches("webhook-secret\">[\\w-]{40,}<", await client.GetStringAsync("/Settings/WebhookCreated"));
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Settings/WebhookCreated")).StatusCode);

        var id = Regex.Match(await client.GetStringAsync("/Settings/Webhooks"), $"<td>{url}</td>(?:.|\\n)*?DeleteWebhook/(\\d+)").Groups[1].Value;
        await FlexApp.PostFormAsync(client, "/Settings/Webhooks", "/Settings/DeleteWebhook/" + id, new());
        Assert.DoesNotContain(url, await client.GetStringAsync("/Settings/Webhooks"));
    }

    [Fact]
    public async Task A_webhook_needs_an_https_url_and_an_event()
    {
        var client = await app.SignInAsync();

        // An http URL and no Events field, so both validation errors must appear in the same
        // response.
        var response = await FlexApp.PostFormAsync(client, "/Settings/CreateWebhook", "/Settings/CreateWebhook",
            new() { ["Url"] = "http://example.com/hook" });

        var page = await response.Content.ReadAsStringAsync();
        Assert.Contains("The URL must use https.", page);
        Assert.Contains("Select at least one event.", page);
    }

    [Fact]
    public async Task Webhooks_are_listed_made_replayed_and_deleted_through_the_api()
    {
        var api = await app.ApiClientAsync("ManageOrganizations");
        // The event catalog has 22 entries, the same count the OpenAPI document lists under
        // x-webhooks.
        Assert.Equal(22, (await api.GetFromJsonAsync<JsonElement>("/api/v1/webhooks/events")).GetProperty("events").GetArrayLength());

        var body = new { url = "https://api-hooks.example.invalid/flex", events = new[] { "invoice.paid" } };
        // The same body is sent twice with the same Idempotency-Key. The replay must return the
        // first subscription's id rather than create a second one.
        var first = await Send(api, HttpMethod.Post, "/api/v1/webhooks", body, "create-1");
        var replay = await Send(api, HttpMethod.Post, "/api/v1/webhooks", body, "create-1");
        Assert.Equal(HttpStatusCode.Created, first.StatusCode);
        var created = await first.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(created.GetProperty("id").GetInt32(), (await replay.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32());
        Assert.False(string.IsNullOrEmpty(created.GetProperty("signingSecret").GetString()));
        // The signing secret appears only in the create response and never in the list.
        Assert.DoesNotContain("signingSecret\":\"", await api.GetStringAsync("/api/v1/webhooks"));

        var privateUrl = await Send(api, HttpMethod.Post, "/api/v1/webhooks", new { url = "https://10.0.0.5/flex", events = new[] { "invoice.paid" } }, "create-2");
        Assert.Equal(HttpStatusCode.UnprocessableEntity, privateUrl.StatusCode);

        // Deleting twice checks that the first call removed the subscription: the second finds
        // nothing and returns 404.
        Assert.Equal(HttpStatusCode.NoContent, (await api.DeleteAsync($"/api/v1/webhooks/{created.GetProperty("id")}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.DeleteAsync($"/api/v1/webhooks/{created.GetProperty("id")}")).StatusCode);
    }

    [Fact]
    public async Task A_delivery_is_posted_to_the_subscriber_signed_with_the_subscription_secret()
    {
        await using var receiver = await Receiver.StartAsync();
        // The receiver runs on this machine, so private destinations must be allowed. Doing this
        // in an OwnApp keeps the setting out of the shared app.
        await using var own = await OwnApp.StartAsync(app, ("ScheduledExport:AllowPrivateDestinations", "true"));
        var client = await own.SignInAsync();
        await FlexApp.PostFormAsync(client, "/Settings/CreateWebhook", "/Settings/CreateWebhook",
            new() { ["Url"] = receiver.Url, ["Events"] = "customer.created" });
        // The group captures the secret itself, which is needed to recompute both signatures
        // below.
        var secret = Regex.Match(await client.GetStringAsync("/Settings/WebhookCreated"), "webhook-secret\">([^<]+)<").Groups[1].Value;

        // Creating a customer through MCP tools/call raises the customer.created event the
        // subscription listens for.
        await Mcp(await own.ApiClientAsync("ManageCustomers"), "tools/call", new { name = "create_customer", arguments = new { name = "Hooked Customer" } });

        // Delivery runs in the background, so the test waits up to 30 seconds for the receiver's
        // first request.
        var delivery = await receiver.Received.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("customer.created", delivery.Headers["X-Flex-Event"]);
        Assert.Contains("\"name\":\"Hooked Customer\"", delivery.Body);
        var timestamp = delivery.Headers["X-Flex-Timestamp"];
        // The V2 signature is the lowercase hex HMAC-SHA256 of the timestamp, a dot and the body,
        // written as t=<timestamp>,v1=<hex>. For a timestamp of 1700 and a body of {}, the signed
        // text is 1700.{}.
        Assert.Equal($"t={timestamp},v1={Hmac(secret, timestamp + "." + delivery.Body)}", delivery.Headers["X-Flex-Signature-V2"]);
        // The older header signs the body alone and prefixes the hex with sha256=.
        Assert.Equal("sha256=" + Hmac(secret, delivery.Body), delivery.Headers["X-Flex-Signature"]);
        // The delivery log is updated after the request completes, so it is polled until the row
        // reads Delivered.
        await Until(async () => (await client.GetStringAsync("/Settings/WebhookDeliveries")).Contains("<td>Delivered</td>"));
    }

    [Fact]
    public async Task A_private_address_is_refused_logged_and_the_twentieth_failure_pauses_the_subscription()
    {
        var client = await app.SignInAsync();
        // Points at this machine's own host name on port 9. The shared app does not allow private
        // destinations, so the delivery must be refused before any connection is tried.
        var url = $"https://{Dns.GetHostName()}:9/flex-{Guid.NewGuid():N}";
        await FlexApp.PostFormAsync(client, "/Settings/CreateWebhook", "/Settings/CreateWebhook",
            new() { ["Url"] = url, ["Events"] = "customer.created" });
        // Sets the failure count to 19 directly, so the next refused delivery is the twentieth.
        await WithDb(async db => await db.WebhookSubscriptions.Where(s => s.Url == url)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.ConsecutiveFailureCount, 19)));

        await Mcp(await app.ApiClientAsync("ManageCustomers"), "tools/call", new { name = "create_customer", arguments = new { name = "Refused Hook Customer" } });

        // Waits until the background delivery has marked the subscription inactive.
        await Until(() => WithDb(db => db.WebhookSubscriptions.AnyAsync(s => s.Url == url && !s.IsActive)));
        var log = await client.GetStringAsync("/Settings/WebhookDeliveries");
        // The log row must show, in order: the URL, the event, Not delivered, an empty cell, 1,
        // and an error that mentions a private or local network address.
        Assert.Matches($"<td>{Regex.Escape(url)}</td>\\s*<td>customer.created</td>\\s*<td>Not delivered</td>\\s*<td></td>\\s*<td>1</td>\\s*<td>[^<]*private or local network address", log);
        Assert.Contains("<td>Paused</td>", await client.GetStringAsync("/Settings/Webhooks"));
    }

    [Fact]
    public async Task A_matching_event_queues_an_automation_run_that_fails_when_the_rules_creator_is_gone()
    {
        var name = "Automated " + Guid.NewGuid().ToString("N")[..8];
        var ruleId = await WithDb(async db =>
        {
            // The rule is inserted directly for organization 1. Its creator id names no user, and
            // its single condition matches only the unique name, so only this test's customer can
            // trigger it.
            var rule = new AutomationRule
            {
                OrganizationId = 1, Name = "Email on " + name, TriggerEvent = "customer.created", CreatedByUserId = "no-such-user",
                ConditionsJson = $$"""{"all":[{"field":"name","op":"eq","value":"{{name}}"}]}""",
                ActionType = AutomationActionType.SendNotificationEmail, CreatedAt = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow,
            };
            db.AutomationRules.Add(rule);
            await db.SaveChangesAsync();
            return rule.Id;
        });

        await Mcp(await app.ApiClientAsync("ManageCustomers"), "tools/call", new { name = "create_customer", arguments = new { name } });

        // Waits until the queued run has left Pending, whatever its outcome.
        await Until(() => WithDb(db => db.AutomationRuns.AnyAsync(r => r.RuleId == ruleId && r.Status != AutomationRunStatus.Pending)));
        // SingleAsync also requires that exactly one run was queued for this rule.
        var run = await WithDb(db => db.AutomationRuns.SingleAsync(r => r.RuleId == ruleId));
        Assert.Equal(AutomationRunStatus.Failed, run.Status);
        Assert.Contains("creator is no longer an active user", run.ResultMessage);
        // The failed run raises the rule's consecutive failure count from 0 to 1.
        Assert.Equal(1, await WithDb(db => db.AutomationRules.Where(r => r.Id == ruleId).Select(r => r.ConsecutiveFailureCount).SingleAsync()));
    }

    [Fact]
    public async Task A_module_is_turned_on_and_off_and_the_api_reports_it()
    {
        var client = await app.SignInAsync();
        var api = await app.ApiClientAsync("ViewJobs");

        // Records the starting state, so the module can be put back afterwards for other tests.
        var before = await ModuleActive(api, "ai-assistant");

        await FlexApp.PostFormAsync(client, "/Modules", "/Modules/Activate", new() { ["moduleKey"] = "ai-assistant" });
        Assert.True(await ModuleActive(api, "ai-assistant"));
        await FlexApp.PostFormAsync(client, "/Modules", "/Modules/Deactivate", new() { ["moduleKey"] = "ai-assistant" });
        Assert.False(await ModuleActive(api, "ai-assistant"));
        if (before)
            await FlexApp.PostFormAsync(client, "/Modules", "/Modules/Activate", new() { ["moduleKey"] = "ai-assistant" });

        // An unknown module key must not create any OrganizationModules row.
        await FlexApp.PostFormAsync(client, "/Modules", "/Modules/Activate", new() { ["moduleKey"] = "no-such-module" });
        Assert.False(await WithDb(db => db.OrganizationModules.AnyAsync(m => m.ModuleKey == "no-such-module")));
    }

    [Fact]
    public async Task The_industry_is_set_from_the_modules_page()
    {
        var client = await app.SignInAsync();

        // applyDefaults is false, so only the industry selection is checked here.
        await FlexApp.PostFormAsync(client, "/Modules", "/Modules/UpdateIndustry", new() { ["industry"] = "retail", ["applyDefaults"] = "false" });

        Assert.Contains("<option value=\"retail\" selected=\"selected\">", await client.GetStringAsync("/Modules"));
    }

    [Fact]
    public async Task The_billing_page_shows_the_trial_and_online_billing_needs_the_sync_connection()
    {
        var client = await app.SignInAsync();

        var page = await client.GetStringAsync("/Billing");
        Assert.Contains("<dt>Plan</dt><dd>Trial</dd>", page);
        Assert.Matches("days left", page);

        await FlexApp.PostFormAsync(client, "/Billing", "/Billing/StartSubscription", new());
        // The page HTML-encodes the apostrophe as &#x27;, so the literal must include the entity.
        Assert.Contains("isn&#x27;t connected to Flex Sync", await client.GetStringAsync("/Billing"));
    }

    [Fact]
    public async Task Api_and_mcp_calls_are_logged_with_the_tool_and_read_back_from_activity()
    {
        var api = await app.ApiClientAsync("ManageOrganizations");
        var me = await api.GetAsync("/api/v1/me");
        // The remaining request count after /me is the baseline for the rate-limit check below.
        var remaining = int.Parse(me.Headers.GetValues("X-RateLimit-Remaining").Single());
        await Mcp(api, "tools/call", new { name = "get_org_capabilities", arguments = new { } });
        // Takes the highest key id, which is the key ApiClientAsync made just above, provided no
        // other key was created in between.
        var keyId = await WithDb(db => db.ApiKeys.MaxAsync(k => k.Id));

        var rows = (await api.GetFromJsonAsync<JsonElement>($"/api/v1/activity?apiKeyId={keyId}")).GetProperty("items").EnumerateArray().ToList();
        Assert.Contains(rows, r => r.GetProperty("path").GetString() == "/api/v1/me" && r.GetProperty("statusCode").GetInt32() == 200);
        Assert.Contains(rows, r => r.GetProperty("mcpMethod").GetString() == "tools/call" && r.GetProperty("mcpTool").GetString() == "get_org_capabilities");
        var csv = await api.GetAsync($"/api/v1/activity?apiKeyId={keyId}&format=csv");
        Assert.Equal("text/csv", csv.Content.Headers.ContentType?.MediaType);
        // Three requests follow /me: the MCP call, the JSON activity read and the CSV read. So if
        // /me reported 57 remaining, the CSV response must report 54.
        Assert.Equal(remaining - 3, int.Parse(csv.Headers.GetValues("X-RateLimit-Remaining").Single()));
        // statusClass=9 is an out-of-range filter and must be rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.GetAsync("/api/v1/activity?statusClass=9")).StatusCode);
    }

    [Fact]
    public async Task Mcp_serves_the_prompts_and_the_modules_resource()
    {
        var api = await app.ApiClientAsync("ViewJobs");

        // The prompt list arrives as a server-sent event, which Result unwraps. Thirteen prompts
        // are expected.
        var prompts = await Result(await Mcp(api, "prompts/list"));
        Assert.Equal(13, prompts.GetProperty("prompts").GetArrayLength());
        var modules = await Result(await Mcp(api, "resources/read", new { uri = "flex://org/modules" }));
        Assert.Contains("\"key\":\"scheduling\"", modules.GetProperty("contents")[0].GetProperty("text").GetString());
        // The missing-job error is found in the raw body, without unwrapping a result.
        var missingJob = await Mcp(api, "resources/read", new { uri = "flex://job/999999" });
        Assert.Contains("The requested job does not exist.", await missingJob.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_api_is_described_for_people_and_language_models()
    {
        // An anonymous client, so the API documents must be readable without signing in.
        var client = app.CreateClient();

        var document = await client.GetFromJsonAsync<JsonElement>("/openapi/v1.json");
        Assert.True(document.GetProperty("paths").TryGetProperty("/api/v1/activity", out _));
        // Must list the same 22 events as /api/v1/webhooks/events.
        Assert.Equal(22, document.GetProperty("x-webhooks").EnumerateObject().Count());
        Assert.Contains("/api/v1/webhooks", await client.GetStringAsync("/llms-full.txt"));
        Assert.Contains("# Flex API", await client.GetStringAsync("/llms.txt"));
    }

    [Fact]
    public async Task A_signed_square_payment_pays_the_invoice_whose_link_names_its_order()
    {
        // The shared app has no Square signature key, so an OwnApp supplies one.
        await using var own = await OwnApp.StartAsync(app, ("Square:WebhookSignatureKey", "square-test-key"));
        var invoiceId = await own.WithDbAsync(async db =>
        {
            var customer = new Customer { Name = "Square Customer", OrganizationId = 1 };
            db.Customers.Add(customer);
            await db.SaveChangesAsync();
            // The invoice totals 100, and its PaymentLinkId ORDER-1 is the order id the payments
            // will name.
            var invoice = new Invoice { InvoiceNumber = "INV-SQ-1", CustomerId = customer.Id, OrganizationId = 1, Status = InvoiceStatus.Sent, Subtotal = 100, PaymentLinkId = "ORDER-1", InvoiceDate = DateTime.UtcNow, DueDate = DateTime.UtcNow };
            db.Invoices.Add(invoice);
            await db.SaveChangesAsync();
            return invoice.Id;
        });
        var client = own.Factory.CreateClient();

        // 4000 and 6000 cents are 40.00 and 60.00, which together cover the 100 subtotal. The
        // forged call, signed with another key, must add nothing, leaving AmountPaid at exactly
        // 100 and the invoice Paid.
        var first = await Square(client, "square-test-key", "PAY-1", "ORDER-1", 4000);
        var second = await Square(client, "square-test-key", "PAY-2", "ORDER-1", 6000);
        var forged = await Square(client, "another-key", "PAY-3", "ORDER-1", 100);

        Assert.Contains("\"processed\":true", await first.Content.ReadAsStringAsync());
        Assert.Contains("\"processed\":true", await second.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, forged.StatusCode);
        var paid = await own.WithDbAsync(db => db.Invoices.SingleAsync(i => i.Id == invoiceId));
        Assert.Equal((InvoiceStatus.Paid, 100m), (paid.Status, paid.AmountPaid));
    }

    [Fact]
    public async Task A_square_payment_for_an_unknown_order_is_logged_and_not_recorded()
    {
        await using var own = await OwnApp.StartAsync(app, ("Square:WebhookSignatureKey", "square-test-key"));

        // The order id matches no invoice, so the webhook is acknowledged with processed false.
        var response = await Square(own.Factory.CreateClient(), "square-test-key", "PAY-9", "NO-SUCH-ORDER", 500);

        Assert.Contains("\"processed\":false", await response.Content.ReadAsStringAsync());
        Assert.False(await own.WithDbAsync(db => db.Payments.AnyAsync(p => p.SquarePaymentId == "PAY-9")));
        // The log entry must name the unknown order id in its error message.
        Assert.True(await own.WithDbAsync(db => db.WebhookLogs.AnyAsync(l => l.ErrorMessage!.Contains("NO-SUCH-ORDER"))));
    }

    /// <summary>
    /// Reads the antiforgery token from the hidden input. If the page has none, the result is an
    /// empty string.
    /// </summary>
    private static string Token(string page) =>
        Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    /// <summary>
    /// Lowercase hex HMAC-SHA256 over the UTF-8 bytes of the text, keyed with the UTF-8 bytes of
    /// the secret, matching how the webhook headers are checked above.
    /// </summary>
    private static string Hmac(string secret, string text) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Posts a JSON body with an Idempotency-Key header, so repeated sends with one key can be
    /// compared.
    /// </summary>
    private static Task<HttpResponseMessage> Send(HttpClient client, HttpMethod method, string path, object body, string idempotencyKey)
    {
        var request = new HttpRequestMessage(method, path) { Content = JsonContent.Create(body) };
        request.Headers.Add("Idempotency-Key", idempotencyKey);
        return client.SendAsync(request);
    }

    private static Task<HttpResponseMessage> Mcp(HttpClient client, string method, object? parameters = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/mcp")
        {
            Content = JsonContent.Create(new { jsonrpc = "2.0", id = 1, method, @params = parameters ?? new { } })
        };
        // Both JSON and event-stream are accepted, and Result expects the answer as a data: line.
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        return client.SendAsync(request);
    }

    /// <summary>The JSON-RPC result of an MCP answer sent as one server-sent event.</summary>
    private static async Task<JsonElement> Result(HttpResponseMessage response) =>
        JsonDocument.Parse(Regex.Match(await response.Content.ReadAsStringAsync(), "data: (.*)").Groups[1].Value).RootElement.GetProperty("result");

    /// <summary>
    /// Single() throws if the module list lacks the key or contains it more than once.
    /// </summary>
    private static async Task<bool> ModuleActive(HttpClient api, string key) =>
        (await api.GetFromJsonAsync<JsonElement>("/api/v1/modules")).GetProperty("modules").EnumerateArray()
            .Single(m => m.GetProperty("key").GetString() == key).GetProperty("active").GetBoolean();

    /// <summary>
    /// Builds a payment.updated event for a COMPLETED payment in USD, with a new event_id on each
    /// call.
    /// </summary>
    private static Task<HttpResponseMessage> Square(HttpClient client, string key, string paymentId, string orderId, long cents)
    {
        var body = JsonSerializer.Serialize(new
        {
            type = "payment.updated",
            event_id = Guid.NewGuid().ToString(),
            data = new { type = "payment", id = paymentId, @object = new { payment = new { id = paymentId, status = "COMPLETED", order_id = orderId, amount_money = new { amount = cents, currency = "USD" } } } }
        });
        // The signature covers the full URL, so an absolute URL is built. The same string is used
        // both to sign and to send.
        var url = new Uri(client.BaseAddress!, "/api/webhooks/square");
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        // The header is the Base64 HMAC-SHA256 of the URL text followed directly by the body,
        // keyed with the given key. A different key yields a signature the endpoint rejects.
        request.Headers.Add("x-square-hmacsha256-signature",
            Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(url + body))));
        return client.SendAsync(request);
    }

    /// <summary>
    /// A new scope per call gives each piece of work its own DbContext, which is released when the
    /// call ends.
    /// </summary>
    private async Task<T> WithDb<T>(Func<ApplicationDbContext, Task<T>> work)
    {
        using var scope = app.Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
    }

    /// <summary>
    /// Checks the condition before each 250 ms wait, and fails once 30,000 ms of waits have passed,
    /// that is after 120 waits. Time spent evaluating the condition is not counted.
    /// </summary>
    private static async Task Until(Func<Task<bool>> condition)
    {
        for (var waited = 0; !await condition(); waited += 250)
        {
            Assert.True(waited < 30_000, "Timed out waiting for the background work.");
            await Task.Delay(250);
        }
    }

    /// <summary>The program on a database of its own, with settings the shared app does not have; dropped afterwards.</summary>
    private sealed class OwnApp(WebApplicationFactory<Program> factory, string connectionString) : IAsyncDisposable
    {
        public WebApplicationFactory<Program> Factory { get; } = factory;

        /// <summary>
        /// Each pair becomes an in-memory configuration value layered over the shared app's
        /// configuration.
        /// </summary>
        public static async Task<OwnApp> StartAsync(FlexApp app, params (string Key, string Value)[] settings)
        {
            // Swaps the database name in the shared connection string for flex_test_ plus 12 hex
            // characters, so each OwnApp gets a database of its own.
            var connectionString = app.ConnectionString.Replace(app.Database, "flex_test_" + Guid.NewGuid().ToString("N")[..12]);
            var values = settings.ToDictionary(s => s.Key, s => (string?)s.Value);
            // Points RemoteConnection at the new database, so the program's DbContext uses it.
            values["ConnectionStrings:RemoteConnection"] = connectionString;
            var own = new OwnApp(app.WithWebHostBuilder(builder => builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(values))), connectionString);
            // Reading Factory.Services builds and starts the host now, so startup runs before any
            // client is made.
            await own.WithDbAsync(db => Task.FromResult(0));
            return own;
        }

        public async Task<HttpClient> SignInAsync()
        {
            // Redirects are not followed, matching how the cookie client is used in the tests
            // above.
            var client = Factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
            await FlexApp.PostFormAsync(client, "/Account/Login", "/Account/Login",
                new() { ["Email"] = FlexApp.AdminEmail, ["Password"] = FlexApp.AdminPassword });
            return client;
        }

        /// <summary>
        /// Creates a key directly through the key service for the admin's organization. The same
        /// permission list fills both list arguments, and the plaintext becomes the bearer token.
        /// </summary>
        public async Task<HttpClient> ApiClientAsync(params string[] permissions)
        {
            using var scope = Factory.Services.CreateScope();
            var admin = (await scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>().FindByEmailAsync(FlexApp.AdminEmail))!;
            var created = await scope.ServiceProvider.GetRequiredService<Flex.Services.IApiKeyService>().CreateAsync(
                admin.OrganizationId, "tests", permissions, permissions, admin.Id);
            var client = Factory.CreateClient();
            client.DefaultRequestHeaders.Authorization = new("Bearer", created.Plaintext);
            return client;
        }

        public async Task<T> WithDbAsync<T>(Func<ApplicationDbContext, Task<T>> work)
        {
            using var scope = Factory.Services.CreateScope();
            return await work(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
        }

        /// <summary>
        /// Disposes the host first, then clears the Npgsql pools so no pooled connection holds the
        /// database. It then connects to the postgres database to drop the test database, and WITH
        /// (FORCE) ends any remaining sessions.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Factory.DisposeAsync();
            NpgsqlConnection.ClearAllPools();
            var builder = new NpgsqlConnectionStringBuilder(connectionString);
            var database = builder.Database;
            builder.Database = "postgres";
            await using var connection = new NpgsqlConnection(builder.ConnectionString);
            await connection.OpenAsync();
            await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{database}\" WITH (FORCE)", connection);
            await drop.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Header values are flattened to one string per header name.
    /// </summary>
    private sealed record Delivery(Dictionary<string, string> Headers, string Body);

    /// <summary>An https webhook subscriber on this machine, named by its host name, with a certificate from a test
    /// authority that this user's root store trusts while the receiver runs.</summary>
    private sealed class Receiver(WebApplication web, X509Certificate2 authority) : IAsyncDisposable
    {
        /// <summary>
        /// Continuations run asynchronously, so the test's awaiting code does not run on the
        /// request thread inside the endpoint.
        /// </summary>
        public TaskCompletionSource<Delivery> Received { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Uses the machine's host name, which the certificate names, with the port Kestrel
        /// actually bound, since it listens on port 0.
        /// </summary>
        public string Url => $"https://{Dns.GetHostName()}:{new Uri(web.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port}/hook";

        public static async Task<Receiver> StartAsync()
        {
            var host = Dns.GetHostName();
            // The authority is a self-signed CA valid from one day back to one day ahead, allowed
            // to sign certificates.
            using var authorityKey = RSA.Create(2048);
            var authorityRequest = new CertificateRequest("CN=Flex test authority", authorityKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            authorityRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            authorityRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            using var authority = authorityRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            // The server certificate names the host name as its DNS subject alternative name. It
            // is issued by the authority for 12 hours with a random 8-byte serial number.
            using var key = RSA.Create(2048);
            var request = new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(host);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new("1.3.6.1.5.5.7.3.1")], false));
            using var issued = request.Create(authority, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddHours(12), RandomNumberGenerator.GetBytes(8));
            // Exported and reloaded as PKCS#12, so the certificate Kestrel uses carries its
            // private key.
            var certificate = X509CertificateLoader.LoadPkcs12(issued.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);
            // A public-only copy of the authority is added to the current user's root store. The
            // same copy is kept, so DisposeAsync removes exactly what was added.
            var trusted = X509CertificateLoader.LoadCertificate(authority.RawData);
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(trusted);
            }

            var builder = WebApplication.CreateBuilder();
            // Listens on every interface at a free port chosen by the system, serving HTTPS with
            // the issued certificate.
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Any, 0, listen => listen.UseHttps(certificate)));
            var web = builder.Build();
            var receiver = new Receiver(web, trusted);
            web.MapPost("/hook", async (HttpContext context) =>
            {
                var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                // Only the first request completes Received. Later ones are still answered 200 but
                // ignored.
                receiver.Received.TrySetResult(new(context.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString()), body));
                return Results.Ok();
            });
            await web.StartAsync();
            return receiver;
        }

        /// <summary>
        /// Stops the receiver, then removes the test authority, so the root store no longer trusts
        /// it.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await web.DisposeAsync();
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(authority);
        }
    }
}
