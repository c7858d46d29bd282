// The first commit holds these migrations without their Up step (only Down, or only the
// [Migration]/[DbContext] attributes). Migration.Up is abstract, so each gets an empty Up here to
// let the migration set compile. The migrations are never run: the schema is created from the
// model (see ApplicationDbContext.ModelCreating.cs).
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    public partial class AddAllowNegativeInventoryToOrganizationSettings : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddAmountPaidToSalesOrder : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddApiIdempotencyRecords : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddApiKeysAndRequestLog : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddAutomations : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddCalculationTrackingTables : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddChargeTaxabilitySettings : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddDefaultValueToLocationTypeRowVersion : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddDirectCategoryIdsToItem : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddEstimatePreInspectionChecklists : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddHasSeenTutorialToUser : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddHeaderSynonyms : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddInvoiceLedgerEntries : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddInvoicePaymentsTable : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddInvoiceSequenceNumber : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddIsDeletedToItemTemplate : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddIsDraftToItemTemplate : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddIsSystemLocationToLocation : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddItemModifierAddOnTables : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddJobEstimateOptions : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddLeads : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddOrganizationAdminRemovalRequests : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddOrganizationModules : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddOutboundTextMessages : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddPaymentDetailsToInvoice : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddPaymentLinksAndWebhookLog : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddPaymentModel : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddPlatformAdminImport : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddPreferredItemIdsToSalesOrderItem : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddPriceTierTables : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddReminderTasks : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddRequireTwoFactorToOrganizationSettings : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddSalesOrderStoreCreditAndUpdates : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddScheduledExport : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddSchedulingGroupsAndAssignments : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddSetupCompletedUtcToOrganizationSettings : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddSoftDeleteToJobItemLaborItemCustomCharge : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddSoftDeleteToLocationsAndCategories : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddSplitColumnsFieldsToImportJob : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddSyncDeletionLog : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddTaxAmountOverrideToInvoice : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddTaxRateToSalesOrder : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddTemplateBuilderSystem : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddViewedChangelogToUser : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddWebhooks : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class BackfillIsPriceOverridden : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class FixItemBarcodeUniqueConstraint : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class FixItemChangeLogUserIdNullable : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class FixItemTemplateBarcodeRowVersion : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class InitialSQLiteCreate : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class MakePaymentRowVersionNullable : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class MakeTransferItemItemIdNullable : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class OutboundTextRequestedByNullable : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class Release_2026_12_Atomic : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
}

namespace Flex.Migrations.Postgres
{
    public partial class AddApiIdempotencyRecords : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddApiIdempotencyResponseLocation : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddApiKeyExpiryAndIpAllowList : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddApiKeysAndRequestLog : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddAutomations : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddInvoiceLedgerEntries : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddLeadWriteBack : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddLeads : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddOrganizationAdminRemovalRequests : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddOrganizationBilling : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddOrganizationModules : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddOutboundTextMessages : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddPlatformAdminImport : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddReminderTasks : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddRequireTwoFactorToOrganizationSettings : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddScheduleGroupsAndAssignments : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddScheduledExport : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AddWebhooks : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class InitialPostgres : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class OutboundTextRequestedByNullable : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class Release_2026_12_Atomic : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
}
