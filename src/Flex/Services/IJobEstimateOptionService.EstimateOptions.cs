using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    /// <summary>
    /// Service for managing estimate options (Good/Better/Best pricing)
    /// </summary>
    public interface IJobEstimateOptionService
    {
        #region Option CRUD

        /// <summary>
        /// Gets an option by ID
        /// </summary>
        Task<JobEstimateOption?> GetOptionAsync(int optionId);

        /// <summary>
        /// Gets an option with its line items
        /// </summary>
        Task<JobEstimateOption?> GetOptionWithItemsAsync(int optionId);

        /// <summary>
        /// Gets all options for a job
        /// </summary>
        Task<List<JobEstimateOption>> GetOptionsForJobAsync(int jobId);

        /// <summary>
        /// Creates a new estimate option for a job
        /// </summary>
        Task<JobEstimateOption> CreateOptionAsync(int jobId, string name, string? description = null);

        /// <summary>
        /// Updates an option's details
        /// </summary>
        Task<JobEstimateOption?> UpdateOptionAsync(int optionId, string name, string? description, bool isRecommended);

        /// <summary>
        /// Deletes an option and all its line items
        /// </summary>
        Task<bool> DeleteOptionAsync(int optionId);

        /// <summary>
        /// Duplicates an option with all its line items
        /// </summary>
        Task<JobEstimateOption?> DuplicateOptionAsync(int optionId, string newName);

        /// <summary>
        /// Reorders options
        /// </summary>
        Task ReorderOptionsAsync(int jobId, List<int> optionIds);

        #endregion

        #region Line Item Management

        /// <summary>
        /// Adds a material line item to an option
        /// </summary>
        Task<JobEstimateOptionMaterial?> AddMaterialAsync(
            int optionId,
            int? itemTemplateId,
            string description,
            int quantity,
            decimal unitCost,
            decimal unitPrice,
            decimal discountPercent = 0,
            string? notes = null);

        /// <summary>
        /// Updates a material line item
        /// </summary>
        Task<JobEstimateOptionMaterial?> UpdateMaterialAsync(
            int materialId,
            int? itemTemplateId,
            string description,
            int quantity,
            decimal unitCost,
            decimal unitPrice,
            decimal discountPercent,
            string? notes);

        /// <summary>
        /// Deletes a material line item
        /// </summary>
        Task<bool> DeleteMaterialAsync(int materialId);

        /// <summary>
        /// Adds a labor line item to an option
        /// </summary>
        Task<JobEstimateOptionLabor?> AddLaborAsync(
            int optionId,
            int? laborRateId,
            string description,
            decimal estimatedHours,
            decimal employeeCostRate,
            decimal customerRate,
            decimal overheadFactor = 1.0m,
            string? notes = null);

        /// <summary>
        /// Updates a labor line item
        /// </summary>
        Task<JobEstimateOptionLabor?> UpdateLaborAsync(
            int laborId,
            int? laborRateId,
            string description,
            decimal estimatedHours,
            decimal employeeCostRate,
            decimal customerRate,
            decimal overheadFactor,
            string? notes);

        /// <summary>
        /// Deletes a labor line item
        /// </summary>
        Task<bool> DeleteLaborAsync(int laborId);

        /// <summary>
        /// Adds a custom charge to an option
        /// </summary>
        Task<JobEstimateOptionCharge?> AddChargeAsync(
            int optionId,
            string name,
            string? description,
            decimal price,
            decimal cost = 0);

        /// <summary>
        /// Updates a custom charge
        /// </summary>
        Task<JobEstimateOptionCharge?> UpdateChargeAsync(
            int chargeId,
            string name,
            string? description,
            decimal price,
            decimal cost);

        /// <summary>
        /// Deletes a custom charge
        /// </summary>
        Task<bool> DeleteChargeAsync(int chargeId);

        #endregion

        #region Option Selection

        /// <summary>
        /// Selects an option and puts the job into contingent mode
        /// </summary>
        Task<bool> SelectOptionAsync(int jobId, int optionId, string userId);

        /// <summary>
        /// Checks if customer can still select an option (within timeframe)
        /// </summary>
        Task<bool> CanSelectOptionAsync(int jobId);

        /// <summary>
        /// Enables multiple options for a job (disables contingent mode)
        /// </summary>
        Task EnableMultipleOptionsAsync(int jobId);

        /// <summary>
        /// Disables multiple options for a job (enables contingent mode)
        /// </summary>
        Task DisableMultipleOptionsAsync(int jobId);

        #endregion

        #region Move Operations

        /// <summary>
        /// Moves a job item to an estimate option (for A/B/C scenarios)
        /// </summary>
        Task<JobEstimateOptionMaterial?> MoveJobItemToOptionAsync(int jobItemId, int optionId);

        /// <summary>
        /// Moves a labor item to an estimate option
        /// </summary>
        Task<JobEstimateOptionLabor?> MoveLaborItemToOptionAsync(int laborItemId, int optionId);

        /// <summary>
        /// Moves a custom charge to an estimate option
        /// </summary>
        Task<JobEstimateOptionCharge?> MoveCustomChargeToOptionAsync(int chargeId, int optionId);

        /// <summary>
        /// Moves all job items (materials, labor, custom charges) to an estimate option.
        /// Used when enabling A/B/C estimates to move existing items to Option A.
        /// </summary>
        Task<int> MoveAllJobItemsToOptionAsync(int jobId, int optionId);

        /// <summary>
        /// Moves an option material back to the job as a regular job item
        /// </summary>
        Task<JobItem?> MoveOptionMaterialToJobAsync(int optionMaterialId);

        /// <summary>
        /// Moves an option labor back to the job as a regular labor item
        /// </summary>
        Task<LaborItem?> MoveOptionLaborToJobAsync(int optionLaborId);

        /// <summary>
        /// Moves an option charge back to the job as a regular custom charge
        /// </summary>
        Task<CustomCharge?> MoveOptionChargeToJobAsync(int optionChargeId);

        /// <summary>
        /// Moves an option material to a different estimate option
        /// </summary>
        Task<JobEstimateOptionMaterial?> MoveOptionMaterialToOptionAsync(int optionMaterialId, int targetOptionId);

        /// <summary>
        /// Moves an option labor to a different estimate option
        /// </summary>
        Task<JobEstimateOptionLabor?> MoveOptionLaborToOptionAsync(int optionLaborId, int targetOptionId);

        /// <summary>
        /// Moves an option charge to a different estimate option
        /// </summary>
        Task<JobEstimateOptionCharge?> MoveOptionChargeToOptionAsync(int optionChargeId, int targetOptionId);

        #endregion
    }
}
