using Flex.Models;
using System;

namespace Flex.Models;

/// <summary>
/// Represents a recorded action for undo/redo functionality
/// </summary>
public class ActionHistoryEntry : ISyncable
{
    public int Id { get; set; }

    /// <summary>
    /// The item this action applies to
    /// </summary>
    public int ItemId { get; set; }
    public Item? Item { get; set; }

    /// <summary>
    /// Together with PreviousValue and NewValue, this tells an undo which change to reverse and
    /// what value to put back.
    /// </summary>
    public ActionType ActionType { get; set; }
    public string ActionDescription { get; set; } = string.Empty;
    /// <summary>
    /// Holds JSON text; an empty string means nothing was captured, so callers must not assume it
    /// parses.
    /// </summary>
    public string PreviousValue { get; set; } = string.Empty; // JSON serialized
    public string NewValue { get; set; } = string.Empty; // JSON serialized
    public string AdditionalData { get; set; } = string.Empty; // JSON serialized

    // User and timing info
    public string? UserId { get; set; }
    public Guid? UserSyncId { get; set; }
    /// <summary>
    /// Defaults to UTC at construction, so an entry built without a time still carries a creation
    /// stamp.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    // Redo state (not used for undo, but tracked for audit purposes)
    public bool IsUndone { get; set; }
    /// <summary>
    /// Set together with IsUndone and UndoneAt; null while the entry has not been undone.
    /// </summary>
    public int? UndoneByActionId { get; set; }
    public DateTime? UndoneAt { get; set; }

    // Sync-relevant foreign SyncIds
    public Guid? ItemSyncId { get; set; }
    /// <summary>
    /// Sync-side counterpart of UndoneByActionId, letting the link survive across databases whose
    /// integer ids differ.
    /// </summary>
    public Guid? UndoneByActionSyncId { get; set; }

    // Sync metadata
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
