namespace Flex.Services;

/// <summary>
/// Resolves the sync API server URL the device will pull from, gated to the company network.
///
/// <para>The Windows auto-login probe calls this BEFORE authentication, when no cookie exists
/// yet, so the server-side restriction gates must key off the connection instead — which is
/// exactly what this resolver does. A lockout (or any undetermined state) returns null, which
/// the probe treats the same as "server unreachable": sign in manually instead of syncing.</para>
/// </summary>
public interface ISyncServerResolver
{
    /// <summary>The sync base URL for <paramref name="email"/>'s org, or null when it may not be reached from where the device is.</summary>
    Task<string?> ResolveForEmailAsync(string email, CancellationToken cancellationToken = default);
}
