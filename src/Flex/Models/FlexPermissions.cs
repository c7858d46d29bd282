using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Flex.Models;

/// <summary>
/// Canonical catalog of every permission right defined in Flex, keyed by the stored permission
/// value (for example "ManageInventory"). Authorization code should reference this catalog instead
/// of raw string literals so permissions stay consistent across the application.
/// </summary>
public static class FlexPermissions
{
    /// <summary>
    /// These names equal the category strings written literally in All. Keep them identical, or
    /// grouping by a constant will miss entries.
    /// </summary>
    public static class Categories
    {
        public const string Administration = "Administration";
        public const string Inventory = "Inventory";
        public const string JobsAndCustomers = "Jobs & Customers";
        public const string Finance = "Finance";
        public const string SalesAndPurchasing = "Sales & Purchasing";
        public const string System = "System";
    }

    /// <summary>
    /// Each constant is the stored claim value. Renaming one changes what is matched against
    /// existing stored permissions.
    /// </summary>
    public const string ManageUsers = "ManageUsers";
    public const string ManageRoles = "ManageRoles";
    public const string ManageOrganizations = "ManageOrganizations";

    public const string ManageInventory = "ManageInventory";
    public const string ViewInventory = "ViewInventory";
    public const string ManageLocations = "ManageLocations";
    public const string ManageTransfers = "ManageTransfers";
    public const string ManageImports = "ManageImports";
    public const string ManageTemplates = "ManageTemplates";
    public const string ViewTemplates = "ViewTemplates";

    public const string ManageJobs = "ManageJobs";
    public const string ViewJobs = "ViewJobs";
    public const string ViewAllJobs = "ViewAllJobs";
    public const string ViewJobFinancials = "ViewJobFinancials";

    public const string ManageCustomers = "ManageCustomers";
    public const string ViewCustomers = "ViewCustomers";
    public const string ManageDeletedCustomers = "ManageDeletedCustomers";
    public const string ViewLeads = "ViewLeads";
    public const string ManageLeads = "ManageLeads";

    public const string ManageInvoices = "ManageInvoices";
    public const string ViewInvoices = "ViewInvoices";

    public const string ViewReports = "ViewReports";

    public const string ManageSalesOrders = "ManageSalesOrders";
    public const string ViewSalesOrders = "ViewSalesOrders";

    public const string ManagePurchaseOrders = "ManagePurchaseOrders";
    public const string ViewPurchaseOrders = "ViewPurchaseOrders";

    public const string ManageVendors = "ManageVendors";

    public const string ManageLaborRates = "ManageLaborRates";

    public const string ManageLogs = "ManageLogs";

    // Store credit and returns are money-documents: they touch invoices and item stock, so they sit
    // beside the other finance/sales rights here rather than in the early entity groups.
    public const string ManageStoreCredit = "ManageStoreCredit";
    public const string ManageReturns = "ManageReturns";

    /// <summary>A single permission right: its stored claim value, its catalog category, and what it grants.</summary>
    public sealed record PermissionDefinition(string Name, string Category, string Description, string? RequiredModule = null);

    /// <summary>Every permission right the application defines, in display order (grouped by <see cref="PermissionDefinition.Category"/>).</summary>
    public static readonly IReadOnlyList<PermissionDefinition> All = new PermissionDefinition[]
    {
        new(ManageUsers, "Administration", "Create, edit and deactivate user accounts."),
        new(ManageRoles, "Administration", "Create and edit roles and their permission sets."),
        new(ManageOrganizations, "Administration", "Edit organization settings and details."),

        new(ManageInventory, "Inventory", "Create, edit and adjust inventory items and stock."),
        new(ViewInventory, "Inventory", "View inventory items and stock levels."),
        new(ManageLocations, "Inventory", "Create and edit stock locations."),
        new(ManageTransfers, "Inventory", "Create, pick and receive stock transfers."),
        new(ManageImports, "Inventory", "Import inventory and related data from files."),
        new(ManageTemplates, "Inventory", "Create and edit item and job templates."),
        new(ViewTemplates, "Inventory", "View item and job templates."),

        new(ManageJobs, "Jobs & Customers", "Create, edit and progress jobs."),
        new(ViewJobs, "Jobs & Customers", "View jobs and job details."),
        new(ViewAllJobs, "Jobs & Customers", "View every job in the organization, not only your own assignments."),
        new(ManageCustomers, "Jobs & Customers", "Create and edit customers and job sites."),
        new(ViewCustomers, "Jobs & Customers", "View customers and job sites."),
        new(ManageDeletedCustomers, "Jobs & Customers", "View, restore and purge deleted customers."),
        new(ViewLeads, "Jobs & Customers", "View the lead inbox.", RequiredModule: "google-lsa-leads"),
        new(ManageLeads, "Jobs & Customers", "Add, follow up and convert leads into customers and jobs.", RequiredModule: "google-lsa-leads"),

        new(ManageInvoices, "Finance", "Create, edit and issue invoices."),
        new(ViewInvoices, "Finance", "View invoices and payment status."),
        new(ViewReports, "Finance", "View reporting and analytics."),
        new(ViewJobFinancials, "Finance", "View job costs, margins and profitability."),
        new(ManageSalesOrders, "Sales & Purchasing", "Create, edit and fulfil sales orders."),
        new(ViewSalesOrders, "Sales & Purchasing", "View sales orders."),
        new(ManagePurchaseOrders, "Sales & Purchasing", "Create, edit and receive purchase orders."),
        new(ViewPurchaseOrders, "Sales & Purchasing", "View purchase orders."),
        new(ManageVendors, "Sales & Purchasing", "Create and edit vendors."),
        new(ManageLaborRates, "Finance", "Create and edit labor rates."),

        new(ManageLogs, "System", "View and manage system and audit logs."),

        new(ManageStoreCredit, "Finance", "Issue and adjust customer store credit."),
        new(ManageReturns, "Sales & Purchasing", "Process customer returns."),
    };

    /// <summary>
    /// ToDictionary throws on a duplicate Name, so every entry in All must be unique or the first
    /// use of this class fails. Lookups are ordinal and case-sensitive: "manageinventory" is
    /// unknown and falls back to "Custom permission" and "Other".
    /// </summary>
    private static readonly Dictionary<string, PermissionDefinition> ByName =
        All.ToDictionary(p => p.Name, StringComparer.Ordinal);

    /// <summary>A friendly display name derived from the raw permission value (for example "Manage Inventory").</summary>
    public static string DisplayName(string? permission)
        => Regex.Replace(permission ?? string.Empty, "(?<=[a-z])(?=[A-Z])", " ");

    /// <summary>The catalog description for a permission, or a neutral fallback for unknown values.</summary>
    public static string Description(string? permission)
        => ByName.TryGetValue(permission ?? string.Empty, out PermissionDefinition? def) ? def.Description : "Custom permission";

    /// <summary>The catalog category for a permission, or "Other" for unknown values.</summary>
    public static string Category(string? permission)
        => ByName.TryGetValue(permission ?? string.Empty, out PermissionDefinition? def) ? def.Category : "Other";
}
