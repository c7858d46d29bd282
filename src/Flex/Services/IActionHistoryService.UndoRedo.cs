namespace Flex.Services
{
    using Flex.Models;

    /// <summary>
    /// Undo and redo work per action id, while lookups of the last undoable or redoable entry work
    /// per item; history is kept per item.
    /// </summary>
    public interface IActionHistoryService
    {
        /// <summary>
        /// Records a new action in the history
        /// </summary>
        Task<ActionHistoryEntry> RecordActionAsync(int itemId, ActionType actionType, string description, string previousValue, string newValue, string additionalData = null);

        /// <summary>
        /// Gets the action history for a specific item
        /// </summary>
        Task<List<ActionHistoryEntry>> GetItemHistoryAsync(int itemId, int limit = 50);

        /// <summary>
        /// Undoes the last action for an item
        /// </summary>
        Task<bool> UndoActionAsync(int actionId);

        /// <summary>
        /// Redoes the last undone action for an item
        /// </summary>
        Task<bool> RedoActionAsync(int actionId);

        /// <summary>
        /// Gets the last undoable action for an item
        /// </summary>
        Task<ActionHistoryEntry> GetLastUndoableActionAsync(int itemId);

        /// <summary>
        /// Gets the last redoable action for an item
        /// </summary>
        Task<ActionHistoryEntry> GetLastRedoableActionAsync(int itemId);

        /// <summary>
        /// Clears action history for an item
        /// </summary>
        Task ClearHistoryAsync(int itemId);
    }
}
