namespace Flex.ViewModels.Items
{
    /// <summary>
    /// Request model for updating calculated property values
    /// </summary>
    public class UpdateCalculationsRequest
    {
        /// <summary>
        /// The ID of the ItemTemplate
        /// </summary>
        public int ItemId { get; set; }

        /// <summary>
        /// The current property values (user inputs and calculated values)
        /// </summary>
        public Dictionary<string, string>? PropertyValues { get; set; }

        /// <summary>
        /// Optional: Only specific calculations to recalculate
        /// If null, recalculate all calculations for the item
        /// </summary>
        public List<CalculationInfo>? Calculations { get; set; }
    }

    /// <summary>
    /// Information about a specific calculation to recalculate
    /// </summary>
    public class CalculationInfo
    {
        /// <summary>
        /// The name of the property being calculated
        /// </summary>
        public required string PropertyName { get; set; }

        /// <summary>
        /// The calculation expression
        /// </summary>
        public string? Expression { get; set; }
    }

    /// <summary>
    /// Result returned by <see cref="Flex.Services.Items.ItemCalculationService.ChangePropertyValueAsync"/>.
    /// Mirrors the four outcomes the controller's ChangePropertyValue action maps to HTTP responses.
    /// </summary>
    public sealed class ChangePropertyValueResult
    {
        /// <summary>
        /// Every factory sets this explicitly. The no-change case also reports Ok, so Status alone
        /// cannot tell a real update from a no-op.
        /// </summary>
        public ChangePropertyValueStatus Status { get; init; }

        /// <summary>
        /// Success-path updated-properties list (camelCase JSON shape:
        /// propertyId / propertyName / oldValue / newValue / isCalculated).
        /// Populated only when <see cref="Status"/> is <see cref="ChangePropertyValueStatus.Ok"/>.
        /// </summary>
        public List<object>? UpdatedProperties { get; init; }

        /// <summary>True when a stored calculation expression was cleared by a non-recalculation edit.</summary>
        public bool CalculationDeleted { get; init; }

        /// <summary>
        /// Ids of the caller's custom properties that are no longer referenced by any calculation expression
        /// after this edit. Lets the edit page enable those rows' Delete button without a reload.
        /// </summary>
        public List<int> NowDeletablePropertyIds { get; init; } = new();

        /// <summary>Human-readable error message, or null on success.</summary>
        public string? Message { get; init; }

        /// <summary>
        /// True when nothing actually changed. <c>Status</c> is still
        /// <see cref="ChangePropertyValueStatus.Ok"/> — the caller decides what an HTTP-level "no
        /// change" looks like for its surface.
        /// </summary>
        public bool NoChange { get; init; }

        /// <summary>
        /// Carries the caller's message. UpdatedProperties stays null.
        /// </summary>
        public static ChangePropertyValueResult PropertyNotFound(string message) => new()
        {
            Status = ChangePropertyValueStatus.PropertyNotFound,
            Message = message,
        };

        /// <summary>
        /// Carries no message. The caller supplies its own forbidden response.
        /// </summary>
        public static ChangePropertyValueResult Forbidden() => new()
        {
            Status = ChangePropertyValueStatus.Forbidden,
        };

        /// <summary>
        /// Ok with NoChange true and UpdatedProperties null. Callers should check NoChange before
        /// reading the list.
        /// </summary>
        public static ChangePropertyValueResult Unchanged() => new()
        {
            Status = ChangePropertyValueStatus.Ok,
            NoChange = true,
        };

        /// <summary>
        /// The only factory that fills UpdatedProperties. nowDeletablePropertyIds replaces the
        /// empty default, so passing null leaves the member null.
        /// </summary>
        public static ChangePropertyValueResult Ok(
            List<object> updatedProperties,
            bool calculationDeleted,
            List<int> nowDeletablePropertyIds) => new()
        {
            Status = ChangePropertyValueStatus.Ok,
            UpdatedProperties = updatedProperties,
            CalculationDeleted = calculationDeleted,
            NowDeletablePropertyIds = nowDeletablePropertyIds,
        };

        /// <summary>
        /// Maps to ServerError even though the factory is named Failed.
        /// </summary>
        public static ChangePropertyValueResult Failed(string message) => new()
        {
            Status = ChangePropertyValueStatus.ServerError,
            Message = message,
        };
    }

    /// <summary>
    /// Outcome of <see cref="Flex.Services.Items.ItemCalculationService.UpdateCalculationsAsync"/>.
    /// </summary>
    public sealed class UpdateCalculationsResult
    {
        /// <summary>True when the calculations were successfully re-evaluated and persisted.</summary>
        public bool Success { get; init; }

        /// <summary>
        /// Maps calculated-property name → newly computed string value.
        /// Populated only when <see cref="Success"/> is true.
        /// </summary>
        public Dictionary<string, string>? CalculatedValues { get; init; }

        /// <summary>
        /// Error message when <see cref="Success"/> is false.
        /// </summary>
        public string? Error { get; init; }

        /// <summary>
        /// Stores the dictionary as given. Error stays null.
        /// </summary>
        public static UpdateCalculationsResult Ok(Dictionary<string, string> calculatedValues) => new()
        {
            Success = true,
            CalculatedValues = calculatedValues,
        };

        /// <summary>
        /// CalculatedValues stays null on failure, so callers must check Success first.
        /// </summary>
        public static UpdateCalculationsResult Fail(string error) => new()
        {
            Success = false,
            Error = error,
        };
    }
}
