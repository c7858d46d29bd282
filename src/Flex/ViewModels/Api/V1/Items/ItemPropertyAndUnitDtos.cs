/*
 * Request and response shapes for the V1 item endpoints, covering an item's properties and its
 * individually tracked units. Response types expose init-only properties, so each instance is
 * fixed once it is built. Request classes use data-annotation attributes that model validation
 * checks before an endpoint reads the values. Enum fields are written and read as member names
 * through JsonStringEnumConverter.
 */
using System.Collections.Generic;
using System.Linq;
using Flex.Models;

namespace Flex.ViewModels.Api.V1.Items
{
    // API V1 DTOs for item properties and item units.
    //
    // ItemPropertiesResponse — an item's property list plus a propagated count.
    //   ItemPropertyDto.IsItemLevel/IsCustomized flag where each property comes from.
    //
    // ItemUnitDto — one of an item's individually-identified instances.

    // ── item properties ──────────────────────────────────────────────────

    public sealed record ItemPropertiesResponse(
        int ItemId,
        IReadOnlyList<ItemPropertyDto> Properties,
        int Propagated);

    /// <summary>
    /// Carries one property row, with flags that mark whether it is item-level, customised,
    /// calculated or pricing-related.
    /// </summary>
    public sealed record ItemPropertyDto
    {
        public int Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public string Value { get; init; } = string.Empty;
        /// <summary>
        /// The converter sends DataType as its member name, such as "Text", instead of its numeric
        /// value, and also accepts that name on input.
        /// </summary>
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public PropertyDataType DataType { get; init; }
        /// <summary>
        /// Defaults to an empty array, so a DTO built without options serialises as [] instead of
        /// null.
        /// </summary>
        public IReadOnlyList<string> Options { get; init; } = System.Array.Empty<string>();
        public bool IsCalculated { get; init; }
        public string? CalculationExpression { get; init; }
        public bool IsItemLevel { get; init; }
        public bool IsCustomized { get; init; }
        /// <summary>
        /// The explicit false matches the default for bool, so leaving IsPricing unset gives the
        /// same result.
        /// </summary>
        public bool IsPricing { get; init; } = false;
    }

    public sealed class SetItemPropertyValuesApiRequest
    {
        /// <summary>
        /// Required only rejects null here. A missing "values" key keeps the initialised empty
        /// dictionary and passes, while an explicit JSON null fails.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required] public Dictionary<string, string> Values { get; set; } = new();
    }

    public sealed class SetItemPropertyValueApiRequest
    {
        /// <summary>
        /// StringLength accepts null, so only a non-null value longer than 4000 characters is
        /// rejected.
        /// </summary>
        [System.ComponentModel.DataAnnotations.StringLength(4000)] public string? Value { get; set; }
    }

    public sealed class SetItemUnitPropertyApiRequest
    {
        [System.ComponentModel.DataAnnotations.StringLength(4000)] public string? Value { get; set; }
    }

    public sealed class CreateItemPropertyApiRequest
    {
        /// <summary>
        /// With AllowEmptyStrings false, Required rejects "", "   " and null, and StringLength then
        /// caps the name at 100 characters.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = false), System.ComponentModel.DataAnnotations.StringLength(100)]
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// DataType is not nullable, so omitting it gives the enum's zero value instead of a
        /// validation error.
        /// </summary>
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public PropertyDataType DataType { get; set; }
        [System.ComponentModel.DataAnnotations.StringLength(4000)] public string? Value { get; set; }
    }

    public sealed class UpdateItemPropertyApiRequest
    {
        /// <summary>
        /// Each field in the update request is nullable, and a null Name passes the length check.
        /// </summary>
        [System.ComponentModel.DataAnnotations.StringLength(100)] public string? Name { get; set; }
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public PropertyDataType? DataType { get; set; }
        /// <summary>
        /// On a list, MaxLength counts elements: 201 options fail, 200 pass. No rule here limits
        /// the length of each option string.
        /// </summary>
        [System.ComponentModel.DataAnnotations.MaxLength(200)] public List<string>? Options { get; set; }
    }

    // ── item units (instances) ───────────────────────────────────────────

    public sealed class ItemUnitDto
    {
        public int Id { get; init; }
        /// <summary>
        /// SyncId is carried as a Guid next to the integer Id.
        /// </summary>
        public Guid SyncId { get; init; }
        public string Name { get; init; } = string.Empty;
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public ItemUnitStatus Status { get; init; }
        /// <summary>
        /// LocationId and LocationName are both nullable and are filled independently.
        /// </summary>
        public int? LocationId { get; init; }
        public string? LocationName { get; init; }
        public DateTime CreatedAt { get; init; }
        public DateTime? UpdatedAt { get; init; }
        /// <summary>
        /// Defaults to an empty array, so a unit with no properties serialises as [].
        /// </summary>
        public IReadOnlyList<ItemUnitPropertyDto> Properties { get; init; } = System.Array.Empty<ItemUnitPropertyDto>();
    }

    /// <summary>One property of an item unit, flagged like <see cref="ItemPropertyDto"/>.</summary>
    public sealed record ItemUnitPropertyDto
    {
        public int Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public string Value { get; init; } = string.Empty;
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public PropertyDataType DataType { get; init; }
        public bool IsCalculated { get; init; }
        public bool IsCustomized { get; init; }
        public bool IsItemLevel { get; init; }
        public bool IsPricing { get; init; }
    }
}
