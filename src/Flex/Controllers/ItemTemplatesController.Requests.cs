/*
 * Plain data classes that carry the inputs for item template operations: replacing pricing
 * properties, linking similar templates, renaming properties or changing their value or data type,
 * finalizing a draft, and filtering the template list. The partial controller declaration adds no
 * members. Initializers supply defaults when a value is not set.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using System.Text.Json;

namespace Flex.Controllers
{
    public partial class ItemTemplatesController : Controller
    {
    }

    public class UpdatePricingPropertiesRequest
    {
        public int ItemTemplateId { get; set; }
        /// <summary>
        /// Starts as an empty list, so a request with no properties holds zero updates rather than
        /// null.
        /// </summary>
        public List<PropertyUpdateDto> Properties { get; set; } = new List<PropertyUpdateDto>();
    }

    public class PropertyUpdateDto
    {
        public string Name { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        /// <summary>
        /// The data type is a free string defaulting to "Text", while
        /// ChangeTemplatePropertyDataTypeRequest uses the PropertyDataType enum.
        /// </summary>
        public string DataType { get; set; } = "Text";
    }

    public class AddSimilarItemRequest
    {
        public int ItemTemplateId { get; set; }
        public int SimilarItemTemplateId { get; set; }
        /// <summary>
        /// When not set, a link defaults to type "Substitute", score 0.5 and, for new links,
        /// bidirectional true.
        /// </summary>
        public string SimilarityType { get; set; } = "Substitute";
        public decimal SimilarityScore { get; set; } = 0.5m;
        public string Notes { get; set; } = string.Empty;
        public bool IsBidirectional { get; set; } = true;
    }

    public class UpdateSimilarItemRequest
    {
        public int SimilarityId { get; set; }
        public string SimilarityType { get; set; } = "Substitute";
        public decimal SimilarityScore { get; set; } = 0.5m;
        public string Notes { get; set; } = string.Empty;
    }

    public class UpdateTemplatePropertyNameRequest
    {
        public int PropertyId { get; set; }
        public int TemplateId { get; set; }
        public string NewName { get; set; } = string.Empty;
    }

    public class ChangeTemplatePropertyValueRequest
    {
        public int PropertyId { get; set; }
        public string NewValue { get; set; } = string.Empty;
    }

    public class ChangeTemplatePropertyDataTypeRequest
    {
        public int PropertyId { get; set; }
        public PropertyDataType NewDataType { get; set; }
        public int TemplateId { get; set; }
    }

    public class FinalizeDraftRequest
    {
        public int TemplateId { get; set; }
        /// <summary>
        /// Name and Description have no initializer, so unlike the other strings here they stay
        /// null when not supplied.
        /// </summary>
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Nullable, so a missing category stays null rather than zero.
        /// </summary>
        public int? CategoryId { get; set; }
    }

    /// <summary>Body of ListTemplates: an empty or missing list filters nothing.</summary>
    public class TemplateListFilter
    {
        public List<int>? CategoryIds { get; set; }
        public List<int>? LocationIds { get; set; }
    }
}
