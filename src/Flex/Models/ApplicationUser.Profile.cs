using System;
using System.Linq;
using Microsoft.AspNetCore.Identity;

namespace Flex.Models;

/// <summary>
/// Identity user bound to exactly one organization through OrganizationId.
/// </summary>
public class ApplicationUser : IdentityUser, ISyncable
{
    public int OrganizationId { get; set; }
    public virtual Organization? Organization { get; set; }

    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    /// <summary>
    /// No initializer, so a new user starts inactive unless the creating code sets it.
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Whether this user has dismissed the in-app "what's new" changelog banner. Defaults true so
    /// accounts created before this feature existed never suddenly see a banner about releases they
    /// predate - a new account gets false from AccountController at registration instead. Reset to
    /// false (per user, one Id) when the embedded changelog's version changes; see UserChangelogService.
    /// </summary>
    public bool ViewedChangelog { get; set; } = true;

    // Sync metadata
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
