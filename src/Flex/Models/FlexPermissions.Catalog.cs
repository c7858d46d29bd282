/*
 * Catalogs the permission names a role can hold and the category and description each carries.
 * Each permission is a string constant whose value equals its identifier, and All pairs every
 * constant once with a Categories value and a description. The grouping a role screen shows comes
 * from the Category field in All, not from where the constant is declared.
 */
using Flex.Models;
using System.Collections.Generic;

namespace Flex.Models
{
    /// <summary>
    /// Defines all permissions available in the Flex system.
    /// Organized by category for role creation UI.
    /// </summary>
    public static class FlexPermissions
    {
        // Administration
        public const string ManageUsers = "ManageUsers";
        /// <summary>
        /// Each value is the exact string held in PermissionDefinition.Name, so renaming a value
        /// changes what that definition reports while the identifier stays the same.
        /// </summary>
        public const string ManageRoles = "ManageRoles";
        public const string ManageOrganizations = "ManageOrganizations";

        // Inventory
        public const string ManageInventory = "ManageInventory";
        public const string ViewInventory = "ViewInventory";
        public const string ManageLocations = "ManageLocations";
        public const string ManageTransfers = "ManageTransfers";
        public const string ManageImports = "ManageImports";
        public const string ManageTemplates = "ManageTemplates";
        public const string ViewTemplates = "ViewTemplates";

        // Jobs & Customers
        public const string ManageJobs = "ManageJobs";
        public const string ViewJobs = "ViewJobs";
        public const string ManageCustomers = "ManageCustomers";
        public const string ViewCustomers = "ViewCustomers";
        /// <summary>
        /// Kept apart from ManageCustomers and ViewCustomers, so a role can edit or view live
        /// customers without reaching deleted ones.
        /// </summary>
        public const string ManageDeletedCustomers = "ManageDeletedCustomers";

        // Finance
        public const string ManageInvoices = "ManageInvoices";
        public const string ViewInvoices = "ViewInvoices";
        public const string ViewReports = "ViewReports";
        public const string ViewJobFinancials = "ViewJobFinancials";

        // Sales & Purchasing
        public const string ManageSalesOrders = "ManageSalesOrders";
        public const string ViewSalesOrders = "ViewSalesOrders";
        public const string ManagePurchaseOrders = "ManagePurchaseOrders";
        public const string ViewPurchaseOrders = "ViewPurchaseOrders";
        public const string ManageVendors = "ManageVendors";
        /// <summary>
        /// Declared under Sales &amp; Purchasing, but All files this permission under
        /// Categories.Finance.
        /// </summary>
        public const string ManageLaborRates = "ManageLaborRates";
        /// <summary>
        /// All places this permission under Categories.System, the only entry with that category.
        /// </summary>
        public const string ManageLogs = "ManageLogs";
        /// <summary>
        /// Like ManageLaborRates, All files this under Categories.Finance rather than the block it
        /// is declared in.
        /// </summary>
        public const string ManageStoreCredit = "ManageStoreCredit";
        public const string ManageReturns = "ManageReturns";

        /// <summary>
        /// These strings are the category text stored in each definition, so they may differ from
        /// their identifiers, as "Jobs &amp; Customers" does for JobsAndCustomers.
        /// </summary>
        public static class Categories
        {
            public const string Administration = "Administration";
            public const string Inventory = "Inventory";
            /// <summary>
            /// The ampersand and spaces are part of the stored text; any comparison against a
            /// category string must use this exact value.
            /// </summary>
            public const string JobsAndCustomers = "Jobs & Customers";
            public const string Finance = "Finance";
            public const string SalesAndPurchasing = "Sales & Purchasing";
            public const string System = "System";
        }

        /// <summary>
        /// Being a record, two definitions with the same four values compare equal. RequiredModule
        /// defaults to null, and no entry in All sets it.
        /// </summary>
        public sealed record PermissionDefinition(
            string Name,
            string Category,
            string Description,
            string? RequiredModule = null);

        /// <summary>
        /// Entries appear in the order written here, grouped by category except for
        /// ManageLaborRates, ManageLogs and ManageStoreCredit, whose categories differ from their
        /// neighbours. Adding a constant above does not list it here; it needs its own entry.
        /// </summary>
        public static readonly IReadOnlyList<PermissionDefinition> All = new PermissionDefinition[]
        {
            new(ManageUsers, Categories.Administration, "Create, edit and deactivate user accounts."),
            new(ManageRoles, Categories.Administration, "Create and edit roles and their permission sets."),
            new(ManageOrganizations, Categories.Administration, "Edit organization settings and details."),

            new(ManageInventory, Categories.Inventory, "Create, edit and adjust inventory items and stock."),
            new(ViewInventory, Categories.Inventory, "View inventory items and stock levels."),
            new(ManageLocations, Categories.Inventory, "Create and edit stock locations."),
            new(ManageTransfers, Categories.Inventory, "Create, pick and receive stock transfers."),
            new(ManageImports, Categories.Inventory, "Import inventory and related data from files."),
            new(ManageTemplates, Categories.Inventory, "Create and edit item and job templates."),
            new(ViewTemplates, Categories.Inventory, "View item and job templates."),

            new(ManageJobs, Categories.JobsAndCustomers, "Create, edit and progress jobs."),
            new(ViewJobs, Categories.JobsAndCustomers, "View jobs and job details."),
            new(ManageCustomers, Categories.JobsAndCustomers, "Create and edit customers and job sites."),
            new(ViewCustomers, Categories.JobsAndCustomers, "View customers and job sites."),
            new(ManageDeletedCustomers, Categories.JobsAndCustomers, "View, restore and purge deleted customers."),

            new(ManageInvoices, Categories.Finance, "Create, edit and issue invoices."),
            new(ViewInvoices, Categories.Finance, "View invoices and payment status."),
            new(ViewReports, Categories.Finance, "View reporting and analytics."),
            new(ViewJobFinancials, Categories.Finance, "View job costs, margins and profitability."),

            new(ManageSalesOrders, Categories.SalesAndPurchasing, "Create, edit and fulfil sales orders."),
            new(ViewSalesOrders, Categories.SalesAndPurchasing, "View sales orders."),
            new(ManagePurchaseOrders, Categories.SalesAndPurchasing, "Create, edit and receive purchase orders."),
            new(ViewPurchaseOrders, Categories.SalesAndPurchasing, "View purchase orders."),
            new(ManageVendors, Categories.SalesAndPurchasing, "Create and edit vendors."),
            new(ManageLaborRates, Categories.Finance, "Create and edit labor rates."),

            new(ManageLogs, Categories.System, "View and manage system and audit logs."),
            new(ManageStoreCredit, Categories.Finance, "Issue and adjust customer store credit."),
            new(ManageReturns, Categories.SalesAndPurchasing, "Process customer returns.")
        };
    }
}
