namespace Flex.Services;

/// <summary>
/// The answer to a two-factor call made to the sync server.
///
/// The server holds the codes and the authenticator, so this is the server's answer and not a local one —
/// <see cref="Code"/> is the server's machine code for a refusal; codes starting with <c>user_session_</c>
/// mean the account's session was refused.
/// <para><see cref="Unreachable"/> is set when the server could not be reached.</para>
/// </summary>
public sealed record ServerTwoFactorResult(
    bool Succeeded,
    string? Error = null,
    string? Code = null,
    bool Unreachable = false)
{
    /// <summary>The server's recovery codes, shown once on enable or regenerate (empty otherwise).</summary>
    public IReadOnlyList<string> RecoveryCodes { get; init; } = [];

    /// <summary>The authenticator secret, offered while an authenticator is being paired.</summary>
    public string? SharedKey { get; init; }

    /// <summary>Where the account stands with two-factor, from the server's own row.</summary>
    public ServerTwoFactorStatus? Status { get; init; }

    /// <summary>True when the server refused the account's session.</summary>
    public bool IsUserSessionRefusal => Code?.StartsWith("user_session_", StringComparison.Ordinal) == true;
}
