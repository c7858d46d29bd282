/*
 * Extends the ASP.NET Core Identity user with a required organization, optional first and last
 * names, an active flag that defaults to false, a changelog flag that defaults to true, and
 * ISyncable sync fields.
 */
using Microsoft.AspNetCore.Identity;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

public class ApplicationUser : IdentityUser, ISyncable
{
    public int OrganizationId { get; set; }

    public virtual Organization Organization { get; set; } = null!;

    public string? FirstName { get; set; }
    
    public string? LastName { get; set; }
    
    public bool IsActive { get; set; }

    public bool ViewedChangelog { get; set; } = true;

    public Guid SyncId { get; set; }

    public DateTime? LastSyncedUtc { get; set; }

    public int SyncVersion { get; set; }

    public bool IsPendingSync { get; set; }
}
