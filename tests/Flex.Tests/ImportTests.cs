/*
 * Walks item import through the running app. It uploads a CSV as multipart form data, then posts
 * each wizard step (MapColumns, ConfigureSplit, CategoryMapping, then ProcessImport from the
 * Preview page) from that step's own page. Each step's redirect Location is checked to see which
 * step comes next. Import templates, jobs and presets are seeded straight through a scoped
 * ApplicationDbContext, and created rows are read back the same way. Names carry a per-run Tag,
 * because the database is shared by every test class in the collection.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Flex.Tests;

/// <summary>Item import: the CSV wizard, saved import templates, property presets and header synonyms.</summary>
[Collection(nameof(AppCollection))]
public class ImportTests(FlexApp app)
{
    /// <summary>
    /// Six hex characters from a new GUID, fixed once for the class and shared by all its tests.
    /// The tests add their own prefixes, such as "Import Vendor " or "Saved ", so names stay
    /// distinct.
    /// </summary>
    private static readonly string Tag = Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// Each query gets its own scope and context, which are disposed when it returns. Results must
    /// therefore be fully loaded inside the lambda, for example with ToListAsync or SingleAsync,
    /// before the scope ends.
    /// </summary>
    private async Task<T> QueryAsync<T>(Func<ApplicationDbContext, Task<T>> query)
    {
        using var scope = app.Services.CreateScope();
        return await query(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
    }

    /// <summary>
    /// Sends the antiforgery token as an ordinary form part next to the file. A missing vendor or
    /// template id is sent as an empty string rather than omitted.
    /// </summary>
    private static async Task<HttpResponseMessage> UploadAsync(HttpClient client, string fileName, string csv, int? vendorId = null, int? templateId = null)
    {
        var page = await client.GetStringAsync("/Import/Upload");
        var form = new MultipartFormDataContent
        {
            { new StringContent(Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value), "__RequestVerificationToken" },
            { new ByteArrayContent(Encoding.UTF8.GetBytes(csv)), "file", fileName },
            { new StringContent(vendorId?.ToString() ?? ""), "vendorId" },
            { new StringContent(templateId?.ToString() ?? ""), "importTemplateId" },
        };
        return await client.PostAsync("/Import/Upload", form);
    }

    /// <summary>
    /// The job id is the last path segment of the redirect. For example, "/Import/MapColumns/17"
    /// gives 17. A response without a Location throws here.
    /// </summary>
    private static int JobId(HttpResponseMessage response) => int.Parse(response.Headers.Location!.OriginalString.Split('/')[^1]);

    /// <summary>Posts a wizard step from its page (ProcessImport from the Preview page) and returns where it leads.</summary>
    private static async Task<string> StepAsync(HttpClient client, string action, int id, Dictionary<string, string> fields) =>
        (await FlexApp.PostFormAsync(client, $"/Import/{(action == "ProcessImport" ? "Preview" : action)}/{id}", $"/Import/{action}/{id}", fields)).Headers.Location?.OriginalString ?? "";

    /// <summary>
    /// The vendor is created through its form, and then the database supplies its id and
    /// organization id, since the form's redirect does not carry them.
    /// </summary>
    private async Task<(int Org, int Vendor)> VendorAsync(HttpClient client, string name)
    {
        await FlexApp.PostFormAsync(client, "/Vendors", "/Vendors/Create", new() { ["Name"] = name });
        // FirstAsync throws if the form did not create the vendor. The "is var v" pattern always
        // matches, so the tuple is built from the row that was found.
        return await QueryAsync(async db => (await db.Vendors.Where(v => v.Name == name).Select(v => new { v.OrganizationId, v.Id }).FirstAsync()) is var v ? (v.OrganizationId, v.Id) : default);
    }

    [Fact]
    public async Task A_csv_is_uploaded_mapped_split_categorized_corrected_previewed_and_imported()
    {
        var client = await app.SignInAsync();
        var (_, vendor) = await VendorAsync(client, "Import Vendor " + Tag);
        // The three rows cover a price with a dollar sign, a quoted description that contains a
        // comma, a category path split by "/", a price that is not a number ("abc"), an empty UPC,
        // and a size of the form "WxH" for the split step.
        var csv = $"Name,Description,Unit Price,Category,UPC,Size\r\nWidget {Tag},Small widget,$4.50,Hardware {Tag},0123{Tag}05,10x20\r\n" +
                  $"Gadget {Tag},\"Big, shiny gadget\",12,Hardware {Tag}/Tools {Tag},0123{Tag}12,5x8\r\nGizmo {Tag},Odd gizmo,abc,Toys {Tag},,3x4\r\n";

        var id = JobId(await UploadAsync(client, "items.csv", csv, vendor));
        var mapping = await client.GetStringAsync($"/Import/MapColumns/{id}");
        // The mapping page preselects a property whose name equals the CSV header "Unit Price".
        Assert.Contains("<option value=\"Unit Price\" selected=\"selected\">", mapping);
        // Besides the column mapping, this step names the category and barcode columns, marks Size
        // for splitting, asks to create a template named "Builder" for the whole file, and saves
        // the mapping as an import template.
        Assert.Equal($"/Import/ConfigureSplit/{id}", await StepAsync(client, "MapColumns", id, new()
        {
            ["mappingJson"] = """{"Name":{"propertyName":"Name","dataType":"Text"},"Description":{"propertyName":"Description","dataType":"Text"},"Unit Price":{"propertyName":"Unit Price","dataType":"Number"}}""",
            ["categoryColumnsJson"] = """["Category"]""", ["barcodeColumnsJson"] = """[{"csvColumn":"UPC","barcodeType":"UPC"}]""",
            ["primaryBarcodeColumnHidden"] = "UPC", ["templateColumnsJson"] = "[]", ["splitColumnsJson"] = """["Size"]""",
            ["wholeCsvTBJson"] = $$"""{"action":"create","newTemplateName":"Builder {{Tag}}"}""", ["saveAsTemplate"] = "true", ["templateName"] = "Template " + Tag,
        }));
        // The split page lists each row's Size value, joined by " | ", in file order.
        Assert.Contains("10x20 | 5x8 | 3x4", await client.GetStringAsync($"/Import/ConfigureSplit/{id}"));
        // The "__ALL__" entry splits Size on "x" into Width and Height for every value. For
        // example, "3x4" gives Width 3 and Height 4, which is checked on Gizmo below.
        Assert.Equal($"/Import/CategoryMapping/{id}", await StepAsync(client, "ConfigureSplit", id, new()
        {
            ["splitConfigJson"] = """{"Size":{"__ALL__":{"delimiter":"x","segments":[{"name":"Width"},{"name":"Height"}]}}}""",
        }));
        // Hardware and Tools become new categories and Toys is skipped. All three names appear
        // because the Gadget path "Hardware/Tools" yields two categories.
        Assert.Equal($"/Import/Preview/{id}", await StepAsync(client, "CategoryMapping", id, new()
        {
            ["categoryMappingJson"] = $$$"""{"Hardware {{{Tag}}}":{"CreateNew":true},"Tools {{{Tag}}}":{"CreateNew":true},"Toys {{{Tag}}}":{"Skip":true}}""",
        }));
        // The preview flags "abc" as an invalid number; the quotes appear HTML-encoded as &#x27;.
        Assert.Contains("&#x27;abc&#x27; is not a valid number", await client.GetStringAsync($"/Import/Preview/{id}"));
        // The global correction replaces "abc" with "7" in the Unit Price column. UpdatePreview
        // changes the one matching row, and TrackTransformation records the correction, which
        // later shows up in the saved template's GlobalTransformationsJson.
        var correction = new { importJobId = id, propertyName = "Unit Price", oldValue = "abc", newValue = "7", transformationType = "global" };
        Assert.Contains("\"updatedCount\":1", await (await client.PostAsJsonAsync("/Import/UpdatePreview", correction)).Content.ReadAsStringAsync());
        Assert.Contains("\"success\":true", await (await client.PostAsJsonAsync("/Import/TrackTransformation", correction)).Content.ReadAsStringAsync());
        Assert.DoesNotContain("not a valid number", await client.GetStringAsync($"/Import/Preview/{id}"));

        // ProcessImport is posted with a token from the Preview page. An empty duplicate
        // resolution suffices because none of these items exist yet.
        Assert.Equal("/Import", await StepAsync(client, "ProcessImport", id, new() { ["duplicateResolutionJson"] = "" }));

        Assert.Contains("Import completed: 3 items created, 0 items updated. Import template was also created successfully.", await client.GetStringAsync("/Import"));
        // The results page lists the two created categories and the "Builder" template among what
        // the import created.
        Assert.Contains($"Hardware {Tag}, Tools {Tag}, Builder {Tag}", await client.GetStringAsync($"/Import/Results/{id}"));
        var items = await QueryAsync(db => db.ItemTemplates.Where(t => t.ImportJobId == id).Include(t => t.Properties).Include(t => t.Barcodes).ToListAsync());
        var gizmo = items.Single(t => t.Name == "Gizmo " + Tag);
        // Gizmo's price comes from the correction ("abc" became "7"), and its Width and Height
        // come from splitting "3x4".
        Assert.Equal(("7", "3", "4"), (gizmo.Properties.Single(p => p.PropertyName == "Unit Price").PropertyValue,
            gizmo.Properties.Single(p => p.PropertyName == "Width").PropertyValue, gizmo.Properties.Single(p => p.PropertyName == "Height").PropertyValue));
        // Gadget's UPC column became its primary barcode, because UPC was named as the primary
        // barcode column.
        Assert.Equal($"0123{Tag}12", items.Single(t => t.Name == "Gadget " + Tag).Barcodes.Single(b => b.IsPrimary).BarcodeValue);
        // The correction tracked during preview is stored in the saved template as a mapping from
        // "abc" to "7".
        Assert.Contains("\"abc\":\"7\"", await QueryAsync(db => db.ImportTemplates.Where(t => t.Name == "Template " + Tag).Select(t => t.GlobalTransformationsJson).SingleAsync()));
    }

    [Fact]
    public async Task A_file_imported_through_a_saved_template_skips_mapping_applies_its_corrections_and_overwrites_a_duplicate()
    {
        var client = await app.SignInAsync();
        var (org, vendor) = await VendorAsync(client, "Template Vendor " + Tag);
        var templateId = await QueryAsync(async db =>
        {
            // The template renames "Bolt" to "Hex bolt", which matches the existing item seeded
            // below and so makes it a duplicate. It turns "n/a" prices into "0" and forces Nut's
            // price to 3 whatever the file says.
            var template = new ImportTemplate
            {
                Name = "Saved " + Tag, OrganizationId = org, VendorId = vendor,
                ColumnMappingJson = """{"Item":{"propertyName":"Name","dataType":"Text"},"Price":{"propertyName":"Unit Price","dataType":"Number"}}""",
                GlobalTransformationsJson = """{"Unit Price":{"n/a":"0"}}""",
                NameTransformationsJson = $$"""{"Bolt {{Tag}}":"Hex bolt {{Tag}}"}""",
                ItemOverridesJson = $$$"""{"Nut {{{Tag}}}":{"Unit Price":"3"}}""",
            };
            db.AddRange(template, new ItemTemplate { Name = "Hex bolt " + Tag, Description = "old", OrganizationId = org });
            await db.SaveChangesAsync();
            return template.Id;
        });
        // Uploading with a template skips column mapping and goes straight to Preview, which the
        // Location check confirms.
        var upload = await UploadAsync(client, "parts.csv", $"Item,Price\r\nBolt {Tag},n/a\r\nNut {Tag},1\r\n", vendor, templateId);
        var id = JobId(upload);

        Assert.Equal($"/Import/Preview/{id}", upload.Headers.Location!.OriginalString);
        var preview = await client.GetStringAsync($"/Import/Preview/{id}");
        // The preview already shows the renamed item, so name transformations are applied before
        // duplicate detection.
        Assert.Contains($"<td>Hex bolt {Tag}</td>", preview);
        Assert.Contains("1 items already exist", preview);
        // With "overwrite" as the default action, the existing Hex bolt is updated instead of
        // being created a second time, which gives the message's 1 created and 1 updated.
        Assert.Equal("/Import", await StepAsync(client, "ProcessImport", id, new() { ["duplicateResolutionJson"] = """{"defaultAction":"overwrite","perItem":{}}""" }));

        Assert.Contains("Import completed: 1 items created, 1 items updated.", await client.GetStringAsync("/Import"));
        // The overwritten Hex bolt, seeded with no import job, appears here only because the
        // overwrite ties it to this job.
        var prices = await QueryAsync(db => db.ItemTemplateProperties.Where(p => p.ItemTemplate.ImportJobId == id && p.PropertyName == "Unit Price")
            .Select(p => new { p.ItemTemplate.Name, p.PropertyValue }).ToDictionaryAsync(p => p.Name, p => p.PropertyValue));
        // Hex bolt gets "0" from the global "n/a" rule, and Nut gets "3" because its item override
        // wins over the file's "1".
        Assert.Equal(new Dictionary<string, string> { ["Hex bolt " + Tag] = "0", ["Nut " + Tag] = "3" }, prices);
        // Posting ProcessImport again for the same job is refused, with a message shown on the
        // Import page.
        Assert.Equal("/Import", await StepAsync(client, "ProcessImport", id, new()));
        Assert.Contains("This import has already been processed.", await client.GetStringAsync("/Import"));

        // StepAsync loads the token from /Import/Delete/{id} before posting the delete. Afterwards
        // the list has no delete link for the job and its Results page answers 404.
        Assert.Equal("/Import", await StepAsync(client, "Delete", id, new() { ["id"] = id.ToString() }));
        Assert.DoesNotContain($"/Import/Delete/{id}\"", await client.GetStringAsync("/Import"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/Import/Results/{id}")).StatusCode);
    }

    [Fact]
    public async Task A_row_that_cannot_be_saved_fails_alone_and_the_other_rows_are_imported()
    {
        var client = await app.SignInAsync();
        var (org, vendor) = await VendorAsync(client, "Row Vendor " + Tag);
        var templateId = await QueryAsync(async db =>
        {
            // A template that maps only the Item column to Name lets the upload skip mapping and
            // go straight to preview.
            var template = new ImportTemplate { Name = "Rows " + Tag, OrganizationId = org, VendorId = vendor, ColumnMappingJson = """{"Item":{"propertyName":"Name","dataType":"Text"}}""" };
            db.Add(template);
            await db.SaveChangesAsync();
            return template.Id;
        });
        // The middle name is longer than the 100 characters the item name column holds.
        var id = JobId(await UploadAsync(client, "rows.csv", $"Item\r\nFirst {Tag}\r\n{new string('x', 120)}\r\nLast {Tag}\r\n", vendor, templateId));

        // The 120-character middle row cannot be saved in the 100-character name column. Only that
        // row fails; the rows before and after it are still created.
        Assert.Equal("/Import", await StepAsync(client, "ProcessImport", id, new() { ["duplicateResolutionJson"] = "" }));

        Assert.Contains("Import completed: 2 items created, 0 items updated, 1 failed.", await client.GetStringAsync("/Import"));
        // A job where some rows succeed and some fail ends as PartiallyCompleted rather than as
        // completed or failed.
        Assert.Equal(ImportStatus.PartiallyCompleted, await QueryAsync(db => db.ImportJobs.Where(j => j.Id == id).Select(j => j.Status).SingleAsync()));
    }

    [Fact]
    public async Task The_wizard_refuses_a_non_csv_a_ragged_file_a_mapping_without_name_and_another_organizations_job()
    {
        var client = await app.SignInAsync();

        // A ".txt" file name is refused even though its content is valid CSV.
        Assert.Contains("Please upload a CSV file.", await (await UploadAsync(client, "items.txt", "Name\r\nA\r\n")).Content.ReadAsStringAsync());
        // Row numbers count the header as row 1, so the line "B,2,3", the second data row, is
        // reported as row 3.
        Assert.Contains("Column count mismatch on rows: 3.", await (await UploadAsync(client, "items.csv", "Name,Cost\r\nA,1\r\nB,2,3\r\n")).Content.ReadAsStringAsync());
        var id = JobId(await UploadAsync(client, "items.csv", "Name,Cost\r\nA,1\r\n"));
        // A mapping that leaves out the Name property is refused, and the form is re-rendered with
        // the error.
        var response = await FlexApp.PostFormAsync(client, $"/Import/MapColumns/{id}", $"/Import/MapColumns/{id}", new()
        {
            ["mappingJson"] = """{"Cost":{"propertyName":"Cost","dataType":"Number"}}""", ["templateColumnsJson"] = "[]",
        });
        Assert.Contains("Please map a column to the &#x27;Name&#x27; property.", await response.Content.ReadAsStringAsync());
        // An id 1000 above a real job is taken to have no preview session.
        Assert.Contains("Preview session expired", await (await client.PostAsJsonAsync("/Import/UpdatePreview", new { importJobId = id + 1000 })).Content.ReadAsStringAsync());
        var foreign = await QueryAsync(async db =>
        {
            // The job belongs to organization 999, not the admin's. Both wizard pages answer 404
            // for it instead of showing another organization's data.
            var job = new ImportJob { FileName = "other.csv", CsvContent = "Name\nX\n", OrganizationId = 999 };
            db.ImportJobs.Add(job);
            await db.SaveChangesAsync();
            return job.Id;
        });
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/Import/MapColumns/{foreign}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/Import/Preview/{foreign}")).StatusCode);
    }

    [Fact]
    public async Task An_import_template_is_listed_edited_and_deleted_unless_a_pending_import_uses_it()
    {
        var client = await app.SignInAsync();
        var (org, vendor) = await VendorAsync(client, "Edit Vendor " + Tag);
        // Template a is free. Template b is referenced by a job seeded with its default status,
        // which the delete below reports as an active import.
        var (free, used) = await QueryAsync(async db =>
        {
            var a = new ImportTemplate { Name = "Monthly " + Tag, OrganizationId = org, VendorId = vendor, ColumnMappingJson = """{"Item":{"propertyName":"Name","dataType":"Text"}}""" };
            var b = new ImportTemplate { Name = "Weekly " + Tag, OrganizationId = org, ColumnMappingJson = "{}" };
            db.AddRange(a, b);
            await db.SaveChangesAsync();
            // The job needs b.Id, which is assigned only by the first SaveChangesAsync; that is
            // why the changes are saved in two steps.
            db.ImportJobs.Add(new ImportJob { FileName = "w.csv", OrganizationId = org, ImportTemplateId = b.Id });
            await db.SaveChangesAsync();
            return (a.Id, b.Id);
        });

        // The edit page describes each mapped column as property and data type, here "Name (Text)"
        // from the template's mapping JSON.
        Assert.Contains("Name (Text)", await client.GetStringAsync($"/Import/EditTemplate/{free}"));
        Assert.Equal("/Import/Templates", await StepAsync(client, "EditTemplate", free, new()
        {
            ["Id"] = free.ToString(), ["Name"] = "Monthly list " + Tag, ["Description"] = "prices", ["VendorId"] = vendor.ToString(),
            ["UpdateExistingItems"] = "true", ["MatchingField"] = "Name",
        }));
        Assert.Contains("<td>Monthly list " + Tag + "</td>", await client.GetStringAsync("/Import/Templates"));
        // An edit with an empty name is re-rendered with the required-field message instead of
        // redirecting.
        var empty = await FlexApp.PostFormAsync(client, $"/Import/EditTemplate/{free}", $"/Import/EditTemplate/{free}", new() { ["Id"] = free.ToString(), ["Name"] = "" });
        Assert.Contains("The Name field is required.", await empty.Content.ReadAsStringAsync());

        Assert.Equal("/Import/Templates", await StepAsync(client, "DeleteTemplate", used, new() { ["id"] = used.ToString() }));
        // Deleting a template that a job still uses is refused, and the page reports the number of
        // such jobs.
        Assert.Contains($"Cannot delete template &#x27;Weekly {Tag}&#x27; because it is being used by 1 active import job(s).", await client.GetStringAsync("/Import/Templates"));
        Assert.Equal("/Import/Templates", await StepAsync(client, "DeleteTemplate", free, new() { ["id"] = free.ToString() }));
        Assert.DoesNotContain("Monthly list " + Tag, await client.GetStringAsync("/Import/Templates"));
        // An id 1000 past the free template is taken to be unknown, so its edit page answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/Import/EditTemplate/{free + 1000}")).StatusCode);
    }

    [Fact]
    public async Task Presets_are_edited_and_deleted_and_header_synonyms_added_updated_and_deleted()
    {
        var client = await app.SignInAsync();
        // Presets are seeded in the admin's organization, because the ManagePresets page lists
        // presets for the signed-in user's organization.
        var org = await QueryAsync(db => db.Users.Where(u => u.Email == FlexApp.AdminEmail).Select(u => u.OrganizationId).FirstAsync());
        var preset = await QueryAsync(async db =>
        {
            var p = new PresetProperty { CsvColumnName = "Wt " + Tag, PropertyName = "Weight " + Tag, DataType = "Number", OrganizationId = org, CreatedBy = "test" };
            db.PresetProperties.Add(p);
            await db.SaveChangesAsync();
            return p.Id;
        });

        Assert.Contains($"/Import/EditPreset/{preset}", await client.GetStringAsync("/Import/ManagePresets"));
        Assert.Equal("/Import/ManagePresets", await StepAsync(client, "EditPreset", preset, new()
        {
            ["Id"] = preset.ToString(), ["CsvColumnName"] = "Weight (lb) " + Tag, ["PropertyName"] = "Weight " + Tag, ["DataType"] = "Number",
        }));
        Assert.Contains("Weight (lb) " + Tag, await client.GetStringAsync("/Import/ManagePresets"));
        // An edit with an empty CSV column name is re-rendered with the required-field message.
        var empty = await FlexApp.PostFormAsync(client, $"/Import/EditPreset/{preset}", $"/Import/EditPreset/{preset}", new() { ["Id"] = preset.ToString(), ["CsvColumnName"] = "", ["PropertyName"] = "x", ["DataType"] = "Text" });
        Assert.Contains("The CsvColumnName field is required.", await empty.Content.ReadAsStringAsync());
        // DeletePreset is posted with a token from the GET page for that preset and answers JSON.
        // Once the preset is deleted, that GET page answers 404.
        Assert.Contains("\"success\":true", await (await FlexApp.PostFormAsync(client, $"/Import/DeletePreset/{preset}", "/Import/DeletePreset", new() { ["id"] = preset.ToString() })).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/Import/DeletePreset/{preset}")).StatusCode);

        // Every synonym action is posted with a token from the Settings page and returns its JSON
        // body as text.
        async Task<string> Synonym(string action, Dictionary<string, string> fields) =>
            await (await FlexApp.PostFormAsync(client, "/Import/Settings", "/Import/" + action, fields)).Content.ReadAsStringAsync();
        var added = await Synonym("AddSynonym", new() { ["synonym"] = "Retail " + Tag, ["mappingType"] = "0", ["propertyName"] = "Unit Price" });
        // The id of the new synonym is read from the JSON that AddSynonym returns.
        var id = Regex.Match(added, "\"id\":(\\d+)").Groups[1].Value;
        Assert.Contains("\"success\":true", await Synonym("UpdateSynonym", new() { ["id"] = id, ["synonym"] = "MSRP " + Tag, ["mappingType"] = "0", ["propertyName"] = "Unit Price" }));
        // The comparison is made in lower case, so it holds however the Settings page cases the
        // stored synonym.
        Assert.Contains($"value=\"msrp {Tag}\"", (await client.GetStringAsync("/Import/Settings")).ToLowerInvariant());
        Assert.Contains("Synonym is required", await Synonym("AddSynonym", new() { ["synonym"] = "", ["mappingType"] = "0" }));
        // int.MaxValue is taken to match no synonym, so the delete is refused with the combined
        // built-in-or-not-found message.
        Assert.Contains("Cannot delete built-in synonyms or synonym not found", await Synonym("DeleteSynonym", new() { ["id"] = int.MaxValue.ToString() }));
        Assert.Contains("\"success\":true", await Synonym("DeleteSynonym", new() { ["id"] = id }));
        Assert.DoesNotContain($"msrp {Tag}", (await client.GetStringAsync("/Import/Settings")).ToLowerInvariant());
    }
}
