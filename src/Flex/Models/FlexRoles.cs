namespace Flex.Models;

/// <summary>
/// The four built-in roles, their standard rank and the permissions each grants by default.
/// Custom roles (Identity role "CustomRole_&lt;id&gt;") add permissions but no rank.
/// </summary>
public static class FlexRoles
{
    public const string SystemAdmin = "SystemAdmin";
    public const string OrganizationAdmin = "OrganizationAdmin";
    public const string Manager = "Manager";
    public const string User = "User";

    /// <summary>The built-in roles, highest first.</summary>
    public static readonly IReadOnlyList<string> AllRoles = [SystemAdmin, OrganizationAdmin, Manager, User];

    /// <summary>Larger is more powerful: SystemAdmin 4, OrganizationAdmin 3, Manager 2, User 1; any other role 0.</summary>
    public static int StandardRank(string role) => role switch
    {
        SystemAdmin => 4,
        OrganizationAdmin => 3,
        Manager => 2,
        User => 1,
        _ => 0
    };

    /// <summary>The highest standard rank among the roles, 0 when there is none.</summary>
    public static int StandardRank(IEnumerable<string> roles) =>
        roles.Select(StandardRank).DefaultIfEmpty(0).Max();

    /// <summary>User: view-only access.</summary>
    private static readonly string[] UserPermissions =
    [
        FlexPermissions.ViewInventory,
        FlexPermissions.ViewTemplates,
        FlexPermissions.ViewJobs,
        FlexPermissions.ViewCustomers,
        FlexPermissions.ViewLeads,
        FlexPermissions.ViewInvoices,
        FlexPermissions.ViewSalesOrders,
        FlexPermissions.ViewPurchaseOrders,
    ];

    /// <summary>Manager: a user's access plus inventory and location management.</summary>
    private static readonly string[] ManagerPermissions =
    [
        .. UserPermissions,
        FlexPermissions.ManageInventory,
        FlexPermissions.ManageLocations,
        FlexPermissions.ManageTransfers,
        FlexPermissions.ManageImports,
        FlexPermissions.ManageTemplates,
    ];

    /// <summary>
    /// Default permissions of each built-in role. SystemAdmin holds every permission in the catalog;
    /// OrganizationAdmin every one except the system logs.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> DefaultPermissions = new Dictionary<string, string[]>
    {
        [SystemAdmin] = FlexPermissions.All.Select(p => p.Name).ToArray(),
        [OrganizationAdmin] = FlexPermissions.All.Select(p => p.Name).Where(p => p != FlexPermissions.ManageLogs).ToArray(),
        [Manager] = ManagerPermissions,
        [User] = UserPermissions,
    };
}
