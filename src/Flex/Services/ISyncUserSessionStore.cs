namespace Flex.Services;

/// <summary>
/// Each sync user's API session token, kept on this device. See <see cref="SyncUserSessionStore"/>.
/// </summary>
public interface ISyncUserSessionStore
{
    /// <summary>The stored session token of the user with this email, or null.</summary>
    Task<string?> GetAsync(string email, CancellationToken ct = default);

    /// <summary>Stores (or, for a null token, removes) the user's session token.</summary>
    Task SaveAsync(string userId, string? token, CancellationToken ct = default);

    /// <summary>Removes the user's session token at sign-out.</summary>
    Task ForgetAsync(string userId, CancellationToken ct = default);
}
