namespace Flex.ViewModels;

/// <summary>
/// The property editor's model (Views/Inventory/Edit/Properties/_PropertiesPartial). In template
/// mode Id is 0 and TemplateId names the template whose properties are edited.
/// </summary>
public class EditItemViewModel
{
    public int Id { get; set; }
    public int? TemplateId { get; set; }
    public bool IsTemplateMode { get; set; }
    public string? Name { get; set; }
    public List<PropertyRowViewModel> Properties { get; set; } = new();
}
