/*
 * Manages the lifecycle of item templates for an organization: creating them from a form, from a
 * Template Builder schema or as drafts, cloning them, converting them to misc or parent items,
 * editing them, and deleting one or many together with every row that references them. Template
 * lookups filter on the caller's OrganizationId, new rows take that id from the user rather than
 * the request, and property-level edits check ownership after loading. Most multi-step writes run
 * inside an explicit transaction and save the template first, so its generated Id can be stamped
 * on child rows before a second save. Category imports, snapshots, item synchronization, name
 * propagation, change logging and Template Builder assignment are delegated to injected services,
 * which the edit path calls in a fixed order around its commit.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services
{
    /// <summary>
    /// All methods share the single injected context: entities a method loads stay tracked and are
    /// written by that method's later SaveChangesAsync calls, and the transactions a method opens
    /// are on that same context's database connection.
    /// </summary>
    public class ItemTemplateService : IItemTemplateService
    {
        /// <summary>
        /// A transaction begun on this context also covers every SaveChangesAsync made through it
        /// until commit or dispose, so several saves in one method commit or roll back as a unit.
        /// </summary>
        private readonly ApplicationDbContext _context;
        /// <summary>
        /// Supplies dropdown and effective category properties, and copies a category's properties
        /// onto a template after create or after a category change.
        /// </summary>
        private readonly ICategoryService _categoryService;
        /// <summary>
        /// Resolves the organization's default category when a create or draft request names none.
        /// </summary>
        private readonly IDefaultCategoryService _defaultCategoryService;
        /// <summary>
        /// Takes the before-edit snapshot and later pushes template property changes down to the
        /// items that use the template.
        /// </summary>
        private readonly ITemplatePropertySyncService _templatePropertySyncService;
        /// <summary>
        /// Renames items after a template rename; EditTemplateAsync calls it only after committing.
        /// </summary>
        private readonly INamePropagationService _namePropagationService;
        /// <summary>
        /// Records a Deleted change-log entry for each item soft-deleted by a cascade.
        /// </summary>
        private readonly IChangeLogService _changeLogService;
        /// <summary>
        /// Target of AssignToTemplateBuilderAsync, which forwards to it unchanged apart from the
        /// organization id.
        /// </summary>
        private readonly IItemToTBAssignmentService _itemToTBAssignmentService;
        private readonly ILogger<ItemTemplateService> _logger;

        public ItemTemplateService(
            ApplicationDbContext context,
            ICategoryService categoryService,
            IDefaultCategoryService defaultCategoryService,
            ITemplatePropertySyncService templatePropertySyncService,
            INamePropagationService namePropagationService,
            IChangeLogService changeLogService,
            IItemToTBAssignmentService itemToTBAssignmentService,
            ILogger<ItemTemplateService> logger)
        {
            _context = context;
            _categoryService = categoryService;
            _defaultCategoryService = defaultCategoryService;
            _templatePropertySyncService = templatePropertySyncService;
            _namePropagationService = namePropagationService;
            _changeLogService = changeLogService;
            _itemToTBAssignmentService = itemToTBAssignmentService;
            _logger = logger;
        }

        /// <summary>
        /// Inserts the template first so its database-generated Id exists, then adds the submitted
        /// properties plus any missing Cost and Unit Price rows, saves, imports the category's
        /// properties and commits. There is no try/catch: an exception leaves the using block with
        /// the transaction uncommitted, and disposing it rolls the work back. When CategoryId is
        /// null, the request object itself is modified.
        /// </summary>
        public async Task<CreateItemTemplateResult> CreateTemplateAsync(CreateItemTemplateRequest request, ApplicationUser user, CancellationToken ct = default)
        {
            _logger.LogInformation("Starting ItemTemplate creation transaction");
            // Opened before the default-category lookup so the template insert, its properties and
            // the category import commit or roll back together.
            using var transaction = await _context.Database.BeginTransactionAsync();

            // Fallback to default category if none specified
            if (request.CategoryId == null)
            {
                var defaultCategory = await _defaultCategoryService.GetDefaultCategoryAsync(user.OrganizationId);
                // Writing back into request makes the resolved category visible to the caller as
                // well; from here on CategoryId has a value.
                request.CategoryId = defaultCategory.Id;
                _logger.LogInformation("No category selected, using default category: {CategoryId}", defaultCategory.Id);
            }

            var itemTemplate = new ItemTemplate
            {
                Name = request.Name,
                Description = request.Description,
                CategoryId = request.CategoryId,
                OrganizationId = user.OrganizationId,   // Never trust form-posted org ids
                RowVersion = new byte[8]
            };

            _logger.LogInformation("Adding ItemTemplate to context: {Name}, OrgId={OrgId}", itemTemplate.Name, itemTemplate.OrganizationId);
            _context.ItemTemplates.Add(itemTemplate);
            // This first save assigns itemTemplate.Id. Every property row below needs it as its
            // ItemTemplateId, so the save cannot move after the loop.
            await _context.SaveChangesAsync();
            _logger.LogInformation("Saved ItemTemplate with Id={Id}", itemTemplate.Id);

            _logger.LogInformation("Processing {Count} properties from form", request.Properties?.Count ?? 0);
            // A null Properties list is treated as empty. Names are trimmed and blank ones
            // skipped; duplicate names are not merged, so each submitted row becomes its own
            // property.
            foreach (var prop in request.Properties ?? new List<ItemTemplatePropertyInput>())
            {
                var propName = prop.PropertyName?.Trim();
                if (string.IsNullOrEmpty(propName))
                {
                    _logger.LogWarning("Skipping empty property");
                    continue;
                }

                var dataType = prop.DataType;
                var options = prop.Options;
                // Empty values default by data type: numbers to "0", booleans to "false".
                var propertyValue = prop.PropertyValue is not null && prop.PropertyValue != ""
                    ? prop.PropertyValue
                    : (dataType == PropertyDataType.Number ? "0"
                        : dataType == PropertyDataType.Boolean ? "false"
                        : string.Empty);

                // Cost and Unit Price are forced to Number whatever type the form sent, matched
                // ignoring case, so "unit price" qualifies too; the stored name keeps the
                // submitted casing.
                if (propName.Equals("Cost", StringComparison.OrdinalIgnoreCase) ||
                    propName.Equals("Unit Price", StringComparison.OrdinalIgnoreCase))
                {
                    dataType = PropertyDataType.Number;
                    _logger.LogInformation("Auto-set data type to Number for property: {PropertyName}", propName);
                }

                var property = new ItemTemplateProperty
                {
                    ItemTemplateId = itemTemplate.Id,
                    PropertyName = propName,
                    PropertyValue = propertyValue,
                    DataType = dataType,
                    Options = options
                };

                _logger.LogInformation("Adding property: {Name}={Value}, DataType={DataType}, Options={Options} for ItemTemplate={Id}",
                    property.PropertyName, property.PropertyValue, property.DataType, property.Options, property.ItemTemplateId);
                // Only tracked here; the rows are inserted by the save that follows the Cost and
                // Unit Price checks.
                _context.ItemTemplateProperties.Add(property);
            }

            // Built from the raw request with the same trim and blank filter as the loop, so it
            // holds exactly the names that were added above.
            var submittedNames = (request.Properties ?? new List<ItemTemplatePropertyInput>())
                .Select(p => p.PropertyName?.Trim())
                .Where(n => !string.IsNullOrEmpty(n))
                .ToList();

            // Presence is tested ignoring case, like the type override above; for example, a
            // submitted "COST" suppresses the automatic Cost row.
            var hasCostProperty = submittedNames.Any(n => n.Equals("Cost", StringComparison.OrdinalIgnoreCase));
            var hasUnitPriceProperty = submittedNames.Any(n => n.Equals("Unit Price", StringComparison.OrdinalIgnoreCase));

            // Each template created here ends up with a Cost and a Unit Price property, either
            // from the form or added here with value "0" and type Number.
            if (!hasCostProperty)
            {
                var costProperty = new ItemTemplateProperty
                {
                    ItemTemplateId = itemTemplate.Id,
                    PropertyName = "Cost",
                    PropertyValue = "0",
                    DataType = PropertyDataType.Number,
                    Options = null
                };
                _context.ItemTemplateProperties.Add(costProperty);
                _logger.LogInformation("Auto-added Cost property with default value 0");
            }
            else
            {
                _logger.LogInformation("Cost property already created by user, skipping auto-add");
            }

            if (!hasUnitPriceProperty)
            {
                var unitPriceProperty = new ItemTemplateProperty
                {
                    ItemTemplateId = itemTemplate.Id,
                    PropertyName = "Unit Price",
                    PropertyValue = "0",
                    DataType = PropertyDataType.Number,
                    Options = null
                };
                _context.ItemTemplateProperties.Add(unitPriceProperty);
                _logger.LogInformation("Auto-added Unit Price property with default value 0");
            }
            else
            {
                _logger.LogInformation("Unit Price property already created by user, skipping auto-add");
            }

            // The second save inserts all property rows in one batch while the transaction is
            // still open.
            await _context.SaveChangesAsync();

            // After the fallback above CategoryId has a value, so category properties are imported
            // for templates created here, and the import runs before CommitAsync.
            if (itemTemplate.CategoryId.HasValue)
            {
                _logger.LogInformation("Category ID {CategoryId} selected, importing category properties", itemTemplate.CategoryId.Value);
                await _categoryService.ApplyPropertiesToItemTemplateAsync(itemTemplate.Id, itemTemplate.CategoryId.Value);
            }
            _logger.LogInformation("Saved properties");

            // The commit happens only after the import returns, so an exception from the import
            // discards the already-saved template as well.
            await transaction.CommitAsync();
            _logger.LogInformation("Committed transaction successfully");

            return new CreateItemTemplateResult { SuccessMessage = $"Item template '{itemTemplate.Name}' created successfully.", TemplateId = itemTemplate.Id };
        }

        /// <summary>
        /// Creates a live item template, optionally tied to a Template Builder whose property
        /// schema supplies canonical names, types and suggested option values. Checks that need no
        /// writes (name, duplicate name, builder lookup) run before the transaction; number checks
        /// run inside it and roll back on failure. Expected problems return Fail results, and
        /// unexpected exceptions are caught, rolled back and logged.
        /// </summary>
        public async Task<CreateItemResult> CreateAsync(CreateItemRequest request, ApplicationUser user, CancellationToken ct = default)
        {
            // A null name becomes empty and is rejected like a blank one; the trimmed value is
            // what gets stored and checked for duplicates.
            var name = (request.Name ?? "").Trim();
            if (string.IsNullOrEmpty(name))
                return CreateItemResult.Fail("Item name is required");

            // Duplicates are checked only among non-deleted templates of the same organization, so
            // the name of a trashed template can be reused.
            if (await _context.ItemTemplates.AnyAsync(t =>
                    t.OrganizationId == user.OrganizationId && !t.IsDeleted && t.Name == name))
                return CreateItemResult.Fail($"An active item named \"{name}\" already exists. Choose a different name.");

            // Resolve the linked Template Builder + its (suggestion) property schema.
            TemplateBuilder? builder = null;
            var builderProps = new List<TemplateBuilderProperty>();
            // The builder must belong to the caller's organization; an id from another
            // organization gets the same not-found result as a missing one.
            if (request.TemplateBuilderId.HasValue)
            {
                builder = await _context.TemplateBuilders
                    .FirstOrDefaultAsync(tb => tb.Id == request.TemplateBuilderId.Value &&
                                               tb.OrganizationId == user.OrganizationId);
                if (builder == null)
                    return CreateItemResult.Fail("Item Template not found");
                // Options are included because each submitted value is matched against them below.
                builderProps = await _context.TemplateBuilderProperties
                    .Include(p => p.Options)
                    .Where(p => p.TemplateBuilderId == builder.Id)
                    .ToListAsync();
            }

            // Begun only after validation, so a rejected request opens no transaction.
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Saved before the properties so item.Id is generated; SyncId is set in code so
                // the property rows can carry it as ItemTemplateSyncId.
                var item = new ItemTemplate
                {
                    Name = name,
                    OrganizationId = user.OrganizationId,
                    TemplateBuilderId = builder?.Id,
                    TemplateBuilderSyncId = builder?.SyncId,
                    // Inherit the category from the Template Builder.
                    CategoryId = builder?.CategoryId,
                    AutoGeneratedName = null,   // rename is manual; never auto-name
                    IsNameOverwritten = true,
                    IsDraft = false,
                    CreatedAt = DateTime.UtcNow,
                    SyncId = Guid.NewGuid(),
                    RowVersion = new byte[8]
                };
                _context.ItemTemplates.Add(item);
                await _context.SaveChangesAsync();

                var optionsAdded = 0;
                // Each submitted property is resolved against the builder schema by name, ignoring
                // case. A match decides the stored name and type; otherwise the property is kept
                // as local with its submitted type.
                foreach (var prop in request.Properties ?? new List<CreateItemProperty>())
                {
                    var propName = (prop.Name ?? "").Trim();
                    if (string.IsNullOrEmpty(propName)) continue;
                    var value = (prop.Value ?? "").Trim();

                    // With no builder, builderProps is empty and bp is null for every property.
                    var bp = builderProps.FirstOrDefault(p => p.PropertyName.Equals(propName, StringComparison.OrdinalIgnoreCase));
                    // The builder's type wins over the submitted one: if the builder says Number
                    // and the form says Text, the value must parse as a number.
                    var type = bp?.DataType ?? prop.DataType;

                    // A number property must be numeric — reject invalid input up front.
                    if (type == PropertyDataType.Number && !string.IsNullOrWhiteSpace(value) &&
                        !decimal.TryParse(value, out _))
                    {
                        // The template was already saved inside this transaction, so rolling back
                        // removes it too. Blank values skip the check, and decimal.TryParse
                        // follows the current culture's number format.
                        await transaction.RollbackAsync();
                        return CreateItemResult.Fail($"\"{propName}\" is a number property — enter a numeric value.");
                    }

                    // Becomes the property's IsOverwritten flag. It is set when the value matches
                    // no builder option and is not being added as one; an empty value always ends
                    // up here, because the add path needs a non-empty value.
                    var outOfDomain = false;
                    if (bp != null)
                    {
                        // Matches the builder's options ignoring case; for example, "red" typed
                        // against an option "Red" is stored as "Red".
                        var match = bp.Options.FirstOrDefault(o => o.Value.Equals(value, StringComparison.OrdinalIgnoreCase));
                        if (match != null)
                        {
                            value = match.Value; // canonical casing
                        }
                        else if (prop.AddAsOption && !string.IsNullOrEmpty(value))
                        {
                            // Adds the typed value as a new builder option when the user asked for
                            // it; DisplayOrder is the loaded option count, so a builder property
                            // with three options gives the new one order 3. Such a value is not
                            // marked out of domain.
                            _context.TemplateBuilderPropertyOptions.Add(new TemplateBuilderPropertyOption
                            {
                                TemplateBuilderPropertyId = bp.Id,
                                Value = value,
                                DisplayOrder = bp.Options.Count,
                                IsHidden = false
                            });
                            optionsAdded++;
                        }
                        else
                        {
                            outOfDomain = true; // typed a value not in the suggestion list
                        }
                    }

                    // IsLocalProperty is true only when the name matched no builder property.
                    _context.ItemTemplateProperties.Add(new ItemTemplateProperty
                    {
                        ItemTemplateId = item.Id,
                        ItemTemplateSyncId = item.SyncId,
                        PropertyName = bp?.PropertyName ?? propName,
                        PropertyValue = value,
                        DataType = type,
                        IsLocalProperty = bp == null,
                        IsOverwritten = outOfDomain,
                        SyncId = Guid.NewGuid()
                    });
                }

                // Cost/Unit Price are stored as plain number properties.
                if (request.Cost.HasValue) Add("Cost", request.Cost.Value);
                // Both amounts go through the local Add, which stores them as Number with two
                // decimals and IsOverwritten set.
                if (request.Price.HasValue) Add("Unit Price", request.Price.Value);

                // One save inserts the properties and any new builder options together, before the
                // commit.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
                _logger.LogInformation("User {UserId} created item {ItemId} ({Name}), builder {BuilderId}, {OptionsAdded} new builder option(s)",
                    user.Id, item.Id, item.Name, builder?.Id, optionsAdded);
                // The builder! assertion holds because optionsAdded grows only when bp is
                // non-null, which in turn needs a loaded builder.
                return CreateItemResult.Created(item.Id, optionsAdded,
                    optionsAdded > 0 ? $"\"{item.Name}\" created — {optionsAdded} new option(s) added to {builder!.Name}." : $"\"{item.Name}\" created.");

                // Declared after the return but callable above because local functions are
                // hoisted. It captures item, so it works only once item has been saved and has an
                // Id. F2 gives two decimals: 12.5m becomes "12.50" under a culture that uses a dot
                // separator.
                void Add(string propName, decimal amount)
                {
                    _context.ItemTemplateProperties.Add(new ItemTemplateProperty
                    {
                        ItemTemplateId = item.Id,
                        ItemTemplateSyncId = item.SyncId,
                        PropertyName = propName,
                        PropertyValue = amount.ToString("F2"),
                        DataType = PropertyDataType.Number,
                        IsLocalProperty = false,
                        IsOverwritten = true,
                        SyncId = Guid.NewGuid()
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception after the transaction starts, including from the saves, is rolled
                // back and reported as a generic failure; the details go only to the log.
                await transaction.RollbackAsync();
                _logger.LogError(ex, "Error creating item {Name}", name);
                return CreateItemResult.Fail("An error occurred while creating the item.");
            }
        }

        /// <summary>
        /// Copies a non-deleted template with its properties, non-deleted category assignments, and
        /// non-deleted modifier groups and options into a new template in the caller's
        /// organization. Every copied row gets a fresh SyncId and points at the clone's Id and
        /// SyncId. Calculations and child templates are not copied, and the whole copy commits or
        /// rolls back as one transaction.
        /// </summary>
        public async Task<CloneTemplateResult> CloneAsync(int id, string? newName, ApplicationUser user, CancellationToken ct = default)
        {
            var source = await _context.ItemTemplates
                .Include(t => t.Properties)
                .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId && !t.IsDeleted);
            if (source == null)
                return CloneTemplateResult.Fail("Item not found");

            // A blank or null newName gives "<source name> (Copy)", so "Chair" becomes "Chair
            // (Copy)"; cloning "Chair" again with the default name then fails the duplicate check
            // below.
            var name = string.IsNullOrWhiteSpace(newName) ? $"{source.Name} (Copy)" : newName.Trim();
            if (await _context.ItemTemplates.AnyAsync(t =>
                    t.OrganizationId == user.OrganizationId && !t.IsDeleted && t.Name == name))
                return CloneTemplateResult.Fail($"An active item named \"{name}\" already exists. Choose a different name.");

            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Parent and builder links are copied as they are, so the clone sits under the
                // same parent and builder as the source; only the organization comes from the
                // caller.
                var clone = new ItemTemplate
                {
                    Name = name,
                    Description = source.Description,
                    CategoryId = source.CategoryId,
                    CategorySyncId = source.CategorySyncId,
                    DirectCategoryIds = source.DirectCategoryIds,
                    DirectCategorySyncIds = source.DirectCategorySyncIds,
                    TemplateBuilderId = source.TemplateBuilderId,
                    TemplateBuilderSyncId = source.TemplateBuilderSyncId,
                    AutoGeneratedName = null,       // let the admin rename manually; do not auto-name
                    IsNameOverwritten = true,
                    IsMiscItem = source.IsMiscItem,
                    IsParentTemplate = source.IsParentTemplate,
                    ParentTemplateId = source.ParentTemplateId,
                    ParentTemplateSyncId = source.ParentTemplateSyncId,
                    OrganizationId = user.OrganizationId,
                    IsDraft = false,
                    CreatedAt = DateTime.UtcNow,
                    SyncId = Guid.NewGuid(),
                    RowVersion = new byte[8]
                };
                _context.ItemTemplates.Add(clone);
                // Saved early so clone.Id exists for the property, assignment and group rows added
                // next.
                await _context.SaveChangesAsync();

                // Only the listed fields are copied; each property's calculations stay with the
                // source.
                foreach (var p in source.Properties)
                {
                    _context.ItemTemplateProperties.Add(new ItemTemplateProperty
                    {
                        ItemTemplateId = clone.Id,
                        ItemTemplateSyncId = clone.SyncId,
                        PropertyName = p.PropertyName,
                        PropertyValue = p.PropertyValue,
                        DataType = p.DataType,
                        Options = p.Options,
                        IsOverwritten = p.IsOverwritten,
                        IsLocalProperty = p.IsLocalProperty,
                        SyncId = Guid.NewGuid()
                    });
                }

                // Filtered by the numeric source id and !IsDeleted, so trashed assignments are not
                // carried over.
                var sourceAssignments = await _context.ItemTemplateCategoryAssignments
                    .Where(a => a.ItemTemplateId == id && !a.IsDeleted)
                    .ToListAsync();
                foreach (var a in sourceAssignments)
                {
                    _context.ItemTemplateCategoryAssignments.Add(new ItemTemplateCategoryAssignment
                    {
                        ItemTemplateId = clone.Id,
                        ItemTemplateSyncId = clone.SyncId,
                        CategoryId = a.CategoryId,
                        CategorySyncId = a.CategorySyncId,
                        SyncId = Guid.NewGuid()
                    });
                }

                // Options are included so they can be copied with each group; deleted options are
                // skipped in the inner loop.
                var sourceGroups = await _context.ItemTemplateModifierGroups
                    .Include(g => g.Options)
                    .Where(g => g.ItemTemplateId == id && !g.IsDeleted)
                    .ToListAsync();
                foreach (var g in sourceGroups)
                {
                    var cloneGroup = new ItemTemplateModifierGroup
                    {
                        OrganizationId = user.OrganizationId,
                        ItemTemplateId = clone.Id,
                        ItemTemplateSyncId = clone.SyncId,
                        Name = g.Name,
                        SelectionMode = g.SelectionMode,
                        MaxTotalQuantity = g.MaxTotalQuantity,
                        DisplayOrder = g.DisplayOrder,
                        SyncId = Guid.NewGuid()
                    };
                    // Options are attached through the group's collection, so EF inserts them with
                    // their group and sets the foreign key; ModifierGroupSyncId is copied from the
                    // new group's SyncId explicitly.
                    foreach (var o in g.Options.Where(o => !o.IsDeleted))
                    {
                        cloneGroup.Options.Add(new ItemTemplateModifierOption
                        {
                            OrganizationId = user.OrganizationId,
                            ModifierGroupSyncId = cloneGroup.SyncId,
                            Name = o.Name,
                            PriceType = o.PriceType,
                            PriceValue = o.PriceValue,
                            IsDefault = o.IsDefault,
                            DisplayOrder = o.DisplayOrder,
                            SyncId = Guid.NewGuid()
                        });
                    }
                    _context.ItemTemplateModifierGroups.Add(cloneGroup);
                }

                // A single save inserts the properties, assignments, groups and options, and the
                // commit follows, so they all appear together.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
                _logger.LogInformation("Cloned template {SourceId} ({SourceName}) to {CloneId} ({CloneName})",
                    source.Id, source.Name, clone.Id, clone.Name);
                // Parent templates get an extra hint, because child templates are not copied.
                return CloneTemplateResult.Cloned(clone.Id, clone.Name,
                    source.IsParentTemplate
                        ? $"Cloned as \"{clone.Name}\". Children are not copied — assign them via Edit Children."
                        : $"Cloned as \"{clone.Name}\".");
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                _logger.LogError(ex, "Error cloning template {TemplateId}", id);
                return CloneTemplateResult.Fail("An error occurred while cloning the item.");
            }
        }

        /// <summary>
        /// Turns an ordinary template into a misc item (toMisc) or a parent template, and
        /// soft-deletes the inventory items built from it. It refuses when the template is already
        /// misc or parent, sits under a parent, has items in an unfinished transfer, or is reserved
        /// on a job. All changes are written by one SaveChangesAsync, with no explicit transaction.
        /// </summary>
        public async Task<ConvertTemplateResult> ConvertAsync(int id, bool toMisc, ApplicationUser user, CancellationToken ct = default)
        {
            var template = await _context.ItemTemplates
                .Include(t => t.Properties)
                .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);
            if (template == null)
                return ConvertTemplateResult.Fail("Item not found");
            if (template.IsMiscItem || template.IsParentTemplate)
                return ConvertTemplateResult.Fail("Item is already a misc or parent item");
            if (template.ParentTemplateId.HasValue)
                return ConvertTemplateResult.Fail("Remove this item from its parent before converting it");

            // Items are loaded before the checks because their ids are needed for the transfer
            // test, and the same list is soft-deleted afterwards.
            var activeItems = await _context.Items
                .Where(i => i.TemplateId == template.Id)
                .ToListAsync();
            var itemIds = activeItems.Select(i => i.Id).ToList();

            // A transfer counts as active unless its status is Cancelled, Failed or Completed.
            // When there are no items, itemIds is empty and this yields false.
            var hasActiveTransfer = await _context.LocationTransferItems.AnyAsync(ti =>
                ti.ItemId.HasValue && itemIds.Contains(ti.ItemId.Value) &&
                ti.Transfer.Status != TransferStatus.Cancelled && ti.Transfer.Status != TransferStatus.Failed &&
                ti.Transfer.Status != TransferStatus.Completed);
            if (hasActiveTransfer)
                return ConvertTemplateResult.Fail("Cannot convert: this item has inventory in an active transfer. Complete or cancel the transfer first.");

            // Checked by template id rather than by item ids, so a reservation blocks conversion
            // even when no inventory items exist.
            var reservedOnJob = await _context.JobItems.AnyAsync(ji =>
                ji.ItemTemplateId == template.Id && ji.Status == JobItemStatus.Reserved);
            if (reservedOnJob)
                return ConvertTemplateResult.Fail("Cannot convert: this item is reserved on an active job. Deliver or release it first.");

            // Soft delete only: the rows stay in the database with IsDeleted set.
            foreach (var item in activeItems)
            {
                item.IsDeleted = true;
                item.UpdatedAt = DateTime.UtcNow;
            }

            if (toMisc)
            {
                template.IsMiscItem = true;
            }
            else
            {
                template.IsParentTemplate = true;
                // Parents don't carry cost/price — zero out those two properties.
                foreach (var p in template.Properties.Where(p => p.PropertyName == "Cost" || p.PropertyName == "Unit Price"))
                {
                    // Matched by exact, case-sensitive name. Values already equal to "0" are left
                    // alone, so their IsOverwritten flag does not change.
                    if (p.PropertyValue != "0")
                    {
                        p.PropertyValue = "0";
                        p.IsOverwritten = true;
                    }
                }
            }
            template.UpdatedAt = DateTime.UtcNow;
            // EF Core wraps a single SaveChangesAsync in its own transaction, so the item
            // deletions and the template change persist together.
            await _context.SaveChangesAsync();

            _logger.LogInformation("User {UserId} converted template {TemplateId} ({Name}) to {Kind}; {ItemCount} inventory item(s) deleted",
                user.Id, template.Id, template.Name, toMisc ? "misc item" : "parent template", activeItems.Count);
            return ConvertTemplateResult.Ok($"\"{template.Name}\" is now a {(toMisc ? "misc item" : "parent item")}." +
                (activeItems.Count > 0 ? $" {activeItems.Count} inventory item(s) were removed." : ""));
        }

        /// <summary>
        /// Applies an edit form in stages: snapshot, delete the listed properties, upsert the
        /// submitted properties, import a newly chosen category's properties, commit. Only after
        /// the commit does it push property changes to items, then propagate a name change, and
        /// report both counts. The snapshot must come before any save so the later sync can compare
        /// old values with new ones.
        /// </summary>
        public async Task<EditItemTemplateResult> EditTemplateAsync(EditItemTemplateRequest viewModel, ApplicationUser user, CancellationToken ct = default)
        {
            // Covers the deletions, upserts and category import; the item sync and name
            // propagation run after the commit, outside this transaction.
            using var transaction = await _context.Database.BeginTransactionAsync();

            // Create snapshot of all template properties and calculations BEFORE changes
            var templateSnapshot = await _templatePropertySyncService.CreateTemplateSnapshotAsync(viewModel.Id);

            // Properties are included but their calculations are not.
            var itemTemplate = await _context.ItemTemplates
                .Include(it => it.Properties)
                .FirstOrDefaultAsync(it => it.Id == viewModel.Id && it.OrganizationId == user.OrganizationId);

            // Reset the calculation collections of the loaded properties
            if (itemTemplate != null)
            {
                foreach (var property in itemTemplate.Properties)
                {
                    property.Calculations = new List<PropertyCalculation>();
                }
            }

            // The null check comes after the reset loop. Returning Missing here disposes the
            // transaction without committing it.
            if (itemTemplate == null)
                return EditItemTemplateResult.Missing();

            // Store old values to detect changes
            var categoryChanged = itemTemplate.CategoryId != viewModel.CategoryId;

            var oldCategoryIdForLogging = itemTemplate.CategoryId;
            var nameChanged = itemTemplate.Name != viewModel.Name;

            // Update item template properties
            itemTemplate.Name = viewModel.Name;
            itemTemplate.Description = viewModel.Description;
            itemTemplate.CategoryId = viewModel.CategoryId;

            // If the name is being changed manually, mark as overwritten
            if (nameChanged && itemTemplate.AutoGeneratedName != viewModel.Name)
            {
                itemTemplate.IsNameOverwritten = true;
            }
            else if (nameChanged && itemTemplate.AutoGeneratedName == viewModel.Name)
            {
                itemTemplate.IsNameOverwritten = false;
            }

            if (categoryChanged)
            {
                _logger.LogInformation("Category changed from {OldCategoryId} to {NewCategoryId}", oldCategoryIdForLogging, itemTemplate.CategoryId);
            }

            // Get dropdown variables from the selected category
            var categoryVariableProperties = new Dictionary<string, List<string>>();
            var categoryPropertyDict = new Dictionary<string, CategoryProperty>();

            if (itemTemplate.CategoryId.HasValue)
            {
                categoryVariableProperties = await _categoryService.GetDropdownPropertiesAsync(itemTemplate.CategoryId.Value);

                var effectiveProperties = await _categoryService.GetEffectivePropertiesAsync(itemTemplate.CategoryId.Value);
                foreach (var prop in effectiveProperties)
                {
                    // Keyed by exact PropertyName; if the effective list repeats a name, the later
                    // entry wins.
                    categoryPropertyDict[prop.PropertyName] = prop;
                }

                _logger.LogInformation("Retrieved {Count} variable properties and {PropCount} category properties for category {CategoryId}",
                    categoryVariableProperties.Count, categoryPropertyDict.Count, itemTemplate.CategoryId.Value);
            }

            // Process deleted properties first
            if (!string.IsNullOrEmpty(viewModel.DeletedPropertyIds))
            {
                // Takes comma-separated ids, so "12, 15,," gives [12, 15]. A non-numeric entry
                // makes int.Parse throw, and the method is left with the transaction uncommitted.
                var deletedIds = viewModel.DeletedPropertyIds.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(id => int.Parse(id.Trim()))
                    .ToList();

                // Only properties of this template are deleted; ids belonging to other templates
                // match nothing and are ignored.
                var propertiesToDelete = itemTemplate.Properties.Where(p => deletedIds.Contains(p.Id)).ToList();
                foreach (var propToDelete in propertiesToDelete)
                {
                    foreach (var calculation in await _context.Entry(propToDelete).Collection(p => p.Calculations).Query().ToListAsync()) // Load from the database, since the in-memory collection was reset above
                    {
                        _context.PropertyCalculations.Remove(calculation);
                    }

                    _context.ItemTemplateProperties.Remove(propToDelete);
                }

                // Saved before the upsert loop, so the deleted rows are gone before names are
                // matched.
                await _context.SaveChangesAsync();
            }

            // Process properties from the submitted list, matched by Id
            foreach (var inputProp in viewModel.Properties ?? new List<ItemTemplatePropertyInput>())
            {
                // Blank names are skipped, so a row whose name was cleared neither updates nor
                // deletes its property.
                var propertyName = inputProp.PropertyName?.Trim();
                if (string.IsNullOrEmpty(propertyName))
                    continue;

                // A missing Id becomes 0, which skips the Id lookup and goes straight to name
                // matching.
                var propertyId = inputProp.Id ?? 0;
                var propertyValue = inputProp.PropertyValue ?? string.Empty;

                var existingProperty = propertyId > 0
                    ? itemTemplate.Properties.FirstOrDefault(p => p.Id == propertyId)
                    : null;

                if (existingProperty == null)
                {
                    // The name fallback ignores case, so a new row named "color" updates an
                    // existing "Color" property instead of adding a duplicate; the stored name
                    // keeps its old casing.
                    existingProperty = itemTemplate.Properties.FirstOrDefault(p => string.Equals(p.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase));
                    if (existingProperty == null)
                    {
                        existingProperty = new ItemTemplateProperty
                        {
                            ItemTemplateId = itemTemplate.Id,
                            PropertyName = propertyName,
                            PropertyValue = propertyValue,
                            DataType = inputProp.DataType,
                            Options = inputProp.Options
                        };
                        _context.ItemTemplateProperties.Add(existingProperty);
                    }
                    else
                    {
                        existingProperty.PropertyValue = propertyValue;
                        existingProperty.DataType = inputProp.DataType;
                        existingProperty.Options = inputProp.Options;
                    }
                }
                else
                {
                    // An Id match may rename the property, unlike the name match above.
                    existingProperty.PropertyName = propertyName;
                    existingProperty.PropertyValue = propertyValue;
                    existingProperty.DataType = inputProp.DataType;
                    existingProperty.Options = inputProp.Options;
                }
            }

            // Saves the upserts while still inside the transaction, before the category import
            // runs.
            await _context.SaveChangesAsync();

            // If category changed, handle category-to-template property sync
            if (categoryChanged && viewModel.CategoryId.HasValue)
            {
                _logger.LogInformation("Applying properties from new category {CategoryId}", viewModel.CategoryId.Value);
                // Runs only when the category changed to a non-null value; switching to no
                // category imports nothing.
                await _categoryService.ApplyPropertiesToItemTemplateAsync(itemTemplate.Id, viewModel.CategoryId.Value);
            }

            // The commit comes before both propagation steps, so a failure in them leaves the
            // template edit saved.
            await transaction.CommitAsync();

            // First, propagate property changes to items BEFORE any name propagation
            var itemsUpdated = await _templatePropertySyncService.SyncPropertiesToItemsAsync(itemTemplate.Id, user.OrganizationId, templateSnapshot);

            // Propagate the name to items only if the template name changed and is not overwritten
            var itemsUpdatedWithNewName = 0;
            if (nameChanged && !itemTemplate.IsNameOverwritten)
            {
                var namePropagation = await _namePropagationService.PropagateItemTemplateNameChangeAsync(itemTemplate.Id, viewModel.Name);
                itemsUpdatedWithNewName = namePropagation.UpdatedCount;
            }

            // Summarize the synchronizations for the caller to surface.
            if (itemsUpdated > 0 || itemsUpdatedWithNewName > 0)
            {
                var syncMessages = new List<string>();
                if (itemsUpdated > 0) syncMessages.Add($"{itemsUpdated} item(s) property changes");
                if (itemsUpdatedWithNewName > 0) syncMessages.Add($"{itemsUpdatedWithNewName} item(s) name changes");
                // For example, 3 property syncs and 2 renames give "Item template updated
                // successfully. Synchronized: 3 item(s) property changes, 2 item(s) name changes."
                return EditItemTemplateResult.Ok("Item template updated successfully. Synchronized: " + string.Join(", ", syncMessages) + ".");
            }

            return EditItemTemplateResult.Ok("Item template updated successfully.");
        }

        /// <summary>
        /// Hard-deletes one template and everything that references it: every item built from it,
        /// trashed ones included, with their properties and change logs; stock thresholds and
        /// alerts; kit items; job items; similarity links; and finally its calculations, properties
        /// and the template row. Without cascadeDelete, any active item blocks the deletion; with
        /// it, active items are soft-deleted and change-logged first, then removed along with the
        /// rest. Dependents are saved before the template row, all inside one transaction that
        /// rolls back on any exception.
        /// </summary>
        public async Task<DeleteItemTemplateResult> DeleteAsync(int id, bool cascadeDelete, ApplicationUser user, CancellationToken ct = default)
        {
            // Load item template with all its properties and calculations
            var itemTemplate = await _context.ItemTemplates
                .Include(it => it.Properties)
                    .ThenInclude(p => p.Calculations)
                .FirstOrDefaultAsync(it => it.Id == id && it.OrganizationId == user.OrganizationId);

            // The lookup happens before the transaction, so a missing template or one from another
            // organization returns Missing without opening one.
            if (itemTemplate == null)
                return DeleteItemTemplateResult.Missing();

            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Counts the items moved to trash by this call; the message reports it only when
                // cascading.
                int activeItemsDeleted = 0;

                // Handle cascade delete if requested
                int deletedItemsCount = 0;

                if (cascadeDelete)
                {
                    // Soft-delete all active item instances with this template
                    var itemsToDelete = await _context.Items
                        .Where(i => !i.IsDeleted && i.TemplateId == id && i.OrganizationId == user.OrganizationId)
                        .ToListAsync();

                    foreach (var item in itemsToDelete)
                    {
                        item.IsDeleted = true;
                        activeItemsDeleted++;

                        // Log the deletion
                        await _changeLogService.LogItemChangeAsync(
                            item,
                            ChangeType.Deleted,
                            user.Id,
                            null,
                            "Soft-deleted due to template cascade delete"
                        );
                    }

                    // Count already-deleted items that will be permanently removed
                    deletedItemsCount = await _context.Items
                        .Where(i => i.IsDeleted && i.TemplateId == id && i.OrganizationId == user.OrganizationId)
                        .CountAsync();
                }
                else
                {
                    // Check for active item instances using this template
                    var activeItemsCount = await _context.Items
                        .Where(i => !i.IsDeleted && i.TemplateId == id && i.OrganizationId == user.OrganizationId)
                        .CountAsync();

                    // Rolls back explicitly before the early return, even though nothing has been
                    // saved yet.
                    if (activeItemsCount > 0)
                    {
                        _logger.LogWarning("Cannot delete item template {Id} because {Count} active items are using it", id, activeItemsCount);
                        await transaction.RollbackAsync();
                        return DeleteItemTemplateResult.NeedsCascade($"Cannot delete this item template because {activeItemsCount} active item(s) are using it. Enable cascade delete to move these items to trash.");
                    }
                }

                // Get all items that use this template, including deleted ones.
                var allItemsWithTemplate = await _context.Items
                    .IgnoreQueryFilters()
                    .Include(i => i.Properties)
                    .Where(i => i.TemplateId == id && i.OrganizationId == user.OrganizationId)
                    .ToListAsync();

                // When items exist, deletedItemsCount is replaced by the IsDeleted count of this
                // list, which uses the tracked in-memory values.
                if (allItemsWithTemplate.Any())
                {
                    deletedItemsCount = allItemsWithTemplate.Count(i => i.IsDeleted);
                    var activeItemCount = allItemsWithTemplate.Count(i => !i.IsDeleted);

                    // Active items without cascade should already have returned above, so this
                    // case is only logged and deletion continues.
                    if (activeItemCount > 0 && !cascadeDelete)
                    {
                        _logger.LogError("Found {Count} active items still using template {Id}", activeItemCount, id);
                    }

                    // Change logs are keyed by item id and are removed for every listed item, live
                    // or trashed, before the items themselves.
                    var deletedItemIds = allItemsWithTemplate.Select(i => i.Id).ToList();
                    var relatedChangeLogs = await _context.ItemChangeLogs
                        .Where(l => deletedItemIds.Contains(l.ItemId))
                        .ToListAsync();

                    _context.ItemChangeLogs.RemoveRange(relatedChangeLogs);

                    foreach (var item in allItemsWithTemplate)
                    {
                        if (item.Properties != null && item.Properties.Any())
                        {
                            // Each item's properties are removed explicitly together with their
                            // item.
                            _context.ItemProperties.RemoveRange(item.Properties);
                        }

                        _context.Items.Remove(item);
                        _logger.LogInformation("Permanently deleted item {ItemId} (IsDeleted={IsDeleted}) due to template deletion",
                            item.Id, item.IsDeleted);
                    }
                }

                // Delete stock thresholds for this template
                var stockThresholds = await _context.ItemStockThresholds
                    .Where(st => st.ItemTemplateId == id)
                    .ToListAsync();

                if (stockThresholds.Any())
                {
                    _context.ItemStockThresholds.RemoveRange(stockThresholds);
                    _logger.LogInformation("Removed {Count} stock thresholds for template {Id}", stockThresholds.Count, id);
                }

                // Delete stock alerts for this template
                var stockAlerts = await _context.StockAlerts
                    .Where(sa => sa.ItemTemplateId == id)
                    .ToListAsync();

                if (stockAlerts.Any())
                {
                    _context.StockAlerts.RemoveRange(stockAlerts);
                    _logger.LogInformation("Removed {Count} stock alerts for template {Id}", stockAlerts.Count, id);
                }

                // Delete kit items that point at this template.
                var kitItems = await _context.KitItems
                    .Where(ki => ki.ItemTemplateId == id)
                    .ToListAsync();

                if (kitItems.Any())
                {
                    _context.KitItems.RemoveRange(kitItems);
                    _logger.LogInformation("Removed {Count} kit items for template {Id}", kitItems.Count, id);
                }

                var jobItems = await _context.JobItems
                    .Where(ji => ji.ItemTemplateId == id)
                    .ToListAsync();

                if (jobItems.Any())
                {
                    _context.JobItems.RemoveRange(jobItems);
                    _logger.LogInformation("Removed {Count} job items for template {Id}", jobItems.Count, id);
                }

                // Delete similarity relationships that involve this template.
                var similarReferences = await _context.ItemTemplateSimilarities
                    .Where(s => s.ItemTemplateId == id || s.SimilarItemTemplateId == id)
                    .ToListAsync();

                // Rows are matched on either side, so links from other templates pointing at this
                // one are removed too.
                if (similarReferences.Any())
                {
                    _context.ItemTemplateSimilarities.RemoveRange(similarReferences);
                    _logger.LogInformation("Removed {Count} similarity relationships for template {Id}", similarReferences.Count, id);
                }

                // Dependents are saved in their own round trip, so when the template and its
                // properties are deleted below, those rows no longer reference it.
                if (allItemsWithTemplate.Any() || stockThresholds.Any() || stockAlerts.Any() || kitItems.Any() || jobItems.Any() || similarReferences.Any())
                {
                    await _context.SaveChangesAsync();
                }

                // Now delete calculations for each property
                foreach (var property in itemTemplate.Properties)
                {
                    // Calculations came in through ThenInclude. ToList takes a copy, so removing
                    // entries does not disturb the enumeration.
                    if (property.Calculations != null)
                    {
                        foreach (var calc in property.Calculations.ToList())
                        {
                            _context.PropertyCalculations.Remove(calc);
                        }
                    }
                }

                // Delete properties
                foreach (var property in itemTemplate.Properties.ToList())
                {
                    _context.ItemTemplateProperties.Remove(property);
                }

                // Finally, remove the template itself
                _context.ItemTemplates.Remove(itemTemplate);

                // Save all changes
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                // A cascade that trashed 2 items gives, for example, "Item template 'Desk' deleted
                // successfully. 2 item(s) were moved to trash."
                var message = $"Item template '{itemTemplate.Name}' deleted successfully.";
                if (cascadeDelete && activeItemsDeleted > 0)
                {
                    message += $" {activeItemsDeleted} item(s) were moved to trash.";
                }
                if (deletedItemsCount > 0)
                {
                    message += $" {deletedItemsCount} soft-deleted item(s) were permanently deleted.";
                }

                _logger.LogInformation("Successfully deleted item template {Id} with cascade={Cascade}, affected {Count} items",
                    id, cascadeDelete, activeItemsDeleted);
                return DeleteItemTemplateResult.Deleted(message);
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                _logger.LogError(ex, "Error deleting item template {Id} with cascade={Cascade}: {Message}", id, cascadeDelete, ex.Message);

                // The database error arrives as the inner exception carrying the constraint name;
                // a failure on the item-to-template foreign key gets the cascade hint.
                if (ex.InnerException?.Message?.Contains("FK_Items_ItemTemplates_TemplateId") == true)
                {
                    return DeleteItemTemplateResult.Failed("Cannot delete this item template due to database constraints. Please try enabling cascade delete.");
                }

                return DeleteItemTemplateResult.Failed("An error occurred while deleting the item template: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes several templates the same way DeleteAsync deletes one, inside one transaction
        /// with a savepoint per template, so a failing template rolls back only its own work.
        /// Templates with active items and no cascadeDelete are skipped and listed. The result is
        /// Warned when any template was skipped or failed and Deleted otherwise; Failed is returned
        /// only for empty input or an error outside the per-template handling.
        /// </summary>
        public async Task<BulkDeleteItemTemplatesResult> BulkDeleteAsync(List<int> selectedIds, bool cascadeDelete, ApplicationUser user, CancellationToken ct = default)
        {
            // Unknown ids and ids from other organizations are dropped by the query below; only an
            // empty result fails.
            if (selectedIds == null || !selectedIds.Any())
                return BulkDeleteItemTemplatesResult.Failed("No templates selected for deletion.");

            var templatesToDelete = await _context.ItemTemplates
                .Include(t => t.Properties)
                    .ThenInclude(p => p.Calculations)
                .Where(t => selectedIds.Contains(t.Id) && t.OrganizationId == user.OrganizationId)
                .ToListAsync();

            if (!templatesToDelete.Any())
                return BulkDeleteItemTemplatesResult.Failed("No valid templates found for deletion.");

            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                var totalTemplatesDeleted = 0;
                var totalActiveItemsDeleted = 0;
                var failedTemplates = new List<string>();

                foreach (var template in templatesToDelete)
                {
                    try
                    {
                        // The same savepoint name is reused for each template, and each creation
                        // marks the state after the previous template, so a rollback to it undoes
                        // only the current template's work.
                        await transaction.CreateSavepointAsync("BulkDeleteTemplate");

                        // Check for active items
                        var activeItemsCount = await _context.Items
                            .Where(i => !i.IsDeleted && i.TemplateId == template.Id && i.OrganizationId == user.OrganizationId)
                            .CountAsync();

                        // Check for deleted items that will also be removed
                        var deletedItemsCount = await _context.Items
                            .Where(i => i.IsDeleted && i.TemplateId == template.Id && i.OrganizationId == user.OrganizationId)
                            .CountAsync();

                        // Handle cascade delete if requested
                        if (cascadeDelete)
                        {
                            // Soft-delete all active item instances with this template
                            var itemsToDelete = await _context.Items
                                .Where(i => !i.IsDeleted && i.TemplateId == template.Id && i.OrganizationId == user.OrganizationId)
                                .ToListAsync();

                            foreach (var item in itemsToDelete)
                            {
                                item.IsDeleted = true;
                                totalActiveItemsDeleted++;

                                // Log the deletion
                                await _changeLogService.LogItemChangeAsync(
                                    item,
                                    ChangeType.Deleted,
                                    user.Id,
                                    null,
                                    "Soft-deleted due to bulk template cascade delete"
                                );
                            }
                        }
                        else if (activeItemsCount > 0)
                        {
                            // Track templates that can't be deleted without cascade
                            failedTemplates.Add($"{template.Name} ({activeItemsCount} active items)");
                            // Skips before any change is tracked for this template, so nothing
                            // needs undoing.
                            continue;
                        }

                        // Get all items that use this template, including deleted ones.
                        var allItemsWithTemplate = await _context.Items
                            .IgnoreQueryFilters()
                            .Include(i => i.Properties)
                            .Where(i => i.TemplateId == template.Id && i.OrganizationId == user.OrganizationId)
                            .ToListAsync();

                        if (allItemsWithTemplate.Any())
                        {
                            var finalDeletedCount = allItemsWithTemplate.Count(i => i.IsDeleted);
                            var activeItemCount = allItemsWithTemplate.Count(i => !i.IsDeleted);

                            if (activeItemCount > 0 && !cascadeDelete)
                            {
                                _logger.LogError("Found {Count} active items still using template {Id}", activeItemCount, template.Id);
                            }

                            var deletedItemIds = allItemsWithTemplate.Select(i => i.Id).ToList();
                            var relatedChangeLogs = await _context.ItemChangeLogs
                                .Where(l => deletedItemIds.Contains(l.ItemId))
                                .ToListAsync();

                            _context.ItemChangeLogs.RemoveRange(relatedChangeLogs);

                            foreach (var item in allItemsWithTemplate)
                            {
                                if (item.Properties != null && item.Properties.Any())
                                {
                                    _context.ItemProperties.RemoveRange(item.Properties);
                                }

                                _context.Items.Remove(item);
                                _logger.LogInformation("Permanently deleted item {ItemId} (IsDeleted={IsDeleted}) due to bulk template deletion",
                                    item.Id, item.IsDeleted);
                            }
                        }

                        // Remove stock thresholds, alerts, kit items, job items and similarity references
                        var stockThresholds = await _context.ItemStockThresholds
                            .Where(st => st.ItemTemplateId == template.Id)
                            .ToListAsync();

                        if (stockThresholds.Any())
                        {
                            _context.ItemStockThresholds.RemoveRange(stockThresholds);
                            _logger.LogInformation("Removed {Count} stock thresholds for template {Id}", stockThresholds.Count, template.Id);
                        }

                        var stockAlerts = await _context.StockAlerts
                            .Where(sa => sa.ItemTemplateId == template.Id)
                            .ToListAsync();

                        if (stockAlerts.Any())
                        {
                            _context.StockAlerts.RemoveRange(stockAlerts);
                            _logger.LogInformation("Removed {Count} stock alerts for template {Id}", stockAlerts.Count, template.Id);
                        }

                        var kitItems = await _context.KitItems
                            .Where(ki => ki.ItemTemplateId == template.Id)
                            .ToListAsync();

                        if (kitItems.Any())
                        {
                            _context.KitItems.RemoveRange(kitItems);
                            _logger.LogInformation("Removed {Count} kit items for template {Id}", kitItems.Count, template.Id);
                        }

                        var jobItems = await _context.JobItems
                            .Where(ji => ji.ItemTemplateId == template.Id)
                            .ToListAsync();

                        if (jobItems.Any())
                        {
                            _context.JobItems.RemoveRange(jobItems);
                            _logger.LogInformation("Removed {Count} job items for template {Id}", jobItems.Count, template.Id);
                        }

                        var similarReferences = await _context.ItemTemplateSimilarities
                            .Where(s => s.ItemTemplateId == template.Id || s.SimilarItemTemplateId == template.Id)
                            .ToListAsync();

                        if (similarReferences.Any())
                        {
                            _context.ItemTemplateSimilarities.RemoveRange(similarReferences);
                            _logger.LogInformation("Removed {Count} similarity relationships for template {Id}", similarReferences.Count, template.Id);
                        }

                        // Save child changes before removing the parent
                        if (allItemsWithTemplate.Any() || stockThresholds.Any() || stockAlerts.Any() || kitItems.Any() || jobItems.Any() || similarReferences.Any())
                        {
                            await _context.SaveChangesAsync();
                        }

                        // Now delete calculations for each property
                        foreach (var property in template.Properties)
                        {
                            if (property.Calculations != null)
                            {
                                foreach (var calc in property.Calculations.ToList())
                                {
                                    _context.PropertyCalculations.Remove(calc);
                                }
                            }
                        }

                        // Delete properties
                        foreach (var property in template.Properties.ToList())
                        {
                            _context.ItemTemplateProperties.Remove(property);
                        }

                        // Finally remove the template itself
                        _context.ItemTemplates.Remove(template);
                        totalTemplatesDeleted++;
                        // A per-template save; a failure here lands in the inner catch rather than
                        // the outer one.
                        await _context.SaveChangesAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error deleting template {Name} (ID: {Id})", template.Name, template.Id);
                        failedTemplates.Add($"{template.Name} (Error: {ex.Message})");
                        // Undoes this template's database work back to its savepoint, keeping the
                        // templates committed to the transaction before it.
                        await transaction.RollbackToSavepointAsync("BulkDeleteTemplate");
                        // A database rollback does not reset EF's change tracker, so pending
                        // entries are detached; otherwise the next template's SaveChangesAsync
                        // would retry the failed changes.
                        foreach (var entry in _context.ChangeTracker.Entries().Where(e => e.State != EntityState.Unchanged).ToList())
                        {
                            entry.State = EntityState.Detached;
                        }
                    }
                }

                // Commits every template that succeeded, even when others were skipped or failed.
                await transaction.CommitAsync();

                // For example, 3 selected with 1 blocked by active items gives "Successfully
                // deleted 2 template(s). Failed to delete: Desk (4 active items)".
                var finalMessage = $"Successfully deleted {totalTemplatesDeleted} template(s).";
                if (cascadeDelete && totalActiveItemsDeleted > 0)
                {
                    finalMessage += $" {totalActiveItemsDeleted} item(s) were moved to trash.";
                }

                if (failedTemplates.Any())
                {
                    finalMessage += " Failed to delete: " + string.Join(", ", failedTemplates);
                    return BulkDeleteItemTemplatesResult.Warned(finalMessage);
                }

                return BulkDeleteItemTemplatesResult.Deleted(finalMessage);
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the per-template try, such as the final commit.
                await transaction.RollbackAsync();
                _logger.LogError(ex, "Error during bulk delete of templates");
                return BulkDeleteItemTemplatesResult.Failed("An error occurred during bulk deletion: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a draft template for a form in progress. When DraftId names one of the caller's
        /// drafts, it updates that draft; otherwise it creates a new draft with a category and
        /// zero-valued Cost and Unit Price properties. The new-draft path saves twice without a
        /// transaction: first the template to get its Id, then the two properties, whose Ids are
        /// returned to the caller.
        /// </summary>
        public async Task<CreateOrGetDraftResult> CreateOrGetDraftAsync(CreateDraftTemplateRequest request, ApplicationUser user, CancellationToken ct = default)
        {
            // A DraftId that is unknown, belongs to another organization, or is no longer a draft
            // falls through to creating a new draft.
            if (request.DraftId.HasValue && request.DraftId.Value > 0)
            {
                var existingDraft = await _context.ItemTemplates
                    .Include(t => t.Properties)
                    .FirstOrDefaultAsync(t => t.Id == request.DraftId.Value && t.OrganizationId == user.OrganizationId && t.IsDraft);

                if (existingDraft != null)
                {
                    // Only supplied fields are applied: a blank Name, null Description or null
                    // CategoryId keeps the stored value, while an empty Description does overwrite
                    // it.
                    if (!string.IsNullOrWhiteSpace(request.Name))
                        existingDraft.Name = request.Name;
                    if (request.Description != null)
                        existingDraft.Description = request.Description;
                    if (request.CategoryId.HasValue)
                        existingDraft.CategoryId = request.CategoryId;

                    existingDraft.UpdatedAt = DateTime.UtcNow;
                    await _context.SaveChangesAsync();

                    // Cost and Unit Price property ids are not filled on this path.
                    return new CreateOrGetDraftResult
                    {
                        TemplateId = existingDraft.Id,
                        Name = existingDraft.Name,
                        Description = existingDraft.Description,
                        CategoryId = existingDraft.CategoryId,
                        IsExisting = true
                    };
                }
            }

            var categoryId = request.CategoryId;
            // A missing category falls back to the organization's default, as in
            // CreateTemplateAsync.
            if (!categoryId.HasValue)
            {
                var defaultCategory = await _defaultCategoryService.GetDefaultCategoryAsync(user.OrganizationId);
                categoryId = defaultCategory.Id;
            }

            // Blank names become "Untitled Template". IsDraft is what lets a later call find this
            // row again through DraftId.
            var draftTemplate = new ItemTemplate
            {
                Name = string.IsNullOrWhiteSpace(request.Name) ? "Untitled Template" : request.Name,
                Description = request.Description,
                CategoryId = categoryId,
                OrganizationId = user.OrganizationId,
                IsDraft = true,
                CreatedAt = DateTime.UtcNow,
                RowVersion = new byte[8]
            };

            _context.ItemTemplates.Add(draftTemplate);
            await _context.SaveChangesAsync();

            _logger.LogInformation("Created draft template with Id={Id} for user {UserId}", draftTemplate.Id, user.Id);

            // Add mandatory Cost and Unit Price properties
            var costProperty = new ItemTemplateProperty
            {
                ItemTemplateId = draftTemplate.Id,
                PropertyName = "Cost",
                PropertyValue = "0",
                DataType = PropertyDataType.Number
            };

            var unitPriceProperty = new ItemTemplateProperty
            {
                ItemTemplateId = draftTemplate.Id,
                PropertyName = "Unit Price",
                PropertyValue = "0",
                DataType = PropertyDataType.Number
            };

            // Added only on the new-draft path; this second save assigns the Ids that are returned
            // below.
            _context.ItemTemplateProperties.AddRange(costProperty, unitPriceProperty);
            await _context.SaveChangesAsync();

            return new CreateOrGetDraftResult
            {
                TemplateId = draftTemplate.Id,
                Name = draftTemplate.Name,
                Description = draftTemplate.Description,
                CategoryId = draftTemplate.CategoryId,
                CostPropertyId = costProperty.Id,
                UnitPricePropertyId = unitPriceProperty.Id,
                IsExisting = false
            };
        }

        /// <summary>
        /// Replaces a property's Options value with the request's value as given, null included.
        /// The property is looked up by id alone; the organization check then returns Forbidden
        /// when its template belongs to another organization, unless the actor is a system
        /// administrator.
        /// </summary>
        public async Task<UpdateTemplatePropertyOptionsResult> UpdatePropertyOptionsAsync(UpdateTemplatePropertyOptionsRequest request, ApplicationUser user, bool actorIsSystemAdmin, CancellationToken ct = default)
        {
            var property = await _context.ItemTemplateProperties
                .Include(p => p.ItemTemplate)
                .FirstOrDefaultAsync(p => p.Id == request.PropertyId);

            if (property == null)
                return UpdateTemplatePropertyOptionsResult.BadRequest("Property not found");

            if (property.ItemTemplate is not null && property.ItemTemplate.OrganizationId != user.OrganizationId && !actorIsSystemAdmin)
                return UpdateTemplatePropertyOptionsResult.Forbidden();

            property.Options = request.NewOptions;
            await _context.SaveChangesAsync();
            return UpdateTemplatePropertyOptionsResult.Ok();
        }

        /// <summary>
        /// Deletes one template property and its calculations, but refuses Cost, Unit Price, and
        /// any property another calculation references. It also returns the ids of properties that
        /// were referenced only by the deleted calculations, so the caller can offer them for
        /// deletion next.
        /// </summary>
        public async Task<DeleteTemplatePropertyResult> DeletePropertyAsync(int propertyId, int templateId, ApplicationUser user, bool actorIsSystemAdmin, CancellationToken ct = default)
        {
            var property = await _context.ItemTemplateProperties
                .Include(p => p.ItemTemplate)
                .Include(p => p.Calculations)
                .FirstOrDefaultAsync(p => p.Id == propertyId);

            if (property == null)
                return DeleteTemplatePropertyResult.Missing();

            if (property.ItemTemplate is not null && property.ItemTemplate.OrganizationId != user.OrganizationId && !actorIsSystemAdmin)
                return DeleteTemplatePropertyResult.Forbidden();

            // The comparison ignores case, so "cost" and "UNIT PRICE" are protected too.
            if (property.PropertyName.Equals("Cost", StringComparison.OrdinalIgnoreCase) ||
                property.PropertyName.Equals("Unit Price", StringComparison.OrdinalIgnoreCase))
            {
                return DeleteTemplatePropertyResult.ConflictMsg("Cannot delete property: Cost and Unit Price are required properties.");
            }

            // Refuse if any calculation references this property.
            var inboundRefs = await _context.CalculationPropertyReferences
                .Where(r => r.ReferencedTemplatePropertyId == propertyId)
                .ToListAsync();
            // Checked before anything is removed, so a refusal leaves the property and its
            // calculations untouched.
            if (inboundRefs.Any())
                return DeleteTemplatePropertyResult.ConflictMsg("Cannot delete property: it is referenced by calculations on other properties.");

            var nowDeletablePropertyIds = new List<int>();

            // Get related restricted properties which might become deletable after deleting our calc rows
            if (property.Calculations != null && property.Calculations.Any())
            {
                var calculationIds = property.Calculations.Select(c => c.Id).ToList();

                // Find restricted properties referenced by this property's own calcs
                var referencedPropertyIds = await _context.CalculationPropertyReferences
                    .Where(r => calculationIds.Contains(r.PropertyCalculationId) &&
                                r.ReferencedTemplatePropertyId.HasValue)
                    .Select(r => r.ReferencedTemplatePropertyId!.Value)
                    .Distinct()
                    .ToListAsync();

                // Example: this property's calculations reference properties 7 and 9, and 9 is
                // also used by another calculation, so only 7 is reported.
                foreach (var depPropertyId in referencedPropertyIds)
                {
                    var otherInboundRefs = await _context.CalculationPropertyReferences
                        .Where(r => r.ReferencedTemplatePropertyId == depPropertyId &&
                                    !calculationIds.Contains(r.PropertyCalculationId))
                        .AnyAsync();

                    if (!otherInboundRefs)
                    {
                        nowDeletablePropertyIds.Add(depPropertyId);
                    }
                }

                // The calculations and the property are removed by the same save below.
                _context.PropertyCalculations.RemoveRange(property.Calculations);
            }

            _context.ItemTemplateProperties.Remove(property);
            await _context.SaveChangesAsync();

            return DeleteTemplatePropertyResult.Deleted(nowDeletablePropertyIds);
        }

        /// <summary>
        /// Delegates to the assignment service, passing the caller's OrganizationId in place of the
        /// whole user.
        /// </summary>
        public Task<AssignToTemplateBuilderResponse> AssignToTemplateBuilderAsync(AssignToTemplateBuilderRequest request, ApplicationUser user, CancellationToken ct = default)
            => _itemToTBAssignmentService.AssignItemToTemplateBuilderAsync(request, user.OrganizationId);
    }
}
