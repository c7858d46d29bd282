/*
 * Serves JSON endpoints for managing add-on groups and their options on item templates, always
 * scoped to the signed-in user's organization. Read actions list categories and eligible items and
 * show which templates already carry groups. ConfiguratorData merges a template's own and parent
 * groups and turns option prices into dollar upcharges through ResolveUpcharge, using the
 * template's parsed Unit Price. Write actions create, edit, soft-delete and copy groups and
 * options, either row by row or through SaveAllGroups, which validates a whole payload before
 * writing it inside one database transaction. Deletes only set IsDeleted, so rows stay in the
 * database.
 */
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Flex.Controllers
{
    /// <summary>
    /// Add-ons (modifier groups on item templates) — catalog management + an
    /// internal preview of the POS configurator.
    /// </summary>
    [Authorize]
    public class AddOnsController : Controller
    {
        /// <summary>
        /// Shared by every action; entities loaded or added through it are written by the
        /// SaveChangesAsync calls in the write actions.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly UserManager<ApplicationUser> _userManager;
        /// <summary>
        /// Used only by the failure path of SaveAllGroups.
        /// </summary>
        private readonly ILogger<AddOnsController> _logger;

        public AddOnsController(ApplicationDbContext context, UserManager<ApplicationUser> userManager, ILogger<AddOnsController> logger)
        {
            _context = context;
            _userManager = userManager;
            _logger = logger;
        }

        // ---------------------------------------------------------------
        // Shared helpers.
        // ---------------------------------------------------------------

        private DbSet<ItemTemplateModifierGroup> Groups => _context.ItemTemplateModifierGroups;
        /// <summary>
        /// Plain shorthands for the two DbSets; they add no filtering, so each query states its own
        /// organization and IsDeleted conditions.
        /// </summary>
        private DbSet<ItemTemplateModifierOption> Options => _context.ItemTemplateModifierOptions;

        /// <summary>
        /// Templates a group can attach to: live, not misc/draft, and POS-facing
        /// (not an internal sizing child).
        /// </summary>
        private IQueryable<ItemTemplate> EligibleTemplates(int orgId)
        {
            // Returns an unexecuted query, so callers can add filters, ordering and projection
            // before it runs. The last clause keeps parent templates and standalone templates but
            // drops child templates. Example: a size child with ParentTemplateId 12 and
            // IsParentTemplate false is excluded, while its parent 12 stays.
            return _context.ItemTemplates.Where(t =>
                t.OrganizationId == orgId &&
                !t.IsDeleted &&
                !t.IsMiscItem &&
                !t.IsDraft &&
                t.SubUnitParentTemplateSyncId == null &&
                (t.IsParentTemplate || t.ParentTemplateId == null));
        }

        // ---------------------------------------------------------------
        // Page.
        // ---------------------------------------------------------------

        [Authorize(Policy = "ViewInventory")]
        [HttpGet]
        public async Task<IActionResult> Builders()
        {
            // Every action starts this way; if no user record can be resolved, an authentication
            // challenge is returned instead of data.
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();
            var orgId = user.OrganizationId;

            // One row per builder with its eligible-template count; items with
            // no builder are counted under key 0.
            var counts = await EligibleTemplates(orgId)
                .GroupBy(t => t.TemplateBuilderId)
                .Select(g => new { TemplateBuilderId = g.Key, Count = g.Count() })
                .ToListAsync();
            // A null builder id maps to key 0, so all unassigned items share one bucket. This only
            // stays separate while no real TemplateBuilder has Id 0. Example: grouped rows {5:3,
            // null:2} give countMap {5:3, 0:2}.
            var countMap = counts.ToDictionary(x => x.TemplateBuilderId ?? 0, x => x.Count);

            // Builders with no eligible items still appear in the response, because
            // GetValueOrDefault gives them a count of 0.
            var builders = await _context.TemplateBuilders
                .Where(tb => tb.OrganizationId == orgId)
                .OrderBy(tb => tb.Name)
                .Select(tb => new { tb.Id, tb.Name })
                .ToListAsync();

            // careTotal sums every bucket, including key 0, so it counts all eligible templates
            // whatever their builder. Example: countMap {5:3, 0:2} gives builder 5 a count of 3,
            // unassignedCount 2 and careTotal 5.
            return Json(new
            {
                success = true,
                builders = builders.Select(tb => new
                {
                    id = tb.Id,
                    name = tb.Name,
                    count = countMap.GetValueOrDefault(tb.Id, 0)
                }),
                unassignedCount = countMap.GetValueOrDefault(0, 0),
                careTotal = countMap.Values.Sum()
            });
        }

        // ---------------------------------------------------------------
        // Item browser.
        //
        // templateBuilderId = null + unassigned=true lists the items no
        // category has claimed.
        // ---------------------------------------------------------------

        /// <summary>
        /// Eligible items only — misc items can't have add-ons and sizing
        /// children aren't shown alongside their parent.
        /// </summary>
        [Authorize(Policy = "ViewInventory")]
        [HttpGet]
        public async Task<IActionResult> BrowseItems(int? templateBuilderId = null, bool unassigned = false, string? term = null)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();
            var orgId = user.OrganizationId;

            // Starts from the same eligibility rules that Builders counts, so the per-builder
            // counts and this list agree.
            var q = EligibleTemplates(orgId);

            // A builder id takes precedence over the unassigned flag. With neither one, every
            // eligible item in the organization is listed, subject to the term and the 300-row
            // cap.
            if (templateBuilderId.HasValue)
            {
                q = q.Where(t => t.TemplateBuilderId == templateBuilderId.Value);
            }
            else if (unassigned)
            {
                q = q.Where(t => t.TemplateBuilderId == null);
            }

            // Lower-casing both sides makes the match case-insensitive. Only the search term is
            // trimmed; stored names are compared as they are.
            if (!string.IsNullOrWhiteSpace(term))
            {
                var needle = term.Trim().ToLower();
                q = q.Where(t => t.Name.ToLower().Contains(needle));
            }

            // A descending sort on the bool puts parents before other rows, then sorts by name.
            // Take(300) caps the page. childCount counts non-deleted children, and groupCount
            // counts non-deleted groups attached directly to the row. Both are computed inside the
            // database query.
            var rows = await q.OrderByDescending(t => t.IsParentTemplate)
                .ThenBy(t => t.Name)
                .Take(300)
                .Select(t => new
                {
                    id = t.Id,
                    name = t.Name,
                    isParent = t.IsParentTemplate,
                    childCount = t.ChildTemplates.Count(c => !c.IsDeleted),
                    groupCount = _context.ItemTemplateModifierGroups.Count(g =>
                        g.ItemTemplateId == t.Id && !g.IsDeleted)
                })
                .ToListAsync();

            return Json(new { success = true, items = rows });
        }

        [Authorize(Policy = "ViewInventory")]
        [HttpGet]
        public async Task<IActionResult> AddOnTemplates()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();
            // The grouping key also carries the template name and parent flag, so they can be
            // projected without a second lookup. A template is listed only while at least one
            // non-deleted group remains on it.
            var orgId = user.OrganizationId;

            // Templates that already carry add-on groups, with how many each has,
            // so the picker can show what's configured.
            var templates = await Groups
                .Where(g => g.OrganizationId == orgId && !g.IsDeleted && !g.ItemTemplate.IsDeleted)
                .GroupBy(g => new { g.ItemTemplateId, g.ItemTemplate.Name, g.ItemTemplate.IsParentTemplate })
                .Select(grp => new
                {
                    id = grp.Key.ItemTemplateId,
                    name = grp.Key.Name,
                    isParent = grp.Key.IsParentTemplate,
                    groupCount = grp.Count()
                })
                .OrderBy(x => x.name)
                .ToListAsync();

            return Json(new { success = true, templates });
        }

        // ---------------------------------------------------------------
        // Data for one template: its own groups + the parent template's
        // (inherited) ones.
        // ---------------------------------------------------------------

        [Authorize(Policy = "ViewInventory")]
        [HttpGet]
        public async Task<IActionResult> GroupsFor(int itemTemplateId)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();
            var orgId = user.OrganizationId;

            // The template must belong to the caller's organization and not be deleted; otherwise
            // the action returns 404.
            var template = await _context.ItemTemplates.FirstOrDefaultAsync(t => t.Id == itemTemplateId && t.OrganizationId == orgId && !t.IsDeleted);
            if (template == null) return NotFound(new { error = "Template not found." });

            // Own groups + the parent template's groups (inherited).
            var attachIds = new List<int> { template.Id };
            // A child template also receives its parent's groups. A template with no parent
            // receives only its own.
            if (template.ParentTemplateId.HasValue) attachIds.Add(template.ParentTemplateId.Value);

            // Ordering runs over the merged list, so inherited and own groups interleave by
            // DisplayOrder, then Name. inherited is true for rows attached to the parent. Groups
            // whose options are all deleted are still returned here, unlike ConfiguratorData.
            var groups = await Groups
                .Where(g => g.OrganizationId == orgId && !g.IsDeleted && attachIds.Contains(g.ItemTemplateId))
                .OrderBy(g => g.DisplayOrder)
                .ThenBy(g => g.Name)
                .Select(g => new
                {
                    id = g.Id,
                    itemTemplateId = g.ItemTemplateId,
                    inherited = g.ItemTemplateId != itemTemplateId,
                    name = g.Name,
                    selectionMode = (int)g.SelectionMode,
                    maxTotalQuantity = g.MaxTotalQuantity,
                    displayOrder = g.DisplayOrder,
                    options = g.Options.Where(o => !o.IsDeleted)
                        .OrderBy(o => o.DisplayOrder)
                        .ThenBy(o => o.Name)
                        .Select(o => new
                        {
                            id = o.Id,
                            name = o.Name,
                            priceType = (int)o.PriceType,
                            priceValue = o.PriceValue,
                            isDefault = o.IsDefault,
                            displayOrder = o.DisplayOrder
                        })
                        .ToList()
                })
                .ToListAsync();

            // Unlike the other read actions, this payload carries no success field.
            return Json(new { templateId = template.Id, templateName = template.Name, groups });
        }

        /// <summary>
        /// Configurator data for one template: its groups including inherited
        /// (parent-level) ones, resolved upcharge dollars, and the template's
        /// base unit price.
        ///
        /// Base price comes from the template's own "Unit Price" property;
        /// when it can't be parsed, BasePrice is null.
        /// </summary>
        [Authorize(Policy = "ViewInventory")]
        [HttpGet]
        public async Task<IActionResult> ConfiguratorData(int itemTemplateId)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();
            var orgId = user.OrganizationId;

            // Same organization and deletion scoping as GroupsFor; the checks below then narrow it
            // to a priceable, non-misc item.
            var template = await _context.ItemTemplates.FirstOrDefaultAsync(t => t.Id == itemTemplateId && t.OrganizationId == orgId && !t.IsDeleted);
            if (template == null) return NotFound(new { error = "Item not found." });

            // There's no base price or sizes on a parent row; pick a child to configure.
            if (template.IsParentTemplate) return BadRequest(new { error = "Pick one of this item's sizes/children to configure." });

            // Checked after the parent check, so a misc parent gets the parent message.
            if (template.IsMiscItem) return BadRequest(new { error = "Misc items don't have add-ons." });

            // Looks up the property by its exact name. If no row exists, priceString is null,
            // TryParse fails and the base price becomes null.
            var priceString = await _context.ItemTemplateProperties
                .Where(p => p.ItemTemplateId == template.Id && p.PropertyName == "Unit Price")
                .Select(p => p.PropertyValue)
                .FirstOrDefaultAsync();
            decimal basePrice;
            // decimal.TryParse here uses the current culture. A parsed price is rounded half away
            // from zero to cents. Example: "12.345" gives 12.35, and "abc" gives null.
            decimal? basePriceRounded = decimal.TryParse(priceString, out basePrice)
                ? Math.Round(basePrice, 2, MidpointRounding.AwayFromZero)
                : (decimal?)null;

            // Own groups + the parent's (inherited).
            var attachIds = new List<int> { template.Id };
            if (template.ParentTemplateId.HasValue) attachIds.Add(template.ParentTemplateId.Value);

            // Loads the groups with all their options, deleted ones included, into memory. The
            // shaping below calls ResolveUpcharge, a C# method that runs in LINQ to Objects after
            // ToListAsync.
            var groups = await Groups
                .Include(g => g.Options)
                .Where(g => g.OrganizationId == orgId && !g.IsDeleted && attachIds.Contains(g.ItemTemplateId))
                .ToListAsync();

            // Drops groups with no live option, so the configurator never shows an empty group.
            // Each option gets a dollar upcharge resolved against the rounded base price.
            var result = groups
                .Where(g => g.Options.Any(o => !o.IsDeleted))
                .OrderBy(g => g.DisplayOrder)
                .ThenBy(g => g.Name)
                .Select(g => new
                {
                    id = g.Id,
                    name = g.Name,
                    selectionMode = (int)g.SelectionMode,
                    maxTotalQuantity = g.MaxTotalQuantity,
                    displayOrder = g.DisplayOrder,
                    inherited = g.ItemTemplateId != template.Id,
                    options = g.Options.Where(o => !o.IsDeleted)
                        .OrderBy(o => o.DisplayOrder)
                        .ThenBy(o => o.Name)
                        .Select(o => new
                        {
                            id = o.Id,
                            name = o.Name,
                            priceType = (int)o.PriceType,
                            priceValue = o.PriceValue,
                            upcharge = ResolveUpcharge(o, basePriceRounded),
                            isDefault = o.IsDefault,
                            displayOrder = o.DisplayOrder
                        })
                        .ToList()
                })
                .ToList();

            // basePrice is the rounded value and may be null. When it is null, every percent
            // option's upcharge is also null.
            return Json(new { success = true, templateId = template.Id, templateName = template.Name, basePrice = basePriceRounded, groups = result });
        }

        /// <summary>
        /// Dollars a shopper pays for an option added on. A fixed option's value
        /// IS its add price; a percent option is a percent of the item's base
        /// unit price, and needs one to resolve (null basePrice → null).
        /// </summary>
        internal static decimal? ResolveUpcharge(ItemTemplateModifierOption option, decimal? basePrice)
        {
            // A fixed option ignores the base price. Its value is rounded to cents, so 2.005
            // becomes 2.01.
            if (option.PriceType == ModifierPriceType.Fixed)
                return Math.Round(option.PriceValue, 2, MidpointRounding.AwayFromZero);

            // Any price type other than Fixed falls through to the percent formula.
            if (basePrice == null) return null;
            // Example: base 12.35 with 15 percent gives 12.35 * 15 / 100 = 1.8525, which rounds to
            // 1.85. The base passed in from ConfiguratorData is already rounded, so rounding
            // happens twice.
            return Math.Round(basePrice.Value * option.PriceValue / 100m, 2, MidpointRounding.AwayFromZero);
        }

        // ---------------------------------------------------------------
        // Group CRUD.
        // ---------------------------------------------------------------

        public class SaveGroupRequest
        {
            /// <summary>
            /// A missing Id takes the create branch of SaveGroup; a present Id must match a live
            /// group in the caller's organization.
            /// </summary>
            public int? Id { get; set; }               // null = create
            public int ItemTemplateId { get; set; }
            public string Name { get; set; } = null!;
            /// <summary>
            /// Sent as an int and checked with Enum.IsDefined before the cast, because a cast would
            /// accept any int.
            /// </summary>
            public int SelectionMode { get; set; }     // ModifierSelectionMode as int
            /// <summary>
            /// Kept only when the mode is ChooseManyWithQuantity; SaveGroup clears it for other
            /// modes.
            /// </summary>
            public int? MaxTotalQuantity { get; set; }
            public int DisplayOrder { get; set; }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> SaveGroup([FromBody] SaveGroupRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();
            var orgId = user.OrganizationId;

            // The null-conditional also rejects a missing body. Past this check, request and its
            // Name are known to be non-null.
            if (string.IsNullOrWhiteSpace(request?.Name))
                return BadRequest(new { error = "Group name is required." });
            // The limit applies to the trimmed name, so surrounding spaces don't count toward the
            // 100 characters.
            if (request.Name.Trim().Length > 100)
                return BadRequest(new { error = "Group name is limited to 100 characters." });
            if (!Enum.IsDefined(typeof(ModifierSelectionMode), request.SelectionMode))
                return BadRequest(new { error = "Invalid selection mode." });
            // A null maximum passes. Zero or a negative value is rejected.
            if (request.MaxTotalQuantity.HasValue && request.MaxTotalQuantity.Value < 1)
                return BadRequest(new { error = "Max quantity must be at least 1." });

            // The template must be ours, not a misc item, not deleted.
            var template = await _context.ItemTemplates.FirstOrDefaultAsync(t => t.Id == request.ItemTemplateId && t.OrganizationId == orgId && !t.IsDeleted);
            if (template == null) return NotFound(new { error = "Template not found." });
            if (template.IsMiscItem) return BadRequest(new { error = "Misc items cannot have add-ons." });

            ItemTemplateModifierGroup group;
            // Both branches end with the same assignments below, so an edit overwrites every
            // field, including ItemTemplateId.
            if (request.Id.HasValue)
            {
                group = await Groups.FirstOrDefaultAsync(g => g.Id == request.Id.Value && g.OrganizationId == orgId && !g.IsDeleted);
                if (group == null) return NotFound(new { error = "Group not found." });
            }
            else
            {
                // A new group gets its organization and a fresh SyncId here. Its Id stays 0 until
                // SaveChangesAsync, which is why the default cleanup below checks group.Id > 0.
                group = new ItemTemplateModifierGroup { OrganizationId = orgId, SyncId = Guid.NewGuid() };
                Groups.Add(group);
            }

            group.ItemTemplateId = template.Id;
            // The template's SyncId is stored alongside the numeric id, the same way in every
            // place a group is created or edited.
            group.ItemTemplateSyncId = template.SyncId;
            group.Name = request.Name.Trim();
            group.SelectionMode = (ModifierSelectionMode)request.SelectionMode;
            // Example: switching a group away from ChooseManyWithQuantity drops an old maximum of
            // 5 to null, even when the request sends 5.
            group.MaxTotalQuantity = group.SelectionMode != ModifierSelectionMode.ChooseManyWithQuantity
                ? null
                : request.MaxTotalQuantity;
            group.DisplayOrder = request.DisplayOrder;

            // Exclusive modes keep at most one default: the first by display
            // order stays, the rest are cleared.
            if (group.Id > 0 && group.SelectionMode != ModifierSelectionMode.ChooseManyWithQuantity)
            {
                // Id breaks ties so the kept default is stable. Example: defaults with display
                // orders 2, 0, 0 and ids 9, 4, 7 keep id 4 and clear 7 and 9.
                var defaults = await Options
                    .Where(o => o.ModifierGroupId == group.Id && !o.IsDeleted && o.IsDefault)
                    .OrderBy(o => o.DisplayOrder).ThenBy(o => o.Id)
                    .ToListAsync();
                foreach (var d in defaults.Skip(1)) d.IsDefault = false;
            }

            // One save writes the group and any cleared defaults together.
            await _context.SaveChangesAsync();
            // For a new group, this is the database-assigned Id set by the save above.
            return Json(new { success = true, id = group.Id });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> DeleteGroup([FromBody] int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // Options are included so they can be soft-deleted in the same save as their group.
            var group = await Groups.Include(g => g.Options)
                .FirstOrDefaultAsync(g => g.Id == id && g.OrganizationId == user.OrganizationId && !g.IsDeleted);
            if (group == null) return NotFound(new { error = "Group not found." });

            // Soft delete: the row remains, and every read and write query here skips it through
            // its IsDeleted filter.
            group.IsDeleted = true;
            foreach (var opt in group.Options.Where(o => !o.IsDeleted)) opt.IsDeleted = true;
            await _context.SaveChangesAsync();

            return Json(new { success = true });
        }

        /// <summary>
        /// Save everything on a template — groups, options, renames, defaults
        /// and reorders — in ONE transaction. The whole payload is validated up
        /// front; any failure rolls the transaction back.
        /// </summary>
        public class SaveAllGroupsRequest
        {
            /// <summary>
            /// Defaults to an empty list, but an explicit JSON null can still set it to null, which
            /// the ?? fallbacks in SaveAllGroups handle.
            /// </summary>
            public int ItemTemplateId { get; set; }
            public List<SaveAllGroup> Groups { get; set; } = new();
        }
        public class SaveAllGroup
        {
            /// <summary>
            /// A missing Id creates a group on the request's template; a present Id must name a
            /// live group already on that template.
            /// </summary>
            public int? Id { get; set; }                // null = create
            public string Name { get; set; } = null!;
            public int SelectionMode { get; set; }      // ModifierSelectionMode as int
            public int? MaxTotalQuantity { get; set; }
            public int DisplayOrder { get; set; }
            public List<SaveAllOption> Options { get; set; } = new();
        }
        public class SaveAllOption
        {
            /// <summary>
            /// A missing Id creates an option in the enclosing group; a present Id must name a live
            /// option in the caller's organization.
            /// </summary>
            public int? Id { get; set; }                // null = create
            public string Name { get; set; } = null!;
            public int PriceType { get; set; }          // ModifierPriceType as int
            public decimal PriceValue { get; set; }
            public bool IsDefault { get; set; }
            public int DisplayOrder { get; set; }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> SaveAllGroups([FromBody] SaveAllGroupsRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();
            var orgId = user.OrganizationId;

            // Same template scoping as the other writes, checked before any validation or
            // transaction.
            var template = await _context.ItemTemplates.FirstOrDefaultAsync(t => t.Id == request.ItemTemplateId && t.OrganizationId == orgId && !t.IsDeleted);
            if (template == null) return NotFound(new { error = "Template not found." });
            if (template.IsMiscItem) return BadRequest(new { error = "Misc items cannot have add-ons." });

            // Validate the whole payload up front so a bad row can't land after
            // other rows already wrote.
            foreach (var g in request.Groups ?? new List<SaveAllGroup>())
            {
                // The label is built before the name check, so later messages quote the trimmed
                // group name, or a placeholder when it is blank.
                var label = string.IsNullOrWhiteSpace(g.Name) ? "(unnamed group)" : $"\"{g.Name.Trim()}\"";
                if (string.IsNullOrWhiteSpace(g.Name))
                    return BadRequest(new { error = $"Every group needs a name." });
                if (g.Name.Trim().Length > 100)
                    return BadRequest(new { error = $"Group {label}: name is limited to 100 characters." });
                if (!Enum.IsDefined(typeof(ModifierSelectionMode), g.SelectionMode))
                    return BadRequest(new { error = $"Group {label}: invalid selection mode." });
                // As in SaveGroup, a null maximum passes and anything below 1 is rejected.
                if (g.MaxTotalQuantity.HasValue && g.MaxTotalQuantity.Value < 1)
                    return BadRequest(new { error = $"Group {label}: max quantity must be at least 1." });

                // A null option list is treated as empty, both here and in the write loop.
                foreach (var o in g.Options ?? new List<SaveAllOption>())
                {
                    if (string.IsNullOrWhiteSpace(o.Name))
                        return BadRequest(new { error = $"Group {label}: every option needs a name." });
                    if (o.Name.Trim().Length > 150)
                        return BadRequest(new { error = $"Group {label}, option \"{o.Name.Trim()}\": name is limited to 150 characters." });
                    if (!Enum.IsDefined(typeof(ModifierPriceType), o.PriceType))
                        return BadRequest(new { error = $"Group {label}, option \"{o.Name.Trim()}\": invalid price type." });
                    // Both bounds are inclusive: a fixed price of exactly 0 or 10000 passes.
                    if (o.PriceType == (int)ModifierPriceType.Fixed && (o.PriceValue < 0 || o.PriceValue > 10000))
                        return BadRequest(new { error = $"Group {label}, option \"{o.Name.Trim()}\": fixed price must be between $0 and $10,000." });
                    // Percent bounds are inclusive too. Example: 100 passes and 100.01 fails.
                    if (o.PriceType == (int)ModifierPriceType.PercentOfBase && (o.PriceValue < 0 || o.PriceValue > 100))
                        return BadRequest(new { error = $"Group {label}, option \"{o.Name.Trim()}\": percent of base must be between 0 and 100." });
                }
            }

            // Every save in the loop below runs inside this transaction. Await using disposes it
            // on every return path.
            await using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Groups and options missing from the payload are left as they are; this action
                // only creates and updates.
                foreach (var g in request.Groups ?? new List<SaveAllGroup>())
                {
                    ItemTemplateModifierGroup group;
                    if (g.Id.HasValue)
                    {
                        // Same organization and deletion scoping as SaveGroup; a miss rolls back
                        // the writes from earlier groups and returns 404.
                        group = await Groups.FirstOrDefaultAsync(x => x.Id == g.Id.Value && x.OrganizationId == orgId && !x.IsDeleted);
                        if (group == null)
                        {
                            await transaction.RollbackAsync();
                            return NotFound(new { error = $"Group \"{g.Name?.Trim()}\" no longer exists." });
                        }
                        // The group must sit on this exact template. Example: sending an inherited
                        // group that belongs to the parent template is rejected, and everything
                        // rolls back.
                        if (group.ItemTemplateId != template.Id)
                        {
                            await transaction.RollbackAsync();
                            return BadRequest(new { error = $"Group \"{g.Name?.Trim()}\" belongs to a different item." });
                        }
                    }
                    else
                    {
                        // A new group is bound to the request's template and gets a fresh SyncId;
                        // its Id is assigned by the save below.
                        group = new ItemTemplateModifierGroup { OrganizationId = orgId, ItemTemplateId = template.Id, ItemTemplateSyncId = template.SyncId, SyncId = Guid.NewGuid() };
                        Groups.Add(group);
                    }

                    group.Name = g.Name.Trim();
                    group.SelectionMode = (ModifierSelectionMode)g.SelectionMode;
                    // Same rule as SaveGroup: the maximum is kept only for ChooseManyWithQuantity.
                    group.MaxTotalQuantity = group.SelectionMode != ModifierSelectionMode.ChooseManyWithQuantity
                        ? null
                        : g.MaxTotalQuantity;
                    group.DisplayOrder = g.DisplayOrder;

                    // Enforce one default per group regardless of what the UI
                    // says — exclusive modes can't carry several defaults (first
                    // one wins).
                    var sawDefault = false;
                    // OrderBy is a stable sort, so options with equal DisplayOrder keep their
                    // payload order. That order decides which default survives.
                    var orderedOptions = (g.Options ?? new List<SaveAllOption>()).OrderBy(o => o.DisplayOrder).ToList();
                    foreach (var o in orderedOptions)
                    {
                        if (group.SelectionMode != ModifierSelectionMode.ChooseManyWithQuantity && o.IsDefault)
                        {
                            if (sawDefault) o.IsDefault = false;
                            sawDefault = true;
                        }
                    }

                    // Save the group first: it may be new, and options need its Id.
                    await _context.SaveChangesAsync();

                    // Runs after the group save, so group.Id is a real key even for a new group.
                    foreach (var o in orderedOptions)
                    {
                        ItemTemplateModifierOption option;
                        if (o.Id.HasValue)
                        {
                            // Looked up by id within the organization; the assignments below then
                            // attach the option to this group.
                            option = await Options.FirstOrDefaultAsync(x => x.Id == o.Id.Value && x.OrganizationId == orgId && !x.IsDeleted);
                            if (option == null)
                            {
                                await transaction.RollbackAsync();
                                return NotFound(new { error = $"Option \"{o.Name?.Trim()}\" no longer exists." });
                            }
                        }
                        else
                        {
                            option = new ItemTemplateModifierOption { OrganizationId = orgId, SyncId = Guid.NewGuid() };
                            Options.Add(option);
                        }

                        // Option changes from this group stay pending until the next group's save
                        // or the final save after the loop.
                        option.ModifierGroupId = group.Id;
                        option.ModifierGroupSyncId = group.SyncId;
                        option.Name = o.Name.Trim();
                        option.PriceType = (ModifierPriceType)o.PriceType;
                        option.PriceValue = o.PriceValue;
                        option.IsDefault = o.IsDefault;
                        option.DisplayOrder = o.DisplayOrder;
                    }
                }

                // Writes the last group's options and anything else still pending. Commit then
                // makes every write visible at once.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                // Any exception undoes every write made so far in this request. It is logged with
                // the template id, and a generic 500 message is returned.
                await transaction.RollbackAsync();
                _logger.LogError(ex, "SaveAllGroups failed for template {TemplateId}", request.ItemTemplateId);
                return StatusCode(500, new { error = "Saving add-ons failed." });
            }
        }

        // ---------------------------------------------------------------
        // Option CRUD.
        // ---------------------------------------------------------------

        public class SaveOptionRequest
        {
            public int? Id { get; set; }
            public int ModifierGroupId { get; set; }
            public string Name { get; set; } = null!;
            public int PriceType { get; set; }     // ModifierPriceType as int
            public decimal PriceValue { get; set; }
            public bool IsDefault { get; set; }
            public int DisplayOrder { get; set; }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> SaveOption([FromBody] SaveOptionRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();
            var orgId = user.OrganizationId;

            // Also rejects a missing body. Validation runs before any lookup, so an invalid
            // request never touches the database.
            if (string.IsNullOrWhiteSpace(request?.Name))
                return BadRequest(new { error = "Option name is required." });
            if (request.Name.Trim().Length > 150)
                return BadRequest(new { error = "Option name is limited to 150 characters." });
            if (!Enum.IsDefined(typeof(ModifierPriceType), request.PriceType))
                return BadRequest(new { error = "Invalid price type." });
            // Bounds only stop typos — what a price means is the shop's call.
            if (request.PriceType == (int)ModifierPriceType.Fixed
                && (request.PriceValue < 0 || request.PriceValue > 10000))
                return BadRequest(new { error = "Fixed price must be between $0 and $10,000." });
            // Both bounds are inclusive, matching the checks in SaveAllGroups.
            if (request.PriceType == (int)ModifierPriceType.PercentOfBase
                && (request.PriceValue < 0 || request.PriceValue > 100))
                return BadRequest(new { error = "Percent of base must be between 0 and 100." });

            // The target group must be live and in the caller's organization; its selection mode
            // decides the default rule below.
            var group = await Groups.FirstOrDefaultAsync(g => g.Id == request.ModifierGroupId && g.OrganizationId == orgId && !g.IsDeleted);
            if (group == null) return NotFound(new { error = "Group not found." });

            ItemTemplateModifierOption option;
            if (request.Id.HasValue)
            {
                option = await Options.FirstOrDefaultAsync(o => o.Id == request.Id.Value && o.OrganizationId == orgId && !o.IsDeleted);
                if (option == null) return NotFound(new { error = "Option not found." });
            }
            else
            {
                option = new ItemTemplateModifierOption { OrganizationId = orgId, SyncId = Guid.NewGuid() };
                Options.Add(option);
            }

            // An existing option is moved to the requested group by this assignment, whichever
            // group it was in before.
            option.ModifierGroupId = group.Id;
            option.ModifierGroupSyncId = group.SyncId;
            option.Name = request.Name.Trim();
            option.PriceType = (ModifierPriceType)request.PriceType;
            option.PriceValue = request.PriceValue;
            option.IsDefault = request.IsDefault;
            option.DisplayOrder = request.DisplayOrder;

            // Exclusive modes keep exactly one default.
            if (option.IsDefault && group.SelectionMode != ModifierSelectionMode.ChooseManyWithQuantity)
            {
                // A new option still has Id 0, so the id filter excludes nothing saved and every
                // other default is cleared. Example: marking option 8 as default unsets options 3
                // and 5 in the same save.
                var others = await Options
                    .Where(o => o.ModifierGroupId == group.Id && !o.IsDeleted && o.IsDefault && o.Id != option.Id)
                    .ToListAsync();
                foreach (var o in others) o.IsDefault = false;
            }

            await _context.SaveChangesAsync();
            return Json(new { success = true, id = option.Id });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> DeleteOption([FromBody] int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            var option = await Options.FirstOrDefaultAsync(o => o.Id == id && o.OrganizationId == user.OrganizationId && !o.IsDeleted);
            if (option == null) return NotFound(new { error = "Option not found." });

            // Soft delete only. If this option was the group's only default, the group is left
            // with none.
            option.IsDeleted = true;
            await _context.SaveChangesAsync();
            return Json(new { success = true });
        }

        // ---------------------------------------------------------------
        // Copy groups from one template to another.
        // Copies group SHAPE and options.
        // ---------------------------------------------------------------

        public class CopyGroupsRequest
        {
            public int SourceTemplateId { get; set; }
            public int TargetTemplateId { get; set; }
        }

        /// <summary>
        /// Copy every group (plus its options) from one template to another.
        /// A group whose name already exists on the target is skipped so
        /// re-running the copy doesn't pile up duplicates.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> CopyGroups([FromBody] CopyGroupsRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();
            var orgId = user.OrganizationId;

            // Rejected before any lookup, since copying a template onto itself would match every
            // name and copy nothing.
            if (request.SourceTemplateId == request.TargetTemplateId)
                return BadRequest(new { error = "Source and target are the same item." });

            // Only the target's template row is checked for misc status. Source groups are matched
            // by template id within the organization.
            var target = await _context.ItemTemplates.FirstOrDefaultAsync(t => t.Id == request.TargetTemplateId && t.OrganizationId == orgId && !t.IsDeleted);
            if (target == null) return NotFound(new { error = "Target template not found." });
            if (target.IsMiscItem) return BadRequest(new { error = "Misc items cannot have add-ons." });

            var sourceGroups = await Groups
                .Include(g => g.Options)
                .Where(g => g.ItemTemplateId == request.SourceTemplateId && g.OrganizationId == orgId && !g.IsDeleted)
                .ToListAsync();
            // A 400 response tells the caller there was nothing to copy, rather than reporting a
            // zero-count success.
            if (sourceGroups.Count == 0) return BadRequest(new { error = "Source template has no add-on groups." });

            // Names are compared case-insensitively and without trimming. Example: an existing
            // "Milk" on the target skips the source group "milk", but " Milk" would not match.
            var existingNames = (await Groups
                .Where(g => g.ItemTemplateId == target.Id && !g.IsDeleted)
                .Select(g => g.Name)
                .ToListAsync())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Counted before the filter below replaces the list, so skipped reflects the original
            // source groups.
            var skipped = sourceGroups.Count(s => existingNames.Contains(s.Name));
            sourceGroups = sourceGroups.Where(s => !existingNames.Contains(s.Name)).ToList();
            if (sourceGroups.Count == 0) return BadRequest(new { error = "Every group from that item already exists here." });

            foreach (var src in sourceGroups)
            {
                // Copies the group's shape with a fresh SyncId. The new group's Id comes from the
                // save at the end.
                var copy = new ItemTemplateModifierGroup
                {
                    OrganizationId = orgId,
                    ItemTemplateId = target.Id,
                    ItemTemplateSyncId = target.SyncId,
                    Name = src.Name,
                    SelectionMode = src.SelectionMode,
                    MaxTotalQuantity = src.MaxTotalQuantity,
                    DisplayOrder = src.DisplayOrder,
                    SyncId = Guid.NewGuid()
                };

                // Options were loaded including deleted ones, so deleted source options are left
                // out of the copy.
                foreach (var o in src.Options.Where(o => !o.IsDeleted))
                {
                    // ModifierGroupId is not set here. Entity Framework fills it from the
                    // copy.Options navigation when the group and its options are inserted
                    // together.
                    copy.Options.Add(new ItemTemplateModifierOption
                    {
                        OrganizationId = orgId,
                        ModifierGroupSyncId = copy.SyncId,
                        Name = o.Name,
                        PriceType = o.PriceType,
                        PriceValue = o.PriceValue,
                        IsDefault = o.IsDefault,
                        DisplayOrder = o.DisplayOrder,
                        SyncId = Guid.NewGuid()
                    });
                }

                // Only the group is added explicitly; its new options are tracked through the
                // navigation collection.
                Groups.Add(copy);
            }

            // One save inserts all copied groups and options. copied counts the groups written,
            // and skipped counts the name clashes.
            await _context.SaveChangesAsync();
            return Json(new { success = true, copied = sourceGroups.Count, skipped });
        }
    }
}
