/*
 * Manages the property references of calculations: whether a property name comes from an item's
 * categories, attaching a referenced item or template property to a calculation, evaluating an
 * expression template against a calculation, and listing a calculation's references. Each action
 * gets the signed-in user from _userManager, and each lookup of an item, property or calculation
 * filters by that user's OrganizationId, so other organizations' records read as not found.
 * AddPropertyReference turns the request's ids into one ItemProperty, built in memory for template
 * properties, fills in the missing fields and hands them to
 * _calculationService.AddPropertyReferenceWithDirectionMerge. EvaluateExpression puts the
 * requested template into the calculation's Expression while the service builds a value
 * expression, then restores it and evaluates the result with ExpressionEngine.
 */
using Flex.Data;
using Flex.Models;
using Flex.Models.Extensions;
using Flex.Services;
using Flex.ViewModels.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    public partial class CalculationsController : Controller
    {
        /// <summary>
        /// Returns JSON whose isCategoryProperty is true when any category of the item has an
        /// effective property (from _categoryService) with this exact name. An unknown item gives
        /// 404, and an item with no categories gives false. Any exception becomes a 500 with a
        /// generic message.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> VerifyCategoryProperty(int itemId, string propertyName)
        {
            try
            {
                var user = await _userManager.GetUserAsync(User);
                // The organization filter makes an item of another organization look the same as a
                // missing id.
                var item = await _context.Items
                    .Include(i => i.Categories)
                    .FirstOrDefaultAsync(i => i.Id == itemId && i.OrganizationId == user.OrganizationId);
                    
                if (item == null)
                {
                    return NotFound(new { success = false, error = "Item not found" });
                }
                
                // If there are no categories, return false immediately
                if (item.Categories == null || !item.Categories.Any())
                {
                    return Json(new { success = true, isCategoryProperty = false });
                }
                
                // Check if this property name exists in any of the item's categories
                bool isCategoryProperty = false;
                // Each category needs its own service call, so the loop stops at the first match
                // and skips the categories after it.
                foreach (var category in item.Categories)
                {
                    var effectiveProperties = await _categoryService.GetEffectivePropertiesAsync(category.Id);
                    // String == is ordinal and case-sensitive, so "Weight" does not match
                    // "weight".
                    if (effectiveProperties.Any(p => p.PropertyName == propertyName))
                    {
                        isCategoryProperty = true;
                        break;
                    }
                }
                
                // Only this response echoes propertyName; the no-category response above leaves it
                // out.
                return Json(new { 
                    success = true, 
                    isCategoryProperty = isCategoryProperty,
                    propertyName = propertyName
                });
            }
            catch (Exception ex)
            {
                // Exception details go only to the log; the client gets a fixed message.
                _logger.LogError(ex, "Error verifying category property");
                return StatusCode(500, new { success = false, error = "Error verifying category property" });
            }
        }

        /// <summary>
        /// Does the same check as VerifyCategoryProperty but returns a bool and takes the user as a
        /// parameter. AddPropertyReference uses it to detect instance references. A missing item, a
        /// null category list or an empty one all give false.
        /// </summary>
        private async Task<bool> IsCategoryPropertyByName(int itemId, string propertyName, ApplicationUser user)
        {
            var item = await _context.Items
                .Include(i => i.Categories)
                .FirstOrDefaultAsync(i => i.Id == itemId && i.OrganizationId == user.OrganizationId);
                
            if (item == null || item.Categories == null || !item.Categories.Any())
            {
                return false;
            }
            
            // Check if this property name exists in any of the item's categories
            foreach (var category in item.Categories)
            {
                var effectiveProperties = await _categoryService.GetEffectivePropertiesAsync(category.Id);
                if (effectiveProperties.Any(p => p.PropertyName == propertyName))
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Resolves the referenced property, fills in the IsInstanceReference and PropertyRefId
        /// values the caller left out, and returns the service's result as JSON. Validation
        /// failures return HTTP 200 with success false, not an error status.
        /// </summary>
        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> AddPropertyReference([FromBody] AddPropertyReferenceRequest request)
        {
            if (request == null)
            {
                _logger.LogError("Invalid expression or parameters");
                return Json(new { success = false, error = "Invalid request parameters" });
            }
            
            // Defaults are filled in before anything else so the service call always receives an
            // order index.
            request.OrderIndex ??= 0;
            
            try
            {
                _logger.LogInformation("Adding property reference to calculation {CalculationId}", request.CalculationId);

                // The null check comes before the calculation query because that query reads
                // user.OrganizationId.
                var user = await _userManager.GetUserAsync(User);
                if (user == null)
                {
                    return Json(new { success = false, error = "User not authenticated" });
                }
                // A calculation belongs to the user's organization through either its instance
                // property's item or its template property's template. When neither matches, the
                // response is "Calculation not found".
                var calculation = await _context.PropertyCalculations
                    .Include(c => c.Property)
                    .ThenInclude(p => p.Item)
                    .Include(c => c.TemplateProperty)
                    .ThenInclude(tp => tp.ItemTemplate)
                    .FirstOrDefaultAsync(c => c.Id == request.CalculationId &&
                        ((c.Property != null && c.Property.Item.OrganizationId == user.OrganizationId) ||
                         (c.TemplateProperty != null && c.TemplateProperty.ItemTemplate.OrganizationId == user.OrganizationId)));

                if (calculation == null)
                {
                    return Json(new { success = false, error = "Calculation not found" });
                }

                // The referenced property may come as ReferencedPropertyId (the request's own name for
                // it); a template calculation references a property of its template.
                var referencedId = request.PropertyId is > 0 ? request.PropertyId : request.ReferencedPropertyId;
                // Example: PropertyId 0 and ReferencedPropertyId 42 give referencedId 42, because
                // `is > 0` fails for null, zero or negative values. A template calculation
                // (ItemTemplatePropertyId set) then takes 42 as TemplatePropertyId, unless that
                // was already given. An instance calculation overwrites PropertyId with 42.
                if (calculation.ItemTemplatePropertyId.HasValue) request.TemplatePropertyId ??= referencedId;
                else request.PropertyId = referencedId;

                // Determine which ID to use to find the property, prioritizing TemplatePropertyId
                ItemProperty? referencedInstanceProperty = null; 
                // Zero means unresolved; the check further down rejects the request while this is
                // still 0.
                int resolvedInstanceId = 0; 

                // Check both possible property reference properties
                if (request.TemplatePropertyId.HasValue && request.TemplatePropertyId.Value > 0) 
                {
                    _logger.LogInformation("Start of AddPropertyReference - finding template property with ID: {TemplatePropertyId}", 
                        request.TemplatePropertyId.Value);
                    
                    // Try to find the property by the template property ID
                    _logger.LogInformation("Using TemplatePropertyPath lookup for ID: {TemplatePropertyId}", request.TemplatePropertyId.Value);
                      // The template property must belong to a template of the user's
                      // organization.
                      var refTemplateProperty = await _context.ItemTemplateProperties
                        .Include(tp => tp.ItemTemplate)
                        .FirstOrDefaultAsync(tp => tp.Id == request.TemplatePropertyId.Value &&
                            tp.ItemTemplate.OrganizationId == user.OrganizationId);

                    if (refTemplateProperty != null)
                    {
                        _logger.LogInformation("Found template property by ID: {TemplatePropertyId} (Name: {TemplatePropertyName}, Value: {TemplatePropertyValue})",
                            refTemplateProperty.Id, refTemplateProperty.PropertyName, refTemplateProperty.PropertyValue);

                        // Create a temporary ItemProperty that mimics the template property
                        // This is used for reference handling but isn't saved to the database
                        _logger.LogInformation("Creating temporary ItemProperty from template property");
                        // Example: template property 7 gives Id 1000007. That Id only shows up in
                        // logs: the service receives 7 through resolvedInstanceId as
                        // referencedTemplateId, and 0 as the item property id. The placeholder
                        // Item with Id 0 is never used on this path, because template requests
                        // skip the category check below.
                        referencedInstanceProperty = new ItemProperty 
                        {
                            Id = refTemplateProperty.Id + 1000000, // Create a unique ID that won't conflict with item properties
                            PropertyName = refTemplateProperty.PropertyName,
                            PropertyValue = refTemplateProperty.PropertyValue,
                            Item = new Item { Id = 0 } // Placeholder - this won't be saved
                        };
                        _logger.LogInformation("Created temporary ItemProperty with ID {Id} for template property {TemplateId}", 
                            referencedInstanceProperty.Id, refTemplateProperty.Id);
                        
                        // Keep track of the actual template ID for use in storing metadata
                        resolvedInstanceId = refTemplateProperty.Id;
                        // ResolvedId keeps the id the caller asked for; it is used only in log
                        // messages.
                        request.ResolvedId = request.TemplatePropertyId.Value;
                    }
                    else
                    {
                        _logger.LogWarning("Template property not found in ItemTemplateProperties for TemplatePropertyId: {Id}", request.TemplatePropertyId.Value);
                    }
                }
                else if (request.PropertyId.HasValue && request.PropertyId.Value > 0)
                {
                    _logger.LogInformation("Start of AddPropertyReference - finding property with ID: {PropertyId}, string ID: {PropertyRefId}", 
                        request.PropertyId.Value, request.PropertyRefId ?? "null");
                    
                    _logger.LogInformation("Using PropertyId lookup for ID: {PropertyId}", request.PropertyId.Value);                    
                    // The lookup includes Item so the category check below can read the owning
                    // item's id.
                    referencedInstanceProperty = await _context.ItemProperties
                        .Include(p => p.Item)
                        .FirstOrDefaultAsync(p => p.Id == request.PropertyId.Value && 
                            p.Item.OrganizationId == user.OrganizationId);
                    // This is set before the null check, so a failed lookup still leaves a nonzero
                    // id. The resolution check rejects that case because the property itself is
                    // null.
                    resolvedInstanceId = request.PropertyId.Value; // Set as fallback

                    if (referencedInstanceProperty != null)
                    {                        _logger.LogInformation("Found property by ID: {PropertyId} (Name: {PropertyName}, Value: {PropertyValue})",
                            referencedInstanceProperty.Id, referencedInstanceProperty.PropertyName, referencedInstanceProperty.PropertyValue);
                        
                        resolvedInstanceId = referencedInstanceProperty.Id;
                        request.ResolvedId = request.PropertyId.Value;
                    }
                    else
                    {
                        _logger.LogWarning("Property not found by ID with organization restriction. PropertyId: {PropertyId}", request.PropertyId.Value);
                    }
                }
                
                // Also reached when neither TemplatePropertyId nor PropertyId was positive and
                // neither branch ran.
                if (resolvedInstanceId == 0 || referencedInstanceProperty == null) {
                    _logger.LogWarning("Failed to resolve property for PropertyId={PropertyId}, TemplatePropertyId={TemplatePropertyId}", 
                        request.PropertyId, request.TemplatePropertyId);
                    return Json(new { success = false, error = "Referenced property (instance or template) could not be resolved." });
                }

                _logger.LogInformation("Adding property reference: CalculationId={CalculationId}, ResolvedId={ResolvedId}, ResolvedName={ResolvedName}",
                    request.CalculationId, request.ResolvedId?.ToString() ?? "0", referencedInstanceProperty.PropertyName);

                // From here on, any request with a TemplatePropertyId value is passed to the
                // service as a template reference: item property id 0 and resolvedInstanceId as
                // referencedTemplateId.
                var isTemplateProperty = request.TemplatePropertyId.HasValue; 

                // Detection runs only for instance references the caller did not already flag. The
                // flag becomes true when the property's name matches an effective property of one
                // of its item's categories.
                if (!request.IsInstanceReference && !isTemplateProperty)
                {
                    // The item id comes from the Item loaded with the property; 0 stands in when
                    // Item is null, and then the lookup finds no item and returns false.
                    bool isReferencingCategoryProperty = referencedInstanceProperty != null && await IsCategoryPropertyByName(
                        referencedInstanceProperty.Item?.Id ?? 0,
                        referencedInstanceProperty.PropertyName, user);
                    request.IsInstanceReference = isReferencingCategoryProperty;
                    _logger.LogInformation($"Auto-detected instance reference as {request.IsInstanceReference} for property {referencedInstanceProperty.PropertyName}");
                }

                _logger.LogInformation("Before CalculationService.AddPropertyReference call - ResolvedId: {ResolvedId}, PropertyRefId: {PropertyRefId}", 
                    request.ResolvedId?.ToString() ?? "null", request.PropertyRefId ?? "null");
                  
                // If no propertyRefId has been specified, auto-generate one
                if (string.IsNullOrEmpty(request.PropertyRefId))
                {
                    // The suffix depends on the name's last character: "SKU" ends in uppercase and
                    // gives "SKUValue", while "Width" gives "Width Value". An empty name makes
                    // Last() throw, and the outer catch turns that into an error response.
                    var lastChar = referencedInstanceProperty.PropertyName.Last();
                    if (char.IsUpper(lastChar))
                    {
                        request.PropertyRefId = $"{referencedInstanceProperty.PropertyName}Value";
                    }
                    else
                    {
                        request.PropertyRefId = $"{referencedInstanceProperty.PropertyName} Value";
                    }
                    
                    _logger.LogInformation("Auto-generated propertyRefId: {PropertyRefId} from property name", request.PropertyRefId);
                }
                
                // Use the enhanced method that supports merging directional references
                var result = await _calculationService.AddPropertyReferenceWithDirectionMerge(
                    calculationId: request.CalculationId,
                    referencedItemPropertyId: isTemplateProperty ? 0 : resolvedInstanceId,
                    referencedPropertyName: referencedInstanceProperty.PropertyName,
                    referencedPropertyValue: referencedInstanceProperty.PropertyValue,                    propertyRefId: request.PropertyRefId,
                    direction: request.Direction,
                    orderIndex: request.OrderIndex ?? 0,
                    hierarchyPath: request.HierarchyPath,
                    referencedTemplateId: isTemplateProperty ? resolvedInstanceId : (int?)null,
                    usePrevious: request.UsePrevious,
                    useInitialCount: request.UseInitialCount);

                // When the result is not successful, its Code is logged, or "Unknown" if it has
                // none.
                _logger.LogInformation("AddPropertyReferenceWithDirectionMerge completed with success code: {Code}", result.Success ? "Success" : result.Code ?? "Unknown");

                // The service result is serialized as-is, so its own fields make up the response
                // shape.
                return Json(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding property reference");
                // Unlike the other actions, this returns the raw exception message to the client.
                return Json(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Evaluates a client-supplied expression template with the references of a calculation
        /// from the user's organization, and returns the decimal result as a string. An empty
        /// template returns "0" without touching the database.
        /// </summary>
        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> EvaluateExpression([FromBody] EvaluateExpressionRequest request)
        {
            try
            {
                var user = await _userManager.GetUserAsync(User);
                if (user == null)
                {
                    return Json(new { success = false, error = "User not authenticated" });
                }

                _logger.LogInformation($"Evaluating expression: {request.ExpressionTemplate} for calculation: {request.CalculationId}");
                
                if (string.IsNullOrEmpty(request.ExpressionTemplate))
                {
                    return Json(new { success = true, result = "0" });
                }
                
                // Matches a single id, and the organization check covers both the instance and the
                // template ownership paths.
                var calculation = await _context.PropertyCalculations
                    .Include(c => c.Property)
                    .ThenInclude(p => p.Item)
                    .Include(c => c.TemplateProperty)
                    .ThenInclude(tp => tp.ItemTemplate)
                    .Where(c => c.Id == request.CalculationId &&
                        ((c.Property != null && c.Property.Item.OrganizationId == user.OrganizationId) ||
                         (c.TemplateProperty != null && c.TemplateProperty.ItemTemplate.OrganizationId == user.OrganizationId)))
                    .OrderBy(c => c.Priority)
                    .FirstOrDefaultAsync();
                
                // A calculation that has neither an instance nor a template property loaded is
                // treated as not found.
                if (calculation == null || (calculation.Property == null && calculation.TemplateProperty == null))
                {
                    return Json(new { success = false, error = "Calculation or property not found" });
                }
                
                // Determine if this is a template calculation
                bool isTemplateCalculation = calculation.ItemTemplatePropertyId.HasValue;
                
                // Only the navigation that matches the kind of calculation is loaded: referenced
                // template properties for template calculations, referenced item properties
                // otherwise.
                if (isTemplateCalculation)
                {
                    await _context.Entry(calculation)
                    .Collection(c => c.PropertyReferences)
                    .Query()
                    .Include(r => r.ReferencedTemplateProperty)
                    .LoadAsync();
                }
                else
                {
                    await _context.Entry(calculation)
                    .Collection(c => c.PropertyReferences)
                    .Query()
                    .Include(r => r.ReferencedProperty)
                    .LoadAsync();
                }                
                decimal result;
                
                if (isTemplateCalculation)
                {
                    Console.WriteLine("");
                    Console.WriteLine("=== EvaluateExpression for Template ===");
                    // This inner catch reports "Evaluation error:" plus the message. The instance
                    // path has no such catch, so its failures reach the outer catch.
                    try {
                        // Use the requested expression template, falling back to the calculation's expression
                        string expressionTemplate = !string.IsNullOrEmpty(request.ExpressionTemplate) 
                            ? request.ExpressionTemplate 
                            : calculation.Expression;
                        // Temporarily set the Expression property to our template
                        string originalExpression = calculation.Expression;
                        
                        // BuildValueExpressionAsync takes the whole calculation rather than a
                        // string, so the template has to travel in Expression. This action never
                        // calls SaveChanges.
                        calculation.Expression = expressionTemplate;
                        
                        // Build the expression using the expression template
                        string valueExpression = await _calculationService.BuildValueExpressionAsync(calculation);
                        
                        // Restore the original expression
                        calculation.Expression = originalExpression;
                        
                        // The Console lines write to standard output, separate from the _logger
                        // output.
                        Console.WriteLine("ValueExpression to evaluate: '" + valueExpression + "'");
                        
                        // Create an expression engine and evaluate
                        var expressionEngine = new ExpressionEngine(_calculationService);
                        // The built expression string is evaluated directly, here and on the
                        // instance path below.
                        result = await expressionEngine.EvaluateMathExpressionAsync(valueExpression);
                        
                        Console.WriteLine($"Result: {result}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("ERROR: " + ex.Message);
                        Console.WriteLine("Stack trace: " + ex.StackTrace);
                        _logger.LogError(ex, "Error evaluating template expression");
                        return Json(new { success = false, error = "Evaluation error: " + ex.Message });
                    }
                    finally
                    {
                        // The closing banner is printed on success and on failure, including after
                        // the catch's return.
                        Console.WriteLine("======================================");
                        Console.WriteLine("");
                    }
                }
                else
                {
                    // The request's template is swapped in for the build only, as for a template.
                    string originalExpression = calculation.Expression;
                    // Uses the same swap-build-restore order as the template path, with the
                    // request's template put in directly.
                    calculation.Expression = request.ExpressionTemplate;
                    string valueExpression = await _calculationService.BuildValueExpressionAsync(calculation);
                    calculation.Expression = originalExpression;
                    result = await new ExpressionEngine(_calculationService).EvaluateMathExpressionAsync(valueExpression);
                }
                
                // decimal.ToString() uses the current culture, so a result like 2.5 may be sent as
                // "2,5".
                return Json(new { success = true, result = result.ToString(), originalExpression = request.ExpressionTemplate });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error evaluating expression");
                // Here the response keeps a fixed error text and puts the exception message in
                // details.
                return Json(new { success = false, error = "Could not evaluate expression", details = ex.Message });
            }
        }

        /// <summary>
        /// Lists a calculation's references with refreshed display names and hierarchy paths, plus
        /// the calculation's stored expression.
        /// </summary>
        [HttpGet]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> GetCalculationReferences(int calculationId)
        {
            try
            {
                var user = await _userManager.GetUserAsync(User);
                if (user == null)
                {
                    return Json(new { success = false, error = "User not authenticated" });
                }

                _logger.LogInformation($"Getting calculation references for calculation {calculationId}");

                // Both reference navigations are loaded together with their owning item or
                // template, so the helpers below and the projection can read them without more
                // queries.
                var calculation = await _context.PropertyCalculations
                    .Include(c => c.Property)
                    .ThenInclude(p => p.Item)
                    .Include(c => c.TemplateProperty)
                    .ThenInclude(tp => tp.ItemTemplate)
                    .Include(c => c.PropertyReferences)
                    .ThenInclude(r => r.ReferencedProperty)
                    .ThenInclude(p => p.Item)
                    .Include(c => c.PropertyReferences)
                    .ThenInclude(r => r.ReferencedTemplateProperty)
                    .ThenInclude(tp => tp.ItemTemplate)
                    .Where(c => c.Id == calculationId &&
                        ((c.Property != null && c.Property.Item.OrganizationId == user.OrganizationId) ||
                         (c.TemplateProperty != null && c.TemplateProperty.ItemTemplate.OrganizationId == user.OrganizationId)))
                    .OrderBy(c => c.Priority)
                    .FirstOrDefaultAsync();

                if (calculation == null)
                {
                    return Json(new { success = false, error = "Calculation not found" });
                }

                // The full list is passed with each reference to BuildReferenceDisplayName, so a
                // name can take the other references into account.
                var allReferences = calculation.PropertyReferences.ToList();

                // Refresh hierarchy paths and display names for every reference
                foreach (var reference in calculation.PropertyReferences)
                {
                    // Only instance references get their hierarchy path rebuilt; template
                    // references keep the HierarchyPath already stored. These changes are made on
                    // tracked entities but are not saved here.
                    if (reference.ReferencedProperty != null)
                    {
                        reference.HierarchyPath = await BuildHierarchyPath(reference);
                    }
                    reference.DisplayName = BuildReferenceDisplayName(reference, allReferences);
                }

                // propertyId is the item property id, or else the template property id. value
                // falls back to "0" when neither property is loaded, and direction is sent as the
                // enum name.
                var response = new
                {
                    success = true,
                    references = calculation.PropertyReferences.Select(r => new
                    {
                        id = r.Id,
                        displayName = r.DisplayName,
                        propertyId = r.ReferencedPropertyId ?? r.ReferencedTemplatePropertyId,
                        value = r.ReferencedProperty?.PropertyValue ?? r.ReferencedTemplateProperty?.PropertyValue ?? "0",
                        direction = r.Direction.ToString(),
                        orderIndex = r.OrderIndex,
                        hierarchyPath = r.HierarchyPath
                    }),
                    expression = calculation.Expression
                };

                return Json(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting calculation references");
                // As in AddPropertyReference, the exception message goes to the client.
                return Json(new { success = false, error = ex.Message });
            }
        }
    }
}
