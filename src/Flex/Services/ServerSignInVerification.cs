using System.Text.Json.Serialization;

namespace Flex.Services;

/// <summary>
/// The sync server's answer to <c>two-factor/verify</c>: the second factor's answer for a sign-in, completed
/// against the server's user row. On <see cref="Success"/> the payload carries the account's details and tokens.
/// </summary>
public sealed class ServerSignInVerification
{
    /// <summary>
    /// Read from the body, then cleared by the client unless the status was 2xx.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>Refused sign-in only.</summary>
    public string? Error { get; set; }

    /// <summary>Refused sign-in only — the server's machine code, so the surface can say why the factor failed.</summary>
    public string? Code { get; set; }

    /// <summary>
    /// These fields bind from the server's camelCase body and stay null when a refusal leaves them
    /// out.
    /// </summary>
    public string? UserId { get; set; }
    public string? Email { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    /// <summary>
    /// Stays an empty list, not null, when the body has no roles.
    /// </summary>
    public List<string> Roles { get; set; } = new();
    public Guid? OrganizationSyncId { get; set; }
    public string? OrganizationName { get; set; }
    public Guid? UserSyncId { get; set; }
    public string? OfflineToken { get; set; }
    public DateTime? TokenExpiresAt { get; set; }
    public string? UserToken { get; set; }

    /// <summary>The user token's own lifetime, if present.</summary>
    public DateTime? UserTokenExpiresAt { get; set; }

    /// <summary>The server the tokens were issued by.</summary>
    public string? SyncServerUrl { get; set; }

    /// <summary>Proof that this factor check passed.</summary>
    public string? TwoFactorProof { get; set; }

    /// <summary>When <see cref="TwoFactorProof"/> stops being accepted.</summary>
    public DateTime? TwoFactorProofExpiresAt { get; set; }

    /// <summary>Single-use recovery codes the account has left.</summary>
    public int? RecoveryCodesLeft { get; set; }

    /// <summary>True if the server could not be reached — a failure that must not be treated as a wrong factor.</summary>
    [JsonIgnore]
    public bool IsConnectionError { get; set; }

    /// <summary>The device bearer sent on a superseded refusal.</summary>
    [JsonIgnore]
    public string? SentDeviceToken { get; set; }
}
