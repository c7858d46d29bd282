using Microsoft.AspNetCore.Mvc.ModelBinding;
using Flex.ViewModels;

namespace Flex.Services;

/// <summary>
/// Custom model binder for PropertyValueInput that always returns a string value
/// </summary>
public class PropertyValueModelBinder : IModelBinder
{
    public Task BindModelAsync(ModelBindingContext bindingContext)
    {
        if (bindingContext == null)
        {
            throw new ArgumentNullException(nameof(bindingContext));
        }

        // Get the value from the value provider
        var valueProviderResult = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);
        // A missing value binds as an empty string rather than failing, so the model always gets a
        // non-null string.
        var value = valueProviderResult.FirstValue ?? string.Empty;

        // Always return success with whatever string value we got
        bindingContext.Result = ModelBindingResult.Success(value);

        return Task.CompletedTask;
    }
}

/// <summary>
/// Model binder provider that handles PropertyValueInput model binding
/// </summary>
public class PropertyValueModelBinderProvider : IModelBinderProvider
{
    public IModelBinder? GetBinder(ModelBinderProviderContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // Check if this is a bundle template context
        var isBundleContext = context.Metadata.ContainerType != null &&
                             (context.Metadata.ContainerType == typeof(BundleTemplateViewModel) ||
                              context.Metadata.ContainerType.Name.Contains("BundleTemplate"));

        // Only string properties whose name contains "PropertyValue" inside a bundle template
        // container use this binder. Returning null lets the other providers handle everything
        // else.
        if (isBundleContext && context.Metadata.ModelType == typeof(string) &&
            context.Metadata.Name.Contains("PropertyValue"))
        {
            return new PropertyValueModelBinder();
        }

        return null;
    }
}
