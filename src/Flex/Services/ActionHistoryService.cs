/*
 * Saves item edit-history entries stamped with the current user and reads an item's entries newest
 * first. UndoActionAsync and RedoActionAsync load one entry and let ApplyAsync write its old or
 * new value onto the item or property. They then flip IsUndone and save once, so the write-back
 * and the flag are committed together. Undo requires the entry not yet undone and redo requires it
 * undone, so the two alternate per entry.
 */
using System.Security.Claims;
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    /// <summary>
    /// The per-item edit history behind the item editor's undo and redo. Each entry keeps the value
    /// before and after the change; undo puts the previous value back on the item (name,
    /// description, parent) or on the property its additional data names (value, name, data type),
    /// and redo puts the new value back. Kinds this can't replay (additions, deletions,
    /// calculations, categories) are listed but not undoable.
    /// </summary>
    public class ActionHistoryService : IActionHistoryService
    {
        /// <summary>
        /// These are the kinds ApplyAsync can write back. The last-undoable and last-redoable
        /// queries filter by this list, so the editor is not offered kinds ApplyAsync always
        /// rejects.
        /// </summary>
        private static readonly ActionType[] Replayable =
        {
            ActionType.ItemNameChange, ActionType.ItemDescriptionChange, ActionType.ParentItemChange,
            ActionType.PropertyValueChange, ActionType.PropertyNameChange, ActionType.PropertyDataTypeChange
        };

        private readonly ApplicationDbContext _context;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public ActionHistoryService(ApplicationDbContext context, IHttpContextAccessor httpContextAccessor)
        {
            _context = context;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Null arguments become empty strings. UserId is the NameIdentifier claim, which is null
        /// outside an HTTP request. Each call saves at once.
        /// </summary>
        public async Task<ActionHistoryEntry> RecordActionAsync(int itemId, ActionType actionType, string description, string previousValue, string newValue, string additionalData = null)
        {
            var entry = new ActionHistoryEntry
            {
                ItemId = itemId,
                ActionType = actionType,
                ActionDescription = description ?? string.Empty,
                PreviousValue = previousValue ?? string.Empty,
                NewValue = newValue ?? string.Empty,
                AdditionalData = additionalData ?? string.Empty,
                UserId = _httpContextAccessor.HttpContext?.User.FindFirstValue(ClaimTypes.NameIdentifier),
                CreatedAt = DateTime.UtcNow
            };
            _context.ActionHistory.Add(entry);
            await _context.SaveChangesAsync();
            return entry;
        }

        /// <summary>
        /// Id breaks ties between equal CreatedAt values, so the order is stable. limit caps the
        /// rows.
        /// </summary>
        public Task<List<ActionHistoryEntry>> GetItemHistoryAsync(int itemId, int limit = 50) =>
            _context.ActionHistory.Where(a => a.ItemId == itemId)
                .OrderByDescending(a => a.CreatedAt).ThenByDescending(a => a.Id)
                .Take(limit).ToListAsync();

        public async Task<bool> UndoActionAsync(int actionId)
        {
            var entry = await _context.ActionHistory.FirstOrDefaultAsync(a => a.Id == actionId);
            // A missing entry, one already undone, or a failed write-back returns false without
            // saving.
            if (entry == null || entry.IsUndone || !await ApplyAsync(entry, undo: true)) return false;
            entry.IsUndone = true;
            entry.UndoneAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
            return true;
        }

        public async Task<bool> RedoActionAsync(int actionId)
        {
            var entry = await _context.ActionHistory.FirstOrDefaultAsync(a => a.Id == actionId);
            if (entry == null || !entry.IsUndone || !await ApplyAsync(entry, undo: false)) return false;
            entry.IsUndone = false;
            entry.UndoneAt = null;
            await _context.SaveChangesAsync();
            return true;
        }

        public Task<ActionHistoryEntry> GetLastUndoableActionAsync(int itemId) =>
            _context.ActionHistory.Where(a => a.ItemId == itemId && !a.IsUndone && Replayable.Contains(a.ActionType))
                .OrderByDescending(a => a.CreatedAt).ThenByDescending(a => a.Id).FirstOrDefaultAsync();

        /// <summary>
        /// Ordered by UndoneAt, so redo takes the most recently undone entry, not the most recently
        /// made one.
        /// </summary>
        public Task<ActionHistoryEntry> GetLastRedoableActionAsync(int itemId) =>
            _context.ActionHistory.Where(a => a.ItemId == itemId && a.IsUndone && Replayable.Contains(a.ActionType))
                .OrderByDescending(a => a.UndoneAt).ThenByDescending(a => a.Id).FirstOrDefaultAsync();

        public async Task ClearHistoryAsync(int itemId)
        {
            // Removes every entry for the item, undone or not, as row deletions.
            _context.ActionHistory.RemoveRange(await _context.ActionHistory.Where(a => a.ItemId == itemId).ToListAsync());
            await _context.SaveChangesAsync();
        }

        // Writes the previous (undo) or new value back as the entry's kind describes; false when the
        // kind can't be replayed or its target no longer exists. The caller saves.
        private async Task<bool> ApplyAsync(ActionHistoryEntry entry, bool undo)
        {
            // Undo writes PreviousValue and redo writes NewValue. For example, a rename from
            // "Pump" to "Valve" gets "Pump" back on undo.
            var value = undo ? entry.PreviousValue : entry.NewValue;
            if (entry.ActionType is ActionType.ItemNameChange or ActionType.ItemDescriptionChange or ActionType.ParentItemChange)
            {
                var item = await _context.Items.FirstOrDefaultAsync(i => i.Id == entry.ItemId);
                if (item == null) return false;
                if (entry.ActionType == ActionType.ItemNameChange) item.Name = value;
                else if (entry.ActionType == ActionType.ItemDescriptionChange) item.Description = value;
                else item.ParentItemId = int.TryParse(value, out var parentId) ? parentId : null;
                return true;
            }

            if (entry.ActionType is not (ActionType.PropertyValueChange or ActionType.PropertyNameChange or ActionType.PropertyDataTypeChange))
                return false;
            // The target property is found only through a propertyId in the entry's JSON. Without
            // one, the entry cannot be replayed.
            var propertyId = ReadPropertyId(entry.AdditionalData);
            var property = propertyId == null ? null : await _context.ItemProperties.FirstOrDefaultAsync(p => p.Id == propertyId);
            if (property == null) return false;
            if (entry.ActionType == ActionType.PropertyValueChange) property.PropertyValue = value;
            else if (entry.ActionType == ActionType.PropertyNameChange) property.PropertyName = value;
            else
            {
                // The data-type entry keeps the values; the types sit in the description's
                // "from X to Y".
                var types = System.Text.RegularExpressions.Regex.Match(entry.ActionDescription, @"from (\w+) to (\w+)");
                // For "changed from Text to Number", undo picks Text and redo picks Number.
                // Without the pattern, both groups are empty and TryParse fails.
                var type = undo ? types.Groups[1].Value : types.Groups[2].Value;
                if (!Enum.TryParse<PropertyDataType>(type, out var dataType)) return false;
                property.DataType = dataType;
                // The value is restored along with the type, since the entry's two values are the
                // property's value under each type.
                property.PropertyValue = value;
            }
            return true;
        }

        private static int? ReadPropertyId(string additionalData)
        {
            if (string.IsNullOrWhiteSpace(additionalData)) return null;
            try
            {
                using var doc = JsonDocument.Parse(additionalData);
                // The member name matches in any letter case and must hold an int32, so
                // {"PropertyId": 42} gives 42. Malformed JSON yields null.
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (string.Equals(p.Name, "propertyId", StringComparison.OrdinalIgnoreCase) && p.Value.TryGetInt32(out var id))
                        return id;
            }
            catch (JsonException) { }
            return null;
        }
    }
}
