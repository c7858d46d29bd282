namespace Flex.Services
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Flex.Data;
    using Flex.Models;
    using Flex.ViewModels.Requests;
    using Microsoft.EntityFrameworkCore.Storage;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Expressions are kept with reference GUIDs and shown with values; evaluation yields decimals
    /// and may join a caller's context and transaction.
    /// </summary>
    public interface ICalculationService
    {
        /// <summary>
        /// Gets a calculation with all property references and related data
        /// </summary>
        /// <param name="calculationId">The calculation ID</param>
        /// <returns>The calculation with references</returns>
        Task<PropertyCalculation> GetCalculationWithReferencesAsync(int calculationId);

        /// <summary>
        /// Builds a display expression with actual values for an item
        /// </summary>
        /// <param name="calculation">The calculation</param>
        /// <returns>A display expression</returns>
        Task<string> BuildDisplayExpressionAsync(PropertyCalculation calculation);

        /// <summary>
        /// Builds a value expression with GUIDs for an item using saved references
        /// </summary>
        /// <param name="calculation">The calculation</param>
        /// <returns>A value expression</returns>
        Task<string> BuildValueExpressionAsync(PropertyCalculation calculation);

        /// <summary>
        /// Gets a property reference by GUID
        /// </summary>
        /// <param name="referenceId">The reference GUID</param>
        /// <returns>The property reference</returns>
        Task<CalculationPropertyReference?> GetPropertyReferenceAsync(Guid referenceId);

        /// <summary>
        /// Removes a property reference by ID
        /// </summary>
        /// <param name="referenceId">The reference ID</param>
        /// <returns>True if removed, false if not found</returns>
        Task<bool> RemovePropertyReferenceAsync(Guid referenceId);

        /// <summary>
        /// Adds a property reference to a calculation
        /// </summary>
        /// <param name="request">The request containing property reference details</param>
        /// <returns>The added property reference</returns>
        Task<CalculationPropertyReference> AddPropertyReferenceAsync(AddPropertyReferenceRequest request);

        /// <summary>
        /// Saves an expression to a calculation
        /// </summary>
        /// <param name="calculationId">The calculation ID</param>
        /// <param name="expression">The expression to save</param>
        /// <returns>A task representing the asynchronous operation</returns>
        Task SaveCalculationExpressionAsync(int calculationId, string expression);

        /// <summary>
        /// Evaluates a calculation
        /// </summary>
        /// <param name="calculation">The calculation to evaluate</param>
        /// <param name="context">Optional database context to use</param>
        /// <param name="transaction">Optional transaction to use if available</param>
        /// <returns>The evaluated result</returns>
        Task<decimal> EvaluateCalculationAsync(PropertyCalculation calculation, ApplicationDbContext context = null,
            IDbContextTransaction transaction = null);

        /// <summary>
        /// Evaluates an expression template using references from the database
        /// </summary>
        /// <param name="expressionTemplate">The expression template to evaluate</param>
        /// <param name="propertyReferences">The property references to use</param>
        /// <param name="property">The property being calculated</param>
        /// <param name="context">Optional database context to use</param>
        /// <returns>The evaluated result</returns>
        Task<decimal> EvaluateExpressionByIdsAsync(string expressionTemplate,
            List<CalculationPropertyReference> propertyReferences,
            ItemProperty property, ApplicationDbContext context = null);

        /// <summary>
        /// Resolves the component values for a property name from the item hierarchy based on container items
        /// </summary>
        /// <param name="propertyName">The property name to resolve (e.g., "price")</param>
        /// <param name="parentItem">The parent item to search from</param>
        /// <returns>Collection of decimal values found</returns>
        Task<IEnumerable<decimal>> ResolveComponentValuesAsync(string propertyName, Item parentItem);

        /// <summary>
        /// Gets a reference value from the database
        /// </summary>
        /// <param name="type">The reference type</param>
        /// <param name="key">The reference key</param>
        /// <param name="organizationId">The organization ID</param>
        /// <returns>The reference value</returns>
        Task<decimal> GetReferenceValueAsync(string type, string key, int organizationId);

        /// <summary>
        /// Gets the validation errors for an expression
        /// </summary>
        /// <param name="expression">The expression to check</param>
        /// <returns>The error messages found</returns>
        IEnumerable<string> GetExpressionErrors(string expression);

        /// <summary>
        /// Evaluates a math function with the provided arguments
        /// </summary>
        /// <param name="functionName">The name of the function to evaluate</param>
        /// <param name="arguments">Collection of evaluated arguments for the function</param>
        /// <param name="contextItem">The item that provides context for property lookups</param>
        /// <returns>The result of the math function</returns>
        Task<decimal> EvaluateMathFunctionAsync(string functionName,
            IEnumerable<decimal> arguments, Item contextItem);

        /// <summary>
        /// Exposes a typed logger so callers evaluating expressions can log under their own
        /// category; it is the only member here that is not async.
        /// </summary>
        ILogger<T> GetLogger<T>();

        /// <summary>
        /// Gets an item by ID.
        /// </summary>
        /// <param name="itemId">Item ID</param>
        /// <returns>The item or null</returns>
        Task<Item> GetItemAsync(int itemId);
    }
}
