/*
 * Exercises customer CSV import in three ways: through the web wizard's upload, column-mapping,
 * preview and process pages; directly through ICustomerImportService's parsing and row building;
 * and through the platform-admin preview and commit endpoints. The wizard steps build on each
 * other for one signed-in client, so UploadAsync must come before MapAsync, and MapAsync before
 * the preview page is read. The API test checks that a commit is applied once per idempotency key
 * and organization.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Flex.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Flex.Tests;

/// <summary>Customer import: the web wizard, the service's parsing rules, and the platform-admin API.</summary>
[Collection(nameof(AppCollection))]
public class CustomerImportTests(FlexApp app)
{
    /// <summary>
    /// The upload is multipart, so the antiforgery token is read from the upload page and sent as a
    /// form field next to the file part named "file".
    /// </summary>
    private static async Task<HttpResponseMessage> UploadAsync(HttpClient client, string fileName, string content)
    {
        var page = await client.GetStringAsync("/CustomerImport/Upload");
        var form = new MultipartFormDataContent
        {
            { new StringContent(Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value), "__RequestVerificationToken" },
            { new ByteArrayContent(Encoding.UTF8.GetBytes(content)), "file", fileName },
        };
        return await client.PostAsync("/CustomerImport/Upload", form);
    }

    /// <summary>Posts the mapping the MapColumns page suggests, with the given overrides.</summary>
    private static async Task<HttpResponseMessage> MapAsync(HttpClient client, Dictionary<string, string>? overrides = null)
    {
        var page = await client.GetStringAsync("/CustomerImport/MapColumns");
        var fields = new Dictionary<string, string>();
        // Each match is one row of the mapping form. It captures the row's index, the CSV header,
        // and the option marked selected, if one appears before that row's </select>.
        foreach (Match row in Regex.Matches(page, "name=\"mapping\\[(\\d+)\\].Key\" value=\"([^\"]+)\"[\\s\\S]*?(?:<option value=\"(\\w+)\" selected|</select>)"))
        {
            var header = row.Groups[2].Value;
            fields[$"mapping[{row.Groups[1].Value}].Key"] = header;
            // An override for the header wins, then the page's suggestion, then "skip". For
            // example, a header with no selected option and no override is posted as skip.
            fields[$"mapping[{row.Groups[1].Value}].Value"] = overrides?.GetValueOrDefault(header) ?? (row.Groups[3].Success ? row.Groups[3].Value : "skip");
        }
        return await FlexApp.PostFormAsync(client, "/CustomerImport/MapColumns", "/CustomerImport/MapColumns", fields);
    }

    [Fact]
    public async Task A_csv_is_uploaded_mapped_previewed_with_its_duplicate_and_imported()
    {
        var client = await app.SignInAsync();
        await CustomersTests.CreateCustomerAsync(client, "Ivy Import", "ivy@import.test");
        // The first row reuses an existing customer's email in different case. The third row has
        // no name, so it cannot be imported.
        const string csv = "First Name,Last Name,Main Email,Phone,Billing Address,Terms\r\n" +
                           "Ivy,Import,IVY@import.test,555-0101,\"1 Oak St, Peoria, IL 61602\",Net 30\r\n" +
                           "Ian,Imported,ian@import.test,555-0102,\"2 Elm St, Suite 4, Chicago, Illinois 60601\",Net 15\r\n" +
                           ",,nobody@import.test,,,\r\n";

        Assert.Equal("/CustomerImport/MapColumns", (await UploadAsync(client, "customers.csv", csv)).Headers.Location?.OriginalString);
        Assert.Equal("/CustomerImport/Preview", (await MapAsync(client)).Headers.Location?.OriginalString);
        var preview = await client.GetStringAsync("/CustomerImport/Preview");
        // The preview flags the first row as a duplicate of the existing customer by email,
        // ignoring case, and asks for a resolution for it.
        Assert.Contains("Ivy Import (Same email address)", preview);
        Assert.Contains("name=\"resolutions[0]\"", preview);
        // Choosing overwrite updates the existing customer, so one row is created, one updated and
        // one refused.
        var results = await FlexApp.PostFormAsync(client, "/CustomerImport/Preview", "/CustomerImport/Process", new() { ["resolutions[0]"] = "overwrite" });

        var html = await results.Content.ReadAsStringAsync();
        Assert.Contains("Created: 1", html);
        Assert.Contains("Updated: 1", html);
        // Rows are numbered from the first data row, so the nameless third data row is reported as
        // Row 3.
        Assert.Contains("Row 3: no customer name.", html);
        var ian = await client.GetStringAsync("/Customers?searchString=Ian%20Imported");
        var id = Regex.Match(ian, "/Customers/Details/(\\d+)").Groups[1].Value;
        // The billing address "2 Elm St, Suite 4, Chicago, Illinois 60601" is split into street,
        // second line, city, a two-letter state and a postal code, then shown joined on the
        // details page.
        Assert.Contains("Primary Address: 2 Elm St Suite 4, Chicago IL 60601", await client.GetStringAsync($"/Customers/Details/{id}"));
    }

    [Fact]
    public async Task The_wizard_refuses_a_non_csv_an_empty_file_and_a_mixed_name_mapping()
    {
        var client = await app.SignInAsync();

        // A file without a .csv name is refused even though its content is CSV.
        Assert.Contains("Only CSV files are supported.", await (await UploadAsync(client, "customers.txt", "Name\r\nA\r\n")).Content.ReadAsStringAsync());
        // A header line with no rows after it is refused.
        Assert.Contains("no data rows", await (await UploadAsync(client, "customers.csv", "Name,Email\r\n")).Content.ReadAsStringAsync());
        await UploadAsync(client, "customers.csv", "Name,First Name\r\nAl Able,Al\r\n");
        // Mapping one column to the full name and another to the first name is refused, and the
        // client is sent back to the mapping page with the error.
        var mixed = await MapAsync(client, new() { ["Name"] = "name", ["First Name"] = "firstName" });

        Assert.Equal("/CustomerImport/MapColumns", mixed.Headers.Location?.OriginalString);
        Assert.Contains("Cannot map both", await client.GetStringAsync("/CustomerImport/MapColumns"));
    }

    [Fact]
    public void Rows_are_built_from_name_parts_a_full_address_and_known_values_with_warnings_for_the_rest()
    {
        using var scope = app.Services.CreateScope();
        var import = scope.ServiceProvider.GetRequiredService<ICustomerImportService>();
        var (headers, rows) = import.ParseCsv("Given Name,Surname,Address,Type,Tax Exempt,Credit Limit\r\n" +
                                              "Jo,Jones,\"9 Pine Rd, Apt 2, Austin, Texas 78701\",Contractor,yes,\"$1,250.50\"\r\n" +
                                              "Kay,,\"3 Bay St, Miami FL 33101\",Wholesale,maybe,lots\r\n");
        // The automatic suggestions are kept, except for the two headers overridden here.
        var mapping = import.GetAutoMappingSuggestions(headers);
        mapping["Given Name"] = "firstName";
        mapping["Address"] = "fullAddress";

        var jo = import.BuildRow(0, rows[0], mapping);
        var kay = import.BuildRow(1, rows[1], mapping);

        // "Texas" becomes "TX", and the comma-separated full address fills the street, second
        // line, city, state and postal code.
        Assert.Equal(("Jo Jones", "9 Pine Rd", "Apt 2", "Austin", "TX", "78701"), (jo.Name, jo.Address, jo.Address2, jo.City, jo.State, jo.PostalCode));
        // "Contractor" maps to CustomerType.Installer, "yes" to true, and "$1,250.50" to 1250.50,
        // with no warnings.
        Assert.Equal((Flex.Models.CustomerType.Installer, true, 1250.50m), (jo.CustomerType!.Value, jo.IsTaxExempt!.Value, jo.CreditLimit!.Value));
        Assert.Empty(jo.Warnings);
        Assert.Equal(("Miami", "FL", "33101"), (kay.City, kay.State, kay.PostalCode));
        Assert.Null(kay.CustomerType);
        // Kay's unrecognised type leaves CustomerType null, and her row collects three warnings.
        Assert.Equal(3, kay.Warnings.Count);
    }

    [Fact]
    public async Task The_admin_api_previews_and_commits_once_per_idempotency_key()
    {
        var client = app.CreateClient();
        using (var scope = app.Services.CreateScope())
        {
            // A platform-admin key is created through the service, and its plaintext is used as
            // the bearer token for every call on this client.
            var key = await scope.ServiceProvider.GetRequiredService<IPlatformAdminApiKeyService>().CreateAsync("import tests", null);
            client.DefaultRequestHeaders.Authorization = new("Bearer", key.Plaintext);
        }
        const string csv = "Name,Email\r\nPat Platform,pat@platform.test\r\nPia Platform,pia@platform.test\r\n";

        var preview = await client.PostAsJsonAsync("/api/admin/orgs/1/customers/import/preview", new { csv });
        var previewed = JsonDocument.Parse(await preview.Content.ReadAsStringAsync()).RootElement;
        // Both data rows are new, so the preview counts two.
        Assert.Equal(2, previewed.GetProperty("newRows").GetInt32());
        // The preview's contentSha256 is sent only when the body is the exact previewed CSV. Any
        // other body is sent with no hash.
        Task<HttpResponseMessage> Commit(string key, string body, int org = 1) => client.SendAsync(new HttpRequestMessage(HttpMethod.Post, $"/api/admin/orgs/{org}/customers/import/commit")
        {
            Content = JsonContent.Create(new { csv = body, contentSha256 = body == csv ? previewed.GetProperty("contentSha256").GetString() : null }),
            Headers = { { "Idempotency-Key", key } }
        });

        var first = await (await Commit("import-1", csv)).Content.ReadAsStringAsync();
        var replay = await (await Commit("import-1", csv)).Content.ReadAsStringAsync();
        Assert.Contains("\"created\":2", first);
        // Repeating the key with the same file replays the first answer word for word instead of
        // creating the customers again.
        Assert.Equal(first, replay);
        // Reusing the key with a different file is refused as 422.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await Commit("import-1", csv + "Other,o@p.test\r\n")).StatusCode);
        // The same key and file for another organization is not answered with the first one's result.
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<Flex.Data.ApplicationDbContext>();
            var other = new Flex.Models.Organization { Name = "Import other " + Guid.NewGuid().ToString("N")[..6] };
            db.Add(other);
            await db.SaveChangesAsync();
            // The same key and file sent for another organization is refused too, so a stored
            // result is bound to its organization.
            Assert.Equal(HttpStatusCode.UnprocessableEntity, (await Commit("import-1", csv, other.Id)).StatusCode);
        }
        // A commit without an Idempotency-Key header or a content hash is a bad request.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/admin/orgs/1/customers/import/commit", new { csv })).StatusCode);
        // An organization id that does not exist answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/admin/orgs/987654/customers/import/preview", new { csv })).StatusCode);
        // A client without the bearer key is unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().PostAsJsonAsync("/api/admin/orgs/1/customers/import/preview", new { csv })).StatusCode);
    }
}
