using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    // Deleting a Kit line, and the Template that is behind it, has to tidy up of its
    // own all the extra data that hangs off of them: the property values stored
    // against each line (ItemProperty / PropertyCalculation), and every line nested
    // below it.
    public static class KitLineDeletion
    {
        // The line, and every line that rests on it through ParentKitItemId, returned
        // with the deepest first, the way to take them off: the lines are
        // self-referential and there is no SaveChanges in between, so going off the
        // deepest first takes every child off before its parent.
        public static IReadOnlyList<KitItem> SubtreeDeepestFirst(KitItem line, IReadOnlyCollection<KitItem> kitLines)
        {
            var levels = new List<List<KitItem>> { new List<KitItem> { line } };
            var seen = new HashSet<int> { line.Id };

            while (true)
            {
                var parentIds = levels[levels.Count - 1].Select(l => l.Id).ToHashSet();
                // seen.Add runs only for lines whose parent is in the last level, so each line is
                // taken once even if ParentKitItemId loops, and the loop then ends.
                var children = kitLines
                    .Where(l => l.ParentKitItemId != null
                        && parentIds.Contains(l.ParentKitItemId.Value)
                        && seen.Add(l.Id))
                    .ToList();
                if (children.Count == 0) break;
                levels.Add(children);
            }

            // Levels were built top-down; for A over B over C this gives C, B, A.
            levels.Reverse();
            return levels.SelectMany(l => l).ToList();
        }

        // Takes off the line, and every line that rests on it.
        public static IReadOnlyList<KitItem> Remove(ApplicationDbContext context, KitItem line, IReadOnlyCollection<KitItem> kitLines)
        {
            var removed = new List<KitItem>();
            foreach (var ln in SubtreeDeepestFirst(line, kitLines))
            {
                // A template line nested under another template line may already be gone with the
                // outer one's subtree; it is skipped and not counted twice.
                if (context.Entry(ln).State == EntityState.Deleted) continue; // already taken off

                // Properties not loaded count as none. Calculations go before their property, and
                // properties before their line.
                foreach (var p in ln.Properties?.ToList() ?? new List<ItemProperty>())
                {
                    foreach (var c in p.Calculations?.ToList() ?? new List<PropertyCalculation>())
                        context.PropertyCalculations.Remove(c);
                    context.ItemProperties.Remove(p);
                }
                context.KitItems.Remove(ln);
                removed.Add(ln);
            }
            return removed;
        }

        // Removing a Template from every Kit that uses it, with every line below each
        // of its lines taken off along the way.
        // Returns the number of lines taken off.
        public static async Task<int> RemoveForTemplateAsync(ApplicationDbContext context, int itemTemplateId, CancellationToken ct = default)
        {
            var kitIds = await context.KitItems
                .Where(ki => ki.ItemTemplateId == itemTemplateId)
                .Select(ki => ki.KitId)
                .Distinct()
                .ToListAsync(ct);
            if (kitIds.Count == 0) return 0;

            // Every line of those kits is loaded, since nested lines need not use the template.
            var lines = await context.KitItems
                .Where(ki => kitIds.Contains(ki.KitId))
                .Include(ki => ki.Properties)
                    .ThenInclude(p => p.Calculations)
                .ToListAsync(ct);

            var removed = 0;
            foreach (var line in lines.Where(l => l.ItemTemplateId == itemTemplateId).ToList())
                removed += Remove(context, line, lines).Count;
            return removed;
        }
    }
}
