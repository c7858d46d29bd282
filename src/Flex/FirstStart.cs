// First start on an empty database: builds the schema from the model (no migration set in the tree can), then adds
// the four built-in roles, organization 1 on a free trial as a new organization begins, its three system location
// types, one OrganizationAdmin whose email and password come from the settings (FirstStart:AdminEmail/AdminPassword),
// and the organization's default job statuses.
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.Services.Billing;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace Flex;

public static class FirstStart
{
    /// <summary>
    /// AddAdminAsync assigns "OrganizationAdmin" by that literal, so renaming it here alone leaves
    /// the admin without a role.
    /// </summary>
    public static readonly string[] BuiltInRoles = { "SystemAdmin", "OrganizationAdmin", "Manager", "User" };

    public static async Task RunAsync(IServiceProvider services, IConfiguration configuration)
    {
        // The context, RoleManager and UserManager are scoped services, so they are resolved from
        // this scope and disposed at the end.
        using var scope = services.CreateScope();
        var provider = scope.ServiceProvider;
        var db = provider.GetRequiredService<ApplicationDbContext>();

        // The creator builds the database and tables straight from the model and writes no
        // migration history.
        var creator = db.GetService<IRelationalDatabaseCreator>();
        if (!await creator.ExistsAsync())
            await creator.CreateAsync();
        // Row versions default to gen_random_bytes(), which pgcrypto provides.
        await db.Database.ExecuteSqlRawAsync("CREATE EXTENSION IF NOT EXISTS pgcrypto");
        // Any existing table skips CreateTablesAsync as a whole.
        if (!await creator.HasTablesAsync())
            await creator.CreateTablesAsync();

        var roles = provider.GetRequiredService<RoleManager<IdentityRole>>();
        // A role is created only when missing, so restarts add no duplicates.
        foreach (var role in BuiltInRoles)
            if (!await roles.RoleExistsAsync(role))
                await roles.CreateAsync(new IdentityRole(role));

        // The check ignores global query filters, so an organization from any tenant counts. When
        // one exists, all seeding below is skipped.
        if (!await db.Organizations.IgnoreQueryFilters().AnyAsync())
        {
            // One timestamp serves both the trial end and each location type's CreatedAt.
            var now = DateTime.UtcNow;
            var organization = new Organization
            {
                Name = configuration["FirstStart:OrganizationName"] ?? "My Organization",
                BillingStatus = OrganizationBillingStatus.Trial,
                TrialEndsUtc = now.AddDays(OrgBillingRules.DefaultTrialDays),
                SyncId = Guid.NewGuid(),
            };
            db.Organizations.Add(organization);
            // Saved first so organization.Id is generated before the location types and the admin
            // refer to it.
            await db.SaveChangesAsync();

            db.LocationTypes.AddRange(
                SystemLocationType(organization.Id, now, "Fixed Company Location",
                    "A warehouse, office, shelf, storage bin, or any place where workers do work or items are stored that are not job sites"),
                SystemLocationType(organization.Id, now, "Job Site",
                    "A customer service address or job location - items delivered here are consumed and removed from company inventory",
                    isJobSite: true, consumesInventory: true),
                SystemLocationType(organization.Id, now, "Transport Vehicle",
                    "Any work vehicle that moves items or workers between locations", isTransportVehicle: true));
            await db.SaveChangesAsync();

            var adminId = await AddAdminAsync(provider, configuration, organization.Id);
            // The default job statuses are created with the new admin's id.
            await provider.GetRequiredService<IJobStatusService>().InitializeDefaultStatusesAsync(organization.Id, adminId);
        }
    }

    private static LocationType SystemLocationType(int organizationId, DateTime now, string name, string description,
        bool isJobSite = false, bool consumesInventory = false, bool isTransportVehicle = false) => new()
    {
        Name = name,
        Description = description,
        IsJobSite = isJobSite,
        ConsumesInventory = consumesInventory,
        IsTransportVehicle = isTransportVehicle,
        IsSystemType = true,
        OrganizationId = organizationId,
        CreatedAt = now,
    };

    private static async Task<string> AddAdminAsync(IServiceProvider provider, IConfiguration configuration, int organizationId)
    {
        var email = configuration["FirstStart:AdminEmail"];
        var password = configuration["FirstStart:AdminPassword"];
        // The organization and location types are already saved at this point, so a later start
        // finds an organization and skips this block.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            throw new InvalidOperationException("FirstStart:AdminEmail and FirstStart:AdminPassword must be set for the first start.");

        var users = provider.GetRequiredService<UserManager<ApplicationUser>>();
        var admin = new ApplicationUser
        {
            UserName = email,
            Email = email,
            EmailConfirmed = true,
            FirstName = "Admin",
            LastName = "User",
            IsActive = true,
            OrganizationId = organizationId,
            SyncId = Guid.NewGuid(),
        };
        // UserManager hashes the password and applies the configured password rules; failures are
        // collected in created.Errors.
        var created = await users.CreateAsync(admin, password);
        if (!created.Succeeded)
            throw new InvalidOperationException("The first admin could not be created: " +
                string.Join(" ", created.Errors.Select(e => e.Description)));
        await users.AddToRoleAsync(admin, "OrganizationAdmin");
        // The organization id is also stored as a claim on the user.
        await users.AddClaimAsync(admin, new System.Security.Claims.Claim("OrganizationId", organizationId.ToString()));
        return admin.Id;
    }
}
