using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Flex.Services;

/// <summary>
/// Interface for rendering edit property partial components as HTML strings.
/// </summary>
public interface IEditPropertyPartialRenderService
{
    /// <summary>
    /// Renders the complete property row (name + data type select + value input + remove button).
    /// </summary>
    string RenderCompletePropertyRow(PropertyRowViewModel model);

    /// <summary>
    /// Renders just the name input section.
    /// </summary>
    string RenderNameInput(PropertyRowViewModel model);

    /// <summary>
    /// Renders just the data type select section.
    /// </summary>
    string RenderDataTypeSelectSection(PropertyRowViewModel model);

    /// <summary>
    /// Renders the complete value section with the appropriate input based on the data type.
    /// </summary>
    string RenderCompleteValueSection(PropertyRowViewModel model);

    /// <summary>
    /// Renders just the value input section with the appropriate input control.
    /// </summary>
    string RenderValueInput(PropertyRowViewModel model);

    /// <summary>
    /// Renders just the remove button section.
    /// </summary>
    string RenderRemoveButtonSection(PropertyRowViewModel model);
}
