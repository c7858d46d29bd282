// ViewModels/ViewModels.cs
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.ViewModels
{
    // ==================== BILLING ====================

    public class BillingIndexViewModel
    {
        /// <summary>
        /// The view reads StatusLabel and IsReadOnly as they are set; nothing in this class derives
        /// either of them from Status, so whoever fills the model must keep the three in agreement.
        /// </summary>
        public Models.OrganizationBillingStatus Status { get; set; }
        public string StatusLabel { get; set; } = "";
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Nullable, so a state with no trial end carries null rather than a placeholder date, and
        /// the view must check HasValue before it formats or compares the date.
        /// </summary>
        public DateTime? TrialEndsUtc { get; set; }
        // Set while the org is PastDue so the banner can show the
        // grace-expiration countdown.
        public DateTime? PastDueSinceUtc { get; set; }
        /// <summary>
        /// These are plain whole-day counts. The class does not compute TrialDaysLeft from
        /// TrialEndsUtc, or GraceDaysLeft from PastDueSinceUtc and GraceDays, so a change to one of
        /// these values needs the matching change to the others.
        /// </summary>
        public int GraceDays { get; set; }
        public int TrialDaysLeft { get; set; }
        public int GraceDaysLeft { get; set; }

        /// <summary>
        /// The three seat counts are stored separately; ExtraSeats is not derived here from
        /// IncludedSeats and ActiveUsers.
        /// </summary>
        public int IncludedSeats { get; set; }
        public int ActiveUsers { get; set; }
        public int ExtraSeats { get; set; }

        /// <summary>
        /// It starts as an empty list, so the view can loop over it without a null check even when
        /// the org has no modules.
        /// </summary>
        public List<BillingModuleLine> Modules { get; set; } = new();

        /// <summary>
        /// The prices are nullable, so the view must handle a missing price. EstimatedMonthly is a
        /// stored value, not a sum computed here from the base, seat and module prices.
        /// </summary>
        public decimal? BaseMonthlyPrice { get; set; }
        public decimal? SeatMonthlyPrice { get; set; }
        public decimal? EstimatedMonthly { get; set; }

        public string? BillingProvider { get; set; }
        public string? BillingEmail { get; set; }

        /// <summary>
        /// These flags only decide what the view offers. CanManage, ShowReadOnlyNotice and
        /// OnlineBillingAvailable are independent of each other and of IsReadOnly.
        /// </summary>
        public bool CanManage { get; set; }
        public bool ShowReadOnlyNotice { get; set; }
        public bool OnlineBillingAvailable { get; set; }

        // Whether a subscription is currently on file for this org.
        public bool HasSubscription { get; set; }

        // Result of returning from checkout or the billing portal.
        public string? CheckoutOutcome { get; set; }
        /// <summary>
        /// It stays null unless something sets it, so a null value means there is no error to show.
        /// </summary>
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// It describes one priced module in the billing breakdown. Key and Name default to empty
    /// strings, so neither is ever null even when unset.
    /// </summary>
    public class BillingModuleLine
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public decimal MonthlyPrice { get; set; }
    }

    /// <summary>
    /// The two dictionaries are keyed by template Id. Indexing a Dictionary with an absent key
    /// throws KeyNotFoundException, so the view should use TryGetValue or GetValueOrDefault for a
    /// template that has no entry.
    /// </summary>
    public class BulkDeleteItemTemplatesViewModel
    {
        public List<ItemTemplateSummary> Templates { get; set; } = new();
        /// <summary>
        /// These are the template ids posted back from the selection. A List does not reject
        /// repeated values, so the same id can appear more than once.
        /// </summary>
        public List<int> SelectedIds { get; set; } = new();
        public int TotalActiveItems { get; set; }
        public int TotalDeletedItems { get; set; }
        public Dictionary<int, int> ActiveItemsPerTemplate { get; set; } = new();
        public Dictionary<int, int> DeletedItemsPerTemplate { get; set; } = new();
    }

    /// <summary>
    /// The delete confirmation page of one item template: how many of its items are active or
    /// already deleted (with up to ten names of each) and the properties it holds.
    /// </summary>
    public class DeleteItemTemplateViewModel
    {
        /// <summary>
        /// The null! initializer only silences the compiler, so the page would throw on first
        /// access if ItemTemplate were never assigned.
        /// </summary>
        public Models.ItemTemplate ItemTemplate { get; set; } = null!;
        /// <summary>
        /// The counts can be larger than the name lists, so the view should show these counts, not
        /// the length of the lists, as the totals.
        /// </summary>
        public int ActiveItemsCount { get; set; }
        public int DeletedItemsCount { get; set; }
        public List<string> ActiveItemNames { get; set; } = new();
        public List<string> DeletedItemNames { get; set; } = new();
        public List<ItemPropertyViewModel> Properties { get; set; } = new();
    }

    /// <summary>
    /// It is one row of the bulk-delete list. CategoryName is nullable, so a template with no
    /// category shows as null rather than as an empty string.
    /// </summary>
    public class ItemTemplateSummary
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? CategoryName { get; set; }
        public int ActiveItemsCount { get; set; }
        public int DeletedItemsCount { get; set; }
    }

    // ==================== BUNDLE TEMPLATES ====================

    public class BundleTemplateViewModel
    {
        /// <summary>
        /// It defaults to 0 when no value is bound.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Required rejects a null, empty or whitespace-only name during model validation; the
        /// null! initializer has no effect at runtime.
        /// </summary>
        [Required]
        [Display(Name = "Template Name")]
        public string Name { get; set; } = null!;

        [Display(Name = "Description")]
        public string? Description { get; set; }

        [Display(Name = "Vendor")]
        public int? VendorId { get; set; }

        /// <summary>
        /// DataType.Currency only affects how the value is formatted for display. decimal(18,2)
        /// allows 16 digits before the decimal point and 2 after it.
        /// </summary>
        [Display(Name = "Wholesale Price")]
        [DataType(DataType.Currency)]
        [Column(TypeName = "decimal(18,2)")]
        public decimal? WholesalePrice { get; set; }

        /// <summary>
        /// During validation, any value longer than 100 characters fails.
        /// </summary>
        [Display(Name = "Vendor Part Number")]
        [StringLength(100)]
        public string? VendorPartNumber { get; set; }

        /// <summary>
        /// It has no validation attribute, so a posted 0 passes model validation.
        /// </summary>
        public int OrganizationId { get; set; }

        /// <summary>
        /// CreatedAt always holds a value, while UpdatedAt is nullable so that a template that has
        /// never been edited can carry null.
        /// </summary>
        [Display(Name = "Created")]
        public DateTime CreatedAt { get; set; }

        [Display(Name = "Last Updated")]
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// Items can nest through each item's ChildItems. DeletedItemIds is a single string rather
        /// than a list of ids, so whatever reads it must split and parse it.
        /// </summary>
        public List<BundleTemplateItemViewModel> Items { get; set; } = new();
        public string? DeletedItemIds { get; set; }
    }

    public class BundleTemplateItemViewModel
    {
        public int Id { get; set; }
        public int TempId { get; set; }
        public int BundleTemplateId { get; set; }
        /// <summary>
        /// Like DeletedItemIds on the template, this is one string that the reader has to split and
        /// parse into property ids.
        /// </summary>
        public string? DeletedPropertyIds { get; set; }

        [Required]
        [Display(Name = "Item Name")]
        public string Name { get; set; } = null!;

        [Display(Name = "Description")]
        public string? Description { get; set; }

        /// <summary>
        /// Both the default and the range keep Quantity at 1 or more. For example, a posted 0 fails
        /// with "Quantity must be at least 1", while 1 through int.MaxValue all pass.
        /// </summary>
        [Display(Name = "Quantity")]
        [Range(1, int.MaxValue, ErrorMessage = "Quantity must be at least 1")]
        public int Quantity { get; set; } = 1;

        /// <summary>
        /// An item can point to a parent through ParentTemplateItemId and can also hold children in
        /// ChildItems. Nothing in this class keeps those two links in agreement.
        /// </summary>
        public int? ParentTemplateItemId { get; set; }
        public string? ParentItemName { get; set; }
        public string? ParentName { get; set; }
        public bool HasCalculatedProperties { get; set; }
        public List<BundleTemplateItemViewModel> ChildItems { get; set; } = new List<BundleTemplateItemViewModel>();
        
        /// <summary>
        /// It defaults to true, so a newly built item applies the category defaults unless the
        /// bound value sets it to false.
        /// </summary>
        public bool ApplyCategoryDefaults { get; set; } = true;
        public int? CategoryId { get; set; }
        public List<ItemPropertyViewModel> Properties { get; set; } = new();
        public int? SourceItemId { get; set; }
        public int? ItemTemplateId { get; set; }
    }

    // ==================== BUNDLE TRANSFER ====================

    public class BundleTransferViewModel
    {
        public int BundleTemplateId { get; set; }
        public string? BundleTemplateName { get; set; }

        [Required(ErrorMessage = "Source location is required")]
        [Display(Name = "Source Location")]
        public int SourceLocationId { get; set; }
        public string? SourceLocationName { get; set; }

        [Required(ErrorMessage = "Destination location is required")]
        [Display(Name = "Destination Location")]
        public int DestinationLocationId { get; set; }
        public string? DestinationLocationName { get; set; }

        [Display(Name = "Allow partial transfer")]
        public bool AllowPartialTransfer { get; set; }

        [Display(Name = "Notes (Optional)")]
        public string? Notes { get; set; }

        /// <summary>
        /// It holds one entry per template item in the bundle, each with its own required quantity
        /// and its candidate matches.
        /// </summary>
        public List<BundleTransferItemViewModel> Items { get; set; } = new();
    }

    public class BundleTransferItemViewModel
    {
        public int BundleTemplateItemId { get; set; }
        public string? TemplateName { get; set; }
        public string? TemplateDescription { get; set; }
        public int Quantity { get; set; }

        /// <summary>
        /// MatchedQuantity is stored, not counted from MatchedItems or SelectedItemIds, so it can
        /// differ from the length of either list.
        /// </summary>
        public int MatchedQuantity { get; set; }
        public List<MatchedItemViewModel> MatchedItems { get; set; } = new();
        public List<int> SelectedItemIds { get; set; } = new();

        /// <summary>
        /// It compares two stored numbers. With Quantity 2, a MatchedQuantity of 1 gives false, and
        /// 2 or 3 gives true; a Quantity of 0 counts as complete even with nothing matched.
        /// </summary>
        public bool IsComplete => MatchedQuantity >= Quantity;
        public bool HasParentInBundle { get; set; }  // Is there a parent in this bundle?
        public int? ParentTemplateItemId { get; set; }
    }

    public class MatchedItemViewModel
    {
        public int ItemId { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Barcode { get; set; }
        public int LocationId { get; set; }
        public string? LocationName { get; set; }

        /// <summary>
        /// The class fixes no range or scale for MatchScore. MatchReason is free text to go with
        /// the score.
        /// </summary>
        public decimal MatchScore { get; set; }
        public string? MatchReason { get; set; }

        public bool HasExternalRelationships { get; set; }  // Has parent/child outside bundle
        public bool HasParentInBundle { get; set; }  // Parent is in this bundle
        public bool HasChildrenInBundle { get; set; }  // Children are in this bundle
        public bool IsSelected { get; set; }
        public int? CategoryId { get; set; }
        public string? CategoryName { get; set; }

        // Property matching details
        public List<PropertyMatchViewModel> PropertyMatches { get; set; } = new();
    }

    /// <summary>
    /// It compares one property between the template and the item. IsMatch is stored rather than
    /// computed from TemplateValue and ItemValue, so it stays as set even if either value changes.
    /// </summary>
    public class PropertyMatchViewModel
    {
        public string? PropertyName { get; set; }
        public string? TemplateValue { get; set; }
        public string? ItemValue { get; set; }
        public bool IsMatch { get; set; }
    }

    public class CalculationEditorViewModel
    {
        /// <summary>
        /// CalculationId is nullable, while Id and the other item and property ids are plain ints
        /// that default to 0. The class does not tie IsTemplateMode to ItemPropertyId or to
        /// ItemTemplatePropertyId.
        /// </summary>
        public int? CalculationId { get; set; }
        public int Id { get; set; }
        public int ItemId { get; set; }
        public int PropertyId { get; set; }
        public int ItemPropertyId { get; set; }
        public int? ItemTemplatePropertyId { get; set; }
        public bool IsTemplateMode { get; set; }

        [Required]
        public string Name { get; set; } = null!;

        [Required]
        public string PropertyName { get; set; } = null!;

        /// <summary>
        /// As with Name and PropertyName, Required rejects a null, empty or whitespace-only
        /// expression.
        /// </summary>
        [Required]
        public string Expression { get; set; } = null!;
        /// <summary>
        /// Priority defaults to 0, and no range is set on it here.
        /// </summary>
        public int Priority { get; set; }
        public bool Enabled { get; set; }
        public bool IsEnabled { get; set; }
        public object? Items { get; set; }
        /// <summary>
        /// It stays null until a test value is assigned, so the view can tell "not tested" apart
        /// from a result of 0.
        /// </summary>
        public decimal? TestResult { get; set; }
        public bool HasComponents { get; set; }

        // Context data
        public List<string> AvailableProperties { get; set; } = new();
        /// <summary>
        /// These lists start empty, so the editor can render them with no null checks.
        /// </summary>
        public List<string> AvailableFunctions { get; set; } = new();
        public List<string> ValidationErrors { get; set; } = new();

        // Property reference data
        public List<Models.CalculationPropertyReference> CurrentProperties { get; set; } = new();
        /// <summary>
        /// The property references are kept in separate lists by relationship to the current item:
        /// parent, child, and multi-generation parent and child.
        /// </summary>
        public List<Models.CalculationPropertyReference> ParentProperties { get; set; } = new();
        public List<Models.CalculationPropertyReference> ChildProperties { get; set; } = new();
        public List<Models.CalculationPropertyReference> MultiGenParentProperties { get; set; } = new();
        public List<Models.CalculationPropertyReference> MultiGenChildProperties { get; set; } = new();
    }

    /// <summary>
    /// Apart from ItemId, every field is nullable. Unlike CalculationTestModel, TemporaryValues
    /// arrives here as a dictionary rather than as a JSON string.
    /// </summary>
    public class SaveCalculationRequest
    {
        public int ItemId { get; set; }
        public int? PropertyId { get; set; }
        public string? PropertyName { get; set; }
        public string? Expression { get; set; }
        public Dictionary<string, string>? TemporaryValues { get; set; }
    }

    public class ValidatePropertyForCalculationRequest
    {
        public int CalculationPropertyId { get; set; }
        public int ReferencedPropertyId { get; set; }
    }

    public class CalculationTestModel
    {
        public int ItemId { get; set; }
        public string? PropertyName { get; set; }
        public string? Expression { get; set; }
        public string? TemporaryValues { get; set; }  // JSON format
        /// <summary>
        /// It is a second, list-based form of name and value overrides, kept next to the
        /// TemporaryValues string. Both can be present in the same request.
        /// </summary>
        public List<PropertyValuePair> PropertyValues { get; set; } = new();
    }

    public class PropertyValuePair
    {
        public string? Name { get; set; }
        public string? Value { get; set; }
    }

    /// <summary>
    /// Success defaults to false, so a response that is never explicitly marked successful reads as
    /// a failure.
    /// </summary>
    public class CalculationUpdateResponse
    {
        public Dictionary<string, string>? CalculatedValues { get; set; }
        public string? Error { get; set; }
        public bool Success { get; set; }
    }
    /// <summary>
    /// CategoryMatches and CategoryValueCounts are keyed by the raw CSV category value. They use
    /// the default string comparer, which is ordinal and case-sensitive, so "Cables" and "cables"
    /// become separate entries.
    /// </summary>
    public class CategoryMappingViewModel
    {
        public int ImportJobId { get; set; }
        public string FileName { get; set; } = string.Empty;
        public Models.Vendor? Vendor { get; set; }
        public List<string> CategoryColumns { get; set; } = new();
        public Dictionary<string, CategoryMatchResult> CategoryMatches { get; set; } = new();
        public List<Models.ItemCategory> ExistingCategories { get; set; } = new();
        public Dictionary<string, int> CategoryValueCounts { get; set; } = new(); // Count of products per category value
    }

    public class CategoryMatchResult
    {
        public string CsvValue { get; set; } = string.Empty;
        public CategoryMatchType MatchType { get; set; }
        public Models.ItemCategory? MatchedCategory { get; set; }
        /// <summary>
        /// No attribute enforces the 0 to 100 range stated beside it.
        /// </summary>
        public int MatchConfidence { get; set; } // 0-100
        public int? SelectedCategoryId { get; set; }
        /// <summary>
        /// CreateNew, Skip and SelectedCategoryId are independent. The class does not stop more
        /// than one of them from being set.
        /// </summary>
        public bool CreateNew { get; set; }
        public bool Skip { get; set; }
    }

    /// <summary>
    /// It is one posted mapping decision. Its fields match the choices on CategoryMatchResult, with
    /// ParentCategoryId added for placing a new category under a parent.
    /// </summary>
    public class CategoryMappingEntry
    {
        public int? CategoryId { get; set; }
        public string? CategoryName { get; set; }
        public int? ParentCategoryId { get; set; }
        public bool CreateNew { get; set; }
        public bool Skip { get; set; }
    }
    /// <summary>
    /// OldValues and NewValues are kept as single strings. The location and parent names are
    /// separate fields so the view can show names instead of ids.
    /// </summary>
    public class ChangeLogEntryViewModel
    {
        public int Id { get; set; }
        public Models.ChangeType ChangeType { get; set; }
        public DateTime ChangedAt { get; set; }
        public string? OldValues { get; set; }
        public string? NewValues { get; set; }
        public string? UserName { get; set; }
        public string? OldLocationName { get; set; }
        public string? NewLocationName { get; set; }
        public string? OldParentName { get; set; }
        public string? NewParentName { get; set; }
        
        // Reference to the original change log entry for accessing related entities
        public Models.ItemChangeLog? ChangeLog { get; set; }
    }

    /// <summary>
    /// By default the copy brings properties, calculations and child components but not the parent
    /// link. HasParent, HasChildren and OriginalParentId describe the source item for the form.
    /// </summary>
    public class CopyItemViewModel
    {
        public int OriginalItemId { get; set; }

        [Display(Name = "Original Item")]
        public string OriginalItemName { get; set; } = null!;

        [Required(ErrorMessage = "Name is required")]
        [Display(Name = "New Item Name")]
        public string Name { get; set; } = null!;

        [Display(Name = "Description")]
        public string? Description { get; set; }

        /// <summary>
        /// LocationId is nullable so that Required can catch a missing value: a null fails with
        /// "Location is required".
        /// </summary>
        [Display(Name = "Location")]
        [Required(ErrorMessage = "Location is required")]
        public int? LocationId { get; set; }

        [Display(Name = "Copy Properties")]
        public bool CopyProperties { get; set; } = true;

        [Display(Name = "Copy Calculations")]
        public bool CopyCalculations { get; set; } = true;

        [Display(Name = "Copy Parent Relationship")]
        public bool CopyParentRelationship { get; set; } = false;

        [Display(Name = "Copy Child Components")]
        public bool CopyChildComponents { get; set; } = true;

        [Display(Name = "Include Child Properties")]
        public bool IncludeChildProperties { get; set; } = true;

        public bool HasParent { get; set; }
        public bool HasChildren { get; set; }
        public int? OriginalParentId { get; set; }
    }

    // ==================== BATCH TRANSFER MODELS ====================

    public class CreateBatchTransferViewModel
    {
        [Required(ErrorMessage = "Source location is required")]
        [Display(Name = "From Location")]
        public int SourceLocationId { get; set; }

        [Required(ErrorMessage = "Destination location is required")]
        [Display(Name = "To Location")]
        public int DestinationLocationId { get; set; }

        [Display(Name = "Transfer Notes")]
        public string? Notes { get; set; }

        [Display(Name = "Transport Vehicle")]
        public int? TransportVehicleId { get; set; }

        [Required(ErrorMessage = "At least one item must be selected")]
        [Display(Name = "Items to Transfer")]
        public List<int> ItemIds { get; set; } = new();

        // Dropdown data
        public IEnumerable<Models.Location> AvailableTransportVehicles { get; set; } = new List<Models.Location>();
        /// <summary>
        /// The dropdown sources default to empty lists, so the form renders with no options rather
        /// than throwing when nothing is loaded.
        /// </summary>
        public IEnumerable<Models.Location> AvailableLocations { get; set; } = new List<Models.Location>();

        public IEnumerable<Models.Item> AvailableItems { get; set; } = new List<Models.Item>();

        /// <summary>
        /// Both default to true, so related items are included unless the form posts false for
        /// them.
        /// </summary>
        [Display(Name = "Include Child Items")]
        public bool IncludeChildren { get; set; } = true;

        [Display(Name = "Include Parent Items")]
        public bool IncludeParents { get; set; } = true;
    }

    public class CreateItemFromTemplateViewModel
    {
        public int TemplateId { get; set; }
        public string? TemplateName { get; set; }

        /// <summary>
        /// During validation, Required rejects a blank name and StringLength rejects a name longer
        /// than 100 characters.
        /// </summary>
        [Required]
        [StringLength(100, ErrorMessage = "Name cannot be longer than 100 characters.")]
        public string Name { get; set; } = null!;

        public string? Description { get; set; }

        [Display(Name = "Location")]
        public int? LocationId { get; set; }
        
        public int? ParentItemId { get; set; }

        public int? CategoryId { get; set; }
        
        /// <summary>
        /// For example, 0 or 101 fails with "Quantity must be between 1 and 100"; the default of 1
        /// passes.
        /// </summary>
        [Range(1, 100, ErrorMessage = "Quantity must be between 1 and 100")]
        [Display(Name = "Quantity")]
        public int Quantity { get; set; } = 1;
        
        public List<Models.ItemTemplateBarcode> TemplateBarcodes { get; set; } = new List<Models.ItemTemplateBarcode>();

        // For creating properties based on template
        public List<CreateItemPropertyViewModel> Properties { get; set; } = new();
    }

    public class CreateItemPropertyViewModel
    {
        public int? TemplatePropertyId { get; set; }
        public string PropertyName { get; set; } = string.Empty;
        public string? PropertyValue { get; set; }
        public Flex.Models.PropertyDataType DataType { get; set; }
        public string? Options { get; set; }
        public bool IsCalculated { get; set; }
        public string? CalculationExpression { get; set; }
        /// <summary>
        /// A property row can be flagged as deleted instead of being removed from the Properties
        /// list.
        /// </summary>
        public bool IsDeleted { get; set; }
    }
    public class CreateJobViewModel
    {
        [Required]
        [Display(Name = "Job Number")]
        public string JobNumber { get; set; } = null!;

        [Display(Name = "Status")]
        public Models.JobStatus Status { get; set; }

        [Display(Name = "Job Status")]
        public int? JobStatusDefinitionId { get; set; }

        [Required]
        [Display(Name = "Customer")]
        public int CustomerId { get; set; }

        [Display(Name = "Service Address")]
        public int? CustomerAddressId { get; set; }

        [Display(Name = "Description")]
        [StringLength(500)]
        public string? Description { get; set; }

        [Display(Name = "Notes")]
        public string? Notes { get; set; }

        /// <summary>
        /// It defaults to "Installation" and is limited to 100 characters.
        /// </summary>
        [Display(Name = "Job Type")]
        [StringLength(100)]
        public string? JobType { get; set; } = "Installation";

        [Display(Name = "Estimate Checklist")]
        public int? EstimateChecklistTemplateId { get; set; }

        [Display(Name = "Scheduled Date")]
        [DataType(DataType.Date)]
        public DateTime? ScheduledDate { get; set; }

        public List<JobItemViewModel> Items { get; set; } = new();
        public List<LaborItemViewModel> LaborItems { get; set; } = new();
        public List<CustomChargeViewModel> CustomCharges { get; set; } = new();

        /// <summary>
        /// Every total below is recomputed from the three lists on each read and is never stored,
        /// so a change to any line shows up right away.
        /// </summary>
        [Display(Name = "Material Cost")]
        public decimal TotalMaterialCost => Items.Sum(i => i.TotalCost);

        [Display(Name = "Material Price")]
        public decimal TotalMaterialPrice => Items.Sum(i => i.TotalPrice);

        [Display(Name = "Labor Cost")]
        public decimal TotalLaborCost => LaborItems.Sum(l => l.EstimatedCost);

        [Display(Name = "Labor Price")]
        public decimal TotalLaborPrice => LaborItems.Sum(l => l.CustomerTotal);

        [Display(Name = "Custom Charges Total")]
        public decimal TotalCustomCharges => CustomCharges.Sum(c => c.Price);

        /// <summary>
        /// Custom charges add to TotalPrice but not to TotalCost. For example, materials costing
        /// 400 and priced at 600, labor costing 360 and priced at 480, and charges of 50 give a
        /// cost of 760, a price of 1130 and a profit of 370.
        /// </summary>
        [Display(Name = "Total Cost")]
        public decimal TotalCost => TotalMaterialCost + TotalLaborCost;

        [Display(Name = "Total Price")]
        public decimal TotalPrice => TotalMaterialPrice + TotalLaborPrice + TotalCustomCharges;

        [Display(Name = "Profit")]
        public decimal EstimatedProfit => TotalPrice - TotalCost;

        /// <summary>
        /// It guards against dividing by zero. A price of 1000 with a profit of 250 gives 25, and
        /// any price of zero or below gives 0.
        /// </summary>
        [Display(Name = "Margin")]
        public decimal EstimatedMargin => TotalPrice > 0 ? (EstimatedProfit / TotalPrice) * 100 : 0;
    }

    public class JobItemViewModel
    {
        public int? Id { get; set; }
        public int ItemTemplateId { get; set; }
        public string? ItemTemplateName { get; set; }

        public int Quantity { get; set; } = 1;

        /// <summary>
        /// DeliveredQuantity takes no part in either total below.
        /// </summary>
        public int DeliveredQuantity { get; set; } = 0;

        public decimal UnitCost { get; set; }

        public decimal UnitPrice { get; set; }

        public decimal DiscountPercent { get; set; } = 0;

        /// <summary>
        /// TotalCost applies no discount.
        /// </summary>
        public decimal TotalCost => Quantity * UnitCost;

        /// <summary>
        /// For example, quantity 4 at 25 with a 10 percent discount gives 4 × 25 × 0.9 = 90. A
        /// discount of 100 gives 0, and nothing here limits DiscountPercent to 100.
        /// </summary>
        public decimal TotalPrice => Quantity * UnitPrice * (1 - DiscountPercent / 100);

        public string? Notes { get; set; }
    }

    /// <summary>A custom charge line on the new-job form.</summary>
    public class CustomChargeViewModel
    {
        /// <summary>
        /// Each Price is added into TotalCustomCharges on the job form.
        /// </summary>
        public decimal Price { get; set; }
    }

    public class LaborItemViewModel
    {
        public int? Id { get; set; }

        public string? Description { get; set; }

        public int? TaskTemplateId { get; set; }
        public string? TaskTemplateName { get; set; }

        public int? LaborRateId { get; set; }
        public string? LaborRateName { get; set; }

        public decimal EstimatedHours { get; set; }

        public decimal CustomerRate { get; set; }

        public decimal EmployeeCost { get; set; }

        /// <summary>
        /// The factor defaults to 1, so the cost is not raised unless a factor is given.
        /// </summary>
        public decimal OverheadFactor { get; set; } = 1;

        /// <summary>
        /// A factor of zero or below is treated as 1. Employee cost 30 with factor 1.5 gives 45,
        /// and with factor 0 it gives 30.
        /// </summary>
        public decimal TotalEmployeeCost => EmployeeCost * (OverheadFactor > 0 ? OverheadFactor : 1);

        public decimal CustomerTotal => EstimatedHours * CustomerRate;

        /// <summary>
        /// Employee cost is charged through TotalEmployeeCost, so overhead is included. With 8
        /// hours, a total employee cost of 45 and a customer rate of 60, the cost is 360,
        /// CustomerTotal is 480, the profit is 120 and the margin is 25.
        /// </summary>
        public decimal EstimatedCost => EstimatedHours * TotalEmployeeCost;

        public decimal EstimatedProfit => CustomerTotal - EstimatedCost;

        /// <summary>
        /// When CustomerTotal is zero or below, the margin is 0 rather than a division by zero.
        /// </summary>
        public decimal EstimatedMargin => CustomerTotal > 0 ? (EstimatedProfit / CustomerTotal) * 100 : 0;

        public string? Notes { get; set; }
    }
}
