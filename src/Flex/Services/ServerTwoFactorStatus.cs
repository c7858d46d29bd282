namespace Flex.Services;

/// <summary>
/// Current two-factor state of the caller's account.
/// </summary>
public sealed record ServerTwoFactorStatus(
    bool TwoFactorEnabled,
    bool HasAuthenticator,
    int RecoveryCodesLeft,
    bool OrganizationRequiresTwoFactor);
