/*
 * Builds the HTML for one editable property row as a string from a single PropertyRowViewModel.
 * RenderCompletePropertyRow calls the name, value, data type and remove-button renderers and lays
 * their fragments out in Bootstrap columns of widths 3, 2, 5 and 2, which fill the 12-column row.
 * The same three flags recur throughout: being inherited, having dependents and having a
 * calculation each lock parts of the row and choose its tooltip text. Data attributes carry the
 * property id, index and flags, so client-side script can find and act on each control.
 */
using System.Net;
using Flex.Helpers;
using Flex.Models;
using Flex.ViewModels;
namespace Flex.Services;

public class EditPropertyPartialRenderService : IEditPropertyPartialRenderService
{
    public string RenderCompletePropertyRow(PropertyRowViewModel model)
    {
        // The fragments are built in this order but placed in the markup as name, data type,
        // value, remove. The order of the calls doesn't matter, since each renderer only reads the
        // model.
        string nameHtml = RenderNameInput(model);
        string valueHtml = RenderCompleteValueSection(model);
        string dataTypeHtml = RenderDataTypeSelectSection(model);
        string removeButtonHtml = RenderRemoveButtonSection(model);

        // Booleans are lowercased so the attributes read "true" or "false". Dependency names are
        // comma-joined before encoding, so dependents A and B give data-dependencies="A,B".
        return $@"
            <div class=""row mb-2 property-row {(model.IsInherited ? " inherited-property" : "")}
                {(model.Dependencies.Count > 0 ? " has-dependents" : "")}""
                 data-property-id=""{model.Id}""
                 data-is-inherited=""{model.IsInherited.ToString().ToLower()}""
                 data-is-dropdown=""{model.IsDropdownProperty.ToString().ToLower()}""
                 data-dependencies=""{WebUtility.HtmlEncode(string.Join(",", model.Dependencies))}"">

                {nameHtml}
                {dataTypeHtml}
                {valueHtml}
                {removeButtonHtml}
            </div>";
    }

