using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Service for managing job estimate options (A/B/C pricing scenarios)
    /// </summary>
    public interface IJobEstimateOptionService
    {
        // ========== Option CRUD ==========

        /// <summary>
        /// Gets a single option by ID with all items
        /// </summary>
        Task<JobEstimateOption?> GetOptionAsync(int optionId);

        /// <summary>
        /// Gets an option with all its items loaded
        /// </summary>
        Task<JobEstimateOption?> GetOptionWithItemsAsync(int optionId);

        /// <summary>
        /// Gets all options for a job
        /// </summary>
        Task<List<JobEstimateOption>> GetOptionsForJobAsync(int jobId);

        /// <summary>
        /// Creates a new option for a job
        /// </summary>
        Task<JobEstimateOption> CreateOptionAsync(int jobId, string name, string? description = null);

        /// <summary>
        /// Updates an existing option
        /// </summary>
        Task<JobEstimateOption?> UpdateOptionAsync(int optionId, string name, string? description, bool isRecommended);

        /// <summary>
        /// Deletes an option and all its items
        /// </summary>
        Task<bool> DeleteOptionAsync(int optionId);

        /// <summary>
        /// Duplicates an option with all its items
        /// </summary>
        Task<JobEstimateOption?> DuplicateOptionAsync(int optionId, string newName);

        /// <summary>
        /// Reorders options
        /// </summary>
        Task ReorderOptionsAsync(int jobId, List<int> optionIds);

        // ========== Material Operations ==========

        /// <summary>
        /// Adds a material to an option
        /// </summary>
        Task<JobEstimateOptionMaterial> AddMaterialAsync(int optionId, int? itemTemplateId, string description,
            int quantity, decimal unitCost, decimal unitPrice, decimal discountPercent = 0, string? notes = null);

        /// <summary>
        /// Updates a material
        /// </summary>
        Task<JobEstimateOptionMaterial?> UpdateMaterialAsync(int materialId, int? itemTemplateId, string description,
            int quantity, decimal unitCost, decimal unitPrice, decimal discountPercent, string? notes);

        /// <summary>
        /// Deletes a material
        /// </summary>
        Task<bool> DeleteMaterialAsync(int materialId);

        // ========== Labor Operations ==========

        /// <summary>
        /// Adds labor to an option
        /// </summary>
        Task<JobEstimateOptionLabor> AddLaborAsync(int optionId, int? laborRateId, string description,
            decimal estimatedHours, decimal employeeCostRate, decimal customerRate, decimal overheadFactor = 1.0m, string? notes = null);

        /// <summary>
        /// Updates labor
        /// </summary>
        Task<JobEstimateOptionLabor?> UpdateLaborAsync(int laborId, int? laborRateId, string description,
            decimal estimatedHours, decimal employeeCostRate, decimal customerRate, decimal overheadFactor, string? notes);

        /// <summary>
        /// Deletes labor
        /// </summary>
        Task<bool> DeleteLaborAsync(int laborId);

        // ========== Custom Charge Operations ==========

        /// <summary>
        /// Adds a custom charge to an option
        /// </summary>
        Task<JobEstimateOptionCharge> AddChargeAsync(int optionId, string name, string? description, decimal price, decimal cost = 0m);

        /// <summary>
        /// Updates a charge
        /// </summary>
        Task<JobEstimateOptionCharge?> UpdateChargeAsync(int chargeId, string name, string? description, decimal price, decimal cost);

        /// <summary>
        /// Deletes a charge
        /// </summary>
        Task<bool> DeleteChargeAsync(int chargeId);

        // ========== Option Selection ==========

        /// <summary>
        /// Selects an option for a job (copies to live job)
        /// </summary>
        Task<bool> SelectOptionAsync(int jobId, int optionId, string userId);

        /// <summary>
        /// Checks if option selection is allowed for a job
        /// </summary>
        Task<bool> CanSelectOptionAsync(int jobId);

        // ========== Multiple Options Toggle ==========

        /// <summary>
        /// Enables multiple options mode for a job
        /// </summary>
        Task EnableMultipleOptionsAsync(int jobId);

        /// <summary>
        /// Disables multiple options mode for a job (deletes all options)
        /// </summary>
        Task DisableMultipleOptionsAsync(int jobId);

        // ========== Moving Items Between Options ==========

        /// <summary>
        /// Moves a JobItem to an option (copies data, deletes original)
        /// </summary>
        Task<JobEstimateOptionMaterial?> MoveJobItemToOptionAsync(int jobItemId, int optionId);

        /// <summary>
        /// Moves a LaborItem to an option (copies data, deletes original)
        /// </summary>
        Task<JobEstimateOptionLabor?> MoveLaborItemToOptionAsync(int laborItemId, int optionId);

        /// <summary>
        /// Moves a CustomCharge to an option (copies data, deletes original)
        /// </summary>
        Task<JobEstimateOptionCharge?> MoveCustomChargeToOptionAsync(int chargeId, int optionId);

        /// <summary>
        /// Moves all job items to an option
        /// </summary>
        Task<int> MoveAllJobItemsToOptionAsync(int jobId, int optionId);

        // ========== Moving Items FROM Options to Job (converts to draft) ==========

        /// <summary>
        /// Moves an estimate option material to the job's regular items.
        /// Converts back to draft (task-based) pricing since we're leaving the option context.
        /// </summary>
        Task<JobItem?> MoveOptionMaterialToJobAsync(int optionMaterialId);

        /// <summary>
        /// Moves an estimate option labor item to the job's regular labor items.
        /// Converts back to draft (calculator-based) pricing.
        /// </summary>
        Task<LaborItem?> MoveOptionLaborToJobAsync(int optionLaborId);

        /// <summary>
        /// Moves an estimate option charge to the job's regular custom charges.
        /// Converts back to draft (calculator-based) pricing.
        /// </summary>
        Task<CustomCharge?> MoveOptionChargeToJobAsync(int optionChargeId);

        // ========== Moving Items Between Options ==========

        /// <summary>
        /// Moves an estimate option material from one option to another.
        /// </summary>
        Task<JobEstimateOptionMaterial?> MoveOptionMaterialToOptionAsync(int optionMaterialId, int targetOptionId);

        /// <summary>
        /// Moves an estimate option labor item from one option to another.
        /// </summary>
        Task<JobEstimateOptionLabor?> MoveOptionLaborToOptionAsync(int optionLaborId, int targetOptionId);

        /// <summary>
        /// Moves an estimate option charge from one option to another.
        /// </summary>
        Task<JobEstimateOptionCharge?> MoveOptionChargeToOptionAsync(int optionChargeId, int targetOptionId);
    }
}
