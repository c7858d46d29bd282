using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Strategy interface for rendering property value inputs based on data type.
/// Each property data type has its own strategy implementation.
/// </summary>
public interface IPropertyValueRenderStrategy
{
    /// <summary>
    /// Gets the data type this strategy handles.
    /// </summary>
    PropertyDataType DataType { get; }
    
    /// <summary>
    /// Renders the value input control for this data type.
    /// </summary>
    string RenderInput(PropertyRowViewModel model);
    
    /// <summary>
    /// Determines if this strategy can render the specified data type.
    /// </summary>
    bool CanRender(PropertyDataType dataType);
}
