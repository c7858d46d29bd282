using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Builds List&lt;ItemPropertyViewModel&gt; straight from raw form keys for one bundle item,
    /// accepting either parallel arrays or indexed Properties[i] fields.
    /// </summary>
    public class BundleTemplatePropertyModelBinder : IModelBinder
    {
        public async Task BindModelAsync(ModelBindingContext bindingContext)
        {
            if (bindingContext == null)
            {
                throw new ArgumentNullException(nameof(bindingContext));
            }

            // Get the model name
            var modelName = bindingContext.ModelName;
            
            // Add more diagnostic logging
            var logger = bindingContext.HttpContext.RequestServices.GetService<ILogger<BundleTemplatePropertyModelBinder>>();
            logger.LogInformation("BundleTemplatePropertyModelBinder executing for model name: {ModelName}", modelName);
            
            // We'll manually parse the form data for this property
            var properties = new List<ItemPropertyViewModel>();
            // The model starts as an empty list, so unrecognised model names still bind
            // successfully to an empty list.
            bindingContext.Model = properties;

            // Make sure we have a valid HttpContext
            var httpContext = bindingContext.HttpContext;
            var request = httpContext.Request;
            var formCollection = await request.ReadFormAsync();

            // Based on the model name, which indicates which item we're working with
            int itemIndex = -1;
            
            // Parse the model name to get the item index, e.g. Items[0].Properties
            var match = Regex.Match(modelName, @"Items\[(\d+)\]\.Properties");
            // Only names of the form Items[n].Properties give an item index; anything else leaves
            // -1 and skips all parsing.
            if (match.Success && match.Groups.Count > 1)
            {
                // On overflow TryParse sets itemIndex to 0, which then matches item 0's fields.
                int.TryParse(match.Groups[1].Value, out itemIndex);
            }

            // If we have a valid item index, try to extract the property values
            if (itemIndex >= 0)
            {
                // Look for indexed property fields based on Razor's naming convention
                var fieldNames = formCollection.Keys
                    .Where(k => k == $"Items[{itemIndex}].PropertyNames[]" || 
                           (k.StartsWith($"Items[{itemIndex}].Properties[") && 
                            k.EndsWith("].Name")))
                    .ToList();
                
                // A PropertyNames[] key appears once however many values it holds, so the array
                // form counts as one field.
                logger.LogInformation("Found {Count} property name fields for item {ItemIndex}", fieldNames.Count, itemIndex);
                
                // First try the array approach with PropertyNames[] and PropertyValues[]
                foreach (var fieldName in fieldNames)
                {
                    string valueFieldName;
                    int propertyIndex = -1;
                    
                    if (fieldName == $"Items[{itemIndex}].PropertyNames[]")
                    {
                        // Array approach - there will be a corresponding PropertyValues[] field
                        valueFieldName = $"Items[{itemIndex}].PropertyValues[]";
                        // In the array form every name is read with the value and id at the same position.
                        propertyIndex = properties.Count;
                        var arrayNames = formCollection[fieldName];
                        var arrayValues = formCollection[valueFieldName];
                        var arrayIds = formCollection[$"Items[{itemIndex}].PropertyIds[]"];
                        for (int i = 0; i < arrayNames.Count; i++)
                        {
                            int? arrayId = null;
                            if (arrayIds.Count > i && int.TryParse(arrayIds[i], out int aid) && aid > 0)
                            {
                                arrayId = aid;
                            }
                            string arrayValue = arrayValues.Count > i ? arrayValues[i] : "";
                            properties.Add(new ItemPropertyViewModel
                            {
                                Id = arrayId,
                                PropertyName = arrayNames[i],
                                PropertyValue = arrayValue
                            });
                            logger.LogInformation("Added property to model: {Name}={Value} (ID: {Id})", 
                                arrayNames[i], arrayValue, arrayId);
                        }
                        continue;
                    }
                    else
                    {
                        // Indexed approach - extract the property index from the name
                        // e.g. Items[0].Properties[2].Name
                        var indexMatch = Regex.Match(fieldName, @"Properties\[(\d+)\]");
                        if (!indexMatch.Success || indexMatch.Groups.Count <= 1)
                        {
                            continue;
                        }
                        int.TryParse(indexMatch.Groups[1].Value, out propertyIndex);
                        // Maps Properties[i].Name to Properties[i].Value by text replacement of
                        // ".Name".
                        valueFieldName = fieldName.Replace(".Name", ".Value");
                    }
                    
                    // Fields with a negative index or no submitted value are skipped.
                    if (propertyIndex >= 0 && 
                        formCollection.TryGetValue(fieldName, out var nameValues) && 
                        nameValues.Count > 0)
                    {
                        string propertyName = nameValues[0];
                        // A missing value field yields an empty string, not null.
                        string propertyValue = "";
                        
                        // Get the corresponding property value
                        if (formCollection.TryGetValue(valueFieldName, out var valueValues) && 
                            valueValues.Count > 0)
                        {
                            propertyValue = valueValues[0];
                        }
                        
                        // Look for the corresponding property ID if available (optional)
                        int? propertyId = null;
                        
                        // For array approach, look in PropertyIds[]
                        if (fieldName == $"Items[{itemIndex}].PropertyNames[]")
                        {
                            var idFieldName = $"Items[{itemIndex}].PropertyIds[]";
                            if (formCollection.TryGetValue(idFieldName, out var idValues) && 
                                idValues.Count > propertyIndex) 
                            {
                                // Ids that are not positive integers are left null, marking a new
                                // property.
                                if (int.TryParse(idValues[propertyIndex], out int id) && id > 0)
                                {
                                    propertyId = id;
                                }
                            }
                        }
                        else
                        {
                            // For indexed approach, the ID would be Properties[i].Id
                            var idFieldName = fieldName.Replace(".Name", ".Id");
                            if (formCollection.TryGetValue(idFieldName, out var idValues) && 
                                idValues.Count > 0)
                            {
                                if (int.TryParse(idValues[0], out int id) && id > 0)
                                {
                                    propertyId = id;
                                }
                            }
                        }
                        
                        // Create and add the property
                        var property = new ItemPropertyViewModel
                        {
                            Id = propertyId,
                            PropertyName = propertyName,
                            PropertyValue = propertyValue
                        };
                        
                        properties.Add(property);
                        logger.LogInformation("Added property to model: {Name}={Value} (ID: {Id})", 
                            propertyName, propertyValue, propertyId);
                    }
                }
            }

            // Binding is always reported as successful, even when no properties were found.
            bindingContext.Result = ModelBindingResult.Success(properties);
        }
    }
}
