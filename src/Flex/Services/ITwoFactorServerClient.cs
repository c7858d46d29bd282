using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Two-factor held on the sync server: completing a sign-in with a code, and managing the
/// account's own two-factor settings. See <see cref="TwoFactorServerClient"/>.
/// </summary>
public interface ITwoFactorServerClient
{
    Task<ServerSignInVerification> VerifySignInAsync(string ticket, string? code, string? recoveryCode, CancellationToken ct = default);

    Task<ServerTwoFactorResult> GetStatusAsync(ApplicationUser user, CancellationToken ct = default);

    Task<ServerTwoFactorResult> GetAuthenticatorKeyAsync(ApplicationUser user, CancellationToken ct = default);

    Task<ServerTwoFactorResult> EnableAsync(ApplicationUser user, string code, string currentPassword, CancellationToken ct = default);

    Task<ServerTwoFactorResult> DisableAsync(ApplicationUser user, string? code, string? recoveryCode, CancellationToken ct = default);

    Task<ServerTwoFactorResult> ResetAuthenticatorAsync(ApplicationUser user, string? code, string? recoveryCode, CancellationToken ct = default);

    Task<ServerTwoFactorResult> RegenerateRecoveryCodesAsync(ApplicationUser user, string code, CancellationToken ct = default);

    Task MirrorEnabledAsync(ApplicationUser user, bool enabled, CancellationToken ct = default);
}
