using Flex.Models;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Microsoft.EntityFrameworkCore.Storage;
using Flex.ViewModels.Requests;
using Flex.ViewModels.Items;

namespace Flex.Services
{
    public interface ICalculationService
    {
        // Methods for ID-based calculations
        Task<PropertyCalculation> GetCalculationWithReferencesAsync(int calculationId);
        /// <summary>
        /// Two renderings of one calculation: one for display and one for evaluation.
        /// </summary>
        Task<string> BuildDisplayExpressionAsync(PropertyCalculation calculation);
        Task<string> BuildValueExpressionAsync(PropertyCalculation calculation);
        /// <summary>
        /// Property references are keyed by Guid, while calculations are keyed by int id.
        /// </summary>
        Task<CalculationPropertyReference> GetPropertyReferenceAsync(Guid referenceId);
        Task<bool> RemovePropertyReferenceAsync(Guid referenceId);
        Task<CalculationPropertyReference> AddPropertyReferenceAsync(AddPropertyReferenceRequest request);
        /// <summary>
        /// Adds a reference the way the calculation editor asks for it, or returns the calculation's
        /// existing reference to the same property in the same direction.
        /// </summary>
        Task<CalculationReferenceResult> AddPropertyReferenceWithDirectionMerge(int calculationId, int referencedItemPropertyId,
            string referencedPropertyName, string? referencedPropertyValue, string? propertyRefId, PropertyReferenceDirection direction,
            int orderIndex, string? hierarchyPath, int? referencedTemplateId, bool usePrevious, bool useInitialCount);
        Task SaveCalculationExpressionAsync(int calculationId, string expression);
        /// <summary>
        /// context and transaction are optional, so callers can evaluate inside their own context
        /// and open transaction.
        /// </summary>
        Task<decimal> EvaluateCalculationAsync(PropertyCalculation calculation, ApplicationDbContext? context = null, IDbContextTransaction? transaction = null);
        /// <summary>
        /// Returns a string result, unlike the decimal evaluations, and accepts a cancellation
        /// token.
        /// </summary>
        Task<string> EvaluateTemplateCalculationAsync(PropertyCalculation calculation, ApplicationDbContext? context = null, CancellationToken ct = default);
        Task<decimal> EvaluateExpressionByIdsAsync(string expressionTemplate, List<CalculationPropertyReference> propertyReferences, ItemProperty property, ApplicationDbContext? context = null);
        Task<IEnumerable<decimal>> ResolveComponentValuesAsync(string propertyName, Item parentItem);
        Task<decimal> GetReferenceValueAsync(string type, string key, int organizationId);
        /// <summary>
        /// Synchronous check that returns the errors found in an expression.
        /// </summary>
        IEnumerable<string> GetExpressionErrors(string expression);
        /// <summary>
        /// contextItem is the item the function is evaluated against.
        /// </summary>
        Task<decimal> EvaluateMathFunctionAsync(string functionName, IEnumerable<decimal> arguments, Item contextItem);
        ILogger<T> GetLogger<T>();
        Task<Item?> GetItemAsync(int itemId);
        /// <summary>
        /// True when the template property carries a calculation (its Calculations must be loaded).
        /// </summary>
        bool IsCalculatedProperty(ItemTemplateProperty property);
        /// <summary>
        /// The expression of the property's calculation, enabled ones first; null when it has none.
        /// </summary>
        string? GetCalculationExpression(ItemTemplateProperty property);
    }
}
