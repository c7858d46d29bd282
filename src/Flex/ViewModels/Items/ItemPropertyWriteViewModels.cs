namespace Flex.ViewModels.Items
{
    /// <summary>
    /// Typed outcome of a single template-property write (set / bulk-set / revert). Callers
    /// (controllers, API dispatcher) translate this into their own response shape rather than receiving
    /// an <c>IActionResult</c> from the service.
    /// </summary>
    public sealed class TemplatePropertyWriteResult
    {
        public TemplatePropertyWriteStatus Status { get; init; }
        /// <summary>
        /// Derived from Status. Every factory here produces a non-Ok status, so Ok results are
        /// built through initializers.
        /// </summary>
        public bool Success => Status == TemplatePropertyWriteStatus.Ok;
        public string? Message { get; init; }
        /// <summary>
        /// Null unless the caller passes a field to Invalid, ReadOnly or Conflict.
        /// </summary>
        public string? Field { get; init; }

        public int? PropertyId { get; init; }

        /// <summary>
        /// The value actually persisted for the target property after the write (may differ from what the
        /// caller sent when strict validation canonicalized it, e.g. option-case normalization). Null for
        /// non-<see cref="TemplatePropertyWriteStatus.Ok"/> outcomes.
        /// </summary>
        public string? Value { get; init; }

        /// <summary>True when the target's row is now flagged <c>isOverwritten = true</c>.</summary>
        public bool IsOverwritten { get; init; }

        /// <summary>True when this write flipped the target's <c>isOverwritten</c> from false to true.</summary>
        public bool BecameOverwritten { get; init; }

        /// <summary>Number of sibling identical-named properties updated via propagation.</summary>
        public int Propagated { get; init; }

        /// <summary>Count of inventory units recalculated because of this change.</summary>
        public int UnitValuesRecalculated { get; init; }

        /// <summary>
        /// Recalculated template rows for the client modal diff (camelCase JSON shape at the controller seam:
        /// propertyId / propertyName / oldValue / newValue).
        /// </summary>
        public IReadOnlyList<RecalculatedTemplateProperty> UpdatedProperties { get; init; }
            = Array.Empty<RecalculatedTemplateProperty>();

        /// <summary>
        /// Carries a message but no field.
        /// </summary>
        public static TemplatePropertyWriteResult NotFound(string message) =>
            new() { Status = TemplatePropertyWriteStatus.NotFound, Message = message };

        public static TemplatePropertyWriteResult Invalid(string message, string? field = null) =>
            new() { Status = TemplatePropertyWriteStatus.Invalid, Message = message, Field = field };

        /// <summary>
        /// A guarded read-only property was written (HTTP 423). Distinct from
        /// <see cref="Invalid"/>: the frontend skips it rather than alerting.
        /// </summary>
        public static TemplatePropertyWriteResult ReadOnly(string message, string? field = null) =>
            new() { Status = TemplatePropertyWriteStatus.ReadOnly, Message = message, Field = field };

        /// <summary>
        /// Takes the same optional field as Invalid and ReadOnly, and differs from them only in
        /// Status.
        /// </summary>
        public static TemplatePropertyWriteResult Conflict(string message, string? field = null) =>
            new() { Status = TemplatePropertyWriteStatus.Conflict, Message = message, Field = field };

        /// <summary>
        /// Carries no message or field.
        /// </summary>
        public static TemplatePropertyWriteResult Forbidden() =>
            new() { Status = TemplatePropertyWriteStatus.Forbidden };
    }

    /// <summary>
    /// One template-property row whose stored value changed because the write triggered a recalculation.
    /// </summary>
    public sealed class RecalculatedTemplateProperty
    {
        public int PropertyId { get; init; }
        public string PropertyName { get; init; } = string.Empty;

        /// <summary>Value before the recalc. Null when the property had no stored value.</summary>
        public string? PreviousValue { get; init; }

        /// <summary>Value after the recalc.</summary>
        public string NewValue { get; init; } = string.Empty;
    }
    /// <summary>
    /// Request to set a template property value. Exactly one of <see cref="PropertyId"/> /
    /// <see cref="ItemTemplateId"/> is populated by the caller depending on which surface the request
    /// targets.
    /// </summary>
    public sealed class SetTemplatePropertyValueRequest
    {
        /// <summary>Template-property id being edited.</summary>
        public int PropertyId { get; set; }

        /// <summary>Item-level property copy id (alternative to <see cref="PropertyId"/> for POSSIBLE items).</summary>
        public int? ItemTemplateId { get; set; }

        /// <summary>
        /// Nullable to distinguish "absent" from "present but empty".
        /// </summary>
        public string? Value { get; set; }

        /// <summary>
        /// True when the caller is the property row's own editor. Strict validates/canonicalizes per
        /// DataType; lenient persists verbatim.
        /// </summary>
        public bool Strict { get; set; }
    }

    /// <summary>
    /// Bulk write of template property values for one template (form submission of many
    /// <c>value_{propertyId}</c> dropdowns). <see cref="Values"/> maps propertyId-as-string → new value.
    /// </summary>
    public sealed class SetTemplatePropertyValuesRequest
    {
        /// <summary>
        /// Every entry in Values applies to this one template.
        /// </summary>
        public int ItemTemplateId { get; set; }

        /// <summary>
        /// propertyId (string-keyed, e.g. "1234") → new value.
        /// </summary>
        public IReadOnlyDictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Revert a (POSSIBLE) property back to its fallback value and clear its overwritten flag. Exactly one of
    /// <see cref="PropertyId"/> / <see cref="ItemTemplateId"/> is populated, mirroring
    /// <see cref="SetTemplatePropertyValueRequest"/>.
    /// </summary>
    public sealed class RevertTemplatePropertyRequest
    {
        /// <summary>
        /// A plain int, so "not populated" reads as 0 here, while ItemTemplateId uses null.
        /// </summary>
        public int PropertyId { get; set; }

        /// <summary>Item-level property copy id (alternative to <see cref="PropertyId"/> for POSSIBLE items).</summary>
        public int? ItemTemplateId { get; set; }
    }
}
