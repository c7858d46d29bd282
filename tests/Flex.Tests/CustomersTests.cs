/*
 * Drives the customer, tag and lead-source features of the running app end to end. It uses three
 * kinds of client: a signed-in browser client that does not follow redirects, an API-key client
 * for the REST endpoints, and the same API-key client for the MCP endpoint. Checks look at status
 * codes, redirect Locations, rendered HTML and JSON bodies. Before each form post a page is loaded
 * to scrape its antiforgery token, and record ids are mostly pulled from links or hidden inputs
 * with regular expressions. Every test shares one app and one database through the collection
 * fixture, so each test uses its own names and lookups filter by them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Flex.Tests;

/// <summary>Customers, addresses, store credit, tags and lead sources: screens, REST and MCP.</summary>
[Collection(nameof(AppCollection))]
public class CustomersTests(FlexApp app)
{
    /// <summary>Creates a customer through the Create page (one address row) and returns its id.</summary>
    internal static async Task<int> CreateCustomerAsync(HttpClient client, string name, string? email = null, string? street = null)
    {
        // City, state and postal code are filled only when a street is given, so a customer
        // created without a street posts an address row with every field empty. The
        // "AddressRows.Index" value "r0" names the row key that the "AddressRows[r0]" fields use,
        // which is how ASP.NET binds a collection whose indexes are not 0, 1, 2.
        var fields = new Dictionary<string, string>
        {
            ["Name"] = name, ["Email"] = email ?? "", ["CustomerType"] = "0", ["PriceTier"] = "0", ["PaymentTerms"] = "2",
            ["CustomerStatus"] = "0", ["CreditLimit"] = "0", ["IsActive"] = "true",
            ["AddressRowsPosted"] = "true", ["AddressRows.Index"] = "r0", ["AddressRows[r0].IsPrimary"] = "true",
            ["AddressRows[r0].Address"] = street ?? "", ["AddressRows[r0].City"] = street == null ? "" : "Springfield",
            ["AddressRows[r0].State"] = street == null ? "" : "IL", ["AddressRows[r0].PostalCode"] = street == null ? "" : "62701",
        };
        // The token comes from the Create page itself. The browser client does not follow
        // redirects, so a successful save shows up as a 302 rather than as the page it leads to.
        var response = await FlexApp.PostFormAsync(client, "/Customers/Create", "/Customers/Create", fields);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // The id is not in the redirect, so the list is searched by the exact name and the Details
        // link whose text is that name is parsed. For example, a match on
        // "/Customers/Details/42\">Ann Archer<" yields 42. If no row matches, the group is empty
        // and int.Parse throws.
        var index = await client.GetStringAsync("/Customers?searchString=" + Uri.EscapeDataString(name));
        return int.Parse(Regex.Match(index, $"/Customers/Details/(\\d+)\">{Regex.Escape(name)}<").Groups[1].Value);
    }

    /// <summary>A REST write with its own Idempotency-Key.</summary>
    private static Task<HttpResponseMessage> WriteAsync(HttpClient client, HttpMethod method, string url, object body)
    {
        // Every call makes a new GUID key, so no two REST writes in these tests share one, even
        // the two creates that post the same kind of body.
        var request = new HttpRequestMessage(method, url) { Content = JsonContent.Create(body) };
        request.Headers.Add("Idempotency-Key", Guid.NewGuid().ToString());
        return client.SendAsync(request);
    }

    /// <summary>
    /// Reads the whole body as text and returns the root element of the parsed JSON; the caller
    /// then reads properties such as "id" or "success" from it.
    /// </summary>
    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// Unlike FlexApp.PostFormAsync, this sends the antiforgery token in a RequestVerificationToken
    /// header and leaves the form fields as given. It targets endpoints that answer with JSON. The
    /// page is fetched first so that the token and the client's antiforgery cookie come from the
    /// same session.
    /// </summary>
    private static async Task<HttpResponseMessage> PostJsonWithTokenAsync(HttpClient client, string page, string action, Dictionary<string, string> fields)
    {
        var html = await client.GetStringAsync(page);
        var request = new HttpRequestMessage(HttpMethod.Post, action) { Content = new FormUrlEncodedContent(fields) };
        // If the page renders no token input, the match is empty and an empty header value is
        // sent.
        request.Headers.Add("RequestVerificationToken", Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value);
        return await client.SendAsync(request);
    }

    [Fact]
    public async Task A_customer_is_created_with_its_address_found_by_search_and_edited()
    {
        var client = await app.SignInAsync();
        var id = await CreateCustomerAsync(client, "Ann Archer", "ann@archer.test", "12 Main St");
        // A second customer whose name also starts with "A" puts another row in the list, so the
        // id lookup for Ann Archer has to rely on the search and the exact-name match.
        await CreateCustomerAsync(client, "Arnold Other");

        var details = await client.GetStringAsync($"/Customers/Details/{id}");
        Assert.Contains("Primary Address: 12 Main St", details);
        var edit = await client.GetStringAsync($"/Customers/Edit/{id}");
        // The edit form round-trips the RowVersion value, so it is copied from the rendered page.
        // The pattern allows an empty value.
        var rowVersion = Regex.Match(edit, "name=\"RowVersion\" value=\"([^\"]*)\"").Groups[1].Value;
        var saved = await FlexApp.PostFormAsync(client, $"/Customers/Edit/{id}", $"/Customers/Edit/{id}", new()
        {
            ["Id"] = id.ToString(), ["RowVersion"] = rowVersion, ["Name"] = "Ann Archer-Smith", ["CustomerType"] = "3",
            ["PriceTier"] = "1", ["PaymentTerms"] = "0", ["CustomerStatus"] = "1", ["CreditLimit"] = "250", ["IsActive"] = "true",
            ["Address"] = "12 Main St", ["City"] = "Springfield", ["State"] = "IL", ["PostalCode"] = "62701",
        });

        // A successful edit redirects to the customer's Details page instead of the list, unlike
        // Create, which redirects to /Customers.
        Assert.Equal($"/Customers/Details/{id}", saved.Headers.Location?.OriginalString);
        Assert.Contains("<h1>Ann Archer-Smith</h1>", await client.GetStringAsync($"/Customers/Details/{id}"));
    }

    [Fact]
    public async Task A_customer_is_saved_from_the_form_as_rendered_and_one_without_a_name_is_refused()
    {
        var client = await app.SignInAsync();
        // The list's New customer link (not the quick action's) opens the form.
        var link = Regex.Match(await client.GetStringAsync("/Customers"), "<a href=\"([^\"]+)\">New customer</a> \\|\\s*<a href=\"[^\"]+\">Deleted customers").Groups[1].Value;
        Assert.Equal("/Customers/Create", link);
        // SubmitFormAsync posts every value the Create form renders, such as default selects and
        // checked boxes, and replaces only Name. This shows that the form is savable exactly as
        // served. "CreditLimit" picks the customer form out of any other post forms on the page.
        var saved = await FlexApp.SubmitFormAsync(client, link, "CreditLimit", new() { ["Name"] = "Rita Rendered" });
        Assert.Equal("/Customers", saved.Headers.Location?.OriginalString);
        Assert.Contains(">Rita Rendered<", await client.GetStringAsync("/Customers?searchString=Rita"));

        // The same rendered form is posted with an empty name and a malformed email to trigger
        // both validation messages at once.
        var response = await FlexApp.SubmitFormAsync(client, "/Customers/Create", "CreditLimit", new() { ["Name"] = "", ["Email"] = "not-an-email" });

        // A refused save answers 200 with the form re-rendered instead of a redirect, and the
        // messages are read from that HTML.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var html = await response.Content.ReadAsStringAsync();
        Assert.Contains("The Customer Name field is required.", html);
        Assert.Contains("not a valid e-mail address", html);
    }

    [Fact]
    public async Task The_dashboard_quick_create_and_quick_edit_save_a_customer()
    {
        var client = await app.SignInAsync();

        // The quick-create endpoint takes a JSON body, sends customer type and payment terms as
        // numbers, and returns the new id in its JSON response.
        var created = await client.PostAsJsonAsync("/api/Customers/CreateQuick",
            new { name = "Quinn Quick", email = "quinn@quick.test", city = "Normal", state = "IL", postalCode = "61761", customerType = 1, paymentTerms = 2, isTaxExempt = true });
        var id = (await JsonAsync(created)).GetProperty("id").GetInt32();
        var quick = await JsonAsync(await client.GetAsync($"/Customers/GetQuickEdit/{id}"));
        // Reading the tax-exempt flag back through GetQuickEdit shows that the flag sent to quick
        // create was stored.
        Assert.True(quick.GetProperty("isTaxExempt").GetBoolean());

        // These lower-case keys are the field names the quick-edit endpoint binds; the token is
        // scraped from the customer list page.
        var fields = new Dictionary<string, string> { ["id"] = id.ToString(), ["name"] = "Quinn Q", ["customerType"] = "1", ["customerStatus"] = "0", ["storeCreditBalance"] = "0" };
        Assert.True((await JsonAsync(await PostJsonWithTokenAsync(client, "/Customers", "/Customers/UpdateQuickEdit", fields))).GetProperty("success").GetBoolean());
        // A single space has to be refused like an empty name, so the name is trimmed or checked
        // for blank before saving.
        fields["name"] = " ";
        var refused = await JsonAsync(await PostJsonWithTokenAsync(client, "/Customers", "/Customers/UpdateQuickEdit", fields));
        Assert.Equal("Customer name is required.", refused.GetProperty("message").GetString());
        // The Details page still shows "Quinn Q", the value from the successful update, so the
        // refused blank-name update changed nothing.
        Assert.Contains("Quinn Q<", await client.GetStringAsync($"/Customers/Details/{id}"));
    }

    [Fact]
    public async Task A_deleted_customer_leaves_the_list_and_is_restored()
    {
        var client = await app.SignInAsync();
        var id = await CreateCustomerAsync(client, "Dora Deleted");

        // Delete answers 200 rather than a redirect, and afterwards the customer is found only on
        // the DeletedCustomers page, not in the normal search.
        Assert.Equal(HttpStatusCode.OK, (await FlexApp.PostFormAsync(client, "/Customers", $"/Customers/Delete/{id}", new())).StatusCode);
        Assert.DoesNotContain("Dora Deleted", await client.GetStringAsync("/Customers?searchString=Dora"));
        Assert.Contains("Dora Deleted", await client.GetStringAsync("/Customers/DeletedCustomers"));

        // Restore is posted with a token from the DeletedCustomers page, and it puts the customer
        // back into normal search results.
        Assert.Equal(HttpStatusCode.OK, (await FlexApp.PostFormAsync(client, "/Customers/DeletedCustomers", $"/Customers/Restore/{id}", new())).StatusCode);
        Assert.Contains("Dora Deleted", await client.GetStringAsync("/Customers?searchString=Dora"));
        // Id 987654 is taken to be absent from the fresh test database, so deleting it must answer
        // 404.
        Assert.Equal(HttpStatusCode.NotFound, (await FlexApp.PostFormAsync(client, "/Customers", "/Customers/Delete/987654", new())).StatusCode);
    }

    [Fact]
    public async Task Addresses_are_added_edited_and_removed()
    {
        var client = await app.SignInAsync();
        // Creating the customer with a street gives it a primary address row, so the Rental
        // address added next is its second address.
        var id = await CreateCustomerAsync(client, "Ada Address", street: "1 First St");
        var page = $"/Customers/CreateAddress?customerId={id}";

        await FlexApp.PostFormAsync(client, page, "/Customers/CreateAddress", new()
        {
            ["CustomerId"] = id.ToString(), ["Name"] = "Rental", ["Address"] = "5 Elm", ["City"] = "Urbana", ["State"] = "IL", ["PostalCode"] = "61801", ["IsActive"] = "true",
        });
        // This post sends an empty location name and no other address fields, so the re-rendered
        // page must carry the required-name message.
        var refused = await FlexApp.PostFormAsync(client, page, "/Customers/CreateAddress", new() { ["CustomerId"] = id.ToString(), ["Name"] = "" });
        Assert.Contains("The Location Name field is required.", await refused.Content.ReadAsStringAsync());

        var list = await client.GetStringAsync($"/Customers/ManageAddresses/{id}");
        // RightToLeft makes the match the last Edit link on the page, which the test takes to be
        // the Rental row added after the primary address.
        var rental = Regex.Match(list, "/Customers/EditAddress/(\\d+)\">Edit</a>", RegexOptions.RightToLeft).Groups[1].Value;
        // State and PostalCode are left out of this edit, so the save must accept an address
        // without them.
        await FlexApp.PostFormAsync(client, $"/Customers/EditAddress/{rental}", $"/Customers/EditAddress/{rental}", new()
        {
            ["Id"] = rental, ["CustomerId"] = id.ToString(), ["Name"] = "Rental 1", ["Address"] = "5 Elm St", ["City"] = "Urbana", ["IsActive"] = "true",
        });
        Assert.Contains("<td>Rental 1</td>", await client.GetStringAsync($"/Customers/ManageAddresses/{id}"));

        await FlexApp.PostFormAsync(client, $"/Customers/ManageAddresses/{id}", $"/Customers/DeleteAddress/{rental}", new());
        // After DeleteAddress the Details page no longer lists the location under its name, which
        // shows as "Rental 1:" while it exists.
        Assert.DoesNotContain("Rental 1:", await client.GetStringAsync($"/Customers/Details/{id}"));
    }

    [Fact]
    public async Task Store_credit_is_issued_reduced_and_read()
    {
        var client = await app.SignInAsync();
        var id = await CreateCustomerAsync(client, "Cred Customer");
        var details = $"/Customers/Details/{id}";

        // Credit of 25 is issued and then 40 is taken off. The final balance of 5.56 asserted
        // below holds only if that reduction leaves the balance at zero rather than at -15 or at
        // an unchanged 25.
        await FlexApp.PostFormAsync(client, details, $"/Customers/IssueStoreCredit/{id}", new() { ["amount"] = "25", ["reason"] = "Goodwill" });
        await FlexApp.PostFormAsync(client, details, $"/Customers/ReduceStoreCredit/{id}", new() { ["amount"] = "40", ["reason"] = "Used" });
        var json = await JsonAsync(await PostJsonWithTokenAsync(client, details, "/Customers/IssueStoreCreditJson",
            new() { ["customerId"] = id.ToString(), ["amount"] = "5.555", ["reason"] = "Refund" }));
        // Starting from a balance of 0, issuing 5.555 gives 5.56, so amounts are rounded to two
        // decimal places.
        Assert.Equal(5.56m, json.GetProperty("newBalance").GetDecimal());
        var blank = await JsonAsync(await PostJsonWithTokenAsync(client, details, "/Customers/IssueStoreCreditJson",
            new() { ["customerId"] = id.ToString(), ["amount"] = "5", ["reason"] = " " }));
        // A reason made only of spaces counts as missing, and the JSON endpoint reports that in
        // "message" rather than through a status code.
        Assert.Equal("A reason is required.", blank.GetProperty("message").GetString());

        // GetStoreCredit returns the same 5.56 balance, so the refused blank-reason issue added
        // nothing.
        Assert.Equal(5.56m, (await JsonAsync(await client.GetAsync($"/Customers/GetStoreCredit/{id}"))).GetProperty("storeCreditBalance").GetDecimal());
        Assert.Contains("Goodwill", await client.GetStringAsync(details));
    }

    [Fact]
    public async Task The_debug_lookup_answers_for_a_known_customer_only()
    {
        var client = await app.SignInAsync();
        var id = await CreateCustomerAsync(client, "Deb Debug", "deb@debug.test");

        var found = await JsonAsync(await client.GetAsync($"/api/debug/customer/{id}"));
        Assert.Equal(14, found.GetProperty("emailLength").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/debug/customer/987654")).StatusCode);
    }

    [Fact]
    public async Task Tags_are_created_set_on_a_customer_merged_and_kept_while_in_use()
    {
        var client = await app.SignInAsync();
        var id = await CreateCustomerAsync(client, "Tia Tagged");
        await FlexApp.PostFormAsync(client, "/Tags", "/Tags/Create", new() { ["name"] = "Gold Client", ["colorHex"] = "#ffcc00" });
        await FlexApp.PostFormAsync(client, "/Tags", "/Tags/Create", new() { ["name"] = "Golden" });
        // Creating a tag with a blank name redirects, and the "Enter a tag name." message appears
        // on the page the Location leads to, which is fetched here.
        Assert.Contains("Enter a tag name.", await (await client.GetAsync((await FlexApp.PostFormAsync(client, "/Tags", "/Tags/Create", new() { ["name"] = " " })).Headers.Location)).Content.ReadAsStringAsync());

        // The customer's tags are set by name to "Golden" through the JSON endpoint, which takes
        // its token from the customer's Details page.
        var set = await JsonAsync(await PostJsonWithTokenAsync(client, $"/Customers/Details/{id}", "/Tags/SetCustomerTags",
            new() { ["customerId"] = id.ToString(), ["names"] = "Golden" }));
        Assert.True(set.GetProperty("success").GetBoolean());
        // The Tags page is read once, before the merge, and both ids are taken from that snapshot.
        var tags = await client.GetStringAsync("/Tags");
        // Finds the hidden id input that comes just before the name input holding the given value.
        // The name is placed into the pattern unescaped, so it must not contain regular-expression
        // metacharacters.
        string IdOf(string name) => Regex.Match(tags, $"name=\"id\" value=\"(\\d+)\" />\\s*<input name=\"name\" value=\"{name}\"").Groups[1].Value;
        // Merging Golden into Gold Client moves the customer's tag onto Gold Client. That is why
        // deleting Gold Client next is refused with "still in use".
        await FlexApp.PostFormAsync(client, "/Tags", "/Tags/Merge", new() { ["sourceId"] = IdOf("Golden"), ["targetId"] = IdOf("Gold Client") });
        var deleted = await FlexApp.PostFormAsync(client, "/Tags", "/Tags/Delete", new() { ["id"] = IdOf("Gold Client") });

        Assert.Contains("still in use", await client.GetStringAsync(deleted.Headers.Location));
        var search = await JsonAsync(await client.GetAsync("/Tags/Search?q=gold"));
        // After the merge, a search for "gold" returns only Gold Client, so the source tag of a
        // merge is removed.
        Assert.Equal("Gold Client", Assert.Single(search.EnumerateArray()).GetProperty("name").GetString());
    }

    [Fact]
    public async Task Lead_sources_are_created_renamed_ordered_merged_and_deleted()
    {
        var client = await app.SignInAsync();
        foreach (var name in new[] { "Yard Sign", "Radio", "Flyer" })
            await FlexApp.PostFormAsync(client, "/LeadSources", "/LeadSources/Create", new() { ["name"] = name });
        // "radio" differs from the existing "Radio" only in case and is still refused, so the
        // duplicate check ignores case.
        var duplicate = await FlexApp.PostFormAsync(client, "/LeadSources", "/LeadSources/Create", new() { ["name"] = "radio" });
        Assert.Contains("already exists", await client.GetStringAsync(duplicate.Headers.Location));

        var page = await client.GetStringAsync("/LeadSources");
        string IdOf(string name) => Regex.Match(page, $"name=\"id\" value=\"(\\d+)\" />\\s*<input name=\"name\" value=\"{name}\"").Groups[1].Value;
        await FlexApp.PostFormAsync(client, "/LeadSources", "/LeadSources/Update", new() { ["id"] = IdOf("Radio"), ["name"] = "Radio Ad", ["isActive"] = "true" });
        // The delta moves Flyer one place up in the order.
        await FlexApp.PostFormAsync(client, "/LeadSources", "/LeadSources/Move", new() { ["id"] = IdOf("Flyer"), ["delta"] = "-1" });
        // Yard Sign is merged into Flyer, and then Flyer is deleted, so neither name remains on
        // the page at the end.
        await FlexApp.PostFormAsync(client, "/LeadSources", "/LeadSources/Merge", new() { ["sourceId"] = IdOf("Yard Sign"), ["targetId"] = IdOf("Flyer") });
        await FlexApp.PostFormAsync(client, "/LeadSources", "/LeadSources/Delete", new() { ["id"] = IdOf("Flyer") });

        // Every lead-source name rendered in an edit input on the page is collected.
        var names = Regex.Matches(await client.GetStringAsync("/LeadSources"), "<input name=\"name\" value=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
        Assert.Contains("Radio Ad", names);
        Assert.DoesNotContain("Yard Sign", names);
        Assert.DoesNotContain("Flyer", names);
    }

    [Fact]
    public async Task The_rest_api_creates_lists_reads_updates_customers_and_their_locations()
    {
        // The API key carries both customer permissions, so it can read and write.
        var client = await app.ApiClientAsync("ViewCustomers", "ManageCustomers");

        // customerType is sent as a name ("Commercial") here, whereas the dashboard quick create
        // sends a number. A successful create answers 201 with the new id.
        var created = await WriteAsync(client, HttpMethod.Post, "/api/v1/customers", new { name = "Rita Rest", email = "rita@rest.test", customerType = "Commercial", city = "Peoria", address = "9 Oak", state = "IL", postalCode = "61602" });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await JsonAsync(created)).GetProperty("id").GetInt32();
        await WriteAsync(client, HttpMethod.Post, "/api/v1/customers", new { name = "Rick Rest" });

        var list = await client.GetFromJsonAsync<JsonElement>("/api/v1/customers?search=rest");
        // Both "Rita Rest" and "Rick Rest" match "rest". Because the database is shared by the
        // whole collection, a count of 2 relies on no other test creating a customer that this
        // search matches.
        Assert.Equal(2, list.GetProperty("items").GetArrayLength());
        var updated = await WriteAsync(client, HttpMethod.Put, $"/api/v1/customers/{id}", new { name = "Rita Rest II", customerType = "Distributor" });
        // The PUT response carries the updated customer, so the new type can be checked without
        // another read.
        Assert.Equal("Distributor", (await JsonAsync(updated)).GetProperty("customerType").GetString());
        Assert.Equal("Rita Rest II", (await client.GetFromJsonAsync<JsonElement>($"/api/v1/customers/{id}")).GetProperty("name").GetString());
        var locations = await client.GetFromJsonAsync<JsonElement>($"/api/v1/customers/{id}/locations");
        // The address, city, state and postal code given at create time appear as the customer's
        // first location.
        Assert.Equal("9 Oak", locations.GetProperty("items")[0].GetProperty("address").GetString());

        // A malformed email on a REST create is answered with 422, not 400.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await WriteAsync(client, HttpMethod.Post, "/api/v1/customers", new { name = "Bad", email = "nope" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/v1/customers/987654")).StatusCode);
    }

    [Fact]
    public async Task A_key_without_manage_customers_cannot_create_and_lists_tags()
    {
        var browser = await app.SignInAsync();
        // The tag is created through the browser session, because the key used below may only
        // view.
        await FlexApp.PostFormAsync(browser, "/Tags", "/Tags/Create", new() { ["name"] = "Api Listed" });
        var client = await app.ApiClientAsync("ViewCustomers");

        // A key with only ViewCustomers is refused with 403 when it tries to create a customer.
        Assert.Equal(HttpStatusCode.Forbidden, (await WriteAsync(client, HttpMethod.Post, "/api/v1/customers", new { name = "No" })).StatusCode);
        // The same view-only key can still search and list tags.
        var tags = await client.GetFromJsonAsync<JsonElement>("/api/v1/tags?search=api listed");
        Assert.Equal("Api Listed", tags.GetProperty("items")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task The_mcp_customer_tools_create_and_list_customers()
    {
        var client = await app.ApiClientAsync("ViewCustomers", "ManageCustomers");

        var created = await CallToolAsync(client, "create_customer", new { name = "Mia Mcp", email = "mia@mcp.test" });
        await CallToolAsync(client, "create_customer", new { name = "Max Mcp" });
        var listed = await CallToolAsync(client, "list_customers", new { search = "mcp" });
        // 987654 is taken to be an unknown id. The tool call itself still answers 200 and reports
        // the failure inside the result.
        var missing = await CallToolAsync(client, "get_customer", new { id = 987654 });

        Assert.Contains("Mia Mcp", created);
        Assert.Contains("Mia Mcp", listed);
        Assert.Contains("Max Mcp", listed);
        Assert.Contains("\"isError\":true", missing);
    }

    internal static async Task<string> CallToolAsync(HttpClient client, string tool, object arguments)
    {
        // A JSON-RPC 2.0 request for the MCP "tools/call" method with a fixed id of 1. "@params"
        // is used because "params" is a C# keyword, and it serializes as "params".
        var request = new HttpRequestMessage(HttpMethod.Post, "/mcp")
        {
            Content = JsonContent.Create(new { jsonrpc = "2.0", id = 1, method = "tools/call", @params = new { name = tool, arguments } })
        };
        // Both JSON and an event stream are accepted, so the server may answer either way. Callers
        // only search the raw text, so either shape works.
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        var response = await client.SendAsync(request);
        // Tool errors are reported inside the body (as "isError"), so even a failed tool call must
        // answer 200 at the HTTP level.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }
}
