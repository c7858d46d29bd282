using Microsoft.AspNetCore.Mvc.Rendering;

namespace Flex.ViewModels
{
    /// <summary>
    /// Body of the UpdateCalculations endpoints: Calculations/UpdateCalculations recalculates one item
    /// (ItemId); BundleTemplates/UpdateCalculations re-evaluates one template item (TemplateId, ItemIndex)
    /// with the posted property values.
    /// </summary>
    public class UpdateCalculationsViewModel
    {
        public int ItemId { get; set; }
        public int TemplateId { get; set; }
        public int ItemIndex { get; set; }
        public Dictionary<string, string>? PropertyValues { get; set; }
    }

    /// <summary>Body of BundleTemplates/SaveCalculation: the expression of one property of one template item.</summary>
    public class SaveCalculationViewModel
    {
        public int TemplateId { get; set; }
        public int ItemIndex { get; set; }
        public string PropertyName { get; set; } = string.Empty;
        public string? Expression { get; set; }
    }

    /// <summary>The BundleTemplates/Instantiate form: which template, where, how many, and the items' property values.</summary>
    public class InstantiateBundleViewModel
    {
        public int TemplateId { get; set; }
        public string? TemplateName { get; set; }
        public int? LocationId { get; set; }
        public int BundleQuantity { get; set; } = 1;
        public List<BundleTemplateItemViewModel> Items { get; set; } = new();
        public List<SelectListItem> Locations { get; set; } = new();
    }

    /// <summary>The parent template of a composite template structure (BundleTemplatesController.CompositeTemplateStructure).</summary>
    public class BundleTemplateHierarchyViewModel
    {
    }
}