    public string RenderNameInput(PropertyRowViewModel model)
    {
        string disabled = model.IsInherited ? "disabled" : "";
        string inheritedClass = model.IsInherited ? " inherited-property-name" : "";
        // Inherited wins over the calculation hint: an inherited property that also has a
        // calculation only gets the cannot-be-renamed tooltip. The calculation tooltip also needs
        // ReferencedProperties to be non-null.
        string tooltip = model.IsInherited
            ? @"title=""This property is inherited and cannot be renamed"" data-bs-toggle=""tooltip"""
            : model.HasCalculation && model.ReferencedProperties != null
                ? $@"title=""This property has a calculation that references properties: {WebUtility.HtmlEncode(string.Join(", ", model.ReferencedProperties))}"" data-bs-toggle=""tooltip"""
                : "";

        // The input shows the display form of the name, while data-original-name keeps the raw
        // model name, so the page has both.
        var displayName = PropertyDisplayHelper.GetDisplayName(model.Name);

        // The Customized badge is rendered under the input only for overwritten values.
        string customizedBadge = model.IsOverwritten
            ? @"<span class=""badge bg-warning text-dark customized-badge mt-1""
                        data-bs-toggle=""tooltip""
                        title=""This value was customized here and no longer updates automatically from its template's options."">
                        <i class=""fas fa-thumbtack me-1""></i>Customized</span>"
            : "";

        return $@"
            <div class=""col-md-3 property-name-section"">
                <input type=""text""
                    class=""form-control property-name-input{inheritedClass}""
                    name=""PropertyName""
                    placeholder=""Property Name""
                    value=""{WebUtility.HtmlEncode(displayName)}""
                    {disabled}
                    {tooltip}
                    maxlength=""100""
                    data-property-id=""{model.Id}""
                    data-property-index=""{model.Index}""
                    data-original-name=""{WebUtility.HtmlEncode(model.Name)}""
                    data-inherited=""{model.IsInherited.ToString().ToLower()}""
                    required />
                {customizedBadge}
                </div>";
    }
    public string RenderDataTypeSelectSection(PropertyRowViewModel model)
    {
        // Data type is locked when any one of the three conditions holds. The tooltip below checks
        // them in the same order, so only the first matching reason is shown.
        string dataTypeDisabled = model.IsInherited ||
            model.Dependencies.Any() ||
            model.HasCalculation
            ? "disabled" : "";
        string tooltipAttribute = model.IsInherited
            ? @"title=""This property is inherited and cannot change data type"" data-bs-toggle=""tooltip"""
            : model.Dependencies.Any()
                ? $@"title=""This property has 1 or more dependents ({WebUtility.HtmlEncode(string.Join(", ", model.Dependencies))}) and cannot change data type"" data-bs-toggle=""tooltip"""
                : model.HasCalculation
                    ? @"title=""This property has a calculation set and cannot change data type"" data-bs-toggle=""tooltip"""
                    : "";
        string inheritedClass = model.IsInherited ? " inherited-property-datatype" : "";

        // There is one option per PropertyDataType member: the value is its integer form and the
        // text is its member name, and the model's current type is marked selected.
        var dataTypes = Enum.GetValues(typeof(PropertyDataType)).Cast<PropertyDataType>();
        var options = dataTypes.Select(dataType => $@"
                <option value=""{(int)dataType}"" {(dataType == model.DataType ? "selected" : "")}>
                    {dataType}
                </option>");

        // The select's name carries the row index, so index 3 gives Properties[3].DataType and
        // each row's choice posts as its own indexed field.
        string dataTypeHtml = $@"
                <div class=""col-md-2 property-datatype-section"">
                    <select class=""form-select property-datatype-select{inheritedClass}"" 
                            name=""Properties[{model.Index}].DataType"" 
                            data-property-id=""{model.Id}""
                            data-property-index=""{model.Index}"" 
                            {dataTypeDisabled} 
                            {tooltipAttribute}
                            required>
                                {string.Join("\n", options)}
                    </select>
                </div>";

        return dataTypeHtml;
    }
    /// <summary>
    /// Renders the complete property value section including input and action buttons
    /// </summary>
    public string RenderCompleteValueSection(PropertyRowViewModel model)
    {
        // The action button may be an empty string, which leaves the value input alone in the
        // container.
        string valueInput = RenderValueInput(model);
        string actionButton = RenderActionButton(model);

        return $@"
                <div class=""col-md-5 property-value-section"">
                    <div class=""d-flex property-value-container"">
                     <span class=""col-md-11 align-items-center"">
                        {valueInput}
                        </span>
                        {actionButton}
                    </div>
                </div>
            ";
    }

    /// <summary>
    /// Renders the appropriate value input based on data type
    /// </summary>
    public string RenderValueInput(PropertyRowViewModel model)
    {
        // Use the strategy pattern to render the property value
        return PropertyValueRenderStrategyFactory.RenderPropertyValue(model);
    }

    /// <summary>
    /// Renders the action button (e.g., calculator button) for the property
    /// </summary>
    private string RenderActionButton(PropertyRowViewModel model)
    {
        // Category properties are checked first, so a category property of type Number still gets
        // the lock badge rather than a calculator button.
        if (model.IsCategoryProperty)
        {
            return $@"
                        <span class=""col-md-1 align-items-center justify-content-center""
                            title=""Category-derived properties can't have a calculation set"" data-bs-toggle=""tooltip"">
                            <span class=""disabled btn bg-secondary text-white"" >
                                <i class=""fas fa-lock""></i>
                            </span>
                        </span>";
        }
        if (model.DataType == PropertyDataType.Number)
        {
            // Determine button color based on calculation status
            string calculateButtonColor;
            // A null Calculation is checked before IsEnabled is read, so a property with no
            // calculation falls through to the outlined default.
            if (model.Calculation != null && model.Calculation.IsEnabled)
            {
                calculateButtonColor = "btn-success"; // Green for enabled calculation
            }
            else if (model.Calculation != null && !model.Calculation.IsEnabled)
            {
                calculateButtonColor = "btn-warning"; // Orange for disabled calculation
            }
            else
            {
                calculateButtonColor = "btn-outline-primary"; // Default blue for no calculation
            }

            return $@"
                <span class=""col-md-1 align-items-center justify-content-center"">
                    <button class=""btn {calculateButtonColor} calculate-btn""
                        type=""button""
                        data-property-index=""{model.Index}""
                        data-is-dropdown=""{model.IsDropdownProperty.ToString().ToLower()}"">
                        <i class=""fas fa-calculator""></i>
                    </button>
                    </span>";
        }
        // Any other data type gets no button, so the value section holds only the input.
        return string.Empty;
    }

    public string RenderRemoveButtonSection(PropertyRowViewModel model)
    {
        // Cost and Unit Price are matched case-insensitively, so a property named "unit price" is
        // also mandatory.
        bool isMandatory = model.Name.Equals("Cost", StringComparison.OrdinalIgnoreCase) ||
                          model.Name.Equals("Unit Price", StringComparison.OrdinalIgnoreCase);
        bool isProtected = model.IsInherited || model.Dependencies.Any() || isMandatory;

        string removeButtonDisabled = isProtected ? "disabled" : "";
        string inheritedClass = model.IsInherited ? " inherited-property-remove-btn" : "";

        // The lock icon uses the same three conditions as the disabled state, so it appears
        // exactly when the button is disabled.
        bool isLocked = model.IsInherited || model.Dependencies.Any() || isMandatory;
        string lockIconHTML = isLocked ? @"<span class=""text-white""
                          data-bs-toggle=""tooltip"">
                        <i class=""fas fa-lock""></i>
                    </span>" : "";

        // The tooltips take precedence in this order: mandatory, then inherited, then dependents.
        // For example, an inherited Cost property shows the required-property message.
        string removeButtonTooltip = isMandatory
            ? "Cost and Unit Price are required properties and cannot be removed"
            : model.IsInherited
                ? "Inherited properties can't be removed"
                : model.Dependencies.Count > 0
                    ? "Dependent properties can't be removed"
                    : "Remove Property";

        // The tooltip sits on the wrapping div rather than on the button, and disabled is written
        // both as a class and as the HTML attribute.
        return $@"
                <div class=""col-md-2 remove-button-section""  title=""{removeButtonTooltip}"" data-bs-toggle=""tooltip"">
                    <button class=""align-items-center btn w-100 d-flex justify-content-between btn-danger remove-property-btn{inheritedClass} {removeButtonDisabled}""
                        type=""button""
                        data-property-index=""{model.Index}""

                        {removeButtonDisabled}>
                            {lockIconHTML}
                            Remove
                        <i class="" fas fa-trash-alt""></i>
                    </button>
                </div>";
    }
}
