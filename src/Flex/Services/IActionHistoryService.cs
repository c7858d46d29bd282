/*
 * Declares a per-item action history: actions are recorded with their previous and new values,
 * listed, undone and redone by action id, and the latest undoable or redoable one is fetched per
 * item.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Flex.Models;

namespace Flex.Services
{
    public interface IActionHistoryService
    {
        Task<ActionHistoryEntry> RecordActionAsync(int itemId, ActionType actionType, string description, string previousValue, string newValue, string additionalData = null);
        Task<List<ActionHistoryEntry>> GetItemHistoryAsync(int itemId, int limit = 50);
        Task<bool> UndoActionAsync(int actionId);
        Task<bool> RedoActionAsync(int actionId);
        Task<ActionHistoryEntry> GetLastUndoableActionAsync(int itemId);
        Task<ActionHistoryEntry> GetLastRedoableActionAsync(int itemId);
        Task ClearHistoryAsync(int itemId);
    }
}
