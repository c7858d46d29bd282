using Flex.ViewModels;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Collections.Generic;

namespace Flex.Services
{
    /// <summary>
    /// Provides a specialized model binder for BundleTemplateItemViewModel properties
    /// to handle dynamic form fields properly.
    /// </summary>
    public class BundleTemplatePropertyModelBinderProvider : IModelBinderProvider
    {
        public IModelBinder? GetBinder(ModelBinderProviderContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // Only the Properties member of BundleTemplateItemViewModel, typed as
            // List<ItemPropertyViewModel>, gets the custom binder; all three checks must match.
            if (context.Metadata.ModelType == typeof(List<ItemPropertyViewModel>) &&
                context.Metadata.ContainerType == typeof(BundleTemplateItemViewModel) &&
                context.Metadata.PropertyName == "Properties")
            {
                // A new binder per match; it keeps no state between requests.
                return new BundleTemplatePropertyModelBinder();
            }

            // Not our specific property type, use default binding
            return null;
        }
    }
}
