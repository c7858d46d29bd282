/*
 * Records one change to an Item, with its action type, description, before and after values as
 * strings, undo state, and Guid sync IDs that sit beside the user, item and undoing-action
 * references.
 */
namespace Flex.Models;

public class ActionHistoryEntry : ISyncable
{
    public int Id { get; set; }
    
    public int ItemId { get; set; }
    
    public ActionType ActionType { get; set; }
    
    public string ActionDescription { get; set; } = string.Empty;
    
    public string PreviousValue { get; set; } = string.Empty;
    
    public string NewValue { get; set; } = string.Empty;
    
    public string? UserId { get; set; }
    
    /// <summary>
    /// Defaults to the UTC time the object is constructed when no value is assigned.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    
    public string AdditionalData { get; set; } = string.Empty;
    
    public bool IsUndone { get; set; } = false;

    public int? UndoneByActionId { get; set; }

    public DateTime? UndoneAt { get; set; }

    public Guid? UserSyncId { get; set; }

    public Guid? ItemSyncId { get; set; }

    public Guid? UndoneByActionSyncId { get; set; }

    public Item Item { get; set; } = null!;

    public Guid SyncId { get; set; }

    public DateTime? LastSyncedUtc { get; set; }

    public int SyncVersion { get; set; }

    public bool IsPendingSync { get; set; }
}
