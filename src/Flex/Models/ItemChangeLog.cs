/*
 * Records one change to an item: what kind of change it was, who made it, when, and text snapshots
 * of the old and new values, along with before-and-after location and parent references. Each
 * item, user, location and parent reference is stored both as a local key and as a sync Guid, so
 * the entry can be serialized for sync as well as joined locally.
 */
using System;

namespace Flex.Models
{
    public class ItemChangeLog : ISyncable
    {
        public int Id { get; set; }
        public int ItemId { get; set; }
        public Guid? ItemSyncId { get; set; }
        public virtual Item Item { get; set; }
        public ChangeType ChangeType { get; set; }
        /// <summary>
        /// UserId and UserSyncId are nullable, so an entry can be stored with no user attached.
        /// </summary>
        public string? UserId { get; set; }
        public Guid? UserSyncId { get; set; }
        public virtual ApplicationUser User { get; set; }
        public DateTime ChangedAt { get; set; }
        public string? OldValues { get; set; }
        public string? NewValues { get; set; }
        /// <summary>
        /// The old and new ids are nullable, so an entry can show a location or parent being newly
        /// set or cleared.
        /// </summary>
        public int? OldLocationId { get; set; }
        public int? NewLocationId { get; set; }
        public int? OldParentId { get; set; }
        public int? NewParentId { get; set; }
        public Guid? OldLocationSyncId { get; set; }
        public Guid? NewLocationSyncId { get; set; }
        public Guid? OldParentSyncId { get; set; }
        public Guid? NewParentSyncId { get; set; }
        
        // ISyncable implementation - skip OrganizationId (use NameBasedSyncIdGenerator instead)
        public Guid SyncId { get; set; }
        public DateTime? LastSyncedUtc { get; set; }
        public int SyncVersion { get; set; }
        public bool IsPendingSync { get; set; }
    }
}
