namespace Flex.ViewModels.Items
{
    /// <summary>
    /// Request to create a top-level (non-child) catalog item via
    /// <see cref="Flex.Services.Items.ItemCatalogWriteService.CreateAsync"/>.
    /// </summary>
    public sealed class CreateCatalogItemRequest
    {
        /// <summary>
        /// Defaults to empty. Nothing in this type rejects a blank name.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }

        /// <summary>Category id to assign, or null for "Uncategorized".</summary>
        public int? CategoryId { get; set; }

        /// <summary>
        /// On create, null means no price or cost is given. This differs from the update request,
        /// where null means "leave as is".
        /// </summary>
        public decimal? UnitPrice { get; set; }
        public decimal? Cost { get; set; }
    }

    /// <summary>
    /// Partial edit to a catalog item (template) + its catalog fields. Only the non-null fields are
    /// applied. Setting <see cref="ClearDescription"/> / <see cref="ClearPreferredVendor"/> to true clears
    /// the corresponding field (a null value on its own means "leave as is").
    /// </summary>
    public sealed class UpdateCatalogItemRequest
    {
        public string? Name { get; set; }
        public string? Description { get; set; }

        /// <summary>When true, clears the description (sets it to null) regardless of <see cref="Description"/>.</summary>
        public bool ClearDescription { get; set; }

        /// <summary>Category id to assign, or null to leave the current category unchanged.</summary>
        public int? CategoryId { get; set; }

        /// <summary>
        /// Null leaves price or cost unchanged. There is no clear flag for these two fields, so
        /// this request cannot set them back to null.
        /// </summary>
        public decimal? UnitPrice { get; set; }
        public decimal? Cost { get; set; }

        /// <summary>Vendor id to set, or null to leave the current preferred vendor unchanged.</summary>
        public int? PreferredVendorId { get; set; }

        /// <summary>When true, clears the preferred vendor (sets it to null) regardless of <see cref="PreferredVendorId"/>.</summary>
        public bool ClearPreferredVendor { get; set; }

        /// <summary>
        /// Null leaves the part number alone. An empty string is non-null, so it counts as a change
        /// in HasChanges.
        /// </summary>
        public string? VendorPartNumber { get; set; }

        /// <summary>True when at least one mutable field is set — guards against no-op PATCHes.</summary>
        public bool HasChanges =>
            Name != null || Description != null || ClearDescription ||
            CategoryId != null || UnitPrice != null || Cost != null ||
            PreferredVendorId != null || ClearPreferredVendor ||
            VendorPartNumber != null;
    }

    /// <summary>
    /// Typed outcome of catalog-item create/edit operations.
    /// </summary>
    public sealed class CatalogItemWriteResult
    {
        /// <summary>
        /// TemplateId stays 0 for every outcome except Success.
        /// </summary>
        public CatalogItemWriteOutcome Outcome { get; init; }

        /// <summary>Newly created / updated item id. Populated when <see cref="IsSuccess"/> is true.</summary>
        public int TemplateId { get; init; }

        /// <summary>Human-readable success message or actionable failure text.</summary>
        public string? Message { get; init; }

        /// <summary>
        /// Derived from Outcome, so it cannot disagree with it.
        /// </summary>
        public bool IsSuccess => Outcome == CatalogItemWriteOutcome.Success;

        /// <summary>Per-field validation errors (field → message), populated only for <see cref="CatalogItemWriteOutcome.ValidationFailed"/>.</summary>
        public List<(string Field, string Message)> ValidationErrors { get; init; } = new();

        public static CatalogItemWriteResult Success(int templateId, string message) => new()
        {
            Outcome = CatalogItemWriteOutcome.Success,
            TemplateId = templateId,
            Message = message,
        };

        public static CatalogItemWriteResult NotFound() => new()
        {
            Outcome = CatalogItemWriteOutcome.NotFound,
            Message = "The requested item does not exist.",
        };

        /// <summary>
        /// Message repeats the first error. For example, [("Name","Name is required"),
        /// ("Cost","Cost must be positive")] gives "Name is required". An empty list falls back to
        /// the generic text.
        /// </summary>
        public static CatalogItemWriteResult ValidationFailed(List<(string Field, string Message)> errors) => new()
        {
            Outcome = CatalogItemWriteOutcome.ValidationFailed,
            Message = errors.Count > 0 ? errors[0].Message : "The item is not valid.",
            ValidationErrors = errors,
        };

        /// <summary>
        /// Wraps a single field/message pair into a one-element list.
        /// </summary>
        public static CatalogItemWriteResult ValidationFailed(string field, string message) =>
            ValidationFailed(new List<(string Field, string Message)> { (field, message) });

        public static CatalogItemWriteResult CategoryNotFound() => new()
        {
            Outcome = CatalogItemWriteOutcome.CategoryNotFound,
            Message = "No category with this id exists in your organization.",
        };

        /// <summary>
        /// The name is inserted verbatim between quotes in the user-facing text.
        /// </summary>
        public static CatalogItemWriteResult DuplicateName(string name) => new()
        {
            Outcome = CatalogItemWriteOutcome.DuplicateName,
            Message = $"An active item named \"{name}\" already exists. Choose a different name.",
        };

        /// <summary>
        /// A null message falls back to the default text.
        /// </summary>
        public static CatalogItemWriteResult SaveFailed(string? message = null) => new()
        {
            Outcome = CatalogItemWriteOutcome.SaveFailed,
            Message = message ?? "The item could not be saved.",
        };
    }

    /// <summary>Which of the <see cref="CatalogItemWriteResult"/> factories produced the result.</summary>
    public enum CatalogItemWriteOutcome
    {
        Success,
        NotFound,
        ValidationFailed,
        CategoryNotFound,
        DuplicateName,
        SaveFailed
    }
}
