/*
 * Manages the alternative estimate options of a job and the material, labor and custom-charge
 * lines inside each option, all through one ApplicationDbContext. Option lines are created,
 * edited, duplicated, reordered and moved between options, and job lines are moved into an option
 * or back out to the job. SelectOptionAsync is where an option becomes the job's estimate: it
 * replaces the job's own item, labor and charge lines with copies of the option's lines and copies
 * the option's totals onto the job. The job's HasMultipleOptions flag, SelectedOptionId and
 * SelectedOptionSyncId are kept in step as options are created, deleted or selected. Job items
 * that carry modifier selections are soft deleted together with their selections rather than
 * removed.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public class JobEstimateOptionService : IJobEstimateOptionService
{
    /// <summary>
    /// Every public method that changes data ends by calling SaveChangesAsync on this context,
    /// which writes every change the context is tracking, including any left pending by other code
    /// sharing the same context instance.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ILogger<JobEstimateOptionService> _logger;

    public JobEstimateOptionService(ApplicationDbContext context, ILogger<JobEstimateOptionService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Plain lookup by key with no child collections loaded; returns null when no option has that
    /// id. The update and add methods use it only to confirm the option exists or to change the
    /// option's own fields.
    /// </summary>
    public async Task<JobEstimateOption?> GetOptionAsync(int optionId)
    {
        return await _context.JobEstimateOptions.FirstOrDefaultAsync(o => o.Id == optionId);
    }

    /// <summary>
    /// Loads the option with its three line collections plus each material's item template and each
    /// labor line's labor rate, which SelectOptionAsync and DuplicateOptionAsync need in order to
    /// read the full option; returns null when the id is unknown.
    /// </summary>
    public async Task<JobEstimateOption?> GetOptionWithItemsAsync(int optionId)
    {
        return await _context.JobEstimateOptions
            .Include(o => o.Materials)
                .ThenInclude(m => m.ItemTemplate)
            .Include(o => o.LaborItems)
                .ThenInclude(l => l.LaborRate)
            .Include(o => o.CustomCharges)
            .FirstOrDefaultAsync(o => o.Id == optionId);
    }

    /// <summary>
    /// Returns the job's options in DisplayOrder with their lines loaded but without the template
    /// and rate references; an unknown job gives an empty list.
    /// </summary>
    public async Task<List<JobEstimateOption>> GetOptionsForJobAsync(int jobId)
    {
        return await _context.JobEstimateOptions
            .Include(o => o.Materials)
            .Include(o => o.LaborItems)
            .Include(o => o.CustomCharges)
            .Where(o => o.JobId == jobId)
            .OrderBy(o => o.DisplayOrder)
            .ToListAsync();
    }

    /// <summary>
    /// Appends a new option at the end of the job's option order and switches the job into
    /// multiple-options mode. Throws ArgumentException when the job does not exist, before anything
    /// is added.
    /// </summary>
    public async Task<JobEstimateOption> CreateOptionAsync(int jobId, string name, string? description = null)
    {
        var job = await _context.Jobs.FindAsync(jobId);
        if (job == null)
            throw new ArgumentException("Job not found");

        // The nullable cast makes MaxAsync return null instead of throwing on a job with no
        // options, so the first option gets DisplayOrder 0; with existing orders 0, 1 and 2 the
        // new option gets 3.
        var maxOrder = await _context.JobEstimateOptions
            .Where(o => o.JobId == jobId)
            .MaxAsync(o => (int?)o.DisplayOrder) ?? -1;

        var option = new JobEstimateOption
        {
            JobId = jobId,
            Name = name,
            Description = description,
            DisplayOrder = maxOrder + 1,
            CreatedDate = DateTime.UtcNow
        };

        _context.JobEstimateOptions.Add(option);

        // Enable multiple options on the job if not already enabled
        if (!job.HasMultipleOptions)
        {
            job.HasMultipleOptions = true;
        }

        // The option insert and the job flag change are written by this one call.
        await _context.SaveChangesAsync();

        // option.Id is read after the save, so a store-generated key has been filled in by then.
        _logger.LogInformation("Created estimate option {OptionId} '{Name}' for job {JobId}",
            option.Id, name, jobId);

        return option;
    }

    /// <summary>
    /// Overwrites name, description and the recommended flag; throws ArgumentException for an
    /// unknown option. At most one option per job stays recommended: turning the flag on clears it
    /// on the job's other options, while turning it off leaves the others alone, so a job can end
    /// with no recommended option.
    /// </summary>
    public async Task<JobEstimateOption> UpdateOptionAsync(int optionId, string name, string? description, bool isRecommended)
    {
        var option = await GetOptionAsync(optionId);
        if (option == null)
            throw new ArgumentException("Option not found");

        // If setting as recommended, unset others
        if (isRecommended)
        {
            // Only options currently flagged are loaded, since the rest need no change; they are
            // saved together with this option's changes below.
            var otherOptions = await _context.JobEstimateOptions
                .Where(o => o.JobId == option.JobId && o.Id != optionId && o.IsRecommended)
                .ToListAsync();

            foreach (var other in otherOptions)
            {
                other.IsRecommended = false;
            }
        }

        option.Name = name;
        option.Description = description;
        option.IsRecommended = isRecommended;

        await _context.SaveChangesAsync();

        return option;
    }

    /// <summary>
    /// Returns false for an unknown id. Otherwise removes the option with all its lines, clears the
    /// job's selection if it pointed at this option, and turns off the job's multiple-options flag
    /// when no option remains.
    /// </summary>
    public async Task<bool> DeleteOptionAsync(int optionId)
    {
        // The lines are loaded so they can be removed explicitly below, together with the option.
        var option = await _context.JobEstimateOptions
            .Include(o => o.Materials)
            .Include(o => o.LaborItems)
            .Include(o => o.CustomCharges)
            .FirstOrDefaultAsync(o => o.Id == optionId);
        if (option == null)
            return false;

        var job = await _context.Jobs.FindAsync(option.JobId);

        // If this option is the selected option, clear the selection
        if (job != null && job.SelectedOptionId == optionId)
        {
            // Both the id and the sync id are cleared so neither keeps referring to the deleted
            // option.
            job.SelectedOptionId = null;
            job.SelectedOptionSyncId = null;
        }

        // Remove child items
        _context.JobEstimateOptionCharges.RemoveRange(option.CustomCharges);
        _context.JobEstimateOptionLabors.RemoveRange(option.LaborItems);
        _context.JobEstimateOptionMaterials.RemoveRange(option.Materials);
        _context.JobEstimateOptions.Remove(option);

        // The count below runs against the database, so the deletion must be saved first or the
        // deleted option would still be counted.
        await _context.SaveChangesAsync();

        // Check if job should no longer have multiple options
        var remainingOptions = await _context.JobEstimateOptions
            .Where(o => o.JobId == option.JobId)
            .CountAsync();

        // A second save is needed only for this flag change; when the job row is missing, the flag
        // and the selection are left as they were.
        if (remainingOptions == 0 && job != null)
        {
            job.HasMultipleOptions = false;
            await _context.SaveChangesAsync();
        }

        _logger.LogInformation("Deleted estimate option {OptionId} from job {JobId}",
            optionId, option.JobId);

        return true;
    }

    /// <summary>
    /// Creates a copy of an option, with every line copied, at the end of the job's option order;
    /// throws ArgumentException when the source is unknown.
    /// </summary>
    public async Task<JobEstimateOption> DuplicateOptionAsync(int optionId, string newName)
    {
        var source = await GetOptionWithItemsAsync(optionId);
        if (source == null)
            throw new ArgumentException("Source option not found");

        var maxOrder = await _context.JobEstimateOptions
            .Where(o => o.JobId == source.JobId)
            .MaxAsync(o => (int?)o.DisplayOrder) ?? -1;

        // The copy is never recommended, whatever the source was, and gets DisplayOrder one past
        // the job's current highest, or 0 when the job has no options.
        var newOption = new JobEstimateOption
        {
            JobId = source.JobId,
            Name = newName,
            Description = source.Description,
            DisplayOrder = maxOrder + 1,
            IsRecommended = false,
            CreatedDate = DateTime.UtcNow
        };

        // Copy materials
        foreach (var material in source.Materials)
        {
            // Each line is a new entity added to the new option's collection, so no line is shared
            // with the source; the foreign key to the new option is set by the context when the
            // graph is saved. Line DisplayOrder values are copied unchanged, so the lines keep
            // their relative order.
            newOption.Materials.Add(new JobEstimateOptionMaterial
            {
                ItemTemplateId = material.ItemTemplateId,
                Description = material.Description,
                Quantity = material.Quantity,
                UnitCost = material.UnitCost,
                UnitPrice = material.UnitPrice,
                DiscountPercent = material.DiscountPercent,
                Notes = material.Notes,
                DisplayOrder = material.DisplayOrder
            });
        }

        // Copy labor items
        foreach (var labor in source.LaborItems)
        {
            newOption.LaborItems.Add(new JobEstimateOptionLabor
            {
                LaborRateId = labor.LaborRateId,
                Description = labor.Description,
                EstimatedHours = labor.EstimatedHours,
                EmployeeCostRate = labor.EmployeeCostRate,
                CustomerRate = labor.CustomerRate,
                OverheadFactor = labor.OverheadFactor,
                Notes = labor.Notes,
                DisplayOrder = labor.DisplayOrder
            });
        }

        // Copy custom charges
        foreach (var charge in source.CustomCharges)
        {
            newOption.CustomCharges.Add(new JobEstimateOptionCharge
            {
                Name = charge.Name,
                Description = charge.Description,
                Price = charge.Price,
                Cost = charge.Cost,
                DisplayOrder = charge.DisplayOrder
            });
        }

        // Adding the root option also adds the new lines reached through its collections, and one
        // save writes them all.
        _context.JobEstimateOptions.Add(newOption);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Duplicated option {SourceId} as new option {NewId} '{Name}'",
            optionId, newOption.Id, newName);

        return newOption;
    }

    /// <summary>
    /// Sets each option's DisplayOrder to its index in optionIds. For [7, 3], option 7 gets 0 and
    /// option 3 gets 1. Ids not belonging to the job are skipped, options of the job that are not
    /// listed keep their old value, and an id listed twice ends with its last index.
    /// </summary>
    public async Task ReorderOptionsAsync(int jobId, List<int> optionIds)
    {
        var options = await _context.JobEstimateOptions
            .Where(o => o.JobId == jobId)
            .ToListAsync();

        for (int i = 0; i < optionIds.Count; i++)
        {
            // Options are loaded once and matched in memory, so the loop issues no query per id.
            var option = options.FirstOrDefault(o => o.Id == optionIds[i]);
            if (option != null)
            {
                option.DisplayOrder = i;
            }
        }

        await _context.SaveChangesAsync();
    }

    // ========== Option Item Management ==========

    public async Task<JobEstimateOptionMaterial> AddMaterialAsync(int optionId, int? itemTemplateId, string? description,
        int quantity, decimal unitCost, decimal unitPrice, decimal discountPercent = 0, string? notes = null)
    {
        // Appends a material line to the option; throws ArgumentException when the option does not
        // exist, before anything is added.
        var option = await GetOptionAsync(optionId);
        if (option == null)
            throw new ArgumentException("Option not found");

        // Numbering inside an option starts at 0 through the -1 fallback; with materials ordered 0
        // and 1 the new line gets 2.
        var maxOrder = await _context.JobEstimateOptionMaterials
            .Where(m => m.EstimateOptionId == optionId)
            .MaxAsync(m => (int?)m.DisplayOrder) ?? -1;

        var material = new JobEstimateOptionMaterial
        {
            EstimateOptionId = optionId,
            ItemTemplateId = itemTemplateId,
            Description = description,
            Quantity = quantity,
            UnitCost = unitCost,
            UnitPrice = unitPrice,
            DiscountPercent = discountPercent,
            Notes = notes,
            DisplayOrder = maxOrder + 1
        };

        _context.JobEstimateOptionMaterials.Add(material);
        await _context.SaveChangesAsync();

        return material;
    }

    /// <summary>
    /// Replaces every editable field of the material but leaves its option and DisplayOrder alone;
    /// throws ArgumentException for an unknown id.
    /// </summary>
    public async Task<JobEstimateOptionMaterial> UpdateMaterialAsync(int materialId, int? itemTemplateId, string? description,
        int quantity, decimal unitCost, decimal unitPrice, decimal discountPercent, string? notes)
    {
        var material = await _context.JobEstimateOptionMaterials.FindAsync(materialId);
        if (material == null)
            throw new ArgumentException("Material not found");

        material.ItemTemplateId = itemTemplateId;
        material.Description = description;
        material.Quantity = quantity;
        material.UnitCost = unitCost;
        material.UnitPrice = unitPrice;
        material.DiscountPercent = discountPercent;
        material.Notes = notes;

        await _context.SaveChangesAsync();

        return material;
    }

    /// <summary>
    /// Returns false when the id is unknown, and true after the line is removed and saved.
    /// </summary>
    public async Task<bool> DeleteMaterialAsync(int materialId)
    {
        var material = await _context.JobEstimateOptionMaterials.FindAsync(materialId);
        if (material == null)
            return false;

        _context.JobEstimateOptionMaterials.Remove(material);
        await _context.SaveChangesAsync();

        return true;
    }

    /// <summary>
    /// Follows the same pattern as AddMaterialAsync for labor lines; overheadFactor defaults to 1
    /// when the caller omits it.
    /// </summary>
    public async Task<JobEstimateOptionLabor> AddLaborAsync(int optionId, int? laborRateId, string? description,
        decimal estimatedHours, decimal employeeCostRate, decimal customerRate, decimal overheadFactor = 1m, string? notes = null)
    {
        var option = await GetOptionAsync(optionId);
        if (option == null)
            throw new ArgumentException("Option not found");

        // Labor lines are numbered separately from materials and charges, starting at 0 for the
        // first labor line of the option.
        var maxOrder = await _context.JobEstimateOptionLabors
            .Where(l => l.EstimateOptionId == optionId)
            .MaxAsync(l => (int?)l.DisplayOrder) ?? -1;

        var labor = new JobEstimateOptionLabor
        {
            EstimateOptionId = optionId,
            LaborRateId = laborRateId,
            Description = description,
            EstimatedHours = estimatedHours,
            EmployeeCostRate = employeeCostRate,
            CustomerRate = customerRate,
            OverheadFactor = overheadFactor,
            Notes = notes,
            DisplayOrder = maxOrder + 1
        };

        _context.JobEstimateOptionLabors.Add(labor);
        await _context.SaveChangesAsync();

        return labor;
    }

    /// <summary>
    /// Replaces the labor line's fields except its option and DisplayOrder; throws
    /// ArgumentException when the line is not found.
    /// </summary>
    public async Task<JobEstimateOptionLabor> UpdateLaborAsync(int laborId, int? laborRateId, string? description,
        decimal estimatedHours, decimal employeeCostRate, decimal customerRate, decimal overheadFactor, string? notes)
    {
        var labor = await _context.JobEstimateOptionLabors.FindAsync(laborId);
        if (labor == null)
            throw new ArgumentException("Labor item not found");

        labor.LaborRateId = laborRateId;
        labor.Description = description;
        labor.EstimatedHours = estimatedHours;
        labor.EmployeeCostRate = employeeCostRate;
        labor.CustomerRate = customerRate;
        labor.OverheadFactor = overheadFactor;
        labor.Notes = notes;

        await _context.SaveChangesAsync();

        return labor;
    }

    /// <summary>
    /// Returns false for an unknown id, and true after the line is removed and saved.
    /// </summary>
    public async Task<bool> DeleteLaborAsync(int laborId)
    {
        var labor = await _context.JobEstimateOptionLabors.FindAsync(laborId);
        if (labor == null)
            return false;

        _context.JobEstimateOptionLabors.Remove(labor);
        await _context.SaveChangesAsync();

        return true;
    }

    /// <summary>
    /// Appends a custom charge; cost defaults to 0 when omitted. Throws ArgumentException when the
    /// option is unknown.
    /// </summary>
    public async Task<JobEstimateOptionCharge> AddChargeAsync(int optionId, string name, string? description,
        decimal price, decimal cost = 0m)
    {
        var option = await GetOptionAsync(optionId);
        if (option == null)
            throw new ArgumentException("Option not found");

        // Charge numbering also starts at 0 through the -1 fallback.
        var maxOrder = await _context.JobEstimateOptionCharges
            .Where(c => c.EstimateOptionId == optionId)
            .MaxAsync(c => (int?)c.DisplayOrder) ?? -1;

        var charge = new JobEstimateOptionCharge
        {
            EstimateOptionId = optionId,
            Name = name,
            Description = description,
            Price = price,
            Cost = cost,
            DisplayOrder = maxOrder + 1
        };

        _context.JobEstimateOptionCharges.Add(charge);
        await _context.SaveChangesAsync();

        return charge;
    }

    /// <summary>
    /// Replaces name, description, price and cost; the charge keeps its option and DisplayOrder.
    /// </summary>
    public async Task<JobEstimateOptionCharge> UpdateChargeAsync(int chargeId, string name, string? description,
        decimal price, decimal cost)
    {
        var charge = await _context.JobEstimateOptionCharges.FindAsync(chargeId);
        if (charge == null)
            throw new ArgumentException("Charge not found");

        charge.Name = name;
        charge.Description = description;
        charge.Price = price;
        charge.Cost = cost;

        await _context.SaveChangesAsync();

        return charge;
    }

    /// <summary>
    /// Returns false for an unknown id, and true after the charge is removed and saved.
    /// </summary>
    public async Task<bool> DeleteChargeAsync(int chargeId)
    {
        var charge = await _context.JobEstimateOptionCharges.FindAsync(chargeId);
        if (charge == null)
            return false;

        _context.JobEstimateOptionCharges.Remove(charge);
        await _context.SaveChangesAsync();

        return true;
    }

    // ========== Status Management ==========

    public async Task<bool> CanSelectOptionAsync(int jobId)
    {
        // Returns false for a missing job. Otherwise only the five listed statuses allow a
        // selection, and every other status value returns false.
        var job = await _context.Jobs.FindAsync(jobId);
        if (job == null)
            return false;

        // Can select option if job is not yet complete, fully inspected, or closed
        return job.Status == JobStatus.Created ||
               job.Status == JobStatus.InspectionInProgress ||
               job.Status == JobStatus.Estimated ||
               job.Status == JobStatus.AwaitingOptionSelection ||
               job.Status == JobStatus.Scheduled;
    }

    /// <summary>
    /// Makes the option the job's estimate. Returns false without changing anything when the job is
    /// missing, its status does not allow selection, the option is missing or belongs to another
    /// job, or any option material lacks an item template. Otherwise all the work below is tracked
    /// in memory and written by the single save at the end, so the removals of the old job lines
    /// and the additions of the copied lines go out together.
    /// </summary>
    public async Task<bool> SelectOptionAsync(int jobId, int optionId, string userId)
    {
        // Load job with all collections for modification
        var job = await _context.Jobs
            .Include(j => j.Items)
            .Include(j => j.LaborItems)
            .Include(j => j.CustomCharges)
            .FirstOrDefaultAsync(j => j.Id == jobId);
        if (job == null)
            return false;

        // This looks the job up again by key; FindAsync returns the entity already tracked from
        // the query above, so the status it checks is the one in memory.
        if (!await CanSelectOptionAsync(jobId))
        {
            _logger.LogWarning("Cannot select option for job {JobId} - invalid status {Status}", jobId, job.Status);
            return false;
        }

        // The JobId check stops an option of one job from being copied onto another job.
        var option = await GetOptionWithItemsAsync(optionId);
        if (option == null || option.JobId != jobId)
        {
            _logger.LogWarning("Option {OptionId} not found or doesn't belong to job {JobId}", optionId, jobId);
            return false;
        }

        // A material line with no ItemTemplateId cannot become a job line, so an option holding
        // one is rejected before anything on the job changes.
        if (option.Materials.Any(m => !m.ItemTemplateId.HasValue))
        {
            _logger.LogWarning("Option {OptionId} for job {JobId} has material lines without a template and cannot be selected", optionId, jobId);
            return false;
        }

        // Find the existing job items that have modifier selections within the job's organization
        var mainLineIds = job.Items.Where(i => i.Id > 0).Select(i => i.Id).ToList();
        // Only items with a positive Id are persisted rows that can have selections.
        // IgnoreQueryFilters lets the query also see selections that any global query filters on
        // the context would exclude, and the organization condition keeps the match inside the
        // job's organization. With no persisted items the query is skipped and the set is empty.
        var configuredMainLineIds = mainLineIds.Count == 0
            ? new HashSet<int>()
            : (await _context.JobItemModifierSelections
                .IgnoreQueryFilters()
                .Where(s => mainLineIds.Contains(s.JobItemId) && s.JobItem.Job.OrganizationId == job.OrganizationId)
                .Select(s => s.JobItemId)
                .Distinct()
                .ToListAsync())
                .ToHashSet();

        // Soft delete the job items that have modifier selections
        foreach (var existingItem in job.Items.Where(i => configuredMainLineIds.Contains(i.Id)).ToList())
        {
            // Items with selections stay as cancelled, soft-deleted rows, so their selections keep
            // a parent row to point at.
            existingItem.IsDeleted = true;
            existingItem.Status = JobItemStatus.Cancelled;
        }

        // Soft delete the selections of those items, keeping them as tombstones
        if (configuredMainLineIds.Count > 0)
        {
            // Every selection of those items that this query returns is marked deleted; no
            // selection row is removed.
            var candidateSelections = await _context.JobItemModifierSelections
                .Where(s => configuredMainLineIds.Contains(s.JobItemId))
                .ToListAsync();

            foreach (var selection in candidateSelections)
            {
                selection.IsDeleted = true;
            }
        }

        // Hard delete job items without selections
        _context.JobItems.RemoveRange(job.Items.Where(i => !configuredMainLineIds.Contains(i.Id)));

        // Clear existing labor and charges
        _context.LaborItems.RemoveRange(job.LaborItems);
        // The job's labor lines and charges are hard deleted, with no tombstones, before the
        // option's copies are added.
        _context.CustomCharges.RemoveRange(job.CustomCharges);

        // Copy materials to job items
        foreach (var material in option.Materials)
        {
            // Mark the price as overridden when it differs from the template's unit price
            var isPriceOverridden = false;
            // Example: the template's "Unit Price" property holds "12.50" and the material's
            // UnitPrice is 14, so the line is marked overridden; with 12.50 it is not. A missing
            // property, or a value decimal.TryParse cannot read with the current culture, leaves
            // the flag false. This lookup runs once per material line.
            if (material.ItemTemplateId.HasValue)
            {
                var templateUnitPrice = await _context.ItemTemplateProperties
                    .Where(p => p.ItemTemplateId == material.ItemTemplateId.Value && p.PropertyName == "Unit Price")
                    .Select(p => p.PropertyValue)
                    .FirstOrDefaultAsync();
                isPriceOverridden = templateUnitPrice != null
                    && decimal.TryParse(templateUnitPrice, out var templatePrice)
                    && material.UnitPrice != templatePrice;
            }

            // Options with a material lacking an ItemTemplateId were rejected above, so the 0
            // fallback is never saved.
            var jobItem = new JobItem
            {
                JobId = jobId,
                ItemTemplateId = material.ItemTemplateId ?? 0,
                Quantity = material.Quantity,
                UnitCost = material.UnitCost,
                UnitPrice = material.UnitPrice,
                IsPriceOverridden = isPriceOverridden,
                DiscountPercent = material.DiscountPercent,
                Notes = material.Notes,
                Status = JobItemStatus.Planned
            };
            // Because of the check above, every material reaching this point has a template, so
            // each one becomes a job item.
            if (material.ItemTemplateId.HasValue)
            {
                _context.JobItems.Add(jobItem);
            }
        }

        // Copy labor to labor items
        foreach (var lineInTempTable in option.LaborItems)
        {
            // Labor lines are copied field for field; the option's EmployeeCostRate goes into the
            // job line's EmployeeCost, and each new line starts as Planned.
            var laborItem = new LaborItem
            {
                JobId = jobId,
                LaborRateId = lineInTempTable.LaborRateId,
                Description = lineInTempTable.Description,
                EstimatedHours = lineInTempTable.EstimatedHours,
                EmployeeCost = lineInTempTable.EmployeeCostRate,
                CustomerRate = lineInTempTable.CustomerRate,
                OverheadFactor = lineInTempTable.OverheadFactor,
                Notes = lineInTempTable.Notes,
                Status = LaborItemStatus.Planned
            };
            _context.LaborItems.Add(laborItem);
        }

        // Copy charges to job
        var sortOrderCounter = 0;
        // Charges are copied in DisplayOrder and renumbered from 0, so option orders 1, 4 and 9
        // become SortOrder 0, 1 and 2.
        foreach (var customCharge in option.CustomCharges.OrderBy(c => c.DisplayOrder))
        {
            var charge = new CustomCharge
            {
                JobId = jobId,
                Name = customCharge.Name,
                Description = customCharge.Description,
                Price = customCharge.Price,
                Cost = customCharge.Cost,
                SortOrder = sortOrderCounter++,
                CreatedDate = DateTime.UtcNow
            };
            _context.CustomCharges.Add(charge);
        }

        // Update job totals and selection
        job.EstimatedMaterialCost = option.MaterialCost;
        // The job's totals are taken from the option's own total values rather than recomputed
        // from the copied lines.
        job.MaterialPrice = option.MaterialPrice;
        job.EstimatedLaborCost = option.LaborCost;
        job.LaborPrice = option.LaborPrice;
        job.CustomChargesTotal = option.CustomChargesTotal;

        // Update selected option
        var allOptions = await _context.JobEstimateOptions
            .Where(o => o.JobId == jobId)
            .ToListAsync();

        // Exactly one of the job's options, the chosen one, ends with IsSelected set; every other
        // option of the job is cleared.
        foreach (var o in allOptions)
        {
            o.IsSelected = o.Id == optionId;
        }

        job.SelectedOptionId = optionId;
        // The sync id is taken from the freshly loaded list, which contains the chosen option
        // because its JobId was checked above.
        job.SelectedOptionSyncId = allOptions.FirstOrDefault(o => o.Id == optionId)?.SyncId;
        job.ModifiedBy = userId;
        job.ModifiedDate = DateTime.UtcNow;

        // Update job status if it was awaiting selection
        if (job.Status == JobStatus.AwaitingOptionSelection)
        {
            // Only AwaitingOptionSelection moves on to Estimated; the other statuses that allow a
            // selection are kept.
            job.Status = JobStatus.Estimated;
        }

        // Nothing done above reaches the database before this call.
        await _context.SaveChangesAsync();

        // The counts are the option's line counts, which equal the numbers of lines copied, since
        // every material was checked to have a template.
        _logger.LogInformation("Selected option {OptionId} for job {JobId}, copied {Materials} materials, {Labor} labor items, {Charges} charges",
            optionId, jobId, option.Materials.Count, option.LaborItems.Count, option.CustomCharges.Count);

        return true;
    }

    // ========== Enable/Disable Multiple Options ==========

    public async Task EnableMultipleOptionsAsync(int jobId)
    {
        // Only sets the flag; no option is created, and an unknown job throws ArgumentException.
        var job = await _context.Jobs.FindAsync(jobId);
        if (job == null)
            throw new ArgumentException("Job not found");

        job.HasMultipleOptions = true;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Disable multiple options mode for a job.
    /// Deletes all estimate options and their line items
    /// and clears the selected option.
    /// This resets the job to use the regular materials/labor/charges tables.
    /// </summary>
    public async Task DisableMultipleOptionsAsync(int jobId)
    {
        // All options of the job are loaded with their three line collections so each line can be
        // removed explicitly.
        var job = await _context.Jobs
            .Include(j => j.EstimateOptions)
                .ThenInclude(o => o.Materials)
            .Include(j => j.EstimateOptions)
                .ThenInclude(o => o.LaborItems)
            .Include(j => j.EstimateOptions)
                .ThenInclude(o => o.CustomCharges)
            .FirstOrDefaultAsync(j => j.Id == jobId);

        // An unknown job throws ArgumentException before anything is removed.
        if (job == null)
            throw new ArgumentException("Job not found");

        // Delete all estimate options and their child records
        foreach (var option in job.EstimateOptions.ToList())
        {
            // Lines are removed before their option in this one pass; the job's own item, labor
            // and charge lines are not touched.
            _context.JobEstimateOptionCharges.RemoveRange(option.CustomCharges);
            _context.JobEstimateOptionLabors.RemoveRange(option.LaborItems);
            _context.JobEstimateOptionMaterials.RemoveRange(option.Materials);
            _context.JobEstimateOptions.Remove(option);
        }

        job.HasMultipleOptions = false;
        job.SelectedOptionId = null;
        job.SelectedOptionSyncId = null;

        // The removals and the cleared job fields are written in one save.
        await _context.SaveChangesAsync();
    }

    // ========== Move Items To/From Options ==========

    public async Task<JobEstimateOptionMaterial?> MoveJobItemToOptionAsync(int jobItemId, int optionId)
    {
        // Moves one job item into an option of the same job. Returns null, with nothing changed,
        // when the item is missing or the option is missing or belongs to another job. Only
        // ItemTemplate is loaded with the item, for the description.
        var jobItem = await _context.JobItems
            .Include(ji => ji.ItemTemplate)
            .FirstOrDefaultAsync(ji => ji.Id == jobItemId);

        if (jobItem == null)
            return null;

        var option = await _context.JobEstimateOptions
            .FirstOrDefaultAsync(o => o.Id == optionId && o.JobId == jobItem.JobId);

        if (option == null)
            return null;

        // Here the fallback is 0, so the first material moved into an empty option gets
        // DisplayOrder 1; with a highest of 3 it gets 4.
        var maxOrder = await _context.JobEstimateOptionMaterials
            .Where(m => m.EstimateOptionId == optionId)
            .MaxAsync(m => (int?)m.DisplayOrder) ?? 0;

        // The description comes from the template's name, or "Item" when no template is loaded.
        // The item's status and price-override flag are not carried over.
        var optionMaterial = new JobEstimateOptionMaterial
        {
            EstimateOptionId = optionId,
            ItemTemplateId = jobItem.ItemTemplateId,
            Description = jobItem.ItemTemplate?.Name ?? "Item",
            Quantity = jobItem.Quantity,
            UnitCost = jobItem.UnitCost,
            UnitPrice = jobItem.UnitPrice,
            DiscountPercent = jobItem.DiscountPercent,
            Notes = jobItem.Notes,
            DisplayOrder = maxOrder + 1
        };

        _context.JobEstimateOptionMaterials.Add(optionMaterial);
        // The helper only changes tracked state; the save below writes the new option line and the
        // removal or soft delete together.
        await RemoveJobItemPreservingSelectionTombstonesAsync(jobItem);
        await _context.SaveChangesAsync();

        return optionMaterial;
    }

    /// <summary>
    /// Removes a job item from the job scope. If the item has modifier selections within the
    /// job's organization, the item and its selections are soft deleted and kept as tombstones;
    /// otherwise the item is removed.
    /// </summary>
    private async Task RemoveJobItemPreservingSelectionTombstonesAsync(JobItem jobItem)
    {
        // When the item's Job navigation is loaded, its organization is used directly; otherwise
        // it is read with a query on the item's JobId.
        var jobOrgId = jobItem.Job?.OrganizationId
            ?? await _context.Jobs
                .Where(j => j.Id == jobItem.JobId)
                .Select(j => (int?)j.OrganizationId)
                .FirstOrDefaultAsync();

        // IgnoreQueryFilters makes this check also see selections that any global query filters
        // would exclude, so such selections still cause the item to be kept as a tombstone.
        var existingSelections = await _context.JobItemModifierSelections
            .IgnoreQueryFilters()
            .Where(s => s.JobItemId == jobItem.Id && s.JobItem.Job.OrganizationId == jobOrgId)
            .ToListAsync();

        if (existingSelections.Count > 0)
        {
            foreach (var selection in existingSelections)
                selection.IsDeleted = true;

            jobItem.IsDeleted = true;
            jobItem.Status = JobItemStatus.Cancelled;
        }
        else
        {
            // Nothing is saved in this method; each caller's SaveChangesAsync writes the soft
            // delete or the removal.
            _context.JobItems.Remove(jobItem);
        }
    }

    /// <summary>
    /// Moves one job labor line into an option of the same job, returning null when either is
    /// missing or they belong to different jobs. The job line is hard deleted; no tombstone logic
    /// applies to labor.
    /// </summary>
    public async Task<JobEstimateOptionLabor?> MoveLaborItemToOptionAsync(int laborItemId, int optionId)
    {
        var laborItem = await _context.LaborItems
            .FirstOrDefaultAsync(li => li.Id == laborItemId);

        if (laborItem == null)
            return null;

        var option = await _context.JobEstimateOptions
            .FirstOrDefaultAsync(o => o.Id == optionId && o.JobId == laborItem.JobId);

        if (option == null)
            return null;

        // The 0 fallback gives the first labor line moved into an empty option DisplayOrder 1.
        var maxOrder = await _context.JobEstimateOptionLabors
            .Where(l => l.EstimateOptionId == optionId)
            .MaxAsync(l => (int?)l.DisplayOrder) ?? 0;

        // The job line's EmployeeCost maps back to EmployeeCostRate; its Status is not carried
        // over.
        var optionLabor = new JobEstimateOptionLabor
        {
            EstimateOptionId = optionId,
            LaborRateId = laborItem.LaborRateId,
            Description = laborItem.Description,
            EstimatedHours = laborItem.EstimatedHours,
            EmployeeCostRate = laborItem.EmployeeCost,
            CustomerRate = laborItem.CustomerRate,
            OverheadFactor = laborItem.OverheadFactor,
            Notes = laborItem.Notes,
            DisplayOrder = maxOrder + 1
        };

        _context.JobEstimateOptionLabors.Add(optionLabor);
        _context.LaborItems.Remove(laborItem);
        await _context.SaveChangesAsync();

        return optionLabor;
    }

    /// <summary>
    /// Same flow as the labor move, for a custom charge; its SortOrder is not carried over, and the
    /// new line goes after the option's highest charge DisplayOrder.
    /// </summary>
    public async Task<JobEstimateOptionCharge?> MoveCustomChargeToOptionAsync(int chargeId, int optionId)
    {
        var charge = await _context.CustomCharges
            .FirstOrDefaultAsync(c => c.Id == chargeId);

        if (charge == null)
            return null;

        var option = await _context.JobEstimateOptions
            .FirstOrDefaultAsync(o => o.Id == optionId && o.JobId == charge.JobId);

        if (option == null)
            return null;

        var maxOrder = await _context.JobEstimateOptionCharges
            .Where(c => c.EstimateOptionId == optionId)
            .MaxAsync(c => (int?)c.DisplayOrder) ?? 0;

        var optionCharge = new JobEstimateOptionCharge
        {
            EstimateOptionId = optionId,
            Name = charge.Name,
            Description = charge.Description,
            Price = charge.Price,
            Cost = charge.Cost,
            DisplayOrder = maxOrder + 1
        };

        _context.JobEstimateOptionCharges.Add(optionCharge);
        _context.CustomCharges.Remove(charge);
        await _context.SaveChangesAsync();

        return optionCharge;
    }

    /// <summary>
    /// Moves every item, labor line and charge of the job into the option and returns how many
    /// lines were moved. Returns 0 when the job or option is missing or the option belongs to
    /// another job, and also when the job has no lines.
    /// </summary>
    public async Task<int> MoveAllJobItemsToOptionAsync(int jobId, int optionId)
    {
        // Items are loaded with their templates for the descriptions; since the job is tracked,
        // each item's Job navigation is set, so the removal helper gets the organization without a
        // further query.
        var job = await _context.Jobs
            .Include(j => j.Items)
                .ThenInclude(ji => ji.ItemTemplate)
            .Include(j => j.LaborItems)
            .Include(j => j.CustomCharges)
            .FirstOrDefaultAsync(j => j.Id == jobId);

        if (job == null)
            return 0;

        var option = await _context.JobEstimateOptions
            .FirstOrDefaultAsync(o => o.Id == optionId && o.JobId == jobId);

        if (option == null)
            return 0;

        int movedCount = 0;

        // Move materials
        var maxMaterialOrder = await _context.JobEstimateOptionMaterials
            .Where(m => m.EstimateOptionId == optionId)
            .MaxAsync(m => (int?)m.DisplayOrder) ?? 0;

        // The loop runs over a copy of job.Items, so changes to the collection while items are
        // removed cannot disturb the enumeration.
        foreach (var jobItem in job.Items.ToList())
        {
            // Prefix increment numbers the moved lines after the option's current highest: with a
            // highest of 4, three items get 5, 6 and 7; an empty option starts at 1.
            var optionMaterial = new JobEstimateOptionMaterial
            {
                EstimateOptionId = optionId,
                ItemTemplateId = jobItem.ItemTemplateId,
                Description = jobItem.ItemTemplate?.Name ?? "Item",
                Quantity = jobItem.Quantity,
                UnitCost = jobItem.UnitCost,
                UnitPrice = jobItem.UnitPrice,
                DiscountPercent = jobItem.DiscountPercent,
                Notes = jobItem.Notes,
                DisplayOrder = ++maxMaterialOrder
            };
            _context.JobEstimateOptionMaterials.Add(optionMaterial);
            // The helper queries for selections, so this loop issues one query per job item.
            await RemoveJobItemPreservingSelectionTombstonesAsync(jobItem);
            movedCount++;
        }

        // Move labor items
        var maxLaborOrder = await _context.JobEstimateOptionLabors
            .Where(l => l.EstimateOptionId == optionId)
            .MaxAsync(l => (int?)l.DisplayOrder) ?? 0;

        // Labor lines and charges are hard deleted as they are copied, with the same
        // prefix-increment numbering per kind.
        foreach (var laborItem in job.LaborItems.ToList())
        {
            var optionLabor = new JobEstimateOptionLabor
            {
                EstimateOptionId = optionId,
                LaborRateId = laborItem.LaborRateId,
                Description = laborItem.Description,
                EstimatedHours = laborItem.EstimatedHours,
                EmployeeCostRate = laborItem.EmployeeCost,
                CustomerRate = laborItem.CustomerRate,
                OverheadFactor = laborItem.OverheadFactor,
                Notes = laborItem.Notes,
                DisplayOrder = ++maxLaborOrder
            };
            _context.JobEstimateOptionLabors.Add(optionLabor);
            _context.LaborItems.Remove(laborItem);
            movedCount++;
        }

        // Move custom charges
        var maxChargeOrder = await _context.JobEstimateOptionCharges
            .Where(c => c.EstimateOptionId == optionId)
            .MaxAsync(c => (int?)c.DisplayOrder) ?? 0;

        foreach (var customCharge in job.CustomCharges.ToList())
        {
            var optionCharge = new JobEstimateOptionCharge
            {
                EstimateOptionId = optionId,
                Name = customCharge.Name,
                Description = customCharge.Description,
                Price = customCharge.Price,
                Cost = customCharge.Cost,
                DisplayOrder = ++maxChargeOrder
            };
            _context.JobEstimateOptionCharges.Add(optionCharge);
            _context.CustomCharges.Remove(customCharge);
            movedCount++;
        }

        // All copies and removals are written by this single save, so the database sees them
        // together.
        await _context.SaveChangesAsync();

        return movedCount;
    }

    /// <summary>
    /// Moves an option material out to the job as a planned job item. Returns null when the
    /// material or its option's job cannot be found, and also when the material has no item
    /// template, in which case the material stays in the option.
    /// </summary>
    public async Task<JobItem?> MoveOptionMaterialToJobAsync(int optionMaterialId)
    {
        var optionMaterial = await _context.JobEstimateOptionMaterials
            .Include(m => m.EstimateOption)
                .ThenInclude(o => o.Job)
            .FirstOrDefaultAsync(m => m.Id == optionMaterialId);

        if (optionMaterial == null)
            return null;

        var job = optionMaterial.EstimateOption?.Job;
        if (job == null)
            return null;

        // Only copy if it has an item template
        if (optionMaterial.ItemTemplateId == null)
            return null;

        // The job item starts with no actual item and as Planned; the price-override flag is not
        // computed here as it is in SelectOptionAsync.
        var jobItem = new JobItem
        {
            JobId = job.Id,
            ItemTemplateId = optionMaterial.ItemTemplateId.Value,
            ActualItemId = null,
            Quantity = optionMaterial.Quantity,
            UnitCost = optionMaterial.UnitCost,
            UnitPrice = optionMaterial.UnitPrice,
            DiscountPercent = optionMaterial.DiscountPercent,
            Notes = optionMaterial.Notes,
            Status = JobItemStatus.Planned
        };

        _context.JobItems.Add(jobItem);
        _context.JobEstimateOptionMaterials.Remove(optionMaterial);
        await _context.SaveChangesAsync();

        return jobItem;
    }

    /// <summary>
    /// Moves an option labor line to the job; returns null when the line or its option's job is
    /// missing. EmployeeCostRate maps to the job line's EmployeeCost.
    /// </summary>
    public async Task<LaborItem?> MoveOptionLaborToJobAsync(int optionLaborId)
    {
        var optionLabor = await _context.JobEstimateOptionLabors
            .Include(l => l.EstimateOption)
                .ThenInclude(o => o.Job)
            .FirstOrDefaultAsync(l => l.Id == optionLaborId);

        if (optionLabor == null)
            return null;

        var job = optionLabor.EstimateOption?.Job;
        if (job == null)
            return null;

        // Status is not assigned here, unlike the labor lines created by SelectOptionAsync.
        var laborItem = new LaborItem
        {
            JobId = job.Id,
            LaborRateId = optionLabor.LaborRateId,
            Description = optionLabor.Description,
            EstimatedHours = optionLabor.EstimatedHours,
            EmployeeCost = optionLabor.EmployeeCostRate,
            CustomerRate = optionLabor.CustomerRate,
            OverheadFactor = optionLabor.OverheadFactor,
            Notes = optionLabor.Notes
        };

        _context.LaborItems.Add(laborItem);
        _context.JobEstimateOptionLabors.Remove(optionLabor);
        await _context.SaveChangesAsync();

        return laborItem;
    }

    /// <summary>
    /// Moves an option charge to the job; returns null when the charge or its option's job is
    /// missing.
    /// </summary>
    public async Task<CustomCharge?> MoveOptionChargeToJobAsync(int optionChargeId)
    {
        var optionCharge = await _context.JobEstimateOptionCharges
            .Include(c => c.EstimateOption)
                .ThenInclude(o => o.Job)
            .FirstOrDefaultAsync(c => c.Id == optionChargeId);

        if (optionCharge == null)
            return null;

        var job = optionCharge.EstimateOption?.Job;
        if (job == null)
            return null;

        // SortOrder and CreatedDate are not assigned here, unlike the charges created by
        // SelectOptionAsync.
        var customCharge = new CustomCharge
        {
            JobId = job.Id,
            Name = optionCharge.Name,
            Description = optionCharge.Description,
            Price = optionCharge.Price,
            Cost = optionCharge.Cost
        };

        _context.CustomCharges.Add(customCharge);
        _context.JobEstimateOptionCharges.Remove(optionCharge);
        await _context.SaveChangesAsync();

        return customCharge;
    }

    // Move items between options
    public async Task<JobEstimateOptionMaterial?> MoveOptionMaterialToOptionAsync(int optionMaterialId, int targetOptionId)
    {
        // Moves a material line to another option of the same job by adding a copy and removing
        // the original. The source's option is loaded because its JobId restricts which target
        // options are accepted; returns null when the material or a matching target is missing.
        var sourceMaterial = await _context.JobEstimateOptionMaterials
            .Include(m => m.EstimateOption)
            .FirstOrDefaultAsync(m => m.Id == optionMaterialId);

        if (sourceMaterial == null)
            return null;

        // The target's materials are loaded so the highest DisplayOrder can be found in memory.
        var targetOption = await _context.JobEstimateOptions
            .Include(o => o.Materials)
            .FirstOrDefaultAsync(o => o.Id == targetOptionId && o.JobId == sourceMaterial.EstimateOption.JobId);

        if (targetOption == null)
            return null;

        // Calculate max order
        var maxOrder = targetOption.Materials.Any()
            ? targetOption.Materials.Max(m => m.DisplayOrder)
            : 0;

        var newMaterial = new JobEstimateOptionMaterial
        {
            EstimateOptionId = targetOptionId,
            ItemTemplateId = sourceMaterial.ItemTemplateId,
            Description = sourceMaterial.Description,
            Quantity = sourceMaterial.Quantity,
            UnitCost = sourceMaterial.UnitCost,
            UnitPrice = sourceMaterial.UnitPrice,
            DiscountPercent = sourceMaterial.DiscountPercent,
            Notes = sourceMaterial.Notes,
            DisplayOrder = maxOrder + 1
        };

        // The copy gets a new id, and the original row is deleted in the same save.
        _context.JobEstimateOptionMaterials.Add(newMaterial);
        _context.JobEstimateOptionMaterials.Remove(sourceMaterial);
        await _context.SaveChangesAsync();

        return newMaterial;
    }

    /// <summary>
    /// Same flow as the material move, for labor lines: copy into the target after its highest
    /// labor DisplayOrder, then delete the original.
    /// </summary>
    public async Task<JobEstimateOptionLabor?> MoveOptionLaborToOptionAsync(int optionLaborId, int targetOptionId)
    {
        var sourceLabor = await _context.JobEstimateOptionLabors
            .Include(l => l.EstimateOption)
            .FirstOrDefaultAsync(l => l.Id == optionLaborId);

        if (sourceLabor == null)
            return null;

        var targetOption = await _context.JobEstimateOptions
            .Include(o => o.LaborItems)
            .FirstOrDefaultAsync(o => o.Id == targetOptionId && o.JobId == sourceLabor.EstimateOption.JobId);

        if (targetOption == null)
            return null;

        // Calculate max order
        var maxOrder = targetOption.LaborItems.Any()
            ? targetOption.LaborItems.Max(l => l.DisplayOrder)
            : 0;

        var newLabor = new JobEstimateOptionLabor
        {
            EstimateOptionId = targetOptionId,
            LaborRateId = sourceLabor.LaborRateId,
            Description = sourceLabor.Description,
            EstimatedHours = sourceLabor.EstimatedHours,
            EmployeeCostRate = sourceLabor.EmployeeCostRate,
            CustomerRate = sourceLabor.CustomerRate,
            OverheadFactor = sourceLabor.OverheadFactor,
            Notes = sourceLabor.Notes,
            DisplayOrder = maxOrder + 1
        };

        _context.JobEstimateOptionLabors.Add(newLabor);
        _context.JobEstimateOptionLabors.Remove(sourceLabor);
        await _context.SaveChangesAsync();

        return newLabor;
    }

    /// <summary>
    /// Same flow as the material move, for charges; the new charge is placed one past the target's
    /// highest charge DisplayOrder, or at 1 when the target has no charges.
    /// </summary>
    public async Task<JobEstimateOptionCharge?> MoveOptionChargeToOptionAsync(int optionChargeId, int targetOptionId)
    {
        var sourceCharge = await _context.JobEstimateOptionCharges
            .Include(c => c.EstimateOption)
            .FirstOrDefaultAsync(c => c.Id == optionChargeId);

        if (sourceCharge == null)
            return null;

        var targetOption = await _context.JobEstimateOptions
            .Include(o => o.CustomCharges)
            .FirstOrDefaultAsync(o => o.Id == targetOptionId && o.JobId == sourceCharge.EstimateOption.JobId);

        if (targetOption == null)
            return null;

        // Calculate max order
        var maxOrder = targetOption.CustomCharges.Any()
            ? targetOption.CustomCharges.Max(c => c.DisplayOrder)
            : 0;

        var newCharge = new JobEstimateOptionCharge
        {
            EstimateOptionId = targetOptionId,
            Name = sourceCharge.Name,
            Description = sourceCharge.Description,
            Price = sourceCharge.Price,
            Cost = sourceCharge.Cost,
            DisplayOrder = maxOrder + 1
        };

        _context.JobEstimateOptionCharges.Add(newCharge);
        _context.JobEstimateOptionCharges.Remove(sourceCharge);
        await _context.SaveChangesAsync();

        return newCharge;
    }
}
