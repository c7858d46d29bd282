/*
 * Manages an organization's item templates through Entity Framework: it creates full templates,
 * quick items tied to a template builder, drafts and clones, converts templates to misc or parent
 * items, edits them with their vendor link and properties, soft-deletes one or many, and changes
 * single property names, types and options. Lookups are limited to the caller's organization,
 * either in the query itself or by a check after loading that system admins bypass. Multi-step
 * writes open a database transaction, save the template first so its generated Id can be set on
 * property, assignment and add-on rows, then save those rows and commit. Cost and Unit Price are
 * handled as pricing properties: they are added on creation, zeroed when a template becomes a
 * parent, and cannot be deleted or redefined through the property editors. Single and bulk delete
 * share one soft-delete helper, and each of them commits its transaction once all of that helper's
 * queued changes are saved.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services
{
    /// <summary>
    /// Every method works through the one injected ApplicationDbContext. Entities loaded or added
    /// earlier in a call stay tracked, and the next SaveChangesAsync writes them.
    /// </summary>
    public class ItemTemplateService : IItemTemplateService
    {
        /// <summary>
        /// Transactions are begun on this context's Database. A transaction that is disposed by its
        /// using declaration without a commit is rolled back, so on an exception every save made
        /// inside it is undone together.
        /// </summary>
        private readonly ApplicationDbContext _context;
        /// <summary>
        /// Copies a category's properties onto a template after create or a category change. During
        /// an edit it also supplies the category's dropdown and effective properties.
        /// </summary>
        private readonly ICategoryService _categoryService;
        /// <summary>
        /// Supplies the organization's default category when a create or draft request arrives
        /// without one.
        /// </summary>
        private readonly IDefaultCategoryService _defaultCategoryService;
        /// <summary>
        /// EditTemplateAsync takes a snapshot through this service before changing anything. After
        /// the commit it hands that snapshot back so that property differences are pushed to
        /// existing items.
        /// </summary>
        private readonly ITemplatePropertySyncService _templatePropertySyncService;
        /// <summary>
        /// Called after an edit renames a template whose name is not flagged as overwritten, so
        /// that the new name reaches dependent records.
        /// </summary>
        private readonly INamePropagationService _namePropagationService;
        /// <summary>
        /// Writes one Deleted change-log entry for each inventory item that SoftDeleteTemplateAsync
        /// trashes.
        /// </summary>
        private readonly IChangeLogService _changeLogService;
        /// <summary>
        /// Used only by AssignToTemplateBuilderAsync, which forwards its request together with the
        /// caller's organization id.
        /// </summary>
        private readonly IItemToTBAssignmentService _itemToTBAssignmentService;
        private readonly ILogger<ItemTemplateService> _logger;
        /// <summary>
        /// Read only by GetTemplateForEditAsync. Every other method takes the organization from the
        /// ApplicationUser or from an explicit parameter.
        /// </summary>
        private readonly ITenantContext _tenant;

        public ItemTemplateService(
            ApplicationDbContext context,
            ICategoryService categoryService,
            IDefaultCategoryService defaultCategoryService,
            ITemplatePropertySyncService templatePropertySyncService,
            INamePropagationService namePropagationService,
            IChangeLogService changeLogService,
            IItemToTBAssignmentService itemToTBAssignmentService,
            ILogger<ItemTemplateService> logger,
            ITenantContext tenant)
        {
            _tenant = tenant;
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
        /// Creates a full template in one transaction. It saves the template to obtain its Id,
        /// queues the posted properties plus any missing Cost or Unit Price, saves again, imports
        /// the category's properties and then commits. An exception escapes to the caller, and the
        /// disposed transaction undoes both saves.
        /// </summary>
        public async Task<CreateItemTemplateResult> CreateTemplateAsync(CreateItemTemplateRequest request, ApplicationUser user, CancellationToken ct = default)
        {
            _logger.LogInformation("Starting ItemTemplate creation transaction");

            // The transaction begins before the default-category lookup, so the template insert,
            // the property insert and the category import all commit together or not at all.
            using var transaction = await _context.Database.BeginTransactionAsync();

            if (!request.CategoryId.HasValue)
            {
                // The default is also written back onto the request object, so after the call the
                // caller's request holds the category that was actually used.
                var defaultCategory = await _defaultCategoryService.GetDefaultCategoryAsync(user.OrganizationId);
                request.CategoryId = defaultCategory.Id;
                _logger.LogInformation("No category selected, using default category: {CategoryId}", defaultCategory.Id);
            }

            var itemTemplate = new ItemTemplate
            {
                Name = request.Name,
                Description = request.Description,
                CategoryId = request.CategoryId,
                OrganizationId = user.OrganizationId,
                RowVersion = new byte[8]
            };

            _logger.LogInformation("Adding ItemTemplate to context: {Name}, OrgId={OrgId}", itemTemplate.Name, itemTemplate.OrganizationId);
            _context.ItemTemplates.Add(itemTemplate);
            // The first save populates itemTemplate.Id. Every property row queued below needs that
            // Id as its ItemTemplateId.
            await _context.SaveChangesAsync();
            _logger.LogInformation("Saved ItemTemplate with Id={Id}", itemTemplate.Id);

            _logger.LogInformation("Processing {Count} properties from form", request.Properties?.Count ?? 0);
            foreach (var propInput in request.Properties ?? new List<ItemTemplatePropertyInput>())
            {
                // Names are trimmed, and a null or whitespace-only name becomes empty and is
                // skipped. For example "  Color " is stored as "Color", while "   " adds no row.
                var propertyName = propInput.PropertyName?.Trim();
                if (string.IsNullOrEmpty(propertyName))
                {
                    _logger.LogWarning("Skipping empty property");
                    continue;
                }

                var dataType = propInput.DataType;
                var options = propInput.Options;
                var propertyValue = propInput.PropertyValue;

                // A blank value gets a type-specific default. Number becomes "0", Boolean becomes
                // "false" and every other type becomes an empty string. For example, a Number
                // property posted with no value is stored as "0".
                if (string.IsNullOrEmpty(propertyValue))
                {
                    propertyValue = dataType switch
                    {
                        PropertyDataType.Number => "0",
                        PropertyDataType.Boolean => "false",
                        _ => string.Empty
                    };
                }

                // The pricing names force the Number type whatever type was posted, and the match
                // ignores case. For example, "unit price" posted as Text is stored as Number.
                if (propertyName.Equals("Cost", StringComparison.OrdinalIgnoreCase) ||
                    propertyName.Equals("Unit Price", StringComparison.OrdinalIgnoreCase))
                {
                    dataType = PropertyDataType.Number;
                    _logger.LogInformation("Auto-set data type to Number for property: {PropertyName}", propertyName);
                }

                // The trimmed name is stored with the caller's own casing. Options pass through
                // unchanged from the input.
                var property = new ItemTemplateProperty
                {
                    ItemTemplateId = itemTemplate.Id,
                    PropertyName = propertyName,
                    PropertyValue = propertyValue,
                    DataType = dataType,
                    Options = options
                };

                _logger.LogInformation("Adding property: {Name}={Value}, DataType={DataType}, Options={Options} for ItemTemplate={Id}",
                    property.PropertyName, property.PropertyValue, property.DataType, property.Options, property.ItemTemplateId);
                _context.ItemTemplateProperties.Add(property);
            }

            // The names are rebuilt with the same trim-and-skip-empty rule as the loop above, so
            // the pricing checks see exactly the names that were just queued.
            var inputPropertyNames = (request.Properties ?? new List<ItemTemplatePropertyInput>())
                .Select(p => p.PropertyName?.Trim())
                .Where(n => !string.IsNullOrEmpty(n))
                .ToList();

            // The match ignores case, so a posted "COST" counts as Cost and stops a second Cost
            // row from being auto-added.
            var hasCost = inputPropertyNames.Any(n => n.Equals("Cost", StringComparison.OrdinalIgnoreCase));
            var hasUnitPrice = inputPropertyNames.Any(n => n.Equals("Unit Price", StringComparison.OrdinalIgnoreCase));

            if (!hasCost)
            {
                // The auto-added Cost row starts at "0" as a Number, with no options.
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

            if (!hasUnitPrice)
            {
                // Unit Price is auto-added on the same terms as Cost whenever the posted names
                // lack it.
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

            // This writes every queued property, the auto-added pricing rows included, before the
            // category import runs.
            await _context.SaveChangesAsync();

            // CategoryId holds either the requested category or the default that was filled in at
            // the top of the method.
            if (itemTemplate.CategoryId.HasValue)
            {
                _logger.LogInformation("Category ID {CategoryId} selected, importing category properties", itemTemplate.CategoryId.Value);
                // The import runs inside the open transaction, so a failure here also discards the
                // template and its properties.
                await _categoryService.ApplyPropertiesToItemTemplateAsync(itemTemplate.Id, itemTemplate.CategoryId.Value);
            }

            _logger.LogInformation("Saved properties");

            // Only after this commit do the template, its properties and the imported category
            // properties become durable.
            await transaction.CommitAsync();
            _logger.LogInformation("Committed transaction successfully");

            return new CreateItemTemplateResult
            {
                SuccessMessage = $"Item template '{itemTemplate.Name}' created successfully.",
                TemplateId = itemTemplate.Id
            };
        }

        /// <summary>
        /// Creates a quick item, which is stored as an ItemTemplate row and may be linked to a
        /// template builder. The name, a duplicate check and the builder are validated first. Then,
        /// inside a transaction, each posted property is reconciled against the builder's
        /// properties and options, optional pricing rows are added and everything is committed.
        /// Failures come back as Fail results, and exceptions inside the try are rolled back and
        /// logged.
        /// </summary>
        public async Task<CreateItemResult> CreateAsync(CreateItemRequest request, ApplicationUser user, CancellationToken ct = default)
        {
            // A null name is treated as empty and rejected by the check below. Surrounding spaces
            // are removed before the duplicate check, so "  Bolt " is compared as "Bolt".
            var name = (request.Name ?? "").Trim();
            if (string.IsNullOrEmpty(name))
            {
                return CreateItemResult.Fail("Item name is required");
            }

            // The same name twice among the organization's active items is refused.
            var duplicate = await _context.ItemTemplates.AnyAsync(t =>
                t.OrganizationId == user.OrganizationId && !t.IsDeleted && t.Name == name);
            if (duplicate)
            {
                return CreateItemResult.Fail($"An active item named \"{name}\" already exists. Choose a different name.");
            }

            // The builder and its properties (with options) are looked up once,
            // up front; new option values may be added to it while saving.
            TemplateBuilder? builder = null;
            var builderProps = new List<TemplateBuilderProperty>();
            // The pattern match binds builderId only when a builder was requested. Without one,
            // the item has no builder, no category and only local properties.
            if (request.TemplateBuilderId is int builderId)
            {
                // The builder must belong to the caller's organization. A builder from another
                // organization gets the same "not found" failure as a missing one.
                builder = await _context.TemplateBuilders
                    .FirstOrDefaultAsync(tb => tb.Id == builderId && tb.OrganizationId == user.OrganizationId);
                if (builder == null)
                {
                    return CreateItemResult.Fail("Item Template not found");
                }
                // The properties and their options are loaded once, before the transaction opens,
                // so the loop below matches names and values in memory without further queries.
                builderProps = await _context.TemplateBuilderProperties
                    .Include(p => p.Options)
                    .Where(p => p.TemplateBuilderId == builder.Id)
                    .ToListAsync();
            }

            // The transaction opens only after every validation that can fail without writing, so
            // those early failures never start one.
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                var item = new ItemTemplate
                {
                    Name = name,
                    OrganizationId = user.OrganizationId,
                    TemplateBuilderId = builder?.Id,
                    TemplateBuilderSyncId = builder?.SyncId,
                    CategoryId = builder?.CategoryId,
                    AutoGeneratedName = null,
                    IsNameOverwritten = true,
                    IsDraft = false,
                    CreatedAt = DateTime.UtcNow,
                    SyncId = Guid.NewGuid(),
                    RowVersion = new byte[8]
                };
                _context.ItemTemplates.Add(item);
                // This save produces item.Id, which the property rows below reference. A later
                // failure must roll it back explicitly.
                await _context.SaveChangesAsync();

                // Counts the option values that this call adds to the builder. It feeds both the
                // log line and the choice of success message.
                int optionsAdded = 0;

                foreach (var prop in request.Properties ?? new List<CreateItemProperty>())
                {
                    // Entries with a blank name are skipped. Their values are not validated at
                    // all.
                    var propName = (prop.Name ?? "").Trim();
                    if (string.IsNullOrEmpty(propName))
                        continue;

                    var value = (prop.Value ?? "").Trim();
                    // Builder properties are matched by name ignoring case, so a posted "size"
                    // finds the builder's "Size". If the builder has no property by that name,
                    // builderProp stays null and the row becomes a local property.
                    var builderProp = builderProps
                        .FirstOrDefault(bp => bp.PropertyName.Equals(propName, StringComparison.OrdinalIgnoreCase));

                    // Use the builder's type when the property is known (the item
                    // form's own type is advisory and can drift from the builder).
                    var dataType = builderProp?.DataType ?? (PropertyDataType)prop.DataType;

                    // Only a non-blank value has to parse as a decimal, so an empty Number value
                    // is accepted. For example "12.5" passes, while "abc" fails the whole create.
                    if (dataType == PropertyDataType.Number && !string.IsNullOrWhiteSpace(value)
                        && !decimal.TryParse(value, out _))
                    {
                        // The rollback discards the item row that was already saved above, so the
                        // failure leaves nothing behind.
                        await transaction.RollbackAsync();
                        return CreateItemResult.Fail($"\"{propName}\" is a number property — enter a numeric value.");
                    }

                    // A known property restores the spelling the builder already
                    // has.
                    var isOverwritten = false;
                    if (builderProp != null)
                    {
                        // Option values are matched ignoring case. For example, a posted "red"
                        // against an existing option "Red" is stored as "Red", and no new option
                        // is added.
                        var existing = builderProp.Options
                            .FirstOrDefault(o => o.Value.Equals(value, StringComparison.OrdinalIgnoreCase));
                        if (existing != null)
                        {
                            value = existing.Value;
                        }
                        else if (prop.AddAsOption && !string.IsNullOrEmpty(value))
                        {
                            // The new option takes DisplayOrder equal to the property's current
                            // option count. For example, with three loaded options it gets 3. It
                            // is written by the final save together with the item's properties.
                            _context.TemplateBuilderPropertyOptions.Add(new TemplateBuilderPropertyOption
                            {
                                TemplateBuilderPropertyId = builderProp.Id,
                                Value = value,
                                DisplayOrder = builderProp.Options.Count,
                                IsHidden = false
                            });
                            // Only values that were really added as builder options are counted.
                            // Matched values and override values do not count.
                            optionsAdded++;
                        }
                        else
                        {
                            // A value missing from the builder's options is an
                            // override, not an error: it is kept as entered and
                            // the per-item flag is marked.
                            isOverwritten = true;
                        }
                    }

                    // A known property is stored with the builder's spelling of its name.
                    // IsLocalProperty is true only when no builder property matched, which
                    // includes every property when there is no builder.
                    _context.ItemTemplateProperties.Add(new ItemTemplateProperty
                    {
                        ItemTemplateId = item.Id,
                        ItemTemplateSyncId = item.SyncId,
                        PropertyName = builderProp?.PropertyName ?? propName,
                        PropertyValue = value,
                        DataType = dataType,
                        IsLocalProperty = builderProp == null,
                        IsOverwritten = isOverwritten,
                        SyncId = Guid.NewGuid()
                    });
                }

                // Local helper for the pricing rows. The amount is stored as a Number formatted
                // with "F2", so 12.5 becomes "12.50" in the current culture. The row is marked
                // overwritten and not local.
                void AddPricing(string propName, decimal amount)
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

                // A pricing row is created only when the request carries that amount. Unlike
                // CreateTemplateAsync, nothing adds a zero Cost or Unit Price when the amount is
                // absent.
                if (request.Cost.HasValue)
                    AddPricing("Cost", request.Cost.Value);
                if (request.Price.HasValue)
                    AddPricing("Unit Price", request.Price.Value);

                // One save writes the property rows, any new builder options and the pricing rows,
                // and the commit follows straight after.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                _logger.LogInformation(
                    "User {UserId} created item {ItemId} ({Name}), builder {BuilderId}, {OptionsAdded} new builder option(s)",
                    user.Id, item.Id, item.Name, builder?.Id, optionsAdded);

                // The builder! is sound here because optionsAdded rises only after a builder
                // property matched, which requires a builder.
                return CreateItemResult.Created(item.Id, optionsAdded,
                    optionsAdded > 0
                        ? $"\"{item.Name}\" created — {optionsAdded} new option(s) added to {builder!.Name}."
                        : $"\"{item.Name}\" created.");
            }
            catch (Exception ex)
            {
                // Any exception after the transaction opened rolls back the saved item. The caller
                // gets a generic message, and the exception itself goes only to the log.
                await transaction.RollbackAsync();
                _logger.LogError(ex, "Error creating item {Name}", name);
                return CreateItemResult.Fail("An error occurred while creating the item.");
            }
        }

        /// <summary>
        /// Duplicates a template so it can be changed without losing the original:
        /// its properties, category assignments and add-on groups come along;
        /// children are not copied.
        /// </summary>
        public async Task<CloneTemplateResult> CloneAsync(int id, string? newName, ApplicationUser user, CancellationToken ct = default)
        {
            // The source must be active and belong to the caller's organization. Its properties
            // are included so they can be copied without another query.
            var source = await _context.ItemTemplates
                .Include(t => t.Properties)
                .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId && !t.IsDeleted);

            if (source == null)
            {
                return CloneTemplateResult.Fail("Item not found");
            }

            // A blank new name defaults to the source name plus " (Copy)", so "Widget" becomes
            // "Widget (Copy)". If that name is already taken, the clone fails rather than picking
            // another name.
            var name = string.IsNullOrWhiteSpace(newName) ? $"{source.Name} (Copy)" : newName.Trim();

            // A clone carrying the name of an active item is declined.
            var duplicate = await _context.ItemTemplates.AnyAsync(t =>
                t.OrganizationId == user.OrganizationId && !t.IsDeleted && t.Name == name);
            if (duplicate)
            {
                return CloneTemplateResult.Fail($"An active item named \"{name}\" already exists. Choose a different name.");
            }

            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // The clone copies the description, categories, builder link, misc and parent
                // flags and the parent link. It always starts as a non-draft with an overwritten
                // name and a fresh SyncId.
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
                    AutoGeneratedName = null,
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
                // The clone must be saved before its rows below can use clone.Id.
                await _context.SaveChangesAsync(); // clone.Id needed by the child rows below

                // Each property is copied with its name, value, type, options and flags under a
                // new SyncId. The properties' calculations are not carried over.
                foreach (var prop in source.Properties)
                {
                    _context.ItemTemplateProperties.Add(new ItemTemplateProperty
                    {
                        ItemTemplateId = clone.Id,
                        ItemTemplateSyncId = clone.SyncId,
                        PropertyName = prop.PropertyName,
                        PropertyValue = prop.PropertyValue,
                        DataType = prop.DataType,
                        Options = prop.Options,
                        IsOverwritten = prop.IsOverwritten,
                        IsLocalProperty = prop.IsLocalProperty,
                        SyncId = Guid.NewGuid()
                    });
                }

                // Only category assignments that are not deleted are copied, each under a new
                // SyncId and pointing at the clone.
                var sourceAssignments = await _context.ItemTemplateCategoryAssignments
                    .Where(a => a.ItemTemplateId == id && !a.IsDeleted)
                    .ToListAsync();

                foreach (var assignment in sourceAssignments)
                {
                    _context.ItemTemplateCategoryAssignments.Add(new ItemTemplateCategoryAssignment
                    {
                        ItemTemplateId = clone.Id,
                        ItemTemplateSyncId = clone.SyncId,
                        CategoryId = assignment.CategoryId,
                        CategorySyncId = assignment.CategorySyncId,
                        SyncId = Guid.NewGuid()
                    });
                }

                // The groups are loaded with their options. Deleted groups are left out here, and
                // deleted options are filtered out in the loop below.
                var sourceGroups = await _context.ItemTemplateModifierGroups
                    .Include(g => g.Options)
                    .Where(g => g.ItemTemplateId == id && !g.IsDeleted)
                    .ToListAsync();

                foreach (var sourceGroup in sourceGroups)
                {
                    var group = new ItemTemplateModifierGroup
                    {
                        OrganizationId = user.OrganizationId,
                        ItemTemplateId = clone.Id,
                        ItemTemplateSyncId = clone.SyncId,
                        Name = sourceGroup.Name,
                        SelectionMode = sourceGroup.SelectionMode,
                        MaxTotalQuantity = sourceGroup.MaxTotalQuantity,
                        DisplayOrder = sourceGroup.DisplayOrder,
                        SyncId = Guid.NewGuid()
                    };

                    // The options are attached through the new group's Options collection, so EF
                    // inserts them with the group and sets their foreign key. Each one also
                    // records the group's new SyncId.
                    foreach (var opt in sourceGroup.Options.Where(o => !o.IsDeleted))
                    {
                        group.Options.Add(new ItemTemplateModifierOption
                        {
                            OrganizationId = user.OrganizationId,
                            ModifierGroupSyncId = group.SyncId,
                            Name = opt.Name,
                            PriceType = opt.PriceType,
                            PriceValue = opt.PriceValue,
                            IsDefault = opt.IsDefault,
                            DisplayOrder = opt.DisplayOrder,
                            SyncId = Guid.NewGuid()
                        });
                    }

                    _context.ItemTemplateModifierGroups.Add(group);
                }

                // One save writes the properties, assignments, groups and options, so a failure
                // here leaves only the clone row. The rollback in the catch removes that row too.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                _logger.LogInformation(
                    "Cloned template {SourceId} ({SourceName}) to {CloneId} ({CloneName})",
                    source.Id, source.Name, clone.Id, clone.Name);

                // When the source is a parent template, the message warns the user that its
                // children stay with the original.
                return CloneTemplateResult.Cloned(
                    clone.Id,
                    clone.Name,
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
        /// Turns a plain template into a misc or parent item. Its active
        /// inventory items are deleted; converting to a parent also zeroes
        /// its Cost and Unit Price.
        /// </summary>
        public async Task<ConvertTemplateResult> ConvertAsync(int id, bool toMisc, ApplicationUser user, CancellationToken ct = default)
        {
            // Loads the template with its properties, scoped to the caller's organization.
            var template = await _context.ItemTemplates
                .Include(t => t.Properties)
                .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);

            if (template == null)
            {
                return ConvertTemplateResult.Fail("Item not found");
            }

            // Only a plain template can be converted, so a misc item cannot later become a parent,
            // and a parent cannot become a misc item.
            if (template.IsMiscItem || template.IsParentTemplate)
            {
                return ConvertTemplateResult.Fail("Item is already a misc or parent item");
            }

            // A template that still belongs to a parent has to be detached before it can be
            // converted.
            if (template.ParentTemplateId != null)
            {
                return ConvertTemplateResult.Fail("Remove this item from its parent before converting it");
            }

            // The active items are loaded once. Their ids feed the transfer check, and the
            // entities themselves are soft-deleted further down.
            var activeItems = await _context.Items
                .Where(i => i.TemplateId == template.Id && !i.IsDeleted)
                .ToListAsync();

            var itemIds = activeItems.Select(i => i.Id).ToList();

            // Items on an active (not completed/cancelled/failed) transfer are
            // mid-flight: deleting them from under the transfer would orphan it.
            var inActiveTransfer = await _context.LocationTransferItems
                .AnyAsync(ti => ti.ItemId.HasValue
                    && itemIds.Contains(ti.ItemId.Value)
                    && ti.Transfer.Status != TransferStatus.Cancelled
                    && ti.Transfer.Status != TransferStatus.Failed
                    && ti.Transfer.Status != TransferStatus.Completed);

            if (inActiveTransfer)
            {
                return ConvertTemplateResult.Fail("Cannot convert: this item has inventory in an active transfer. Complete or cancel the transfer first.");
            }

            // Any job line for this template that still has Reserved status blocks the conversion,
            // whichever job it belongs to.
            var reservedOnJob = await _context.JobItems
                .AnyAsync(ji => ji.ItemTemplateId == template.Id && ji.Status == JobItemStatus.Reserved);

            if (reservedOnJob)
            {
                return ConvertTemplateResult.Fail("Cannot convert: this item is reserved on an active job. Deliver or release it first.");
            }

            // The items are only flagged as deleted and timestamped. No change-log entry is
            // written on this path, whereas SoftDeleteTemplateAsync writes one per item.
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

                // Parent items carry no pricing: Cost and Unit Price are zeroed.
                foreach (var prop in template.Properties.Where(p =>
                             p.PropertyName == "Cost" || p.PropertyName == "Unit Price"))
                {
                    // Names are matched exactly here, and only values that differ from "0" are
                    // changed and flagged. For example, a Cost of "0.00" is rewritten to "0" and
                    // marked overwritten, while "0" is left as it is.
                    if (prop.PropertyValue != "0")
                    {
                        prop.PropertyValue = "0";
                        prop.IsOverwritten = true;
                    }
                }
            }

            template.UpdatedAt = DateTime.UtcNow;
            // A single save writes the item deletions, the template's new flag and any zeroed
            // prices.
            await _context.SaveChangesAsync();

            _logger.LogInformation(
                "User {UserId} converted template {TemplateId} ({Name}) to {Kind}; {ItemCount} inventory item(s) deleted",
                user.Id, template.Id, template.Name, toMisc ? "misc item" : "parent template", activeItems.Count);

            // The removed-items sentence is appended only when at least one item was deleted. For
            // example: "\"Bolt\" is now a parent item. 3 inventory item(s) were removed."
            return ConvertTemplateResult.Ok(
                $"\"{template.Name}\" is now a {(toMisc ? "misc item" : "parent item")}."
                + (activeItems.Count > 0 ? $" {activeItems.Count} inventory item(s) were removed." : ""));
        }

        /// <summary>
        /// Lists the organization's active template builders for a picker. A null filter list means
        /// no filter, while an empty list matches nothing. The category filter keeps builders whose
        /// own category or any global category is listed. The location filter keeps builders with
        /// at least one active item at a listed location.
        /// </summary>
        public async Task<List<TemplateBuilderOption>> GetTemplateBuilderOptionsAsync(int organizationId, List<int>? categoryIds, List<int>? locationIds, CancellationToken ct = default)
        {
            var query = _context.TemplateBuilders.Where(tb => tb.OrganizationId == organizationId && !tb.IsDeleted);
            if (categoryIds != null)
                query = query.Where(tb => (tb.CategoryId != null && categoryIds.Contains(tb.CategoryId.Value))
                    || tb.GlobalCategories.Any(gc => categoryIds.Contains(gc.CategoryId)));
            if (locationIds != null)
                query = query.Where(tb => _context.Items.Any(i => !i.IsDeleted && i.LocationId != null && locationIds.Contains(i.LocationId.Value)
                    && i.Template != null && i.Template.TemplateBuilderId == tb.Id));

            // The projection runs in the database. Location is the name of the location that holds
            // the most active items of this builder, counting only the filtered locations when a
            // location filter is given. It is null when no such item has a location.
            var builders = await query.OrderBy(tb => tb.Name)
                .Select(tb => new
                {
                    tb.Id,
                    tb.Name,
                    tb.Description,
                    Category = tb.Category != null ? tb.Category.Name : null,
                    ParentCategory = tb.Category != null && tb.Category.ParentCategory != null ? tb.Category.ParentCategory.Name : null,
                    Location = _context.Items
                        .Where(i => !i.IsDeleted && i.Location != null && i.Template != null && i.Template.TemplateBuilderId == tb.Id
                            && (locationIds == null || locationIds.Contains(i.LocationId!.Value)))
                        .GroupBy(i => i.Location!.Name)
                        .OrderByDescending(g => g.Count())
                        .Select(g => g.Key)
                        .FirstOrDefault()
                })
                .ToListAsync(ct);
            // The first category field gets the parent category name when there is one, and the
            // second gets the subcategory name. For example, "Bolts" under "Hardware" gives
            // ("Hardware", "Bolts"), while a top-level "Hardware" gives ("Hardware", null).
            return builders.Select(b => new TemplateBuilderOption(b.Id, b.Name, b.Description,
                b.ParentCategory ?? b.Category, b.ParentCategory != null ? b.Category : null, b.Location)).ToList();
        }

        /// <summary>
        /// Builds the edit view model for a template in the tenant's organization, or returns
        /// NotFound. Properties are sorted by name. IsDropdownProperty follows the data type, and
        /// HasCalculation is true when any calculation exists, whether it is enabled or not.
        /// </summary>
        public async Task<TemplateForEditResult> GetTemplateForEditAsync(int id, CancellationToken ct = default)
        {
            var template = await _context.ItemTemplates
                .Include(t => t.Properties).ThenInclude(p => p.Calculations)
                .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == _tenant.OrganizationId, ct);
            if (template == null)
                return new TemplateForEditResult { NotFound = true };

            return new TemplateForEditResult
            {
                ViewModel = new Flex.ViewModels.ItemTemplateViewModel
                {
                    Id = template.Id,
                    Name = template.Name,
                    Description = template.Description,
                    CategoryId = template.CategoryId,
                    RowVersion = template.RowVersion,
                    Properties = template.Properties.OrderBy(p => p.PropertyName).Select(p => new Flex.ViewModels.ItemPropertyViewModel
                    {
                        Id = p.Id,
                        PropertyName = p.PropertyName,
                        PropertyValue = p.PropertyValue,
                        DataType = p.DataType,
                        Options = p.Options,
                        IsDropdownProperty = p.DataType == PropertyDataType.Dropdown,
                        HasCalculation = p.Calculations != null && p.Calculations.Any(),
                        IsOverwritten = p.IsOverwritten
                    }).ToList()
                }
            };
        }

        /// <summary>
        /// Edits a template inside a transaction. It snapshots the template, loads it, applies the
        /// vendor fields, the main fields and the property deletions and upserts, saves, imports
        /// the new category's properties and commits. After the commit it pushes property changes
        /// to items and may propagate the new name, reporting both counts in the message.
        /// </summary>
        public async Task<EditItemTemplateResult> EditTemplateAsync(EditItemTemplateRequest viewModel, ApplicationUser user, CancellationToken ct = default)
        {
            using var transaction = await _context.Database.BeginTransactionAsync();

            // The snapshot is taken before any change so the sync service can compare the old
            // template with the committed one after the edit.
            var beforeSnapshot = await _templatePropertySyncService.CreateTemplateSnapshotAsync(viewModel.Id);
            var existingTemplate = await _context.ItemTemplates
                .Include(it => it.Properties)
                    .ThenInclude(p => p.Calculations)
                .FirstOrDefaultAsync(it => it.Id == viewModel.Id && it.OrganizationId == user.OrganizationId);

            // The calculation collections are null-coalesced so the deletion loop below can
            // enumerate them.
            if (existingTemplate != null)
            {
                foreach (var prop in existingTemplate.Properties)
                {
                    prop.Calculations ??= new List<PropertyCalculation>();
                }
            }
            if (existingTemplate == null)
            {
                return EditItemTemplateResult.Missing();
            }

            // These flags and the old category are read before the template's fields are
            // overwritten. Both later branches depend on them.
            bool categoryChanged = existingTemplate.CategoryId != viewModel.CategoryId;
            var oldCategoryId = existingTemplate.CategoryId;
            bool templateNameChanged = existingTemplate.Name != viewModel.Name;

            // Vendor fields are posted as a unit (the hidden VendorFieldsPosted
            // discriminator). The part number is normalised first, then the
            // vendor pointer is re-resolved in the same transaction.
            if (viewModel.VendorFieldsPosted)
            {
                // A part number that fails normalisation is reported against VendorPartNumber, and
                // nothing else in this block is applied.
                var (normalizedPart, partError) = ItemVendorLink.NormalizePartNumber(viewModel.VendorPartNumber);
                if (partError != null)
                {
                    return EditItemTemplateResult.Invalid(nameof(viewModel.VendorPartNumber), partError);
                }

                Guid? vendorSyncId = null;
                // A null PreferredVendorId leaves vendorSyncId null, so the assignment below
                // clears the template's vendor link.
                if (viewModel.PreferredVendorId != null)
                {
                    // A save that re-posts the current vendor keeps the existing
                    // link without resolving it again.
                    if (existingTemplate.PreferredVendorSyncId is Guid current
                        && await _context.Vendors.Where(v => v.SyncId == current
                                && v.OrganizationId == user.OrganizationId)
                            .Select(v => (int?)v.Id).FirstOrDefaultAsync(ct) == viewModel.PreferredVendorId)
                    {
                        vendorSyncId = current;
                    }
                    else
                    {
                        // Any other vendor id is resolved for writing within the organization. A
                        // failure becomes a field error on PreferredVendorId, carrying the
                        // resolver's message.
                        var (vendor, vendorError) = await ItemVendorLink.ResolveForWriteAsync(
                            _context, user.OrganizationId, viewModel.PreferredVendorId.Value, ct);
                        if (vendor == null)
                        {
                            return EditItemTemplateResult.Invalid(nameof(viewModel.PreferredVendorId), vendorError!);
                        }
                        vendorSyncId = vendor.SyncId;
                    }
                }

                existingTemplate.PreferredVendorSyncId = vendorSyncId;
                existingTemplate.VendorPartNumber = normalizedPart;
            }

            // Name, description and category are always replaced from the request, even when the
            // posted values are null.
            existingTemplate.Name = viewModel.Name;
            existingTemplate.Description = viewModel.Description;
            existingTemplate.CategoryId = viewModel.CategoryId;

            if (templateNameChanged && existingTemplate.AutoGeneratedName != viewModel.Name)
            {
                existingTemplate.IsNameOverwritten = true;
            }
            else if (templateNameChanged && existingTemplate.AutoGeneratedName == viewModel.Name)
            {
                existingTemplate.IsNameOverwritten = false;
            }

            if (categoryChanged)
            {
                _logger.LogInformation("Category changed from {OldCategoryId} to {NewCategoryId}",
                    oldCategoryId, existingTemplate.CategoryId);
            }

            var varCatProps = new Dictionary<string, List<string>>();
            var catPropsEditDict = new Dictionary<string, CategoryProperty>();
            if (existingTemplate.CategoryId.HasValue)
            {
                varCatProps = await _categoryService.GetDropdownPropertiesAsync(existingTemplate.CategoryId.Value);
                var catProps = await _categoryService.GetEffectivePropertiesAsync(existingTemplate.CategoryId.Value);
                foreach (var cp in catProps)
                {
                    // Effective category properties are keyed by name. If two share a name, the
                    // later one replaces the earlier.
                    catPropsEditDict[cp.PropertyName] = cp;
                }
                _logger.LogInformation("Retrieved {Count} variable properties and {PropCount} category properties for category {CategoryId}",
                    varCatProps.Count, catPropsEditDict.Count, existingTemplate.CategoryId.Value);
            }

            // The ids arrive as a comma-separated string, and blank entries are skipped. For
            // example "12, ,15" yields 12 and 15. Only ids among this template's loaded properties
            // are removed.
            if (!string.IsNullOrEmpty(viewModel.DeletedPropertyIds))
            {
                var deletedIds = viewModel.DeletedPropertyIds.Split(',')
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(id => int.Parse(id.Trim()))
                    .ToList();

                var propertiesToDelete = existingTemplate.Properties
                    .Where(p => deletedIds.Contains(p.Id))
                    .ToList();

                foreach (var prop in propertiesToDelete)
                {
                    // Remove dependent calculations first (otherwise FK violation on PropertyCalculations)
                    foreach (var calc in prop.Calculations.ToList())
                    {
                        _context.PropertyCalculations.Remove(calc);
                    }
                    _context.ItemTemplateProperties.Remove(prop);
                }
                // The deletions are saved before the posted properties are matched and written.
                await _context.SaveChangesAsync();
            }

            // Each posted property is matched first by Id among this template's properties, then
            // by name ignoring case, and is otherwise added as new. For example, Id 0 with "color"
            // updates an existing "Color" and keeps its stored spelling, whereas an Id match takes
            // the posted name.
            foreach (var propInput in viewModel.Properties ?? new List<ItemTemplatePropertyInput>())
            {
                var propertyName = propInput.PropertyName?.Trim();
                if (string.IsNullOrEmpty(propertyName))
                    continue;

                var propertyId = propInput.Id ?? 0;
                var existingProperty = propertyId > 0
                    ? existingTemplate.Properties.FirstOrDefault(p => p.Id == propertyId)
                    : null;

                // A null value is stored as an empty string. Unlike CreateTemplateAsync, no
                // type-based default is applied here.
                var propertyValue = propInput.PropertyValue ?? string.Empty;

                if (existingProperty == null)
                {
                    existingProperty = existingTemplate.Properties
                        .FirstOrDefault(p => string.Equals(p.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase));

                    if (existingProperty == null)
                    {
                        existingProperty = new ItemTemplateProperty
                        {
                            ItemTemplateId = existingTemplate.Id,
                            PropertyName = propertyName,
                            PropertyValue = propertyValue,
                            DataType = propInput.DataType,
                            Options = propInput.Options
                        };
                        _context.ItemTemplateProperties.Add(existingProperty);
                    }
                    else
                    {
                        existingProperty.PropertyValue = propertyValue;
                        existingProperty.DataType = propInput.DataType;
                        existingProperty.Options = propInput.Options;
                    }
                }
                else
                {
                    existingProperty.PropertyName = propertyName;
                    existingProperty.PropertyValue = propertyValue;
                    existingProperty.DataType = propInput.DataType;
                    existingProperty.Options = propInput.Options;
                }
            }

            // Property edits are saved before the category import, which runs against the same
            // template.
            await _context.SaveChangesAsync();

            // Properties are imported only when the category changed to a non-null one. Properties
            // that came from the old category are not removed here.
            if (categoryChanged && viewModel.CategoryId.HasValue)
            {
                _logger.LogInformation("Applying properties from new category {CategoryId}", viewModel.CategoryId.Value);
                await _categoryService.ApplyPropertiesToItemTemplateAsync(existingTemplate.Id, viewModel.CategoryId.Value);
            }

            // The commit comes before the property sync and the name propagation, so those two run
            // outside this transaction.
            await transaction.CommitAsync();

            // Returns how many items received property changes, using the snapshot taken before
            // the edit.
            int propertySyncCount = await _templatePropertySyncService.SyncPropertiesToItemsAsync(existingTemplate.Id, user.OrganizationId, beforeSnapshot);

            int nameSyncCount = 0;
            if (templateNameChanged && !existingTemplate.IsNameOverwritten)
            {
                var namePropResult = await _namePropagationService.PropagateItemTemplateNameChangeAsync(existingTemplate.Id, viewModel.Name);
                nameSyncCount = namePropResult.UpdatedCount;
            }

            // For example, with 3 property updates and 2 name updates the message ends
            // "Synchronized: 3 item(s) property changes, 2 item(s) name changes."
            if (propertySyncCount > 0 || nameSyncCount > 0)
            {
                var syncMessages = new List<string>();
                if (propertySyncCount > 0) syncMessages.Add($"{propertySyncCount} item(s) property changes");
                if (nameSyncCount > 0) syncMessages.Add($"{nameSyncCount} item(s) name changes");
                return EditItemTemplateResult.Ok($"Item template updated successfully. Synchronized: {string.Join(", ", syncMessages)}.");
            }

            return EditItemTemplateResult.Ok("Item template updated successfully.");
        }

        /// <summary>
        /// Soft-deletes one template in the caller's organization. Without cascade, it refuses
        /// while any active item uses the template. With cascade, those items are trashed by the
        /// shared helper. One save and a commit follow, and exceptions are rolled back and reported
        /// along with their message.
        /// </summary>
        public async Task<DeleteItemTemplateResult> DeleteAsync(int id, bool cascadeDelete, ApplicationUser user, CancellationToken ct = default)
        {
            var itemTemplate = await _context.ItemTemplates
                .FirstOrDefaultAsync(it => it.Id == id && it.OrganizationId == user.OrganizationId, ct);
            if (itemTemplate == null)
            {
                return DeleteItemTemplateResult.Missing();
            }

            using var transaction = await _context.Database.BeginTransactionAsync(ct);
            try
            {
                if (!cascadeDelete)
                {
                    // Only active items in the caller's organization count towards the refusal.
                    var activeItemsCount = await _context.Items.CountAsync(i => !i.IsDeleted && i.TemplateId == id && i.OrganizationId == user.OrganizationId, ct);
                    if (activeItemsCount > 0)
                    {
                        _logger.LogWarning("Cannot delete item template {Id} because {Count} active items are using it", id, activeItemsCount);
                        // The rollback happens explicitly before the NeedsCascade result, which
                        // tells the caller to retry with cascade.
                        await transaction.RollbackAsync(ct);
                        return DeleteItemTemplateResult.NeedsCascade($"Cannot delete this item template because {activeItemsCount} active item(s) are using it. Enable cascade delete to move these items to trash.");
                    }
                }

                // The helper queues changes on tracked entities, and the single save below writes
                // them together with the template's deleted flag.
                var activeItemsDeleted = await SoftDeleteTemplateAsync(itemTemplate, user, "Soft-deleted due to template cascade delete", ct);

                await _context.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);

                var message = "Item template '" + itemTemplate.Name + "' deleted successfully.";
                if (cascadeDelete && activeItemsDeleted > 0)
                {
                    // The trashed-items sentence appears only for a cascade that actually trashed
                    // items.
                    message += $" {activeItemsDeleted} item(s) were moved to trash.";
                }
                _logger.LogInformation("Successfully deleted item template {Id} with cascade={Cascade}, affected {Count} items", id, cascadeDelete, activeItemsDeleted);
                return DeleteItemTemplateResult.Deleted(message);
            }
            catch (Exception ex)
            {
                // CancellationToken.None is used so that the rollback still runs when the
                // request's token has been cancelled.
                await transaction.RollbackAsync(CancellationToken.None);
                _logger.LogError(ex, "Error deleting item template {Id} with cascade={Cascade}: {Message}", id, cascadeDelete, ex.Message);
                // Unlike CreateAsync and CloneAsync, this message includes the exception's own
                // text.
                return DeleteItemTemplateResult.Failed($"An error occurred while deleting the item template: {ex.Message}");
            }
        }

        /// <summary>
        /// Soft-deletes a template for both single and bulk delete: its active
        /// items are trashed, stock thresholds removed, open stock alerts
        /// resolved, kit lines removed, add-on groups hidden and any children
        /// detached from it.
        /// </summary>
        private async Task<int> SoftDeleteTemplateAsync(ItemTemplate template, ApplicationUser user, string itemChangeNote, CancellationToken ct)
        {
            // One timestamp is shared by every detached child and by the template itself.
            var now = DateTime.UtcNow;

            // Only non-deleted items in the caller's organization are trashed. Their count is the
            // method's return value.
            var activeItems = await _context.Items
                .Where(i => !i.IsDeleted && i.TemplateId == template.Id && i.OrganizationId == user.OrganizationId)
                .ToListAsync(ct);
            foreach (var item in activeItems)
            {
                item.IsDeleted = true;
                // Each trashed item gets a Deleted change-log entry that carries the caller's
                // note, so single and bulk deletes can be told apart.
                await _changeLogService.LogItemChangeAsync(item, ChangeType.Deleted, user.Id,
                    null, itemChangeNote);
            }

            // Stock thresholds are removed outright rather than flagged.
            var stockThresholds = await _context.ItemStockThresholds
                .Where(st => st.ItemTemplateId == template.Id)
                .ToListAsync(ct);
            _context.ItemStockThresholds.RemoveRange(stockThresholds);

            // Alerts in Active or Acknowledged status are resolved. Alerts in any other status are
            // left as they are.
            var openAlerts = await _context.StockAlerts
                .Where(sa => sa.ItemTemplateId == template.Id
                    && (sa.Status == StockAlertStatus.Active || sa.Status == StockAlertStatus.Acknowledged))
                .ToListAsync(ct);
            foreach (var alert in openAlerts)
            {
                alert.Status = StockAlertStatus.Resolved;
            }

            // The kit-line removal is delegated, and the count it returns is used only in the log
            // line.
            var kitItemCount = await KitLineDeletion.RemoveForTemplateAsync(_context, template.Id, ct);

            // Add-on groups of a deleted item would otherwise linger as orphans.
            var addOnGroups = await _context.ItemTemplateModifierGroups
                .Where(g => g.ItemTemplateId == template.Id && !g.IsDeleted)
                .ToListAsync(ct);
            foreach (var group in addOnGroups)
            {
                // Only the groups are flagged as deleted. Their options are not changed here.
                group.IsDeleted = true;
            }

            // Only a parent template looks for children. Each child loses both its parent id and
            // its parent SyncId, so it becomes a standalone template.
            if (template.IsParentTemplate)
            {
                var children = await _context.ItemTemplates
                    .Where(t => t.ParentTemplateId == template.Id)
                    .ToListAsync(ct);
                foreach (var child in children)
                {
                    child.ParentTemplateId = null;
                    child.ParentTemplateSyncId = null;
                    child.UpdatedAt = now;
                }
            }

            // The template is flagged last, after its dependants are handled. Nothing here is
            // saved, because the caller saves and commits.
            template.IsDeleted = true;
            template.UpdatedAt = now;

            _logger.LogInformation(
                "Soft-deleted item template {Id} ({Name}): {Items} active item(s) trashed, {Thresholds} threshold(s) removed, {Alerts} alert(s) resolved, {Kit} kit line(s) removed, {Groups} add-on group(s) hidden",
                template.Id, template.Name, activeItems.Count, stockThresholds.Count, openAlerts.Count, kitItemCount, addOnGroups.Count);

            // The count of trashed items lets the callers report how many items went to trash.
            return activeItems.Count;
        }

        /// <summary>
        /// Deletes several templates in one transaction. Ids outside the caller's organization are
        /// dropped silently. Without cascade, a template with active items is skipped and listed,
        /// while the others are soft-deleted. One save covers them all.
        /// </summary>
        public async Task<BulkDeleteItemTemplatesResult> BulkDeleteAsync(List<int> selectedIds, bool cascadeDelete, ApplicationUser user, CancellationToken ct = default)
        {
            // A null or empty selection fails before any query runs.
            if (selectedIds == null || !selectedIds.Any())
            {
                return BulkDeleteItemTemplatesResult.Failed("No templates selected for deletion.");
            }

            var templatesToDelete = await _context.ItemTemplates
                .Where(t => selectedIds.Contains(t.Id) && t.OrganizationId == user.OrganizationId)
                .ToListAsync(ct);
            // Fails when none of the ids belong to the caller's organization.
            if (!templatesToDelete.Any())
            {
                return BulkDeleteItemTemplatesResult.Failed("No valid templates found for deletion.");
            }

            using var transaction = await _context.Database.BeginTransactionAsync(ct);
            try
            {
                int totalTemplatesDeleted = 0;
                int totalActiveItemsDeleted = 0;
                var failedTemplates = new List<string>();

                foreach (var template in templatesToDelete)
                {
                    // Templates are counted one at a time. A skipped template does not stop the
                    // others from being deleted.
                    if (!cascadeDelete)
                    {
                        var activeItemsCount = await _context.Items
                            .CountAsync(i => !i.IsDeleted && i.TemplateId == template.Id && i.OrganizationId == user.OrganizationId, ct);

                        if (activeItemsCount > 0)
                        {
                            failedTemplates.Add($"{template.Name} ({activeItemsCount} active items)");
                            continue;
                        }
                    }

                    // The helper's trashed-item count is added across the templates, and the
                    // template itself is counted as deleted.
                    totalActiveItemsDeleted += await SoftDeleteTemplateAsync(template, user, "Soft-deleted due to bulk template cascade delete", ct);
                    totalTemplatesDeleted++;
                }

                // The commit happens even when every template was skipped. The message then says 0
                // templates were deleted and lists the failures.
                await _context.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);

                var resultMessage = $"Successfully deleted {totalTemplatesDeleted} template(s).";
                if (cascadeDelete && totalActiveItemsDeleted > 0)
                {
                    resultMessage += $" {totalActiveItemsDeleted} item(s) were moved to trash.";
                }

                // Skipped templates turn the result into a warning. For example: "Successfully
                // deleted 2 template(s). Failed to delete: Bolt (4 active items)".
                if (failedTemplates.Any())
                {
                    resultMessage += " Failed to delete: " + string.Join(", ", failedTemplates);
                    return BulkDeleteItemTemplatesResult.Warned(resultMessage);
                }

                return BulkDeleteItemTemplatesResult.Deleted(resultMessage);
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync(CancellationToken.None);
                _logger.LogError(ex, "Error during bulk delete of templates");
                return BulkDeleteItemTemplatesResult.Failed("An error occurred during bulk deletion: " + ex.Message);
            }
        }

        /// <summary>
        /// Reuses a draft or creates a new one. A positive DraftId that matches a draft in the
        /// caller's organization is partially updated and returned. Otherwise, including when the
        /// id is missing or belongs to a non-draft, a new draft is created with Cost and Unit Price
        /// rows.
        /// </summary>
        public async Task<CreateOrGetDraftResult> CreateOrGetDraftAsync(CreateDraftTemplateRequest request, ApplicationUser user, CancellationToken ct = default)
        {
            if (request.DraftId.HasValue && request.DraftId.Value > 0)
            {
                var existingDraft = await _context.ItemTemplates
                    .Include(t => t.Properties)
                    .FirstOrDefaultAsync(t => t.Id == request.DraftId.Value && t.OrganizationId == user.OrganizationId && t.IsDraft);

                if (existingDraft != null)
                {
                    // A blank name keeps the existing one. A non-null description replaces the old
                    // one, so an empty string clears it. A category is changed only when one is
                    // given.
                    if (!string.IsNullOrWhiteSpace(request.Name))
                    {
                        existingDraft.Name = request.Name;
                    }
                    if (request.Description != null)
                    {
                        existingDraft.Description = request.Description;
                    }
                    if (request.CategoryId.HasValue)
                    {
                        existingDraft.CategoryId = request.CategoryId;
                    }
                    // The update touches only the template row. Its properties stay as they were.
                    existingDraft.UpdatedAt = DateTime.UtcNow;

                    await _context.SaveChangesAsync();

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
            // A new draft without a category gets the organization's default category, as in
            // CreateTemplateAsync.
            if (!categoryId.HasValue)
            {
                var defaultCategory = await _defaultCategoryService.GetDefaultCategoryAsync(user.OrganizationId);
                categoryId = defaultCategory.Id;
            }

            // A blank name becomes "Untitled Template", and the IsDraft flag sets this row apart
            // from finished templates.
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
            // This save produces draftTemplate.Id for the two pricing rows below.
            await _context.SaveChangesAsync();

            _logger.LogInformation("Created draft template with Id={Id} for user {UserId}", draftTemplate.Id, user.Id);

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

            // Both pricing rows start at "0" as Numbers. The second save fills in their Ids, which
            // the result returns to the caller.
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
        /// Replaces a property's options with the request's string as given. Unlike
        /// UpdatePropertyDefinitionAsync, no type check or normalisation is applied.
        /// </summary>
        public async Task<UpdateTemplatePropertyOptionsResult> UpdatePropertyOptionsAsync(UpdateTemplatePropertyOptionsRequest request, ApplicationUser user, bool actorIsSystemAdmin, CancellationToken ct = default)
        {
            var property = await _context.ItemTemplateProperties
                .Include(p => p.ItemTemplate)
                .FirstOrDefaultAsync(p => p.Id == request.PropertyId);

            if (property == null)
            {
                return UpdateTemplatePropertyOptionsResult.BadRequest("Property not found");
            }

            // A property whose template belongs to another organization is refused unless the
            // actor is a system admin.
            if (property.ItemTemplate != null && property.ItemTemplate.OrganizationId != user.OrganizationId && !actorIsSystemAdmin)
            {
                return UpdateTemplatePropertyOptionsResult.Forbidden();
            }

            property.Options = request.NewOptions;
            await _context.SaveChangesAsync();

            return UpdateTemplatePropertyOptionsResult.Ok();
        }

        /// <summary>
        /// Deletes one template property. The checks run in order: missing, foreign organization,
        /// pricing name, and referenced by another calculation. The property's own calculations are
        /// removed with it. The result lists properties that only those calculations referenced.
        /// </summary>
        public async Task<DeleteTemplatePropertyResult> DeletePropertyAsync(int propertyId, int templateId, ApplicationUser user, bool actorIsSystemAdmin, CancellationToken ct = default)
        {
            var property = await _context.ItemTemplateProperties
                .Include(p => p.ItemTemplate)
                .Include(p => p.Calculations)
                .FirstOrDefaultAsync(p => p.Id == propertyId);

            if (property == null)
            {
                return DeleteTemplatePropertyResult.Missing();
            }

            if (property.ItemTemplate != null && property.ItemTemplate.OrganizationId != user.OrganizationId && !actorIsSystemAdmin)
            {
                return DeleteTemplatePropertyResult.Forbidden();
            }

            // Cost and Unit Price are matched ignoring case and can never be deleted here.
            if (property.PropertyName.Equals("Cost", StringComparison.OrdinalIgnoreCase) ||
                property.PropertyName.Equals("Unit Price", StringComparison.OrdinalIgnoreCase))
            {
                return DeleteTemplatePropertyResult.ConflictMsg("Cannot delete property: Cost and Unit Price are required properties.");
            }

            // Any calculation that references this property blocks its deletion, wherever that
            // calculation lives.
            var dependentRefs = await _context.CalculationPropertyReferences
                .Where(r => r.ReferencedTemplatePropertyId == propertyId)
                .ToListAsync();

            if (dependentRefs.Any())
            {
                return DeleteTemplatePropertyResult.ConflictMsg("Cannot delete property: it is referenced by calculations on other properties.");
            }

            var nowDeletablePropertyIds = new List<int>();
            // For example, if this property's calculation references A and B, and another
            // calculation also references B, then only A is returned as now deletable.
            if (property.Calculations != null && property.Calculations.Any())
            {
                var calculationIds = property.Calculations.Select(c => c.Id).ToList();
                var referencedPropertyIds = await _context.CalculationPropertyReferences
                    .Where(r => calculationIds.Contains(r.PropertyCalculationId) && r.ReferencedTemplatePropertyId != null)
                    .Select(r => r.ReferencedTemplatePropertyId!.Value)
                    .Distinct()
                    .ToListAsync();

                foreach (var depPropertyId in referencedPropertyIds)
                {
                    // Runs one query per referenced property. References from this property's own
                    // calculations are excluded, because those calculations are about to go.
                    var hasOtherDependents = await _context.CalculationPropertyReferences
                        .AnyAsync(r => r.ReferencedTemplatePropertyId == depPropertyId
                            && !calculationIds.Contains(r.PropertyCalculationId));
                    if (!hasOtherDependents)
                    {
                        nowDeletablePropertyIds.Add(depPropertyId);
                    }
                }

                // The calculations are removed before the property, and the same save writes both.
                _context.PropertyCalculations.RemoveRange(property.Calculations);
            }

            _context.ItemTemplateProperties.Remove(property);
            await _context.SaveChangesAsync();

            return DeleteTemplatePropertyResult.Deleted(nowDeletablePropertyIds);
        }

        public async Task<AssignToTemplateBuilderResponse> AssignToTemplateBuilderAsync(AssignToTemplateBuilderRequest request, ApplicationUser user, CancellationToken ct = default)
        {
            // Forwards to the assignment service together with the caller's organization id, and
            // returns its response unchanged.
            return await _itemToTBAssignmentService.AssignItemToTemplateBuilderAsync(request, user.OrganizationId);
        }

        /// <summary>
        /// Sets the new type and clears the value unless the new type is Text. For example, a
        /// Number "12" becomes "" when switched to Boolean, but stays "12" when switched to Text.
        /// </summary>
        private static void ApplyDataTypeChange(ItemTemplateProperty property, PropertyDataType newDataType)
        {
            property.DataType = newDataType;
            if (newDataType != PropertyDataType.Text)
            {
                property.PropertyValue = string.Empty;
            }
        }

        /// <summary>
        /// Shared message used by ChangePropertyDataTypeAsync and UpdatePropertyDefinitionAsync
        /// when a type change is blocked.
        /// </summary>
        private const string EnabledCalculationBlocksTypeChange =
            "Cannot change data type: property has enabled calculations. Disable or remove calculations first.";

        /// <summary>
        /// Only enabled calculations count, and a null collection counts as none.
        /// </summary>
        private static bool HasEnabledCalculation(ItemTemplateProperty property)
        {
            return property.Calculations != null && property.Calculations.Any(c => c.IsEnabled);
        }

        /// <summary>
        /// Either renames an existing property or creates or returns one by name. The name is
        /// trimmed, and a null name becomes empty and is rejected.
        /// </summary>
        public async Task<TemplatePropertyEditResult> UpsertPropertyNameAsync(int templateId, int propertyId, string newName, ApplicationUser user, bool actorIsSystemAdmin, CancellationToken ct = default)
        {
            newName = newName?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(newName))
            {
                return TemplatePropertyEditResult.BadRequest("New property name cannot be empty.");
            }

            var property = await _context.ItemTemplateProperties
                .Include(p => p.ItemTemplate)
                .FirstOrDefaultAsync(p => p.Id == propertyId, ct);

            // An unknown property, or a property id of 0, takes the create path. The caller must
            // own templateId unless it is a system admin.
            if (property == null || propertyId == 0)
            {
                if (!await _context.ItemTemplates.AnyAsync(t => t.Id == templateId && t.OrganizationId == user.OrganizationId, ct)
                    && !actorIsSystemAdmin)
                {
                    return TemplatePropertyEditResult.Forbidden();
                }

                // A property already on the template with exactly this name is returned rather
                // than reported as a conflict, so repeated calls give the same Id.
                var existingProperty = await _context.ItemTemplateProperties
                    .FirstOrDefaultAsync(p => p.ItemTemplateId == templateId && p.PropertyName == newName, ct);
                if (existingProperty != null)
                {
                    return TemplatePropertyEditResult.Ok(existingProperty.Id);
                }

                // A property created here starts as a Number with an empty value.
                var newProperty = new ItemTemplateProperty
                {
                    PropertyName = newName,
                    DataType = PropertyDataType.Number,
                    PropertyValue = string.Empty,
                    ItemTemplateId = templateId
                };

                _context.ItemTemplateProperties.Add(newProperty);
                await _context.SaveChangesAsync(ct);

                return TemplatePropertyEditResult.Ok(newProperty.Id);
            }

            // The rename path checks the organization of the property's own template, again
            // letting system admins through.
            if (property.ItemTemplate != null && property.ItemTemplate.OrganizationId != user.OrganizationId && !actorIsSystemAdmin)
            {
                return TemplatePropertyEditResult.Forbidden();
            }

            // The rename is refused when another property on templateId already has this name.
            if (await _context.ItemTemplateProperties
                .AnyAsync(p => p.ItemTemplateId == templateId && p.PropertyName == newName && p.Id != propertyId, ct))
            {
                return TemplatePropertyEditResult.ConflictWith("Property name already exists on this template.");
            }

            property.PropertyName = newName;
            await _context.SaveChangesAsync(ct);

            return TemplatePropertyEditResult.Ok();
        }

        /// <summary>
        /// Changes the type of one property after the existence, organization and
        /// enabled-calculation checks. Because there is no comparison with the current type,
        /// posting the same non-Text type still clears the value.
        /// </summary>
        public async Task<TemplatePropertyEditResult> ChangePropertyDataTypeAsync(int propertyId, PropertyDataType newDataType, ApplicationUser user, bool actorIsSystemAdmin, CancellationToken ct = default)
        {
            var property = await _context.ItemTemplateProperties
                .Include(p => p.ItemTemplate)
                .Include(p => p.Calculations)
                .FirstOrDefaultAsync(p => p.Id == propertyId, ct);

            if (property == null)
            {
                return TemplatePropertyEditResult.BadRequest("Property not found");
            }

            if (property.ItemTemplate != null && property.ItemTemplate.OrganizationId != user.OrganizationId && !actorIsSystemAdmin)
            {
                return TemplatePropertyEditResult.Forbidden();
            }

            if (HasEnabledCalculation(property))
            {
                return TemplatePropertyEditResult.ConflictWith(EnabledCalculationBlocksTypeChange);
            }

            ApplyDataTypeChange(property, newDataType);
            await _context.SaveChangesAsync(ct);

            return TemplatePropertyEditResult.Ok();
        }

        /// <summary>
        /// Strict editor for a property's name, type and options. The property must sit on the
        /// given template in the actor's organization, and that template must be neither deleted
        /// nor a draft. Every check runs before any field is changed, so a rejected request leaves
        /// the property untouched. The changes are then applied and saved once.
        /// </summary>
        public async Task<TemplatePropertyWriteResult> UpdatePropertyDefinitionAsync(
            UpdateTemplatePropertyDefinitionRequest request, ApplicationUser actor, CancellationToken ct = default)
        {
            var property = await _context.ItemTemplateProperties
                .Include(p => p.ItemTemplate)
                .Include(p => p.Calculations)
                .FirstOrDefaultAsync(p => p.Id == request.PropertyId
                    && p.ItemTemplateId == request.ItemTemplateId
                    && p.ItemTemplate.OrganizationId == actor.OrganizationId
                    && !p.ItemTemplate.IsDeleted
                    && !p.ItemTemplate.IsDraft, ct);

            if (property == null)
            {
                return TemplatePropertyWriteResult.NotFound("The requested property does not exist.");
            }

            // A request must change at least one of name, type or options.
            if (request.NewName == null && request.NewDataType == null && request.NewOptions == null)
            {
                return TemplatePropertyWriteResult.Invalid("Provide at least one of name, dataType or options.");
            }

            // Cost and Unit Price are pricing properties and cannot change here.
            if (TemplatePropertyRules.IsPricing(property.PropertyName))
            {
                // The pricing check uses the property's current name, so Cost and Unit Price
                // cannot be renamed, retyped or given options here.
                return TemplatePropertyWriteResult.ReadOnly(
                    $"\"{property.PropertyName}\" is a required pricing property; its name, type and options cannot change.");
            }

            string? newName = null;
            if (request.NewName != null)
            {
                // The new name is trimmed, so "   " becomes empty and is rejected.
                newName = request.NewName.Trim();
                if (newName.Length == 0)
                {
                    return TemplatePropertyWriteResult.Invalid("New property name cannot be empty.", "name");
                }
                // Names longer than 100 characters are rejected, so 101 characters fails while 100
                // passes.
                if (newName.Length > 100)
                {
                    return TemplatePropertyWriteResult.Invalid(
                        $"Property names are at most {100} characters.", "name");
                }
                // No other property may be renamed to one of the reserved pricing names.
                if (TemplatePropertyRules.IsPricing(newName))
                {
                    return TemplatePropertyWriteResult.Invalid(
                        "Cost and Unit Price are reserved pricing property names.", "name");
                }

                // Uniqueness is per template; case-insensitive, so "qty" and "Qty"
                // can't both exist on one template.
                var candidate = newName.ToLower();
                var nameTaken = await _context.ItemTemplateProperties.AnyAsync(
                    p => p.ItemTemplateId == property.ItemTemplateId && p.Id != property.Id
                         && p.PropertyName.ToLower() == candidate, ct);
                if (nameTaken)
                {
                    return TemplatePropertyWriteResult.Conflict(
                        "Property name already exists on this template.", "name");
                }
            }

            // A type change counts only when a type is given and it differs from the current one.
            // Posting the current type therefore clears nothing.
            var willChangeType = request.NewDataType is PropertyDataType t && t != property.DataType;
            // Enum.IsDefined rejects numeric values that no PropertyDataType member has.
            if (request.NewDataType is PropertyDataType dt && !Enum.IsDefined(dt))
            {
                return TemplatePropertyWriteResult.Invalid("Unknown data type.", "dataType");
            }
            // Enabled calculations block only a real type change. A request that leaves the type
            // alone can still change the name or options.
            if (willChangeType && HasEnabledCalculation(property))
            {
                return TemplatePropertyWriteResult.Conflict(EnabledCalculationBlocksTypeChange, "dataType");
            }

            // Options are validated against the type the property will have. For example, options
            // posted together with a switch to Dropdown are checked as Dropdown options.
            var targetType = request.NewDataType ?? property.DataType;
            string? normalisedOptions = null;
            if (request.NewOptions != null)
            {
                if (!TemplatePropertyRules.HasOptions(targetType))
                {
                    return TemplatePropertyWriteResult.Invalid(
                        "Options apply only to Dropdown and MultiSelect properties.", "options");
                }
                // Returns an error text or null. When it returns null, the normalised options come
                // back through the out parameter and are stored.
                var error = TemplatePropertyRules.OptionsError(request.NewOptions, out normalisedOptions);
                if (error != null)
                {
                    return TemplatePropertyWriteResult.Invalid(error, "options");
                }
            }

            if (newName != null)
            {
                property.PropertyName = newName;
            }
            // The type is applied before the options. If the new type has no options, the old ones
            // are dropped; for example, switching from Dropdown to Text sets Options to null.
            if (willChangeType)
            {
                ApplyDataTypeChange(property, targetType);
                // A type without options drops any options left behind.
                if (!TemplatePropertyRules.HasOptions(targetType))
                {
                    property.Options = null;
                }
            }
            // Options from the request are applied last, so they take the place of whatever the
            // type change left behind.
            if (request.NewOptions != null)
            {
                property.Options = normalisedOptions;
            }

            // One save writes the name, type, value and options changes together.
            await _context.SaveChangesAsync(ct);

            return new TemplatePropertyWriteResult
            {
                Status = TemplatePropertyWriteStatus.Ok,
                PropertyId = property.Id
            };
        }
    }
}
