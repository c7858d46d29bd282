/*
 * Exercises the lead feature against the app shared by the test collection. One test checks that
 * the HTTP inbox route redirects away while its module is off. The others call ILeadService
 * directly through a scoped service provider, acting as the seeded admin in that admin's
 * organization. They create leads by hand, then triage, search, match and convert them, and read
 * the stored results back from the service. The phone-match test creates its customer through the
 * signed-in HTTP client, so both paths share the app's data.
 */
using System.Net;
using System.Net.Http.Json;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Leads;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace Flex.Tests;

/// <summary>
/// Leads. The inbox screens stand behind the "google-lsa-leads" module, which the catalog still
/// marks coming soon (no organization can turn it on), so the workflow is tested through the
/// lead service the screens call.
/// </summary>
[Collection(nameof(AppCollection))]
public class LeadsTests(FlexApp app)
{
    /// <summary>
    /// Opens a DI scope so the scoped lead service and user manager resolve as they would during a
    /// request. The caller owns the scope and must dispose it, which each test does with a using
    /// declaration. The null-forgiving operator assumes the seeded admin account exists.
    /// </summary>
    private async Task<(IServiceScope Scope, ILeadService Leads, ApplicationUser Admin)> ServiceAsync()
    {
        var scope = app.Services.CreateScope();
        var admin = (await scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>().FindByEmailAsync(FlexApp.AdminEmail))!;
        return (scope, scope.ServiceProvider.GetRequiredService<ILeadService>(), admin);
    }

    [Fact]
    public async Task The_lead_inbox_stays_behind_its_module()
    {
        var client = await app.SignInAsync();

        var response = await client.GetAsync("/Leads");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // The redirect must point under /Modules. The test compares the header's original string,
        // so a relative location is compared exactly as written.
        Assert.StartsWith("/Modules", response.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task A_logged_call_is_triaged_and_converted_into_a_new_customer_and_a_draft_job_once()
    {
        var (scope, leads, admin) = await ServiceAsync();
        using var _ = scope;
        var lead = (await leads.CreateManualAsync(new CreateLeadRequest
        {
            LeadType = LeadType.PhoneCall, ContactName = "Lena Lead", ContactPhone = "(555) 301-0001", Summary = "Leaking water heater",
        }, admin.OrganizationId, admin)).Lead!;
        // A second lead with other contact details gives the search something to exclude, so
        // Assert.Single proves the phone filter narrows the list.
        await leads.CreateManualAsync(new CreateLeadRequest { ContactName = "Other Lead" }, admin.OrganizationId, admin);

        Assert.True((await leads.UpdateTriageAsync(lead.Id, new UpdateLeadTriageRequest { Status = LeadStatus.Contacted, Notes = "Call back at 5" }, admin.OrganizationId, admin)).Succeeded);
        // The search text is punctuated differently from the stored "(555) 301-0001", so the
        // single hit shows that the search matches across those two formats.
        var listed = await leads.ListAsync(admin.OrganizationId, new LeadListQuery { Search = "555-301-0001" });
        Assert.Equal(lead.Id, Assert.Single(listed.Items).Id);

        var converted = await leads.ConvertAsync(lead.Id, new ConvertLeadRequest { NewCustomerName = "Lena Lead", NewCustomerPhone = "(555) 301-0001", JobDescription = "Replace water heater" }, admin.OrganizationId, admin);
        Assert.True(converted.Succeeded, converted.Error);
        Assert.True(converted.CustomerCreated);
        Assert.NotNull(converted.JobId);
        var stored = (await leads.GetAsync(admin.OrganizationId, lead.Id))!;
        // Conversion must mark the stored lead converted and link it to the customer and job it
        // created. All three values are checked as one tuple.
        Assert.Equal((LeadStatus.Converted, converted.CustomerId, converted.JobId), (stored.Status, stored.CustomerId, stored.JobId));
        Assert.Equal("Replace water heater", stored.Job!.Description);
        Assert.Contains("Lead phone: (555) 301-0001", stored.Job.Notes);

        // Converting the same lead again must report AlreadyConverted and return the first
        // customer, even though a new name is supplied.
        var again = await leads.ConvertAsync(lead.Id, new ConvertLeadRequest { NewCustomerName = "Lena Lead" }, admin.OrganizationId, admin);
        Assert.True(again.AlreadyConverted);
        Assert.Equal(converted.CustomerId, again.CustomerId);
    }

    [Fact]
    public async Task A_lead_matching_a_customer_by_phone_converts_into_that_customer_and_mistakes_are_refused()
    {
        var (scope, leads, admin) = await ServiceAsync();
        using var _ = scope;
        var client = await app.SignInAsync();
        // The customer id is read from the JSON "id" property. The lead's "+1 555 302 0002"
        // differs from "555-302-0002" in country code and punctuation, yet must yield exactly one
        // match tagged "phone".
        var quick = await client.PostAsJsonAsync("/api/Customers/CreateQuick", new { name = "Mark Match", phone = "555-302-0002" });
        var customerId = (await quick.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>()).GetProperty("id").GetInt32();
        var lead = (await leads.CreateManualAsync(new CreateLeadRequest { ContactPhone = "+1 555 302 0002" }, admin.OrganizationId, admin)).Lead!;

        var match = Assert.Single(await leads.FindCustomerMatchesAsync(admin.OrganizationId, lead.Id));
        Assert.Equal((customerId, "phone"), (match.CustomerId, match.MatchedOn));
        // With neither a new customer name nor an existing customer id, the conversion is refused
        // as Invalid and the lead stays open for the next call.
        var nameless = await leads.ConvertAsync(lead.Id, new ConvertLeadRequest { CreateJob = false }, admin.OrganizationId, admin);
        Assert.Equal(LeadWriteOutcome.Invalid, nameless.Outcome);
        var converted = await leads.ConvertAsync(lead.Id, new ConvertLeadRequest { ExistingCustomerId = customerId, CreateJob = false }, admin.OrganizationId, admin);

        Assert.True(converted.Succeeded);
        // With CreateJob false, linking the lead to the existing customer creates neither a
        // customer nor a job.
        Assert.Equal((customerId, false, (int?)null), (converted.CustomerId!.Value, converted.CustomerCreated, converted.JobId));
        // An id with no matching lead in this organization yields NotFound rather than an error.
        Assert.Equal(LeadWriteOutcome.NotFound, (await leads.ConvertAsync(987654, new ConvertLeadRequest { NewCustomerName = "X" }, admin.OrganizationId, admin)).Outcome);
        // Replies are refused for this manually created lead, and the test compares the exact
        // error text.
        Assert.Equal("Only Google leads can be answered from Flex.", (await leads.QueueReplyAsync(lead.Id, "Hi", admin.OrganizationId, admin)).Error);
        // A request with no contact details at all is refused as Invalid.
        Assert.Equal(LeadWriteOutcome.Invalid, (await leads.CreateManualAsync(new CreateLeadRequest(), admin.OrganizationId, admin)).Outcome);
    }
}
