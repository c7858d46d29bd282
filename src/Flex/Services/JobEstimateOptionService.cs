/*
 * Manages a job's alternative estimate options and their material, labor and custom-charge lines,
 * all through one injected ApplicationDbContext, with each public method persisting its own
 * changes in one or two SaveChangesAsync calls. Each option belongs to one job and keeps its lines
 * in per-option DisplayOrder sequences, which the add, duplicate and move methods extend from the
 * current maximum. SelectOptionAsync turns a chosen option into the job's working lines: it
 * removes or tombstones the job's current lines, copies the option's lines onto the job, copies
 * the option totals, and records the selection. The move methods transfer single lines or whole
 * sets between the job and an option, or between two options of the same job, by creating a copy
 * at the destination and removing the source in one save. Job lines that carry modifier selections
 * are never hard-deleted; they are soft-deleted and cancelled together with their selections.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;

namespace Flex.Services;

public class JobEstimateOptionService : IJobEstimateOptionService
{
    /// <summary>
    /// Change-tracking context shared by every method; entities loaded in one call stay tracked, so
    /// later edits in that call are saved by the next SaveChangesAsync.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ILogger<JobEstimateOptionService> _logger;

    public JobEstimateOptionService(ApplicationDbContext context, ILogger<JobEstimateOptionService> logger)
    {
        _context = context;
        _logger = logger;
    }

    #region Option CRUD

    /// <summary>
    /// Loads only the option row, without lines; callers use it for existence checks and scalar
    /// edits.
    /// </summary>
    public async Task<JobEstimateOption?> GetOptionAsync(int optionId)
    {
        return await _context.JobEstimateOptions
            .FirstOrDefaultAsync(o => o.Id == optionId);
    }

    /// <summary>
    /// Loads the option with its three line collections, plus each material's template and each
    /// labor line's rate, for callers that copy every line (duplicate, select).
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
    /// Loads every option of the job with its lines, sorted by DisplayOrder; an unknown job gives
    /// an empty list, not an error.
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

    public async Task<JobEstimateOption> CreateOptionAsync(int jobId, string name, string? description = null)
    {
        // The job must exist; otherwise ArgumentException is thrown and nothing is added.
        var job = await _context.Jobs.FindAsync(jobId);
        if (job == null)
            throw new ArgumentException("Job not found");

        // The cast to int? makes MaxAsync return null on a job with no options instead of
        // throwing, so the first option gets -1 + 1 = 0; with orders 0, 1 and 2 present the new
        // one gets 3.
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

        // Added before the save so the option and the job flag below are written in the same
        // SaveChangesAsync.
        _context.JobEstimateOptions.Add(option);

        // Mark job as having multiple options
        if (!job.HasMultipleOptions)
        {
            job.HasMultipleOptions = true;
        }

        await _context.SaveChangesAsync();

        // option.Id is read after the save so the log shows the stored key.
        _logger.LogInformation("Created estimate option {OptionId} '{Name}' for job {JobId}",
            option.Id, name, jobId);

        return option;
    }

    /// <summary>
    /// Throws ArgumentException for an unknown option; returns the tracked option after saving.
    /// </summary>
    public async Task<JobEstimateOption> UpdateOptionAsync(int optionId, string name, string? description, bool isRecommended)
    {
        var option = await GetOptionAsync(optionId);
        if (option == null)
            throw new ArgumentException("Option not found");

        // If setting as recommended, clear other recommendations
        if (isRecommended)
        {
            // At most one option per job stays recommended: the others of the same job that are
            // flagged are loaded and cleared, and the save below writes both sides together.
            // Passing false only clears this option and leaves the others alone.
            var others = await _context.JobEstimateOptions
                .Where(o => o.JobId == option.JobId && o.Id != optionId && o.IsRecommended)
                .ToListAsync();

            foreach (var other in others)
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
    /// Returns false for an unknown option; otherwise removes it with all its lines and returns
    /// true.
    /// </summary>
    public async Task<bool> DeleteOptionAsync(int optionId)
    {
        var option = await _context.JobEstimateOptions
            .Include(o => o.Materials)
            .Include(o => o.LaborItems)
            .Include(o => o.CustomCharges)
            .FirstOrDefaultAsync(o => o.Id == optionId);

        if (option == null)
            return false;

        // Clear the job's selection if it points at the option being removed.
        var job = await _context.Jobs.FindAsync(option.JobId);
        // Clearing both selection fields keeps the job from pointing at an option id that no
        // longer exists after the save.
        if (job != null && job.SelectedOptionId == optionId)
        {
            job.SelectedOptionId = null;
            job.SelectedOptionSyncId = null;
        }

        // Delete child records
        _context.JobEstimateOptionCharges.RemoveRange(option.CustomCharges);
        // Child lines are removed explicitly alongside the option so all four sets of deletions go
        // out in one save.
        _context.JobEstimateOptionLabors.RemoveRange(option.LaborItems);
        _context.JobEstimateOptionMaterials.RemoveRange(option.Materials);
        _context.JobEstimateOptions.Remove(option);

        // The first save runs before counting so the removed option is no longer counted.
        await _context.SaveChangesAsync();

        // Check if job still has multiple options
        var remainingCount = await _context.JobEstimateOptions
            .Where(o => o.JobId == option.JobId)
            .CountAsync();

        // The flag is cleared only when no options remain; with one or more left it stays set. A
        // second save is needed because the count depended on the first.
        if (remainingCount == 0 && job != null)
        {
            job.HasMultipleOptions = false;
            await _context.SaveChangesAsync();
        }

        _logger.LogInformation("Deleted estimate option {OptionId} from job {JobId}",
            optionId, option.JobId);

        return true;
    }

    /// <summary>
    /// Copies an option with all its lines into a new option at the end of the job's order; throws
    /// ArgumentException if the source is missing.
    /// </summary>
    public async Task<JobEstimateOption> DuplicateOptionAsync(int optionId, string newName)
    {
        var source = await GetOptionWithItemsAsync(optionId);
        if (source == null)
            throw new ArgumentException("Source option not found");

        // Same max-plus-one ordering as CreateOptionAsync: the copy is placed after every existing
        // option of the job.
        var maxOrder = await _context.JobEstimateOptions
            .Where(o => o.JobId == source.JobId)
            .MaxAsync(o => (int?)o.DisplayOrder) ?? -1;

        // The copy keeps the source description but is never recommended, and it gets a fresh
        // CreatedDate.
        var newOption = new JobEstimateOption
        {
            JobId = source.JobId,
            Name = newName,
            Description = source.Description,
            DisplayOrder = maxOrder + 1,
            IsRecommended = false,
            CreatedDate = DateTime.UtcNow
        };

        // Deep copy materials
        foreach (var material in source.Materials)
        {
            // Each line is a new entity with no key set, so the save inserts new rows for the new
            // option; the source lines are left unchanged and keep their own DisplayOrder values.
            newOption.Materials.Add(new JobEstimateOptionMaterial
            {
                ItemTemplateId = material.ItemTemplateId,
                Description = material.Description,
                Quantity = material.Quantity,
                UnitCost = material.UnitCost,
                UnitPrice = material.UnitPrice,
                IsMemberPrice = material.IsMemberPrice,
                DiscountPercent = material.DiscountPercent,
                Notes = material.Notes,
                DisplayOrder = material.DisplayOrder
            });
        }

        // Deep copy labor
        foreach (var labor in source.LaborItems)
        {
            newOption.LaborItems.Add(new JobEstimateOptionLabor
            {
                LaborRateId = labor.LaborRateId,
                Description = labor.Description,
                EstimatedHours = labor.EstimatedHours,
                EmployeeCostRate = labor.EmployeeCostRate,
                CustomerRate = labor.CustomerRate,
                IsMemberPrice = labor.IsMemberPrice,
                OverheadFactor = labor.OverheadFactor,
                Notes = labor.Notes,
                DisplayOrder = labor.DisplayOrder
            });
        }

        // Deep copy charges
        foreach (var charge in source.CustomCharges)
        {
            // Charges carry no member pricing, so only name, text, price, cost and order are
            // copied.
            newOption.CustomCharges.Add(new JobEstimateOptionCharge
            {
                Name = charge.Name,
                Description = charge.Description,
                Price = charge.Price,
                Cost = charge.Cost,
                DisplayOrder = charge.DisplayOrder
            });
        }

        // Adding the option also adds the line entities attached to its collections, so one save
        // writes the option and all its copied lines.
        _context.JobEstimateOptions.Add(newOption);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Duplicated option {SourceId} as new option {NewId} '{Name}'",
            optionId, newOption.Id, newName);

        return newOption;
    }

    /// <summary>
    /// Sets DisplayOrder to each id's position in the list; ids not belonging to the job are
    /// skipped but still use up a position, and options left out of the list keep their old order.
    /// For [7, 99, 5] with 99 foreign, option 7 gets 0 and option 5 gets 2. A repeated id takes its
    /// last position.
    /// </summary>
    public async Task ReorderOptionsAsync(int jobId, List<int> optionIds)
    {
        var options = await _context.JobEstimateOptions
            .Where(o => o.JobId == jobId)
            .ToListAsync();

        for (int i = 0; i < optionIds.Count; i++)
        {
            var option = options.FirstOrDefault(o => o.Id == optionIds[i]);
            if (option != null)
            {
                option.DisplayOrder = i;
            }
        }

        await _context.SaveChangesAsync();
    }

    #endregion

    #region Option Material Line Items

    /// <summary>
    /// Appends a material line to the option; throws ArgumentException when the option does not
    /// exist.
    /// </summary>
    public async Task<JobEstimateOptionMaterial> AddMaterialAsync(
        int optionId, int? itemTemplateId, string description, int quantity,
        decimal unitCost, decimal unitPrice, decimal discountPercent = 0, string? notes = null)
    {
        var option = await GetOptionAsync(optionId)
            ?? throw new ArgumentException("Option not found");

        // Per-option order: with no lines the null maximum becomes -1, so the first line gets 0.
        var maxOrder = await _context.JobEstimateOptionMaterials
            .Where(m => m.EstimateOptionId == optionId)
            .MaxAsync(m => (int?)m.DisplayOrder) ?? -1;

        // Catalog-linked lines go through member pricing, which is told whether the job's customer
        // is an active member and given the caller's price as a fallback; a free-form line keeps
        // the caller's price and is not marked as a member price.
        var memberResolved = itemTemplateId.HasValue
            ? await MemberPricing.ResolveItemLinePriceAsync(
                _context, itemTemplateId.Value,
                await MemberPricing.IsJobCustomerActiveMemberAsync(_context, option.JobId), unitPrice)
            : new MemberLinePrice(unitPrice, false, false);

        var material = new JobEstimateOptionMaterial
        {
            EstimateOptionId = optionId,
            ItemTemplateId = itemTemplateId,
            Description = description,
            Quantity = quantity,
            UnitCost = unitCost,
            UnitPrice = memberResolved.UnitPrice,
            IsMemberPrice = memberResolved.IsMemberPrice,
            DiscountPercent = discountPercent,
            Notes = notes,
            DisplayOrder = maxOrder + 1
        };

        _context.JobEstimateOptionMaterials.Add(material);
        await _context.SaveChangesAsync();

        return material;
    }

    /// <summary>
    /// Overwrites every editable field of a material line; throws ArgumentException when the line
    /// does not exist.
    /// </summary>
    public async Task<JobEstimateOptionMaterial> UpdateMaterialAsync(
        int materialId, int? itemTemplateId, string description, int quantity,
        decimal unitCost, decimal unitPrice, decimal discountPercent, string? notes)
    {
        var material = await _context.JobEstimateOptionMaterials.FindAsync(materialId)
            ?? throw new ArgumentException("Material not found");

        // If the price changed (typically after dropping the catalog reference for a
        // free-form line), clear IsMemberPrice so we don't mark a hand-tuned price as 'Member'.
        if (material.UnitPrice != unitPrice || material.ItemTemplateId != itemTemplateId)
        {
            // The comparison runs before the assignments below, so it sees the old price and
            // template.
            material.IsMemberPrice = false;
        }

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
    /// Returns false for an unknown line, true after removing it.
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

    #endregion

    #region Option Labor Line Items

    /// <summary>
    /// Appends a labor line, checking that any given rate belongs to the job's organization; throws
    /// ArgumentException for an unknown option or a rate outside that organization.
    /// </summary>
    public async Task<JobEstimateOptionLabor> AddLaborAsync(
        int optionId, int? laborRateId, string description,
        decimal estimatedHours, decimal employeeCostRate, decimal customerRate,
        decimal overheadFactor = 1.0m, string? notes = null)
    {
        var option = await GetOptionAsync(optionId)
            ?? throw new ArgumentException("Option not found");

        // Same ordering rule as materials: the first labor line of an option gets 0.
        var maxOrder = await _context.JobEstimateOptionLabors
            .Where(l => l.EstimateOptionId == optionId)
            .MaxAsync(l => (int?)l.DisplayOrder) ?? -1;

        // Query filters are ignored so the organization is read from the job row itself; if no job
        // row matches, the default 0 is returned.
        var orgId = await _context.Jobs
            .IgnoreQueryFilters()
            .Where(j => j.Id == option.JobId)
            .Select(j => j.OrganizationId)
            .FirstOrDefaultAsync();

        // A null rate id compares as not greater than 0, so null and non-positive ids skip the
        // rate check and only a positive id must match a rate in the job's organization.
        if (laborRateId > 0 &&
            !await _context.LaborRates.IgnoreQueryFilters()
                .AnyAsync(r => r.Id == laborRateId.Value && r.OrganizationId == orgId))
            throw new ArgumentException("Labor rate not found");

        // Member pricing receives the rate id, organization, the customer's membership state and
        // the caller's customer rate; its UnitPrice becomes the stored CustomerRate.
        var memberResolved = await MemberPricing.ResolveLaborLineRateAsync(
            _context, laborRateId, orgId,
            await MemberPricing.IsJobCustomerActiveMemberAsync(_context, option.JobId), customerRate, 1.0m);

        var labor = new JobEstimateOptionLabor
        {
            EstimateOptionId = optionId,
            LaborRateId = laborRateId,
            Description = description,
            EstimatedHours = estimatedHours,
            EmployeeCostRate = employeeCostRate,
            CustomerRate = memberResolved.UnitPrice,
            IsMemberPrice = memberResolved.IsMemberPrice,
            OverheadFactor = overheadFactor,
            Notes = notes,
            DisplayOrder = maxOrder + 1
        };

        _context.JobEstimateOptionLabors.Add(labor);
        await _context.SaveChangesAsync();

        return labor;
    }

    /// <summary>
    /// Overwrites every editable field of a labor line; throws ArgumentException when the line does
    /// not exist.
    /// </summary>
    public async Task<JobEstimateOptionLabor> UpdateLaborAsync(
        int laborId, int? laborRateId, string description,
        decimal estimatedHours, decimal employeeCostRate, decimal customerRate,
        decimal overheadFactor, string? notes)
    {
        var labor = await _context.JobEstimateOptionLabors.FindAsync(laborId)
            ?? throw new ArgumentException("Labor item not found");

        // Changing the customer rate or the rate reference clears the member flag, compared before
        // the new values are assigned; an unchanged rate and reference keep the existing flag.
        if (labor.CustomerRate != customerRate || labor.LaborRateId != laborRateId)
        {
            labor.IsMemberPrice = false;
        }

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
    /// Returns false for an unknown labor line, true after removing it.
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

    #endregion

    #region Option Charge Line Items

    /// <summary>
    /// Appends a custom charge with the next DisplayOrder (0 for the first); cost defaults to 0 and
    /// throws ArgumentException for an unknown option.
    /// </summary>
    public async Task<JobEstimateOptionCharge> AddChargeAsync(
        int optionId, string name, string? description, decimal price, decimal cost = 0)
    {
        var option = await GetOptionAsync(optionId)
            ?? throw new ArgumentException("Option not found");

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
    /// Overwrites name, description, price and cost; DisplayOrder is left as it was.
    /// </summary>
    public async Task<JobEstimateOptionCharge> UpdateChargeAsync(
        int chargeId, string name, string? description, decimal price, decimal cost)
    {
        var charge = await _context.JobEstimateOptionCharges.FindAsync(chargeId)
            ?? throw new ArgumentException("Charge not found");

        charge.Name = name;
        charge.Description = description;
        charge.Price = price;
        charge.Cost = cost;

        await _context.SaveChangesAsync();

        return charge;
    }

    /// <summary>
    /// Returns false for an unknown charge, true after removing it.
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

    #endregion

    #region Option Selection

    /// <summary>
    /// Returns false for an unknown job, and true only in Draft, InspectionInProgress, Estimated,
    /// AwaitingOptionSelection or Scheduled.
    /// </summary>
    public async Task<bool> CanSelectOptionAsync(int jobId)
    {
        var job = await _context.Jobs.FindAsync(jobId);
        if (job == null)
            return false;

        // Can select option only in certain statuses
        return job.Status == JobStatus.Draft ||
               job.Status == JobStatus.InspectionInProgress ||
               job.Status == JobStatus.Estimated ||
               job.Status == JobStatus.AwaitingOptionSelection ||
               job.Status == JobStatus.Scheduled;
    }

    /// <summary>
    /// Replaces the job's material, labor and charge lines with copies of the chosen option's lines
    /// and records the selection; returns false without changes when the job is missing, its status
    /// disallows selection, the option is missing or belongs to another job, or a material line
    /// lacks a template.
    /// </summary>
    public async Task<bool> SelectOptionAsync(int jobId, int optionId, string userId)
    {
        // The job's current lines are loaded so they can be removed or tombstoned below.
        var job = await _context.Jobs
            .Include(j => j.Items)
            .Include(j => j.LaborItems)
            .Include(j => j.CustomCharges)
            .FirstOrDefaultAsync(j => j.Id == jobId);

        if (job == null)
            return false;

        // Check if we can select (status allows it)
        if (!await CanSelectOptionAsync(jobId))
        {
            // The status check reloads the job by key; because the job is already tracked, it sees
            // the same instance.
            _logger.LogWarning("Cannot select option for job {JobId} - invalid status {Status}",
                jobId, job.Status);
            return false;
        }

        var option = await GetOptionWithItemsAsync(optionId);
        if (option == null || option.JobId != jobId)
        {
            _logger.LogWarning("Option {OptionId} not found or doesn't belong to job {JobId}",
                optionId, jobId);
            return false;
        }

        // A material line with no ItemTemplateId cannot become a job line, so an option holding
        // one is rejected before anything on the job changes.
        if (option.Materials.Any(m => !m.ItemTemplateId.HasValue))
        {
            _logger.LogWarning("Option {OptionId} for job {JobId} has material lines without a template and cannot be selected",
                optionId, jobId);
            return false;
        }

        // Lines that carry modifier selections are soft-deleted together with their
        // selections; simple, unconfigured material lines are removed outright and
        // replaced by the selected option.
        var mainLineIds = job.Items
            .Where(i => i.Id > 0)
            .Select(i => i.Id)
            .ToList();
        // Selections are searched with query filters ignored, so lines whose selections are
        // already soft-deleted still count as configured, and the search is limited to jobs of
        // this job's organization. With no saved lines the query is skipped and the set is empty.
        var configuredMainLineIds = mainLineIds.Count == 0
            ? new HashSet<int>()
            : (await _context.JobItemModifierSelections
                .IgnoreQueryFilters()
                .Where(s => mainLineIds.Contains(s.JobItemId)
                    && s.JobItem.Job.OrganizationId == job.OrganizationId)
                .Select(s => s.JobItemId)
                .Distinct()
                .ToListAsync())
            .ToHashSet();

        foreach (var removableLine in job.Items
            .Where(i => configuredMainLineIds.Contains(i.Id))
            .ToList())
        {
            // Configured lines stay in the table as cancelled, soft-deleted rows instead of being
            // removed.
            removableLine.IsDeleted = true;
            removableLine.Status = JobItemStatus.Cancelled;
        }
        if (configuredMainLineIds.Count > 0)
        {
            // This second query keeps the query filters, so only selections that are visible under
            // the filters are marked deleted here.
            var configSelections = await _context.JobItemModifierSelections
                .Where(s => configuredMainLineIds.Contains(s.JobItemId))
                .ToListAsync();
            foreach (var sel in configSelections) sel.IsDeleted = true;
        }

        // Every remaining line, whether saved or only added in this context, is removed, as are
        // all labor lines and charges, before the option's lines are copied in.
        _context.JobItems.RemoveRange(job.Items.Where(i => !configuredMainLineIds.Contains(i.Id)));
        _context.LaborItems.RemoveRange(job.LaborItems);
        _context.CustomCharges.RemoveRange(job.CustomCharges);

        // Copy option materials to job materials
        foreach (var material in option.Materials)
        {
            // IsPriceOverridden is true when the snapshot was non-member but the catalog
            // had a different unit price, so UnitPrice is locked in place on the job line.
            var requiresOverride = false;
            // Only non-member lines linked to a template are compared with the catalog;
            // member-priced lines are never flagged as overridden.
            if (!material.IsMemberPrice
                && material.ItemTemplateId is int itemTemplateId)
            {
                // The catalog price is the "Unit Price" property of the template, stored as text.
                var catalogPrice = await _context.ItemTemplateProperties
                    .Where(p => p.ItemTemplateId == itemTemplateId && p.PropertyName == "Unit Price")
                    .Select(p => p.PropertyValue)
                    .FirstOrDefaultAsync();

                // A missing or unparsable value leaves the override off. Example: option price
                // 12.50 against catalog "10.00" gives true; against "12.50" it gives false.
                if (catalogPrice is not null
                    && decimal.TryParse(catalogPrice, out var catalogUnit)
                    && material.UnitPrice != catalogUnit)
                {
                    requiresOverride = true;
                }
            }

            var jobItem = new JobItem
            {
                JobId = jobId,
                ItemTemplateId = material.ItemTemplateId ?? 0,
                Quantity = material.Quantity,
                UnitCost = material.UnitCost,
                UnitPrice = material.UnitPrice,
                IsMemberPrice = material.IsMemberPrice,
                IsPriceOverridden = requiresOverride,
                DiscountPercent = material.DiscountPercent,
                Notes = material.Notes,
                Status = JobItemStatus.Planned
            };

            if (material.ItemTemplateId.HasValue)
            {
                _context.JobItems.Add(jobItem);
            }
        }

        // Copy option labor to job labor
        foreach (var labor in option.LaborItems)
        {
            // Labor lines are copied field for field, with EmployeeCostRate stored as EmployeeCost
            // and each new line set to Planned.
            var laborItem = new LaborItem
            {
                JobId = jobId,
                LaborRateId = labor.LaborRateId,
                Description = labor.Description,
                EstimatedHours = labor.EstimatedHours,
                EmployeeCost = labor.EmployeeCostRate,
                CustomerRate = labor.CustomerRate,
                IsMemberPrice = labor.IsMemberPrice,
                OverheadFactor = labor.OverheadFactor,
                Notes = labor.Notes,
                Status = LaborItemStatus.Planned
            };

            _context.LaborItems.Add(laborItem);
        }

        // Copy option charges to job charges
        var sortOrder = 0;
        // Charges are copied in DisplayOrder order and renumbered from zero, so option orders 2,
        // 5, 9 become SortOrder 0, 1, 2.
        foreach (var charge in option.CustomCharges.OrderBy(c => c.DisplayOrder))
        {
            var customCharge = new CustomCharge
            {
                JobId = jobId,
                Name = charge.Name,
                Description = charge.Description,
                Price = charge.Price,
                Cost = charge.Cost,
                SortOrder = sortOrder++,
                CreatedDate = DateTime.UtcNow
            };

            _context.CustomCharges.Add(customCharge);
        }

        // Update job's estimated costs
        job.EstimatedMaterialCost = option.MaterialCost;
        // The job's totals are taken from the option's total properties rather than summed from
        // the new job lines.
        job.MaterialPrice = option.MaterialPrice;
        job.EstimatedLaborCost = option.LaborCost;
        job.LaborPrice = option.LaborPrice;
        job.CustomChargesTotal = option.CustomChargesTotal;

        // Mark this option as selected
        var allOptions = await _context.JobEstimateOptions
            .Where(o => o.JobId == jobId)
            .ToListAsync();

        // Every option of the job is reset so that exactly the chosen one has IsSelected true.
        foreach (var opt in allOptions)
        {
            opt.IsSelected = opt.Id == optionId;
        }

        // Record the selected option and its sync id on the job.
        job.SelectedOptionId = optionId;
        // The sync id is read from the freshly loaded option list, which contains the chosen
        // option because it was checked above.
        job.SelectedOptionSyncId = allOptions.FirstOrDefault(o => o.Id == optionId)?.SyncId;
        job.ModifiedBy = userId;
        job.ModifiedDate = DateTime.UtcNow;

        // Update job status if needed
        if (job.Status == JobStatus.AwaitingOptionSelection)
        {
            // Only AwaitingOptionSelection moves on, to Estimated; every other allowed status is
            // kept.
            job.Status = JobStatus.Estimated;
        }

        // All removals, tombstones, copies, totals and selection flags are written in this one
        // save, after every check has passed.
        await _context.SaveChangesAsync();

        _logger.LogInformation("Selected option {OptionId} for job {JobId}, copied {Materials} materials, {Labor} labor items, {Charges} charges",
            optionId, jobId, option.Materials.Count, option.LaborItems.Count, option.CustomCharges.Count);

        return true;
    }

    /// <summary>
    /// Sets the flag only; it creates no options and throws ArgumentException for an unknown job.
    /// </summary>
    public async Task EnableMultipleOptionsAsync(int jobId)
    {
        var job = await _context.Jobs.FindAsync(jobId);
        if (job == null)
            throw new ArgumentException("Job not found");

        job.HasMultipleOptions = true;
        await _context.SaveChangesAsync();
    }

    public async Task DisableMultipleOptionsAsync(int jobId)
    {
        // Options are loaded with all three line collections so every child row can be removed
        // explicitly below.
        var job = await _context.Jobs
            .Include(j => j.EstimateOptions)
                .ThenInclude(o => o.Materials)
            .Include(j => j.EstimateOptions)
                .ThenInclude(o => o.LaborItems)
            .Include(j => j.EstimateOptions)
                .ThenInclude(o => o.CustomCharges)
            .FirstOrDefaultAsync(j => j.Id == jobId);

        // Throws ArgumentException for an unknown job.
        if (job == null)
            throw new ArgumentException("Job not found");

        // Delete all options
        foreach (var option in job.EstimateOptions.ToList())
        {
            _context.JobEstimateOptionCharges.RemoveRange(option.CustomCharges);
            _context.JobEstimateOptionLabors.RemoveRange(option.LaborItems);
            _context.JobEstimateOptionMaterials.RemoveRange(option.Materials);
            _context.JobEstimateOptions.Remove(option);
        }

        // The job's own lines and totals are left as they are; only options, the flag and the
        // selection are cleared.
        job.HasMultipleOptions = false;
        job.SelectedOptionId = null;
        job.SelectedOptionSyncId = null;
        await _context.SaveChangesAsync();
    }

    #endregion

    #region Move Items Between Sections

    /// <summary>
    /// Turns one job material line into an option material line; returns null when the line is
    /// missing or the option is not part of that line's job.
    /// </summary>
    public async Task<JobEstimateOptionMaterial?> MoveJobItemToOptionAsync(int jobItemId, int optionId)
    {
        var jobItem = await _context.JobItems
            .Include(ji => ji.ItemTemplate)
            .FirstOrDefaultAsync(ji => ji.Id == jobItemId);

        if (jobItem == null)
            return null;

        // Verify option exists and belongs to the same job
        var option = await _context.JobEstimateOptions
            .FirstOrDefaultAsync(o => o.Id == optionId && o.JobId == jobItem.JobId);

        if (option == null)
            return null;

        // Get max display order
        var maxOrder = await _context.JobEstimateOptionMaterials
            .Where(m => m.EstimateOptionId == optionId)
            .MaxAsync(m => (int?)m.DisplayOrder) ?? 0;

        // Create option material from job item
        var optionMaterial = new JobEstimateOptionMaterial
        {
            EstimateOptionId = optionId,
            ItemTemplateId = jobItem.ItemTemplateId,
            Description = jobItem.ItemTemplate?.Name ?? "Item",
            Quantity = jobItem.Quantity,
            UnitCost = jobItem.UnitCost,
            UnitPrice = jobItem.UnitPrice,
            IsMemberPrice = jobItem.IsMemberPrice,
            DiscountPercent = jobItem.DiscountPercent,
            Notes = jobItem.Notes,
            DisplayOrder = maxOrder + 1
        };

        _context.JobEstimateOptionMaterials.Add(optionMaterial);

        // The source line is removed or tombstoned before the single save, so the copy and the
        // removal are written together.
        await RemoveJobItemPreservingSelectionTombstonesAsync(jobItem);

        await _context.SaveChangesAsync();

        return optionMaterial;
    }

    /// <summary>
    /// Deletes a job line unless it has modifier selections; in that case the line and all its
    /// selections are soft-deleted and the line is cancelled. Does not save; callers save
    /// afterward.
    /// </summary>
    private async Task RemoveJobItemPreservingSelectionTombstonesAsync(JobItem jobItem)
    {
        // The organization is read from the loaded Job navigation when present, otherwise queried
        // by JobId, and it limits the selection search to jobs of that organization.
        var jobOrgId = jobItem.Job?.OrganizationId
            ?? await _context.Jobs
                .Where(j => j.Id == jobItem.JobId)
                .Select(j => (int?)j.OrganizationId)
                .FirstOrDefaultAsync();

        // Ignore query filters so already soft-deleted selections are found too;
        // a line with any selections is tombstoned instead of hard-deleted.
        var children = await _context.JobItemModifierSelections
            .IgnoreQueryFilters()
            .Where(s => s.JobItemId == jobItem.Id
                && s.JobItem.Job.OrganizationId == jobOrgId)
            .ToListAsync();

        if (children.Count > 0)
        {
            foreach (var selection in children)
            {
                selection.IsDeleted = true;
            }

            jobItem.IsDeleted = true;
            jobItem.Status = JobItemStatus.Cancelled;
        }
        else
        {
            _context.JobItems.Remove(jobItem);
        }
    }

    /// <summary>
    /// Turns one job labor line into an option labor line; returns null when the line is missing or
    /// the option is not part of the same job. Labor lines are always hard-deleted.
    /// </summary>
    public async Task<JobEstimateOptionLabor?> MoveLaborItemToOptionAsync(int laborItemId, int optionId)
    {
        var laborItem = await _context.LaborItems
            .FirstOrDefaultAsync(li => li.Id == laborItemId);

        if (laborItem == null)
            return null;

        // Verify option exists and belongs to the same job
        var option = await _context.JobEstimateOptions
            .FirstOrDefaultAsync(o => o.Id == optionId && o.JobId == laborItem.JobId);

        if (option == null)
            return null;

        // Get max display order
        var maxOrder = await _context.JobEstimateOptionLabors
            .Where(l => l.EstimateOptionId == optionId)
            .MaxAsync(l => (int?)l.DisplayOrder) ?? 0;

        // Create option labor from job labor
        var optionLabor = new JobEstimateOptionLabor
        {
            EstimateOptionId = optionId,
            LaborRateId = laborItem.LaborRateId,
            Description = laborItem.Description,
            EstimatedHours = laborItem.EstimatedHours,
            EmployeeCostRate = laborItem.EmployeeCost,
            CustomerRate = laborItem.CustomerRate,
            IsMemberPrice = laborItem.IsMemberPrice,
            OverheadFactor = laborItem.OverheadFactor,
            Notes = laborItem.Notes,
            DisplayOrder = maxOrder + 1
        };

        _context.JobEstimateOptionLabors.Add(optionLabor);

        // Remove from job
        _context.LaborItems.Remove(laborItem);

        await _context.SaveChangesAsync();

        return optionLabor;
    }

    /// <summary>
    /// Turns one job charge into an option charge; returns null when the charge is missing or the
    /// option is not part of the same job.
    /// </summary>
    public async Task<JobEstimateOptionCharge?> MoveCustomChargeToOptionAsync(int chargeId, int optionId)
    {
        var charge = await _context.CustomCharges
            .FirstOrDefaultAsync(c => c.Id == chargeId);

        if (charge == null)
            return null;

        // Verify option exists and belongs to the same job
        var option = await _context.JobEstimateOptions
            .FirstOrDefaultAsync(o => o.Id == optionId && o.JobId == charge.JobId);

        if (option == null)
            return null;

        // Get max display order
        var maxOrder = await _context.JobEstimateOptionCharges
            .Where(c => c.EstimateOptionId == optionId)
            .MaxAsync(c => (int?)c.DisplayOrder) ?? 0;

        // Create option charge from job charge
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

        // Remove from job
        _context.CustomCharges.Remove(charge);

        await _context.SaveChangesAsync();

        return optionCharge;
    }

    /// <summary>
    /// Moves every material, labor line and charge of the job into one option in a single save and
    /// returns how many lines were moved; returns 0 when the job or option is missing or not
    /// linked.
    /// </summary>
    public async Task<int> MoveAllJobItemsToOptionAsync(int jobId, int optionId)
    {
        var job = await _context.Jobs
            .Include(j => j.Items)
                .ThenInclude(ji => ji.ItemTemplate)
            .Include(j => j.LaborItems)
            .Include(j => j.CustomCharges)
            .FirstOrDefaultAsync(j => j.Id == jobId);

        if (job == null)
            return 0;

        // Verify option exists and belongs to the job
        var option = await _context.JobEstimateOptions
            .FirstOrDefaultAsync(o => o.Id == optionId && o.JobId == jobId);

        if (option == null)
            return 0;

        // Counts lines of all three kinds together: two materials, one labor line and no charges
        // give 3.
        var movedCount = 0;

        // Get current max order values
        var maxMaterialOrder = await _context.JobEstimateOptionMaterials
            .Where(m => m.EstimateOptionId == optionId)
            .MaxAsync(m => (int?)m.DisplayOrder) ?? 0;

        var maxLaborOrder = await _context.JobEstimateOptionLabors
            .Where(l => l.EstimateOptionId == optionId)
            .MaxAsync(l => (int?)l.DisplayOrder) ?? 0;

        var maxChargeOrder = await _context.JobEstimateOptionCharges
            .Where(c => c.EstimateOptionId == optionId)
            .MaxAsync(c => (int?)c.DisplayOrder) ?? 0;

        // Move materials
        foreach (var jobItem in job.Items.ToList())
        {
            var optionMaterial = new JobEstimateOptionMaterial
            {
                EstimateOptionId = optionId,
                ItemTemplateId = jobItem.ItemTemplateId,
                Description = jobItem.ItemTemplate?.Name ?? "Item",
                Quantity = jobItem.Quantity,
                UnitCost = jobItem.UnitCost,
                UnitPrice = jobItem.UnitPrice,
                IsMemberPrice = jobItem.IsMemberPrice,
                DiscountPercent = jobItem.DiscountPercent,
                Notes = jobItem.Notes,
                DisplayOrder = ++maxMaterialOrder
            };

            _context.JobEstimateOptionMaterials.Add(optionMaterial);
            // Material lines with modifier selections are tombstoned rather than deleted, but they
            // still count as moved.
            await RemoveJobItemPreservingSelectionTombstonesAsync(jobItem);
            movedCount++;
        }

        // Move labor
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
                IsMemberPrice = laborItem.IsMemberPrice,
                OverheadFactor = laborItem.OverheadFactor,
                Notes = laborItem.Notes,
                DisplayOrder = ++maxLaborOrder
            };

            _context.JobEstimateOptionLabors.Add(optionLabor);
            _context.LaborItems.Remove(laborItem);
            movedCount++;
        }

        // Move charges
        foreach (var charge in job.CustomCharges.ToList())
        {
            var optionCharge = new JobEstimateOptionCharge
            {
                EstimateOptionId = optionId,
                Name = charge.Name,
                Description = charge.Description,
                Price = charge.Price,
                Cost = charge.Cost,
                DisplayOrder = ++maxChargeOrder
            };

            _context.JobEstimateOptionCharges.Add(optionCharge);
            _context.CustomCharges.Remove(charge);
            movedCount++;
        }

        await _context.SaveChangesAsync();

        return movedCount;
    }

    /// <summary>
    /// Turns an option material line back into a job line; returns null when the line, its option's
    /// job, or its template is missing.
    /// </summary>
    public async Task<JobItem?> MoveOptionMaterialToJobAsync(int optionMaterialId)
    {
        var optionMaterial = await _context.JobEstimateOptionMaterials
            .Include(m => m.EstimateOption)
                .ThenInclude(o => o!.Job)
            .FirstOrDefaultAsync(m => m.Id == optionMaterialId);

        if (optionMaterial == null)
            return null;

        var job = optionMaterial.EstimateOption?.Job;
        if (job == null)
            return null;

        // ItemTemplateId is nullable per schema but JobItem requires non-null.
        if (optionMaterial.ItemTemplateId is null)
            return null;

        var jobItem = new JobItem
        {
            JobId = job.Id,
            ItemTemplateId = optionMaterial.ItemTemplateId.Value,
            ActualItemId = null,
            Quantity = optionMaterial.Quantity,
            UnitCost = optionMaterial.UnitCost,
            UnitPrice = optionMaterial.UnitPrice,
            IsMemberPrice = optionMaterial.IsMemberPrice,
            DiscountPercent = optionMaterial.DiscountPercent,
            Notes = optionMaterial.Notes,
            Status = JobItemStatus.Planned
        };

        _context.JobItems.Add(jobItem);
        // The new job line and the removal of the option line are written in the same save.
        _context.JobEstimateOptionMaterials.Remove(optionMaterial);

        await _context.SaveChangesAsync();

        return jobItem;
    }

    /// <summary>
    /// Turns an option labor line back into a job labor line; returns null when the line or its
    /// option's job is missing.
    /// </summary>
    public async Task<LaborItem?> MoveOptionLaborToJobAsync(int optionLaborId)
    {
        var optionLabor = await _context.JobEstimateOptionLabors
            .Include(l => l.EstimateOption)
                .ThenInclude(o => o!.Job)
            .FirstOrDefaultAsync(l => l.Id == optionLaborId);

        if (optionLabor == null)
            return null;

        var job = optionLabor.EstimateOption?.Job;
        if (job == null)
            return null;

        var laborItem = new LaborItem
        {
            JobId = job.Id,
            LaborRateId = optionLabor.LaborRateId,
            Description = optionLabor.Description,
            EstimatedHours = optionLabor.EstimatedHours,
            EmployeeCost = optionLabor.EmployeeCostRate,
            CustomerRate = optionLabor.CustomerRate,
            IsMemberPrice = optionLabor.IsMemberPrice,
            OverheadFactor = optionLabor.OverheadFactor,
            Notes = optionLabor.Notes
        };

        _context.LaborItems.Add(laborItem);
        _context.JobEstimateOptionLabors.Remove(optionLabor);

        await _context.SaveChangesAsync();

        return laborItem;
    }

    /// <summary>
    /// Turns an option charge back into a job charge; returns null when the charge or its option's
    /// job is missing.
    /// </summary>
    public async Task<CustomCharge?> MoveOptionChargeToJobAsync(int optionChargeId)
    {
        var optionCharge = await _context.JobEstimateOptionCharges
            .Include(c => c.EstimateOption)
                .ThenInclude(o => o!.Job)
            .FirstOrDefaultAsync(c => c.Id == optionChargeId);

        if (optionCharge == null)
            return null;

        var job = optionCharge.EstimateOption?.Job;
        if (job == null)
            return null;

        // Only name, description, price and cost are copied; the option's DisplayOrder is not
        // carried over to the job charge.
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

    #endregion

    #region Move Items Between Options

    /// <summary>
    /// Moves a material line to another option of the same job by copying it and removing the
    /// source; returns null when the source is missing or the target is not an option of that job.
    /// </summary>
    public async Task<JobEstimateOptionMaterial?> MoveOptionMaterialToOptionAsync(int optionMaterialId, int targetOptionId)
    {
        var sourceMaterial = await _context.JobEstimateOptionMaterials
            .Include(m => m.EstimateOption)
            .FirstOrDefaultAsync(m => m.Id == optionMaterialId);

        if (sourceMaterial == null)
            return null;

        // Verify target option exists and belongs to the same job
        var targetOption = await _context.JobEstimateOptions
            .Include(o => o.Materials)
            .FirstOrDefaultAsync(o => o.Id == targetOptionId && o.JobId == sourceMaterial.EstimateOption.JobId);

        if (targetOption == null)
            return null;

        // Get max display order on target
        var maxOrder = targetOption.Materials.Any()
            ? targetOption.Materials.Max(m => m.DisplayOrder)
            : 0;

        // Create new material on target option
        var newMaterial = new JobEstimateOptionMaterial
        {
            EstimateOptionId = targetOptionId,
            ItemTemplateId = sourceMaterial.ItemTemplateId,
            Description = sourceMaterial.Description,
            Quantity = sourceMaterial.Quantity,
            UnitCost = sourceMaterial.UnitCost,
            UnitPrice = sourceMaterial.UnitPrice,
            IsMemberPrice = sourceMaterial.IsMemberPrice,
            DiscountPercent = sourceMaterial.DiscountPercent,
            Notes = sourceMaterial.Notes,
            DisplayOrder = maxOrder + 1
        };

        _context.JobEstimateOptionMaterials.Add(newMaterial);
        // The copy and the removal of the source go out in one save, so a failed save leaves the
        // line where it was.
        _context.JobEstimateOptionMaterials.Remove(sourceMaterial);

        await _context.SaveChangesAsync();

        return newMaterial;
    }

    /// <summary>
    /// Moves a labor line to another option of the same job, with the same copy, append and remove
    /// steps as the material move; returns null on a missing source or a target from another job.
    /// </summary>
    public async Task<JobEstimateOptionLabor?> MoveOptionLaborToOptionAsync(int optionLaborId, int targetOptionId)
    {
        var sourceLabor = await _context.JobEstimateOptionLabors
            .Include(l => l.EstimateOption)
            .FirstOrDefaultAsync(l => l.Id == optionLaborId);

        if (sourceLabor == null)
            return null;

        // Verify target option exists and belongs to the same job
        var targetOption = await _context.JobEstimateOptions
            .Include(o => o.LaborItems)
            .FirstOrDefaultAsync(o => o.Id == targetOptionId && o.JobId == sourceLabor.EstimateOption.JobId);

        if (targetOption == null)
            return null;

        // Get max display order on target
        var maxOrder = targetOption.LaborItems.Any()
            ? targetOption.LaborItems.Max(l => l.DisplayOrder)
            : 0;

        // Create new labor on target option
        var newLabor = new JobEstimateOptionLabor
        {
            EstimateOptionId = targetOptionId,
            LaborRateId = sourceLabor.LaborRateId,
            Description = sourceLabor.Description,
            EstimatedHours = sourceLabor.EstimatedHours,
            EmployeeCostRate = sourceLabor.EmployeeCostRate,
            CustomerRate = sourceLabor.CustomerRate,
            IsMemberPrice = sourceLabor.IsMemberPrice,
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
    /// Moves a custom charge to another option of the same job, appending it after the target's
    /// highest DisplayOrder; returns null on a missing source or a target from another job.
    /// </summary>
    public async Task<JobEstimateOptionCharge?> MoveOptionChargeToOptionAsync(int optionChargeId, int targetOptionId)
    {
        var sourceCharge = await _context.JobEstimateOptionCharges
            .Include(c => c.EstimateOption)
            .FirstOrDefaultAsync(c => c.Id == optionChargeId);

        if (sourceCharge == null)
            return null;

        // Verify target option exists and belongs to the same job
        var targetOption = await _context.JobEstimateOptions
            .Include(o => o.CustomCharges)
            .FirstOrDefaultAsync(o => o.Id == targetOptionId && o.JobId == sourceCharge.EstimateOption.JobId);

        if (targetOption == null)
            return null;

        // Get max display order on target
        var maxOrder = targetOption.CustomCharges.Any()
            ? targetOption.CustomCharges.Max(c => c.DisplayOrder)
            : 0;

        // Create new charge on target option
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
        // Adding the copy and removing the source in one save keeps the charge on exactly one
        // option.
        _context.JobEstimateOptionCharges.Remove(sourceCharge);

        await _context.SaveChangesAsync();

        return newCharge;
    }

    #endregion
}
