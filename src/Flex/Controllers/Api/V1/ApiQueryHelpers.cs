using Flex.Models;

namespace Flex.Controllers.Api.V1;

/// <summary>
/// Shared helpers for the /api/v1 controllers.
/// </summary>
internal static class ApiQueryHelpers
{
    /// <summary>
    /// Normalizes a timestamp to UTC before it is serialized, so the "Z" suffix the API emits is
    /// actually true.
    /// </summary>
    public static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        // Local instants get a real conversion, not a relabel.
        DateTimeKind.Local => value.ToUniversalTime(),
        // Unspecified values are taken to be UTC already and only relabeled.
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    /// <summary>Best human-readable name for a user, falling back to email, user name or id.</summary>
    public static string DisplayNameOf(ApplicationUser user)
    {
        // When both names are null or blank, the interpolation yields a single space, which Trim
        // empties. The email, user name, id chain then applies.
        var combined = $"{user.FirstName} {user.LastName}".Trim();
        return combined.Length > 0 ? combined : user.Email ?? user.UserName ?? user.Id;
    }
}
